// Stand-in for the legacy web control (Microsoft.Toolkit.Forms.UI.Controls.WebView), a renderer
// that is not served for this platform. It renders nothing: it shows the HTML source or the
// address it was given as plain text, raises the page-load events later from the message loop,
// and runs a separate child process as its page process. Only the members OldWebViewHost uses.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    public class WebViewControlProcess
    {
        internal WebViewControlProcess(uint processId)
        {
            ProcessId = processId;
        }

        public uint ProcessId { get; }
    }

    public class WebViewControlNavigationStartingEventArgs : EventArgs
    {
        internal WebViewControlNavigationStartingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebViewControlContentLoadingEventArgs : EventArgs
    {
        internal WebViewControlContentLoadingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebViewControlDOMContentLoadedEventArgs : EventArgs
    {
        internal WebViewControlDOMContentLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebViewControlNavigationCompletedEventArgs : EventArgs
    {
        internal WebViewControlNavigationCompletedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }
}

namespace Microsoft.Toolkit.Forms.UI.Controls
{
    public class WebView : Control, ISupportInitialize
    {
        /// <summary>
        /// A page load's events come this long after the Navigate call, from the message loop.
        /// </summary>
        private const int LOAD_DELAY_MS = 500;

        private readonly Timer loadTimer = new Timer() { Interval = LOAD_DELAY_MS };

        public event EventHandler<WebViewControlNavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<WebViewControlContentLoadingEventArgs> ContentLoading;
        public event EventHandler<WebViewControlDOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<WebViewControlNavigationCompletedEventArgs> NavigationCompleted;

        public bool IsPrivateNetworkClientServerCapabilityEnabled { get; set; }
        public bool IsScriptNotifyAllowed { get; set; }
        public Uri Source { get; private set; }
        public string Version => "0.0 stand-in";
        public WebViewControlProcess Process { get; }

        public WebView()
        {
            BackColor = Color.White;
            loadTimer.Tick += LoadTimer_Tick;
            // The page process lives until it is killed or this process ends.
            var pageProcess = System.Diagnostics.Process.Start(new ProcessStartInfo("tail",
                "-f /dev/null --pid=" + System.Diagnostics.Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false
            });
            Process = new WebViewControlProcess((uint)pageProcess.Id);
        }

        public void BeginInit() { }
        public void EndInit() { }

        public void Navigate(string url)
        {
            Load(new Uri(url), url);
        }

        public void NavigateToString(string content)
        {
            Load(new Uri("about:blank"), content);
        }

        private void Load(Uri source, string shown)
        {
            Source = source;
            Text = shown;
            Invalidate();
            loadTimer.Stop();
            loadTimer.Start();
        }

        private void LoadTimer_Tick(object sender, EventArgs e)
        {
            loadTimer.Stop();
            Uri uri = Source;
            NavigationStarting?.Invoke(this, new WebViewControlNavigationStartingEventArgs(uri));
            ContentLoading?.Invoke(this, new WebViewControlContentLoadingEventArgs(uri));
            DOMContentLoaded?.Invoke(this, new WebViewControlDOMContentLoadedEventArgs(uri));
            NavigationCompleted?.Invoke(this, new WebViewControlNavigationCompletedEventArgs(uri));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                loadTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
