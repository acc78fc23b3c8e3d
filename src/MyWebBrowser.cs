/*
 * Hosts a web page in either a WebView2 control or a legacy WebBrowser control, depending on which
 * init method the caller runs, and forwards Navigate, Back, Scroll and DocumentTitle to whichever
 * control exists (both, if both were created). WebView2 download notifications become
 * DownloadEventArgs and are raised through DownloadStarting and DownloadStateChanged. Download
 * handlers must be subscribed before WebView2 core initialization completes, because the hookup is
 * decided only at that moment.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace EdgeBrowserControl
{
    public partial class MyWebBrowser : UserControl
    {
        WebView2 webView2 = null;
        WebBrowser webViewLegacy = null;
        /// <summary>
        /// Static, so it is shared by every instance; it is read only in initEdgeWebView and must
        /// be set before that call to choose a user data folder.
        /// </summary>
        public static string sUserDataPath = null;
        public enum DownloadState
        {
            Unknown = -1,
            Start = 0,
            InProgress = 1,
            Interrupted = 2,
            Completed = 3
        }

        public class DownloadEventArgs
        {
            public string Path { get; private set; }
            public DownloadState State { get; protected set; }
            /// <summary>
            /// State is left at its default value of 0, which is Start, until a subclass or the
            /// other constructor assigns it.
            /// </summary>
            protected DownloadEventArgs(string inPath)
            {
                this.Path= inPath;
            }
            /// <summary>
            /// WebView2 states with no mapping here become Unknown.
            /// </summary>
            public DownloadEventArgs(CoreWebView2DownloadOperation e) : this(e.ResultFilePath)
            {
                switch (e.State)
                {
                    case CoreWebView2DownloadState.InProgress: { this.State = DownloadState.InProgress; break; }
                    case CoreWebView2DownloadState.Interrupted: { this.State = DownloadState.Interrupted; break; }
                    case CoreWebView2DownloadState.Completed: { this.State = DownloadState.Completed; break; }
                    default: { this.State = DownloadState.Unknown; break; }
                }
            }
        }

        public class DownloadStartEventArgs : DownloadEventArgs
        {
            /// <summary>
            /// A DownloadStarting handler sets this to true to cancel the WebView2 download.
            /// </summary>
            public bool Cancel { get; set; }
            public DownloadStartEventArgs(CoreWebView2DownloadStartingEventArgs e) : base(e.ResultFilePath)
            {
                this.State = DownloadState.Start;
            }
        }

        public MyWebBrowser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both events are typed with DownloadEventArgs, but DownloadStarting receives a
        /// DownloadStartEventArgs, so handlers must cast it to reach Cancel.
        /// </summary>
        public event EventHandler<DownloadEventArgs> DownloadStarting;
        public event EventHandler<DownloadEventArgs> DownloadStateChanged;

        /// <summary>
        /// Creates or opens the per-user key and writes a DWORD value named keyValue; the caller
        /// owns the returned key and must dispose it.
        /// </summary>
        static public Microsoft.Win32.RegistryKey createRegistry(string keyValue)
        {
            RegistryKey fbe = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION");
            fbe.SetValue(keyValue, 0x2AF9, RegistryValueKind.DWord);
            return fbe;
        }
        public void initLegacyWebBrowser()
        {
            webViewLegacy = new WebBrowser();
            webViewLegacy.Dock = DockStyle.Fill;
            this.Controls.Add(webViewLegacy);
            // BringToFront places this control above any control added earlier, such as a
            // WebView2.
            webViewLegacy.BringToFront();
            webViewLegacy.ScriptErrorsSuppressed = true;
        }
        void deleteRegistry(Microsoft.Win32.RegistryKey key, string keyValue)
        {
            key.DeleteValue(keyValue);
        }

        /// <summary>
        /// Because the method is async void, the caller cannot await it or catch failures from
        /// environment creation.
        /// </summary>
        public async void initEdgeWebView()
        {
            webView2 = new WebView2();
            webView2.CoreWebView2InitializationCompleted += WebView2_CoreWebView2InitializationCompleted;
            webView2.Dock = DockStyle.Fill;
            webView2.Tag = this;
            this.Controls.Add(webView2);
            webView2.BringToFront();

            // Without a path, this method starts no explicit core initialization.
            if (sUserDataPath != null)
            {
                await webView2.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, sUserDataPath));
            }
        }

        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // With no subscribers, the method returns early and the download proceeds untouched.
            if(this.DownloadStarting == null && this.DownloadStateChanged == null)
                return;   
 
            DownloadStartEventArgs startArgs = new DownloadStartEventArgs(e);
            DownloadStarting?.Invoke(this, startArgs);
            if (startArgs.Cancel)
            {
                e.Cancel = true;
                return;
            }
            // The handler is attached to each download operation separately.
            if (DownloadStateChanged!= null)
                e.DownloadOperation.StateChanged += DownloadOperation_StateChanged;
        }

        private void DownloadOperation_StateChanged(object sender, object e)
        {
            if (sender is CoreWebView2DownloadOperation downloadOperation)
            {
                // New args are built on every change, so each one reads the operation's current
                // State and ResultFilePath.
                DownloadStateChanged?.Invoke(this, new DownloadEventArgs(downloadOperation));
            }
        }

        private void WebView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (webView2.CoreWebView2 != null)
            {
                // Handlers added after this point never receive downloads.
                if (DownloadStarting != null || DownloadStateChanged != null)
                {
                    webView2.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
                }
            }
        }

        public void Navigate(string url)
        {

            Uri uri;
            // A relative string such as "page.html" fails TryCreate and is ignored without any
            // error.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {

                if (webView2 != null)
                    webView2.Source = uri;

                // The registry value is named after the executable, for example "App.exe".
                string fileName = Process.GetCurrentProcess().ProcessName + ".exe";
                if (webViewLegacy != null)
                {
                    // The value exists only for the duration of the legacy Navigate call; it is
                    // deleted afterwards, and the key is disposed by the using block.
                    using (Microsoft.Win32.RegistryKey regKey = createRegistry(fileName))
                    {
                        webViewLegacy.Navigate(uri);
                        deleteRegistry(regKey, fileName);
                    }
                }
            }
        }
        public void Back()
        {
            webView2?.GoBack();
            webViewLegacy?.GoBack();
        }
        public void Scroll(int scrollY)
        {
            // For example, scrollY = -120 yields "scrollBy(0,-120);".
            webView2?.ExecuteScriptAsync("scrollBy(0," + scrollY + ");");
            webViewLegacy?.Navigate("javascript:scrollBy(0," + scrollY + ");");
        }
        public System.Object InvokeScript(String scriptName)
        {
            // Only the legacy control is used, so the result is null when only WebView2 exists.
            return  webViewLegacy?.Document?.InvokeScript(scriptName);
      
        }
        public string DocumentTitle
        {
            get
            {
                // WebView2 takes priority once its core exists; otherwise the legacy title is
                // used, or "" when neither control exists.
                return webView2?.CoreWebView2 != null ? webView2.CoreWebView2.DocumentTitle :
                webViewLegacy != null ? webViewLegacy.DocumentTitle : "";
            }
        }
    }
}
