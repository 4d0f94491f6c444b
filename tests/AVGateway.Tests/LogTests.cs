/*
 * Checks the log files the gateway writes under LogFiles in its directory: the daily .Log file,
 * the removal of old log files, and the .Dbg trace file that ContinousDebug switches on. Each test
 * seeds files or edits the ini through the Gateway harness, runs the gateway, and then checks
 * which files exist and what lines they hold.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace nsAVGateway.Tests
{
    public class LogTests
    {
        /// <summary>
        /// {0} is filled with a running number, so the trace entries of different requests can be
        /// told apart.
        /// </summary>
        private const string TestRequest = "<TestRequest><Ref>{0}</Ref><Sender>MC</Sender><Receiver>AVG</Receiver><TransmCode>TC</TransmCode><TransmType>TT</TransmType></TestRequest>";

        [Fact]
        public void SysLog_WritesDailyLogFile_AndDeletesLogFilesOlderThanDaysToKeep()
        {
            using (Gateway gateway = new Gateway("[General]\nDaysToKeepLogFiles=5\n[Port/MC]\nPortType=100\nListenPort=47301\n"))
            {
                // With DaysToKeepLogFiles=5, files dated six days back must be removed and files
                // dated four days back must survive. Annat.txt follows neither naming pattern and
                // must be left alone.
                string[] saOld = { gateway.LogFile("{0:yyyyMMdd}.Log", 6), gateway.LogFile("AVGateway_{0:yyyyMMdd}.Dbg", 6) };
                string[] saKept = { gateway.LogFile("{0:yyyyMMdd}.Log", 4), gateway.LogFile("AVGateway_{0:yyyyMMdd}.Dbg", 4), gateway.LogFile("Annat.txt") };
                // LogFiles must exist before the seeded files can be written into it.
                Directory.CreateDirectory(Path.Combine(gateway.Dir, "LogFiles"));
                foreach (string sFile in saOld) File.WriteAllText(sFile, "");
                foreach (string sFile in saKept) File.WriteAllText(sFile, "");

                gateway.Start();
                gateway.Stop();
                // These checks run after Stop, once the process has exited.
                foreach (string sFile in saOld) Assert.False(File.Exists(sFile), sFile);
                foreach (string sFile in saKept) Assert.True(File.Exists(sFile), sFile);
                string[] saLog = File.ReadAllLines(gateway.LogFile("{0:yyyyMMdd}.Log"));
                Assert.Matches(@"^\d\d:\d\d:\d\d AVGateway startar som en normal applikation i konsolläge$", saLog[0]);
                // The listen line is expected third, after one line the test does not check.
                Assert.Matches(@"^\d\d:\d\d:\d\d Port/MC - väntar på anslutning på port 47301$", saLog[2]);
                // The file must end with a separator line of 120 dashes.
                Assert.Equal(new string('-', 120), saLog[saLog.Length - 1]);
            }
        }

        [Fact]
        public void ContinousDebug_TracesEachBlockToDbgFile_ClosedAfter10sAndOpenedAgain()
        {
            using (Gateway gateway = new Gateway("[General]\nContinousDebug=0\n[Port/MC]\nPortType=100\nListenPort=47311\n"))
            {
                gateway.Start();
                string sDebugFile = gateway.LogFile("AVGateway_{0:yyyyMMdd}.Dbg");
                using (TcpClient tcpMulticom = Gateway.Connect(47311))
                {
                    Gateway.Send(tcpMulticom, string.Format(TestRequest, 1));
                    Gateway.ReceiveUntil(tcpMulticom, "</TestResponse>");
                    // With ContinousDebug=0, the first request leaves no trace file.
                    Assert.False(File.Exists(sDebugFile));

                    // ContinousDebug läses vid varje block
                    PrivateProfile.WriteIniFileInt(Path.Combine(gateway.Dir, "AVGateway.ini"), "General", "ContinousDebug", 1);
                    Gateway.Send(tcpMulticom, string.Format(TestRequest, 2));
                    Gateway.ReceiveUntil(tcpMulticom, "</TestResponse>");
                    // The gateway names the client by its remote endpoint, which is this socket's
                    // local address and port, with tabs on both sides.
                    string sClient = "\tPort/MC\t127.0.0.1:" + ((System.Net.IPEndPoint)tcpMulticom.Client.LocalEndPoint).Port + "\t";
                    Stopwatch sw = Stopwatch.StartNew();
                    // Waits until the trace file exists and has content, for at most 15 s.
                    while (!File.Exists(sDebugFile) || File.ReadAllText(sDebugFile).Length == 0)
                    {
                        Assert.True(sw.ElapsedMilliseconds < 15000, "Debugfilen stängdes inte");
                        Thread.Sleep(100);
                    }
                    // Content appearing in under 9 s would mean the file was written out before
                    // the roughly 10 s window this test expects.
                    Assert.True(sw.ElapsedMilliseconds > 9000, "Debugfilen stängdes före 10 s");
                    // Each trace line holds date, time, port section, client endpoint, direction
                    // ("<-" received, "->" sent) and the data, separated by tabs and ended by
                    // CRLF. The response is expected with "<10>" markers between its XML parts.
                    Assert.Matches(@"^\d{4}-\d\d-\d\d\t\d\d:\d\d:\d\d" + sClient + "<-\t" + string.Format(TestRequest, 2) + "\r\n" +
                                   @"\d{4}-\d\d-\d\d\t\d\d:\d\d:\d\d" + sClient + "->\t<\\?xml .*\\?><10><TestResponse><10>  <Ref>2</Ref><10>.*</TestResponse>\r\n$", File.ReadAllText(sDebugFile));

                    Gateway.Send(tcpMulticom, string.Format(TestRequest, 3));
                    Gateway.ReceiveUntil(tcpMulticom, "</TestResponse>");
                    gateway.Stop();
                    // The third request is sent after the file was written out; finding it there
                    // shows the file is opened again.
                    Assert.Contains(sClient + "<-\t" + string.Format(TestRequest, 3), File.ReadAllText(sDebugFile));
                }
            }
        }
    }
}
