using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EdgeBrowserControl.Tests
{
    public class MyWebBrowserTests : IDisposable
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string downloaded = null;

        public MyWebBrowserTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            if (downloaded != null)
                File.Delete(downloaded);
        }

        // Writes a file into the test's folder and returns its address.
        string write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return new Uri(path).AbsoluteUri;
        }

        [Fact]
        public void EdgePages()
        {
            MyWebBrowser browser = new MyWebBrowser();
            browser.initEdgeWebView();
            browser.Navigate(write("a.html", "<html><head><title>First</title></head></html>"));
            Assert.Equal("First", browser.DocumentTitle);
            browser.Navigate(write("b.htm", "<TITLE>Second</TITLE>"));
            Assert.Equal("Second", browser.DocumentTitle);
            // Neither a relative name nor a malformed address may throw or change the title, as
            // the assertion after them checks.
            browser.Navigate("b.htm");
            browser.Navigate("http://[bad");
            Assert.Equal("Second", browser.DocumentTitle);
            browser.Back();
            Assert.Equal("First", browser.DocumentTitle);
            Assert.Null(browser.InvokeScript("f"));
        }

        // Navigates a new Edge browser to a file that is not a page and returns what the host heard.
        List<MyWebBrowser.DownloadEventArgs> download(bool cancel)
        {
            List<MyWebBrowser.DownloadEventArgs> events = new List<MyWebBrowser.DownloadEventArgs>();
            MyWebBrowser browser = new MyWebBrowser();
            browser.DownloadStarting += (sender, e) =>
            {
                events.Add(e);
                downloaded = e.Path;
                ((MyWebBrowser.DownloadStartEventArgs)e).Cancel = cancel;
            };
            browser.DownloadStateChanged += (sender, e) => events.Add(e);
            browser.initEdgeWebView();
            // Naming the file after the random folder makes each run's download name distinct. The
            // name does not end in .htm or .html, so it is not taken for a page.
            browser.Navigate(write(Path.GetFileName(folder) + ".zip", "zip"));
            return events;
        }

        void assertCompleted(List<MyWebBrowser.DownloadEventArgs> events)
        {
            Assert.Equal(2, events.Count);
            Assert.Equal(MyWebBrowser.DownloadState.Start, events[0].State);
            Assert.Equal(MyWebBrowser.DownloadState.Completed, events[1].State);
            Assert.Equal(events[0].Path, events[1].Path);
            Assert.Equal("zip", File.ReadAllText(events[1].Path));
        }

        [Fact]
        public void EdgeDownloads()
        {
            List<MyWebBrowser.DownloadEventArgs> events = download(true);
            // A cancelled download raises only the start event and leaves no file.
            Assert.Single(events);
            Assert.False(File.Exists(events[0].Path));

            assertCompleted(download(false));

            // The setting is static, so the finally block restores null for the tests that follow.
            MyWebBrowser.sUserDataPath = Path.Combine(folder, "data");
            try
            {
                events = download(false);
            }
            finally
            {
                MyWebBrowser.sUserDataPath = null;
            }
            // The folder can only exist if initialisation created it from the setting.
            Assert.True(Directory.Exists(Path.Combine(folder, "data")));
            assertCompleted(events);
        }

        [Fact]
        public void LegacyEngine()
        {
            MyWebBrowser browser = new MyWebBrowser();
            browser.initLegacyWebBrowser();
            browser.Navigate(write("a.html", "<title>First</title>"));
            string name = Path.GetFileName(folder) + ".exe";
            // The key should hold a DWORD of 0x2AF9 under the given executable name and nothing
            // under the test process's name. The test value is deleted afterwards.
            using (RegistryKey key = MyWebBrowser.createRegistry(name))
            {
                Assert.Null(key.GetValue(Process.GetCurrentProcess().ProcessName + ".exe"));
                Assert.Equal(0x2AF9, key.GetValue(name));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind(name));
                key.DeleteValue(name);
            }
        }
    }
}
