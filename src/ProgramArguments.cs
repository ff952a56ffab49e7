using System;
using System.Globalization;

namespace BrowserEdgeServer
{
    /// <summary>
    /// The command line: the owner's window handle, the start page and the run modes.
    /// </summary>
    public class ProgramArguments
    {
        const string USAGE = "usage: browser-edge-server [--parent HWND] [--url URL] [--data-dir DIR]"
            + " [--standalone] [--debug] [--test] [--force-old]";

        /// <summary>The owner's window; zero when run alone.</summary>
        public IntPtr ParentWindow { get; private set; } = IntPtr.Zero;
        public string StartupUrl { get; private set; } = "";
        /// <summary>The browser's data folder; empty leaves the engine's default.</summary>
        public string DataDirectory { get; private set; } = "";
        public bool isStandaloneDisplay { get; private set; }
        public bool isDebugConsole { get; private set; }
        public bool IsTestRun { get; private set; }
        public bool IsForceOldBrowser { get; private set; }

        /// <summary>
        /// args[0] is the program's path. Returns false, after the usage line on stderr, for an
        /// unknown option, a missing value or a parent handle that is not a number.
        /// </summary>
        public bool ParseArguments(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                string option = args[i];
                bool takesValue = option == "--parent" || option == "--url" || option == "--data-dir";
                if (takesValue && i + 1 >= args.Length)
                {
                    return Usage("missing value for " + option);
                }
                switch (option)
                {
                    case "--parent":
                        long handle;
                        string text = args[++i];
                        bool isNumber = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                            ? long.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out handle)
                            : long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out handle);
                        if (!isNumber)
                        {
                            return Usage("parent window is not a number: " + text);
                        }
                        ParentWindow = new IntPtr(handle);
                        break;
                    case "--url":
                        StartupUrl = args[++i];
                        break;
                    case "--data-dir":
                        DataDirectory = args[++i];
                        break;
                    case "--standalone":
                        isStandaloneDisplay = true;
                        break;
                    case "--debug":
                        isDebugConsole = true;
                        break;
                    case "--test":
                        IsTestRun = true;
                        break;
                    case "--force-old":
                        IsForceOldBrowser = true;
                        break;
                    default:
                        return Usage("unknown option " + option);
                }
            }
            return true;
        }

        static bool Usage(string problem)
        {
            Console.Error.WriteLine(problem + "; " + USAGE);
            return false;
        }
    }
}
