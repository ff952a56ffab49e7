/*
 * Wraps the legacy toolkit WebView control behind IWebViewHost. The constructor adds the control
 * to the form so it fills it, and hooks navigation events that only log, except ContentLoading,
 * which is forwarded. It also looks up the control's separate host process, which Cleanup closes
 * and kills once.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Microsoft.Toolkit.Forms.UI.Controls;

namespace BrowserEdgeServer.host
{
    class OldWebViewHost : IWebViewHost
    {
        
        private Action<string> _LogDebug;

        private WebView webView;
        private Process webHostProcess;

        public OldWebViewHost(System.Windows.Forms.Form form, Action<string> LogDebug)
        {
            _LogDebug = LogDebug;

            // Configuration sits between BeginInit and EndInit, with the form's layout suspended,
            // so the control and the form apply it in one pass.
            webView = new WebView();
            ((ISupportInitialize)(webView)).BeginInit();
            form.SuspendLayout();
            webView.Dock = System.Windows.Forms.DockStyle.Fill;
            webView.IsPrivateNetworkClientServerCapabilityEnabled = true;
            webView.IsScriptNotifyAllowed = true;
            webView.Location = new System.Drawing.Point(0, 0);
            webView.MinimumSize = new System.Drawing.Size(20, 20);
            webView.Name = "webView";
            webView.Size = new System.Drawing.Size(334, 199);
            webView.TabIndex = 0;
            webView.ContentLoading += WebView_ContentLoading;
            webView.DOMContentLoaded += WebView_DOMContentLoaded;
            webView.NavigationCompleted += WebView_NavigationCompleted;
            webView.NavigationStarting += WebView_NavigationStarting;
            form.Controls.Add(webView);
            ((ISupportInitialize)(webView)).EndInit();
            form.ResumeLayout(false);
            
            try
            {
                // If the host process cannot be found, construction fails, and the exception
                // reaches the main form's constructor and Program's fatal error path.
                webHostProcess = Process.GetProcessById((int)webView.Process.ProcessId);
            }
            catch (Exception)
            {
                throw new Exception("cant obtain host process");
            }
        }

        public Control BrowserControl => webView;
        public bool Visible { get=> webView.Visible ; set => webView.Visible = value; }

        public IntPtr Handle => webView.Handle;

        public uint ProcessId => webView.Process.ProcessId;

        public IntPtr ProcessHandle => webHostProcess==null?IntPtr.Zero:new IntPtr(webHostProcess.Id);

        public event ContentLoadingHandler ContentLoading;

        /// <summary>
        /// False, so the main form never wires the debug console's inspect action to this host.
        /// </summary>
        public bool IsInspectSupported => false;
        public string BrowserVersion => "Edge HTML "+ webView.Version + " (legacy, install WebView2 on machine)";

        private void WebView_ContentLoading(object sender, WebViewControlContentLoadingEventArgs e)
        {
            LogDebugLine("webView_ContentLoading " + e.Uri);
            // A missing address is forwarded as an empty string.
            ContentLoading?.Invoke(this, e.Uri?.ToString() ?? "");
        }


        private void WebView_NavigationStarting(object sender, WebViewControlNavigationStartingEventArgs e)
        {
            LogDebugLine("webView_NavigationStarting " + e.Uri);
        }


        private void WebView_DOMContentLoaded(object sender, WebViewControlDOMContentLoadedEventArgs e)
        {
            LogDebugLine("webView_DOMContentLoaded " + e.Uri);
        }

        private void WebView_NavigationCompleted(object sender, WebViewControlNavigationCompletedEventArgs e)
        {
            LogDebugLine("webView_NavigationCompleted " + e.Uri);
        }

        private void LogDebugLine(string message){
            _LogDebug("[OldWebViewHost] " + message);
        }
 
        public void NavigateToString(string content)
        {
            webView.NavigateToString(content);
        }

        public void Navigate(string url)
        {
            webView.Navigate(url);
        }

        public void Cleanup()
        {
            LogDebugLine("============== Cleanup called" );
            // A null or already exited process skips everything, so repeated calls do nothing.
            if (webHostProcess != null && !webHostProcess.HasExited)
            {
                LogDebugLine("Cleanup process " + webView.Process.ProcessId);
                try
                {
                    // A normal close is tried first and Kill runs regardless; each step catches
                    // its own failure, so the other step still runs and the field is still
                    // cleared.
                    webHostProcess.CloseMainWindow();
                }
                catch (Exception err)
                {
                    Console.WriteLine("webHostProcess.Kill " + err?.ToString());
                }
                try
                {
                    webHostProcess.Kill();
                }
                catch (Exception err)
                {
                    Console.WriteLine("webHostProcess.Kill error " + err?.ToString());
                }
                webHostProcess = null;
            }
        }

        public void Inspect()
        {
            // pass
        }

        public void Reload()
        {
            // Reloads by navigating again to the current Source.
            Navigate(webView.Source.ToString());
        }
    }
}
