/*
 * Starts the real gateway in both of its run modes and checks the lines it logs. Console mode
 * stops on Enter. Service mode runs under mono-service: it is installed with /I, stopped with
 * SIGTERM and removed with /U.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace nsAVGateway.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConsoleMode_ListensOnEachPortAndStopsOnEnter()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=47101\n[Port/Multicom]\nPortType=100\nListenPort=47102\n"))
            {
                gateway.Start();
                gateway.Stop();
                Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d AVGateway startar som en normal applikation i konsolläge", gateway.Output);
                Assert.Contains("Port/AV - väntar på anslutning på port 47101", gateway.Output);
                Assert.Contains("Port/Multicom - väntar på anslutning på port 47102", gateway.Output);
                Assert.Contains("Alla trådar har avslutats", gateway.Output);
                Assert.Contains("AVGateway stoppades (kördes som en normal applikation i konsolläge)", gateway.Output);
            }
        }

        [Fact]
        public void Service_InstallRunUnderMonoServiceStopAndUninstall()
        {
            using (Gateway gateway = new Gateway("[Port/AV]\nPortType=1\nListenPort=47111\n"))
            {
                Assert.Contains("AVGateway installerades som tjänst", gateway.Run("/I"));
                // Installing writes the registration file into the scm directory. The path must be
                // quoted because Dir contains a space.
                Assert.Contains("BinaryPathName=\"" + Path.Combine(gateway.Dir, "AVGateway.exe") + "\"\n", File.ReadAllText(Path.Combine(gateway.Dir, "scm", "AVGateway")));
                // --no-daemon keeps mono-service in the foreground, so its output stays captured
                // and its process id is the one that gets the signal. -l:lock places the lock file
                // in the working directory.
                int iPid = gateway.Start("mono-service", "--no-daemon -l:lock AVGateway.exe");
                Assert.Contains("AVGateway startas som tjänst", gateway.Output);
                gateway.WaitFor("AVGateway was started as a Service");
                Process.Start("kill", "-TERM " + iPid).WaitForExit();
                gateway.WaitForExit();
                Assert.Contains("AVGateway was stopped (was run as Service)", gateway.Output);
                Assert.Contains("AVGateway avinstallerades som tjänst", gateway.Run("/U"));
                // A second uninstall finds no service and must report failure.
                Assert.Contains("Could not uninstall service", gateway.Run("/U"));
            }
        }
    }
}
