// Stands in for the Edge WebView2 runtime and its SDK where they are missing: only what MyWebBrowser calls.
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
    }

    public enum CoreWebView2DownloadState
    {
        InProgress,
        Interrupted,
        Completed
    }

    public class CoreWebView2DownloadOperation
    {
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object> StateChanged;

        internal void SetState(CoreWebView2DownloadState state)
        {
            State = state;
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
    }

    public class CoreWebView2
    {
        // The titles of the pages shown, the current one on top.
        Stack<string> history = new Stack<string>();

        public string DocumentTitle { get { return history.Count > 0 ? history.Peek() : ""; } }
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        /// <summary>
        /// The runtime loads pages asynchronously and renders them. This stub instead fetches the
        /// whole resource before returning and only reads an HTML page's title, which is empty when
        /// there is no title tag. Anything else is saved as a download.
        /// </summary>
        internal void Navigate(Uri uri)
        {
            using (WebClient client = new WebClient())
            {
                byte[] data = client.DownloadData(uri);
                string name = Path.GetFileName(uri.LocalPath);
                string type = client.ResponseHeaders?["Content-Type"] ?? "";
                if (type.StartsWith("text/html") || Regex.IsMatch(name, @"\.html?$", RegexOptions.IgnoreCase))
                {
                    Match title = Regex.Match(Encoding.UTF8.GetString(data), "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    history.Push(title.Groups[1].Value);
                }
                else
                {
                    Download(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name), data);
                }
            }
        }

        /// <summary>
        /// The runtime reports InProgress first, but here the state goes straight to Completed, or
        /// to Interrupted when writing fails.
        /// </summary>
        void Download(string path, byte[] data)
        {
            CoreWebView2DownloadOperation operation = new CoreWebView2DownloadOperation { ResultFilePath = path };
            CoreWebView2DownloadStartingEventArgs e = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = path, DownloadOperation = operation };
            DownloadStarting?.Invoke(this, e);
            if (e.Cancel)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
                operation.SetState(CoreWebView2DownloadState.Completed);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                operation.SetState(CoreWebView2DownloadState.Interrupted);
            }
        }

        /// <summary>
        /// The runtime navigates back through real history. This stub only drops the top title,
        /// never reloads, and never drops the first page.
        /// </summary>
        internal void GoBack()
        {
            if (history.Count > 1)
                history.Pop();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        /// <summary>
        /// Creates the core once and, as the runtime does, raises CoreWebView2InitializationCompleted
        /// before the returned task completes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                if (environment?.UserDataFolder != null)
                    Directory.CreateDirectory(environment.UserDataFolder);
                CoreWebView2 = new CoreWebView2();
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            }
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                EnsureCoreWebView2Async(null);
                CoreWebView2.Navigate(source = value);
            }
        }

        public void GoBack()
        {
            CoreWebView2?.GoBack();
        }

        // There is no script engine behind this stand-in: the script is not run.
        public Task<string> ExecuteScriptAsync(string script)
        {
            return Task.FromResult<string>(null);
        }
    }
}
