/*
 * Starts the browser host process: marks it DPI aware, routes unhandled exceptions to one fatal
 * path, parses the command line and runs the main form. Fatal errors are written to standard
 * error, sent to the parent window when one was given, and end the run through ErrorExit, which
 * cleans up the browser first.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace BrowserEdgeServer
{
    static class Program
    {
        private static MainForm mainForm;
        public static ProgramArguments RunArguments = new ProgramArguments();
        
        [STAThread]
        static void Main()
        {
            System.Diagnostics.Debug.WriteLine("Main");
            Win32.SetProcessDPIAware();

            Application.ThreadException += new ThreadExceptionEventHandler(ThreadExceptionEventHandler);
            // CatchException sends UI-thread exceptions to ThreadException; exceptions on other
            // threads reach the AppDomain handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += AppExceptionEventHandler;

            System.Diagnostics.Debug.WriteLine("Parsing arguments");
            // When parsing fails no form is created and Main returns.
            if (RunArguments.ParseArguments(Environment.GetCommandLineArgs())){
                try{
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    mainForm = new MainForm(RunArguments);
                    Application.Run(mainForm);
                    Console.WriteLine("App finishes");
                }catch (Exception err) {
                    OnFatalError(err);
                }           
            }
            
        }

        static void ThreadExceptionEventHandler(object sender, ThreadExceptionEventArgs e)
        {
            OnFatalError(e.Exception);
        }

        static void AppExceptionEventHandler(object sender, UnhandledExceptionEventArgs e)
        {
            OnFatalError(e.ExceptionObject);
        }

        static void OnFatalError(object err)
        {
            string msg = "browser host error " + err.ToString();
            Console.Error.WriteLine(msg);
            if (RunArguments.ParentWindow != IntPtr.Zero)
            {
                Win32.SendHostErrorMessage(RunArguments.ParentWindow, msg);
            }
            ErrorExit(msg);
        }

        public static void ErrorExit(string error)
        {
            // mainForm is still null when the failure happens before the form is built.
            if (mainForm!=null) { 
                mainForm.CleanupHostProcess(); 
            }
            Console.Error.WriteLine(error);
            if (RunArguments.isStandaloneDisplay){
                Win32.MessageBox(IntPtr.Zero, error, "Browser Control Error", 0x30);
            }
            // Exit code -1 marks the failure; Application.Exit ends the message loop.
            Environment.ExitCode = -1;
            Application.Exit();
        }


    }
}
