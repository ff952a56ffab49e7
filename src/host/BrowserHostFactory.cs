/*
 * Picks the browser implementation: WebView2 when its runtime reports a version and the legacy
 * host was not forced, otherwise the legacy host. Fault hosts are created here too.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows.Forms;

namespace BrowserEdgeServer.host
{
    public class BrowserHostFactory
    {
        public static IWebViewHost CreateBrowser(Form form, Action<string> LogDebug, string dataDirectory, bool forceOld)
        {
            if (HasWebView2() && !forceOld)
            {
                return new WebView2Host(form, LogDebug, dataDirectory);
            }
            return new OldWebViewHost(form, LogDebug);
        }

        static bool HasWebView2()
        {
            return !String.IsNullOrEmpty(GetWebView2Version());
        }

        static string GetWebView2Version()
        {
            // The version query throws when no runtime is installed; any exception counts as no
            // WebView2.
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static IWebViewHost CreateFaultHost(string errorStr)
        {
            return new WebViewFaultHost(errorStr);
        }
        
    }
}
