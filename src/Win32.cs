using System;
using System.Runtime.InteropServices;

namespace BrowserEdgeServer
{
    /// <summary>
    /// user32.dll imports and the private messages traded with the owner window, all in the
    /// WM_APP range: host-init, host-ready and the error text go to the owner, client-ready,
    /// client-closing and show-browser come from it.
    /// </summary>
    static class Win32
    {
        public const int WM_COPYDATA = 0x004A;
        public const int WM_APP = 0x8000;
        /// <summary>To the owner: wParam the form's handle, lParam the page process id.</summary>
        public const int WM_BROWSER_HOST_INIT = WM_APP + 1;
        /// <summary>To the owner: the browser and the owner are both ready.</summary>
        public const int WM_BROWSER_HOST_READY = WM_APP + 2;
        public const int WM_BROWSER_CLIENT_READY = WM_APP + 3;
        public const int WM_BROWSER_CLIENT_CLOSING = WM_APP + 4;
        /// <summary>From the owner: nonzero wParam shows the browser, zero hides it.</summary>
        public const int WM_BROWSER_CLIENT_SHOW_BROWSER = WM_APP + 5;

        [StructLayout(LayoutKind.Sequential)]
        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        public static void PostHostInitMessage(IntPtr owner, IntPtr hwnd, IntPtr processHandle)
        {
            PostMessage(owner, WM_BROWSER_HOST_INIT, hwnd, processHandle);
        }

        public static void PostHostReadyMessage(IntPtr owner)
        {
            PostMessage(owner, WM_BROWSER_HOST_READY, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Sends the text as UTF-16 with its terminating zero; returns once the owner has it.
        /// </summary>
        public static void SendHostErrorMessage(IntPtr owner, string text)
        {
            var data = new COPYDATASTRUCT()
            {
                cbData = (text.Length + 1) * 2,
                lpData = Marshal.StringToHGlobalUni(text)
            };
            try
            {
                SendMessage(owner, WM_COPYDATA, IntPtr.Zero, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(data.lpData);
            }
        }
    }
}
