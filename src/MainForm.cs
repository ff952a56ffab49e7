/*
 * Hosts a browser view in a form that either stays hidden off screen for a parent window or, in
 * standalone display, shows with an address bar. The constructor builds the view through the
 * factory, loads the startup address and posts an init message to the parent. Readiness is a
 * two-sided handshake: the parent's ready message and the view's first hidden content load each
 * set a flag, and whichever arrives second posts the ready reply. A one-second timer ends the run
 * when the parent window disappears, and closing swaps the view for a fault host.
 */
using BrowserEdgeServer.host;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrowserEdgeServer
{
    public class MainForm : Form
    {
        /// <summary>
        /// Created only for the debug console; other uses check it for null or are reached only
        /// through its events.
        /// </summary>
        private readonly DebugForm debugForm;
        /// <summary>
        /// Both flags must be set before PostBrowserReady posts anything; they may be set in either
        /// order.
        /// </summary>
        private bool isBrowserReady;
        private bool isClientReady;
        private IWebViewHost webView;
        private AddressBar AddressBar;
        /// <summary>
        /// Static, so each new form overwrites it; SetFormStyles and ShowWithoutActivation read it.
        /// </summary>
        private static ProgramArguments RunArguments;
        private bool isBrowserCleanedUp;
        /// <summary>
        /// Set by the first content load seen while the view is hidden, so the delayed ready step
        /// is scheduled once.
        /// </summary>
        private bool isInitialized;
        private string lastError = "";
        private IntPtr ParentWindow = IntPtr.Zero;
        /// <summary>
        /// Updated only after a navigation call returns without throwing.
        /// </summary>
        private string navigatedUrl = "";

        /// <summary>
        /// Wait between the first hidden content load and marking the browser ready.
        /// </summary>
        private const int POST_BROWSER_READY_DELAY_MS = 64;


        public MainForm(ProgramArguments arguments){
            RunArguments = arguments;
            ParentWindow = RunArguments.ParentWindow;
            System.Diagnostics.Debug.WriteLine("form is initializing");
            if (RunArguments.isDebugConsole){
                debugForm = new DebugForm();
                debugForm.Show();
                debugForm.LoadUrl += DebugForm_LoadUrl;
                // The lambda reads webView only when the event fires, so it works even though the
                // view is created later in this constructor.
                debugForm.ToggleVisible += (s, e) => webView.Visible = !webView.Visible;
            }
            // Called before and after the designer setup; the second call re-applies position and
            // size over the values InitializeComponent sets.
            SetFormStyles();
            InitializeComponent();
            SetFormStyles();
            InitializeWebControls();
            AddDebugText("cur dir=" + AppContext.BaseDirectory);
            AddDebugText("browser created: " + webView.BrowserVersion);
            // Reading Handle creates the window handle if it does not exist yet.
            AddDebugText("hwnd=0x" + this.Handle.ToString("X8") + " parent 0x" + ParentWindow.ToString("X8"));
            AddDebugText("webHwnd=0x" + webView.Handle.ToString("X8"));
            if (RunArguments.StartupUrl.Length > 0){
                navigate(RunArguments.StartupUrl);
            }
            // Runs with no parent skip the init message; otherwise the parent gets this form's
            // handle and the view's process handle, which is zero for the WebView2 host.
            if (ParentWindow != IntPtr.Zero)
            {
                Win32.PostHostInitMessage(ParentWindow, this.Handle, webView.ProcessHandle);
            }
        }


        private void SetFormStyles()
        {
            SuspendLayout();
            // Embedded mode is minimized, off screen and out of the taskbar, with black as the
            // transparency key; test and standalone runs get a visible 800x600 window at 300,100.
            if (!RunArguments.IsTestRun && !RunArguments.isStandaloneDisplay){
                BackColor = System.Drawing.Color.Black;
                TransparencyKey = BackColor;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.FixedSingle;
                WindowState = FormWindowState.Minimized;
                this.Left = -500;
                this.Top = -500;
            } else{
                this.Left = 300;
                this.Top = 100;
                this.Width = 800;
                this.Height = 600;
            }
            ResumeLayout(false);
        }


        private void InitializeWebControls()
        {
            SuspendLayout();
            webView = CreateWebView(this);
            webView.ContentLoading += WebView_ContentLoading;
            // Inspect is wired only when the host supports it; the legacy host reports false.
            if (debugForm != null && webView.IsInspectSupported) {
                debugForm.ToggleInspect += (s, e) => webView.Inspect();
                debugForm.InspectEnabled = true;
            }
            // Enter in the address bar goes through navigate, so bare paths reach the file branch
            // there.
            if (RunArguments.isStandaloneDisplay)
            {
                AddressBar = new AddressBar()
                {
                    Dock = DockStyle.Top
                };
                Controls.Add(AddressBar);

                AddressBar.OnFocusBrowser += () => webView?.BrowserControl?.Focus();
                AddressBar.OnTextEntered += (address) => navigate(address);
                AddressBar.OnReload += () => webView?.Reload();
            }
            ResumeLayout(false);
        }

        private IWebViewHost CreateWebView(Form form)
        {
            AddDebugText("Force old browser: "+ RunArguments.IsForceOldBrowser);
            return BrowserHostFactory.CreateBrowser(this, (logLine) => { AddDebugText(logLine);}, RunArguments.DataDirectory, RunArguments.IsForceOldBrowser);
        }


        protected override bool ShowWithoutActivation
        {
            // Test runs activate normally; all other runs show without taking focus.
            get { return (!RunArguments.IsTestRun);}
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                // Reads Program.RunArguments, the same object Program passes to the constructor
                // and sets before the form exists.
                if (!Program.RunArguments.IsTestRun)
                {
                    // WS_EX_NOACTIVATE = 0x08000000
                    // WS_EX_LAYERED = 0x00080000
                    // WS_EX_NOPARENTNOTIFY = 0x00000004
                    createParams.ExStyle |= 0x08000000 | 0x00080000 | 0x00000004;
                }
                return createParams;
            }
        }

        private void navigate(string url){
            try{
                AddDebugText("navigating to " + url);
                // Local files are read here and handed over as markup instead of being navigated
                // to; any query or fragment is split off first.
                if (url.StartsWith("file://"))
                {
                    string filepath = url.Substring("file://".Length);
                    int queryPos = filepath.LastIndexOf('?');
                    if (queryPos < 0)
                    {
                        queryPos = filepath.LastIndexOf('#');
                    }
                    string content;

                    if (queryPos > 4)
                    {
                        string query = filepath.Substring(queryPos);
                        filepath = filepath.Substring(0, queryPos);
                        AddDebugText("loading file " + filepath + ", query=" + query);

                        content = File.ReadAllText(filepath);
                        // A bare '?' or '#' injects nothing. Every head tag the pattern matches is
                        // replaced by a plain <head> plus the script, so any attributes on it are
                        // dropped.
                        if (query.Length > 1)
                        {
                            // Inserts a script right after the head tag that sets
                            // window.location.embedSearch, e.g. "?id=3" becomes embedSearch
                            // ='?id=3'. The query is escaped as a script string, and its '$' kept
                            // from the replacement's substitutions.
                            content = Regex.Replace(content,
                                "<\\s*head[^>]*>",
                                "<head><script>window.location.embedSearch ='" + System.Web.HttpUtility.JavaScriptStringEncode(query).Replace("$", "$$") + "';</script>");
                        }
                    }
                    else
                    {
                        content = File.ReadAllText(filepath);
                    }
                    webView.NavigateToString(content);
                }
                else
                {
                    // Other schemes go straight to the host.
                    webView.Navigate(url);
                }
                navigatedUrl = url;
            }catch(Exception e){
                // Failures, including a missing file or a closed host, are logged and stored
                // instead of rethrown; standalone runs also show a dialog.
                SetError(e?.ToString() ?? "");
                if (RunArguments.isStandaloneDisplay){
                    System.Windows.Forms.MessageBox.Show(e.Message + " \n" + url,
                                "Browser Error", MessageBoxButtons.OK);
                }
            }
            // The debug URL box is updated even when navigation failed.
            if (debugForm != null)
            {
                debugForm.UrlText = url;
            }
        }

        /// <summary>
        /// Handles the three custom messages from the parent; all other messages go to the base
        /// handler.
        /// </summary>
        protected override void WndProc(ref Message m){
            switch (m.Msg)
            {
                case Win32.WM_BROWSER_CLIENT_READY:
                    isClientReady = true;
                    PostBrowserReady();
                    AddDebugText("WM_BROWSER_CLIENT_READY received");
                    break;
                case Win32.WM_BROWSER_CLIENT_CLOSING:
                    webView.Visible = false;
                    AddDebugText("WM_BROWSER_CLIENT_CLOSING received");
                    break;
                case Win32.WM_BROWSER_CLIENT_SHOW_BROWSER:
                    // A nonzero WParam shows the view and zero hides it.
                    webView.Visible = (m.WParam.ToInt32() != 0);
                    AddDebugText("WM_BROWSER_CLIENT_SHOW_BROWSER received");
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// Called from both sides of the handshake, so whichever side becomes ready second sends
        /// the message.
        /// </summary>
        private void PostBrowserReady(){
            if (isClientReady && isBrowserReady){
                AddDebugText("PostBrowserReady");
                Win32.PostHostReadyMessage(ParentWindow);
            }
        }

        private void SetError(string msg)
        {
            lastError = msg;
            AddDebugText("ERROR: " + msg);
        }

        /// <summary>
        /// Writes to the debugger output and, when it exists, to the debug console.
        /// </summary>
        private void AddDebugText(string msg){
            System.Diagnostics.Debug.WriteLine(msg);
            if (debugForm != null) {
                debugForm.AddDebugText(msg);
            }
        }

        /// <summary>
        /// Runs every second; when the parent window no longer exists, except in test runs, it
        /// closes the form and exits with an error.
        /// </summary>
        private void monitorTimer_Tick(object sender, EventArgs e){
            if (!Win32.IsWindow(ParentWindow) && !RunArguments.IsTestRun) {
                Close();
                Program.ErrorExit("owner window destroyed");
            }
        }

        private void DebugForm_LoadUrl(object sender, EventArgs e)
        {
            navigate(debugForm.UrlText);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Console.WriteLine("Form Closing");
            if (!RunArguments.isStandaloneDisplay){
                webView.Visible = false;
            }
            CleanupHostProcess();
        }

        /// <summary>
        /// Both closing events call cleanup; the guard flag turns the second call into a no-op.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            CleanupHostProcess();
        }

        // this may happen before Dispose is called, due to process cleanup order
        public void CleanupHostProcess()
        {
            // After cleanup the view is a fault host: later navigations throw errors that navigate
            // catches, and Visible writes are ignored.
            if (!isBrowserCleanedUp){
                isBrowserCleanedUp = true;
                webView.Visible = false;
                webView.Cleanup();
                webView = BrowserHostFactory.CreateFaultHost("instance is closed");
            }
        }

        private void WebView_ContentLoading(object sender, string uri){
            // Only the first load seen while the view is hidden starts the ready step; a load
            // while the view is visible leaves the flag clear, so a later hidden load can still
            // start it.
            if (!isInitialized && !webView.Visible)
            {
                isInitialized = true;
                /*
                 * As of 2024-09-30
                    probably not ready yet even if ContentLoading is called on webView
                    onContentLoading is called when web site loading has already started
                    - web sites can't respond to API messages
                    - to make web site react, it should be open in new window

                    call PostBrowserready after timer or animation frame correspodingly
                    after ContentLoading is occured instead of OnDomContentLoaded
                    if it's too early - application got stucked
                */
                InvokeUiLater(POST_BROWSER_READY_DELAY_MS, () => {
                    try
                    {
                        isBrowserReady = true;
                        PostBrowserReady();
                        AddDebugText("WebView show");
                    }
                    catch (Exception inner) { Console.WriteLine("PostBrowserReady error " + inner?.ToString()); }
                });
            }
            // Posted with zero delay, so the address bar changes on the UI thread through the
            // message loop rather than inside this handler.
            InvokeUiLater(0, () => {
                if (AddressBar != null) {
                    AddressBar.SetAddressText(uri);
                }
            });
        }

        /// <summary>
        /// Runs the callback on the form's UI thread, posted through its message loop, after the
        /// delay; a negative delay does nothing.
        /// </summary>
        void InvokeUiLater(int delay, Action callback) {
            if (delay >= 0) {
                System.Threading.Timer timer = null;
                // The timer fires on a pool thread; it disposes itself and marshals the callback
                // to the UI thread with BeginInvoke.
                timer = new System.Threading.Timer((obj) => {
                    timer.Dispose();
                    BeginInvoke(callback);
                }, null, Timeout.Infinite, Timeout.Infinite);
                // Started only once assigned, so the callback never sees the local still null.
                timer.Change(delay, Timeout.Infinite);
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer monitorTimer;
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.monitorTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // monitorTimer
            // 
            this.monitorTimer.Enabled = true;
            this.monitorTimer.Interval = 1000;
            this.monitorTimer.Tick += new System.EventHandler(this.monitorTimer_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(334, 199);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Signage Browser";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);

        }

        #endregion



    }
}
