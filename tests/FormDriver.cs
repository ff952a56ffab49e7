using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one message loop and the static RunArguments: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrowserEdgeServer.Tests
{
    /// <summary>
    /// Starts the main form as Program.Main does and works its controls as a user would.
    /// </summary>
    sealed class FormDriver : IDisposable
    {
        public readonly MainForm Form;
        public readonly string PageDirectory;

        public FormDriver(params string[] options)
        {
            PageDirectory = Path.Combine(Path.GetTempPath(), "browser-edge-server-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(PageDirectory);
            var arguments = new ProgramArguments();
            Assert.True(arguments.ParseArguments(new[] { "browser-edge-server.exe", "--test" }.Concat(options).ToArray()));
            Form = new MainForm(arguments);
            Form.Show();
        }

        public string WritePage(string name, string html)
        {
            string path = Path.Combine(PageDirectory, name);
            File.WriteAllText(path, html);
            return path;
        }

        /// <summary>The legacy engine's control: its Text is what it was given.</summary>
        public Microsoft.Toolkit.Forms.UI.Controls.WebView Browser => Find<Microsoft.Toolkit.Forms.UI.Controls.WebView>(Form).Single();

        /// <summary>The debug console's controls: the URL box, the read-only log, a button by its text.</summary>
        Form DebugConsole => Application.OpenForms.Cast<Form>().Single(f => f != Form);
        public TextBox DebugUrlBox => Find<TextBox>(DebugConsole).First(box => !box.ReadOnly);
        public TextBox DebugLog => Find<TextBox>(DebugConsole).Single(box => box.ReadOnly);
        public Button DebugButton(string text) => Find<Button>(DebugConsole).Single(b => b.Text == text);

        public static IEnumerable<T> Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match)
                {
                    yield return match;
                }
                foreach (T inner in Find<T>(child))
                {
                    yield return inner;
                }
            }
        }

        public static void PressEnter(TextBox box)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        /// <summary>Types the text into the box key by key, as WM_CHAR messages.</summary>
        public static void Type(TextBox box, string text)
        {
            MethodInfo wndProc = typeof(TextBox).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char key in text)
            {
                wndProc.Invoke(box, new object[] { Message.Create(box.Handle, 0x0102, (IntPtr)key, IntPtr.Zero) });
            }
        }

        /// <summary>Runs the message loop until the condition holds; false after five seconds.</summary>
        public static bool PumpUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > 5000)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Whether the process has ended, or no longer exists.</summary>
        public static bool IsGone(int processId)
        {
            try
            {
                return Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        public void Dispose()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                open.Close();
                open.Dispose();
            }
            Directory.Delete(PageDirectory, true);
        }
    }
}
