/*
 * Replaces a closed browser host. Navigation calls throw an exception naming the action and the
 * stored reason, e.g. 'Navigate error: instance is closed'. The other members return fixed values
 * and do nothing.
 */
using System;
using System.Windows.Forms;

namespace BrowserEdgeServer.host
{

    class WebViewFaultHost : IWebViewHost
    {
        string ErrorStr;

        public Control BrowserControl => null;

        /// <summary>
        /// Always false; writes are discarded, so callers can hide the view without checking which
        /// host they have.
        /// </summary>
        public bool Visible { get => false; set => _ = false; }

        public IntPtr Handle => IntPtr.Zero;

        public uint ProcessId => 0;
        public IntPtr ProcessHandle => IntPtr.Zero;

        public bool IsInspectSupported => false;

        public string BrowserVersion => "Error";

#pragma warning disable CS0067 // The event 'WebViewFaultHost.ContentLoading' is never used
        /// <summary>
        /// Never raised, so no content-loading handling happens after the swap.
        /// </summary>
        public event ContentLoadingHandler ContentLoading;
#pragma warning restore CS0067

        public WebViewFaultHost(string ErrorStr)
        {
            this.ErrorStr = ErrorStr;
        }

        private void ThrowBrowserError(string Label)
        {
            throw new Exception(Label + " error: " + ErrorStr);
        }

        public void NavigateToString(string content)
        {
            ThrowBrowserError("NavigateToString");
        }

        public void Navigate(string url)
        {
            ThrowBrowserError("Navigate");
        }

        public void Cleanup()
        {
            // pass
        }

        public void Inspect()
        {
            // pass
        }

        public void Reload()
        {
            // pass
        }
    }
}
