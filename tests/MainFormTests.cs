using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BrowserEdgeServer.Tests
{
    public class MainFormTests
    {
        const string PAGE = "<html><head><title>t</title></head><body>page one</body></html>";

        [Fact]
        public void StandaloneStartPageGetsItsQueryAsEmbedSearch()
        {
            string page = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N") + ".html");
            System.IO.File.WriteAllText(page, PAGE);
            try
            {
                using (var driver = new FormDriver("--standalone", "--url", "file://" + page + "?id=3"))
                {
                    Assert.Equal("<html><head><script>window.location.embedSearch ='?id=3';</script><title>t</title></head><body>page one</body></html>",
                        driver.Browser.Text);
                    // The page load's address reaches the address bar through InvokeUiLater.
                    TextBox addressText = FormDriver.Find<TextBox>(driver.Form).Single();
                    Assert.True(FormDriver.PumpUntil(() => addressText.Text == "about:blank"));
                }
            }
            finally
            {
                System.IO.File.Delete(page);
            }
        }

        [Theory]
        [InlineData("?", "")]
        [InlineData("#top", "<script>window.location.embedSearch ='#top';</script>")]
        [InlineData("?a#b", "<script>window.location.embedSearch ='?a#b';</script>")]
        public void OnlyAQueryBeyondItsMarkIsInjected(string query, string script)
        {
            using (var driver = new FormDriver("--standalone"))
            {
                string page = driver.WritePage("page.html", PAGE);
                TextBox addressText = FormDriver.Find<TextBox>(driver.Form).Single();
                addressText.Text = page + query;
                FormDriver.PressEnter(addressText);
                Assert.Equal(PAGE.Replace("<head>", "<head>" + script), driver.Browser.Text);
            }
        }

        [Fact]
        public void EnterOnAPathWithoutSchemeLoadsTheLocalFile()
        {
            using (var driver = new FormDriver("--standalone"))
            {
                // Typed as it is: a path's case is kept.
                string page = driver.WritePage("Two.html", "<html><body>page two</body></html>");
                TextBox addressText = FormDriver.Find<TextBox>(driver.Form).Single();
                FormDriver.Type(addressText, page);
                Assert.Equal(page, addressText.Text);
                FormDriver.PressEnter(addressText);
                Assert.Equal("<html><body>page two</body></html>", driver.Browser.Text);
            }
        }

        [Fact]
        public void DebugConsoleLogsLoadsAndTogglesTheBrowser()
        {
            using (var driver = new FormDriver("--debug"))
            {
                TextBox urlBox = driver.DebugUrlBox, log = driver.DebugLog;
                Assert.Contains("browser created: Edge HTML", log.Text);
                Assert.False(driver.DebugButton("Inspect").Enabled);

                urlBox.Text = "https://example.org/";
                driver.DebugButton("Load").PerformClick();
                Assert.Equal("https://example.org/", driver.Browser.Text);
                Assert.True(FormDriver.PumpUntil(() => log.Text.Contains("webView_NavigationCompleted https://example.org/")));

                bool shown = driver.Browser.Visible;
                driver.DebugButton("Toggle visible").PerformClick();
                Assert.Equal(!shown, driver.Browser.Visible);
            }
        }

        [Fact]
        public void MissingPageIsLoggedAndTheFormKeepsLoading()
        {
            using (var driver = new FormDriver("--debug"))
            {
                TextBox urlBox = driver.DebugUrlBox, log = driver.DebugLog;
                Button load = driver.DebugButton("Load");

                urlBox.Text = "file://" + driver.PageDirectory + "/missing.html";
                load.PerformClick();
                Assert.Contains("ERROR: System.IO.FileNotFoundException", log.Text);

                urlBox.Text = "file://" + driver.WritePage("there.html", "<html>there</html>");
                load.PerformClick();
                Assert.Equal("<html>there</html>", driver.Browser.Text);
            }
        }

        [Fact]
        public void ClosingEndsThePageProcess()
        {
            using (var driver = new FormDriver("--standalone"))
            {
                int pageProcessId = (int)driver.Browser.Process.ProcessId;
                Assert.NotEqual(Process.GetCurrentProcess().Id, pageProcessId);
                Assert.False(Process.GetProcessById(pageProcessId).HasExited);

                driver.Form.Close();
                Assert.True(FormDriver.PumpUntil(() => FormDriver.IsGone(pageProcessId)));
            }
        }
    }
}
