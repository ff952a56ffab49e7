/*
 * Wraps a WebView2 control behind IWebViewHost. The constructor sets WebView2 environment
 * variables and adds the control to the form, but the core browser is created lazily. Navigate and
 * NavigateToString run at once when the core browser is ready; otherwise they wait for a retried
 * initialization. Navigation ids from NavigationStarting are kept in a map so that ContentLoading,
 * which carries only the id, can report the address.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace BrowserEdgeServer.host
{
    class WebView2Host : IWebViewHost
    {
        private Action<string> _LogDebug;

        private WebView2 webView;

        const string WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS = "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS";
        const string WEBVIEW2_USER_DATA_FOLDER = "WEBVIEW2_USER_DATA_FOLDER";

        /// <summary>
        /// Set only after EnsureCoreWebView2Async succeeds; decides whether actions run directly or
        /// wait.
        /// </summary>
        bool isWebView2Initialized;
        
        public Control BrowserControl => webView;

        public bool Visible { get => webView.Visible; set => webView.Visible = value; }

        public IntPtr Handle => webView.Handle;

        /// <summary>
        /// Reports no process, so the parent receives a zero process handle.
        /// </summary>
        public uint ProcessId => 0;

        public IntPtr ProcessHandle => IntPtr.Zero;

        public bool IsInspectSupported => true;

        public string BrowserVersion
        {
            get
            {
                try
                {
                    return "Edge " + CoreWebView2Environment.GetAvailableBrowserVersionString();
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        public event ContentLoadingHandler ContentLoading;
        /// <summary>
        /// Filled by NavigationStarting, read by ContentLoading, and emptied per id by
        /// NavigationCompleted.
        /// </summary>
        private Dictionary<UInt64, string> UriByNavigationId = new Dictionary<UInt64, string>();

        public WebView2Host(Form form, Action<string> LogDebug, string dataDirectory)
        {
            _LogDebug = LogDebug;
            // Runs before the control is created, because WebView2 reads these variables when its
            // environment starts.
            SetupBrowserEnvironment(dataDirectory);
            
            webView = new WebView2();
            ((ISupportInitialize)webView).BeginInit();
            form.SuspendLayout();
            webView.Dock = DockStyle.Fill;
            webView.Location = new Point(0, 0);
            webView.MinimumSize = new Size(20, 20);
            webView.Name = "webView";
            webView.Size = new Size(334, 199);
            webView.TabIndex = 0;
            webView.ZoomFactor = 1;
            webView.ContentLoading += WebView_ContentLoading;
            webView.NavigationCompleted += WebView_NavigationCompleted;
            webView.NavigationStarting += WebView_NavigationStarting;
            form.Controls.Add(webView);
            ((ISupportInitialize)webView).EndInit();
            form.ResumeLayout(false);
        }


        void SetupBrowserEnvironment(string dataDirectory)
        {
            // An empty or null directory leaves the data folder variable untouched.
            if(!String.IsNullOrEmpty(dataDirectory)){
                LogDebugLine("browser data directory: " + dataDirectory);
                Environment.SetEnvironmentVariable(
                    WEBVIEW2_USER_DATA_FOLDER, 
                    dataDirectory);
            }
            // The autoplay switch is appended to any existing arguments, e.g. '--foo' becomes
            // '--foo --autoplay-policy=no-user-gesture-required'. The variable is process-wide, so
            // each construction appends it again.
            var env = Environment.GetEnvironmentVariable(WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS);
            if (String.IsNullOrEmpty(env))
            {
                env = "";
            }
            else
            {
                env += " ";
            }
            env += "--autoplay-policy=no-user-gesture-required";
            Environment.SetEnvironmentVariable(WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS, env);
        }

        private void WebView_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            string uri = GetUri(e.NavigationId);
            LogDebugLine("webView_ContentLoading " + uri);
            ContentLoading?.Invoke(this, uri);
        }

        private string GetUri(ulong navigationId)
        {
            string uri = "unknown";
            UriByNavigationId.TryGetValue(navigationId, out uri);
            return uri;
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            LogDebugLine("webView_NavigationStarting " + e.Uri);
            UriByNavigationId[e.NavigationId] = e.Uri;
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            LogDebugLine("webView_NavigationCompleted " + GetUri(e.NavigationId));
            UriByNavigationId.Remove(e.NavigationId);
        }


        private void LogDebugLine(string message){
            _LogDebug("[WebViewHost] " + message);
        }

        public void Navigate(string url)
        {
            LogDebugLine("Navigate "+ url);
            // Setting Source starts the navigation; new Uri throws on a malformed address.
            PerformBrowserAction(() => webView.Source = new Uri(url), "Navigate");
        }

        public void NavigateToString(string content)
        {
            PerformBrowserAction(() => webView.NavigateToString(content), "NavigateToString");
        }


        private void PerformBrowserAction(Action action, string label)
        {
            // Before initialization the call returns at once, and the action runs later when the
            // async path completes.
            if (isWebView2Initialized){
                action();
            }else{
                PerformBrowserActionInitialized(action, label);
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or see its completion.
        /// </summary>
        private async void PerformBrowserActionInitialized(Action action, string label)
        {
            LogDebugLine("waiting for browser initialization before " + label);
            await InitBrowser(label);
            LogDebugLine("browser initialized, performing " + label);
            action.Invoke();
        }

        private async Task InitBrowser(string label)
        {
            // Up to three stages: ten attempts 2 ms apart, then forty attempts 10 ms apart, then
            // one last attempt whose exception propagates. That is at most 51 calls to
            // EnsureCoreWebView2Async.
            var inited = await WaitForInitWebView2(10, 2);
            if (!inited){
                inited = await WaitForInitWebView2(40, 10);
                if(!inited){
                    await InitWebView2(true, 0);
                }
            }
        }

        private async Task<bool> WaitForInitWebView2(int iterationCount, int iterationDelay)
        {
            // Stops as soon as an attempt succeeds and returns whether any attempt did.
            for (int i = 1; i <= iterationCount && !isWebView2Initialized; i++)
            {
                await InitWebView2(false, iterationDelay);
            }
            return isWebView2Initialized;
        }

        private async Task InitWebView2(bool throwException, int delayOnErrorMs)
        {
            try
            {
                await webView.EnsureCoreWebView2Async();
                isWebView2Initialized = true;
            }
            catch (Exception err)
            {
                // Only the final attempt rethrows; earlier attempts wait delayOnErrorMs and report
                // failure through the unchanged flag.
                if (throwException)
                {
                    throw err;
                }
                await Task.Delay(delayOnErrorMs);
            }
        }

        public void Cleanup()
        {
            // pass
        }

        public void Inspect()
        {
            try
            {
                // CoreWebView2 is unavailable before initialization; the resulting exception is
                // swallowed.
                webView.CoreWebView2.OpenDevToolsWindow();
            }
            catch (Exception) { /* pass */ }
        }

        public void Reload()
        {
            webView.Reload();
        }

    }
}
