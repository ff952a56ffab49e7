using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace BrowserEdgeServer.Tests
{
    /// <summary>
    /// The built program as an owner starts it: under the owner's stand-in, by window messages.
    /// </summary>
    public class EmbeddedHelperTests
    {
        [Fact]
        public void OwnerGetsInitThenReadyAndTheHelperExitsWhenTheOwnerWindowIsGone()
        {
            string binaries = AppContext.BaseDirectory;
            string owner = Path.GetFullPath(Path.Combine(binaries, "../../../../stubs/owner/owner"));
            string page = Path.Combine(Path.GetTempPath(), "embedded-" + Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(page, "<html><head></head><body>start page</body></html>");
            var start = new ProcessStartInfo(owner, "mono \"" + Path.Combine(binaries, "browser-edge-server.exe")
                + "\" --url \"file://" + page + "?id=4\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process ownerProcess = Process.Start(start))
            {
                try
                {
                    Match init = Regex.Match(ReadLineStartingWith(ownerProcess, "init"), @"^init hwnd=0x[0-9a-f]+ process=(\d+)$");
                    Assert.True(init.Success);
                    int pageProcessId = int.Parse(init.Groups[1].Value);
                    Assert.False(FormDriver.IsGone(pageProcessId));

                    ownerProcess.StandardInput.WriteLine("hide");
                    ownerProcess.StandardInput.WriteLine("ready");
                    ownerProcess.StandardInput.Flush();
                    Assert.Equal("ready", ReadLineStartingWith(ownerProcess, "ready"));

                    ownerProcess.StandardInput.WriteLine("quit");
                    ownerProcess.StandardInput.Flush();
                    Assert.Equal("exit 255", ReadLineStartingWith(ownerProcess, "exit"));
                    // The owner ends right after that line; killing it then would fail.
                    Assert.True(ownerProcess.WaitForExit(5000));
                    Assert.True(FormDriver.IsGone(pageProcessId));
                }
                finally
                {
                    if (!ownerProcess.HasExited)
                    {
                        ownerProcess.Kill();
                    }
                    File.Delete(page);
                }
            }
        }

        /// <summary>The owner's next line with that start, passing over the helper's own output.</summary>
        static string ReadLineStartingWith(Process ownerProcess, string start)
        {
            while (true)
            {
                Task<string> line = ownerProcess.StandardOutput.ReadLineAsync();
                Assert.True(line.Wait(TimeSpan.FromSeconds(20)), "no '" + start + "' line from the owner");
                Assert.NotNull(line.Result);
                if (line.Result.StartsWith(start))
                {
                    return line.Result;
                }
            }
        }
    }
}
