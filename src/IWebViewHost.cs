/*
 * Defines the browser contract the main form works through, so a WebView2 host, a legacy host or a
 * closed-instance host can be swapped without changing the form; ContentLoading reports the
 * address of content that has started loading.
 */
using System;
using System.Windows.Forms;

namespace BrowserEdgeServer
{
    public delegate void ContentLoadingHandler(object sender, string uri);

    public interface IWebViewHost
    {
        event ContentLoadingHandler ContentLoading;

        Control BrowserControl { get; }
        bool Visible { get; set; }

        IntPtr Handle { get; }
        uint ProcessId { get; }
        bool IsInspectSupported { get; }
        string BrowserVersion { get; }
        IntPtr ProcessHandle { get; }
        void NavigateToString(string content);
        void Navigate(string url);
        void Reload();
        void Cleanup();
        void Inspect();
    };
}
