using System;
using Xunit;

namespace BrowserEdgeServer.Tests
{
    public class ProgramArgumentsTests
    {
        [Fact]
        public void AGoodLineSetsEveryMember()
        {
            var arguments = new ProgramArguments();
            Assert.True(arguments.ParseArguments(new[] { "browser-edge-server.exe", "--parent", "0x1F", "--url", "file:///p.html",
                "--data-dir", "/tmp/data", "--standalone", "--debug", "--test", "--force-old" }));
            Assert.Equal(new IntPtr(31), arguments.ParentWindow);
            Assert.Equal("file:///p.html", arguments.StartupUrl);
            Assert.Equal("/tmp/data", arguments.DataDirectory);
            Assert.True(arguments.isStandaloneDisplay && arguments.isDebugConsole && arguments.IsTestRun && arguments.IsForceOldBrowser);

            Assert.True(arguments.ParseArguments(new[] { "browser-edge-server.exe", "--parent", "4194305" }));
            Assert.Equal(new IntPtr(4194305), arguments.ParentWindow);
        }

        [Theory]
        [InlineData("--unknown")]
        [InlineData("--url")]
        [InlineData("--parent", "window")]
        [InlineData("--parent", "0xZZ")]
        public void ABadLineIsRefused(params string[] line)
        {
            var args = new string[line.Length + 1];
            args[0] = "browser-edge-server.exe";
            line.CopyTo(args, 1);
            Assert.False(new ProgramArguments().ParseArguments(args));
        }
    }
}
