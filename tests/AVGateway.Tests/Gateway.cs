/*
 * Runs a copy of the gateway executable as a child process in a fresh temporary directory and lets
 * tests drive it. The constructor copies the binaries and writes the test's ini file. Start
 * launches the process, appends its standard output line by line to a shared buffer, and blocks
 * until the startup line appears. WaitFor and WaitForExit give up after 15 s and fail the test
 * with the captured output. The static socket helpers read exact byte counts, so a reply can be
 * parsed without consuming the next one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace nsAVGateway.Tests
{
    // Kör den riktiga AVGateway.exe under Mono, som README:n gör, i en egen katalog med testets egen AVGateway.ini
    public sealed class Gateway : IDisposable
    {
        // Mellanslag i sökvägen som i "C:\Program Files"
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "AVGateway Test_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The output-event thread fills this buffer while the test thread reads it, so every
        /// access takes a lock on it.
        /// </summary>
        private readonly StringBuilder sbOutput = new StringBuilder();
        private Process process;

        public Gateway(string sIni)
        {
            string sBinDir = Path.GetDirectoryName(typeof(AVGateway).Assembly.Location);
            Directory.CreateDirectory(Dir);
            foreach (string sFile in new[] { "AVGateway.exe", "AVGateway.exe.config", "libkernel32.so", "libadvapi32.so" })
                File.Copy(Path.Combine(sBinDir, sFile), Path.Combine(Dir, sFile));
            File.WriteAllText(Path.Combine(Dir, "AVGateway.ini"), sIni);
        }

        public string Output { get { lock (sbOutput) return sbOutput.ToString(); } }

        // Sökvägen i LogFiles för namnet, där {0} är dagens datum minus iDaysAgo dagar
        public string LogFile(string sName, int iDaysAgo = 0) { return Path.Combine(Dir, "LogFiles", string.Format(sName, DateTime.Now.AddDays(-iDaysAgo))); }

        private ProcessStartInfo StartInfo(string sProgram, string sArguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(sProgram, sArguments) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // These environment settings apply only to the child process and leave the test
            // runner's own environment unchanged.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The service test reads the service registration from this scm subdirectory; keeping
            // it inside Dir lets Dispose remove it.
            psi.EnvironmentVariables["AVGATEWAY_SCM_DIR"] = Path.Combine(Dir, "scm");
            return psi;
        }

        // Kör "mono AVGateway.exe sArguments" till slut och returnerar det som skrevs ut
        public string Run(string sArguments)
        {
            using (Process p = Process.Start(StartInfo("mono", "AVGateway.exe " + sArguments)))
            {
                // All output is read before WaitForExit, so the child never blocks on a full
                // stdout pipe while the test waits for it to exit.
                string sOutput = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return sOutput;
            }
        }

        // Startar AVGateway (standard: i konsolläge) och väntar tills alla portar är startade
        public int Start(string sProgram = "mono", string sArguments = "AVGateway.exe")
        {
            process = Process.Start(StartInfo(sProgram, sArguments));
            process.OutputDataReceived += (o, e) => { if (e.Data != null) lock (sbOutput) sbOutput.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // Start returns only once this startup line is in Output.
            WaitFor("Startade alla sockets och trådar");
            // The process id lets a caller signal the process directly, as the service test does
            // with kill.
            return process.Id;
        }

        public void WaitFor(string sText)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Each poll, 20 ms apart, searches the whole accumulated output, so text logged before
            // the call also counts.
            while (!Output.Contains(sText))
            {
                Assert.True(sw.ElapsedMilliseconds < 15000, "Väntade förgäves på '" + sText + "' i:\n" + Output);
                Thread.Sleep(20);
            }
        }

        // Stoppar med Enter (konsolläge) och väntar tills programmet avslutats
        public void Stop()
        {
            // The console mode waits for Enter, which this empty line on standard input supplies.
            process.StandardInput.WriteLine();
            WaitForExit();
        }

        public void WaitForExit()
        {
            Assert.True(process.WaitForExit(15000), "AVGateway avslutades inte:\n" + Output);
            // The timed wait can return before the asynchronous output handler has drained. The
            // parameterless call also waits for that, so Output is complete afterwards.
            process.WaitForExit();
        }

        public static TcpClient Connect(int iPort)
        {
            TcpClient tcpClient = new TcpClient("127.0.0.1", iPort);
            // A 5 s receive timeout turns a missing reply into an IOException instead of a hung
            // test run.
            tcpClient.ReceiveTimeout = 5000;
            return tcpClient;
        }

        public static void Send(TcpClient tcpClient, string sText)
        {
            byte[] bData = Encoding.UTF8.GetBytes(sText);
            tcpClient.GetStream().Write(bData, 0, bData.Length);
        }

        public static byte[] Receive(TcpClient tcpClient, int iLength)
        {
            byte[] bData = new byte[iLength];
            // Read may return fewer bytes than asked for, so n advances by each count until
            // exactly iLength bytes are in. A zero count means the peer closed the connection and
            // fails the assertion.
            for (int n = 0, i; n < iLength; n += i)
                Assert.True((i = tcpClient.GetStream().Read(bData, n, iLength - n)) > 0, "Anslutningen stängdes");
            return bData;
        }

        // Tar emot tills sEnd har kommit
        public static string ReceiveUntil(TcpClient tcpClient, string sEnd)
        {
            string sReceived = "";
            while (!sReceived.Contains(sEnd))
                sReceived += Encoding.UTF8.GetString(Receive(tcpClient, 1));
            return sReceived;
        }

        public void Dispose()
        {
            // Kills the child only if it is still running, as when an assertion failed before
            // Stop. Errors from deleting the directory are ignored.
            if (process != null && !process.HasExited)
                process.Kill();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
