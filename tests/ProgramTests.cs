using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace SpeedTestTests
{
    public class ProgramTests : ConfigTest
    {
        [Fact]
        public void ConsoleProgramServesOnItsArgumentPortAndPrintsStateAndConfig()
        {
            int port = TestServer.FreePort();
            TestServer.WriteConfig(TestServer.FreePort(), "debug=0\n");
            string printed = TestServer.Printed(() => SpeedTestExe.Program.Main(new[] { "" + port }), "s\nc\nq\n");

            Assert.Contains("==========CURRENT STATE===========", printed);
            Assert.Contains("==========CURRENT CONFIG===========", printed);
            Assert.Matches(new Regex(@"^Found local ip pool: \r?\n1: \d+\.\d+\.\d+\.\d+\r?$", RegexOptions.Multiline), printed);
            TestServer.AssertDownload(TestServer.Request(port, "1??"), 1024);
        }

        [Fact]
        public void ServiceServesUnderMonoServiceAndEndsOnSigterm()
        {
            int port = TestServer.FreePort();
            string home = TestServer.WriteConfig(port);
            ProcessStartInfo start = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + Path.Combine(home, "svc.lock") + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpeedTestSvc.exe"));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;

            using (Process service = Process.Start(start))
            {
                service.BeginOutputReadLine();
                try
                {
                    // A client that resets right after connecting leaves the service running.
                    using (Socket reset = TestServer.Connect("127.0.0.1", port))
                    {
                        reset.LingerState = new LingerOption(true, 0);
                    }
                    TestServer.AssertDownload(TestServer.Request(port, "1??"), 1024);
                }
                finally
                {
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(60000));
                    Assert.Equal(0, service.ExitCode);
                }
            }
        }
    }
}
