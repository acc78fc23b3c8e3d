/*
 * Hosts a docked MyWebBrowser in a form, picks its engine once the form is shown, then steps
 * through the command-line addresses on a one-second timer, printing page titles and download
 * events to the console.
 */
using System;
using System.Windows.Forms;

namespace EdgeBrowserControl.Example
{
    static class Program
    {
        /// <summary>
        /// Shows a MyWebBrowser on the engine named by args[0] ("edge" or "legacy") and, once a second,
        /// navigates to the next address of args, then goes back once and closes.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form();
            MyWebBrowser browser = new MyWebBrowser();
            browser.Dock = DockStyle.Fill;
            form.Controls.Add(browser);
            browser.DownloadStarting += Browser_Download;
            browser.DownloadStateChanged += Browser_Download;

            // Starts at 1 because args[0] names the engine; with args {"edge","a","b"}, ticks
            // navigate to a and b, go back when next is 3, and close when next is 4.
            int next = 1;
            Timer timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += (sender, e) =>
            {
                // Skips the first tick, when no navigation has started yet.
                if (next > 1)
                    Console.WriteLine("title: " + browser.DocumentTitle);
                if (next < args.Length)
                    browser.Navigate(args[next]);
                else if (next == args.Length)
                    browser.Back();
                else
                    form.Close();
                next++;
            };
            form.Shown += (sender, e) =>
            {
                // Any value other than "legacy" selects Edge.
                if (args[0] == "legacy")
                    browser.initLegacyWebBrowser();
                else
                    browser.initEdgeWebView();
                // The timer starts only after the engine's init call returns.
                timer.Start();
            };
            Application.Run(form);
        }

        /// <summary>
        /// Handles both download events with one handler.
        /// </summary>
        private static void Browser_Download(object sender, MyWebBrowser.DownloadEventArgs e)
        {
            Console.WriteLine("download " + e.State + " " + e.Path);
        }
    }
}
