/*
 * Reads the INI file, starts one TcpSocketServer for each section whose name begins with "Port/"
 * and whose PortType is one of the three known codes, then blocks in a loop that every 100 ms
 * calls CyclicCleanup on each server and on the shared log. The loop ends only when another thread
 * sets IsRunning to false; Run then shuts every server down, closes the debug file and sets
 * RunHasStopped. Main installs or removes the Windows service for /I or /U, and otherwise runs the
 * gateway as a service when one is registered under ApplicationName, or in console mode until
 * Enter is pressed.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace nsAVGateway
{
    public class AVGateway
    {
        /// <summary>
        /// Shared logger, also written to by the service helper and socket threads.
        /// </summary>
        public static SysLogAndDebug SysLog = new SysLogAndDebug();

        /// <summary>
        /// Codes read from the PortType key of a "Port/" section; 0 is also the default when the
        /// key is missing, and it lands in Run's unknown-protocol branch.
        /// </summary>
        public const int PortType_None = 0;
        public const int PortType_AlarmViewer = 1;
        public const int PortType_Multicom_XML = 100;
        public const int PortType_Multicom_XML_Encrypted = 101;

        /// <summary>
        /// Becomes true only as the last step of Run, after all servers are shut down, so other
        /// code can poll it to learn that shutdown is complete.
        /// </summary>
        public static bool RunHasStopped = false;
        /// <summary>
        /// Milliseconds, used both as the sleep length and as the elapsed time handed to each
        /// CyclicCleanup call, so those timers advance by 100 per tick.
        /// </summary>
        private const int CleanupLoopInterval = 100;
        public const string ApplicationName = "AVGateway";
        public static EventLog AppEventLog;

        public static bool IsRunning;
        public static DateTime StartDateTime;

        /// <summary>
        /// Filled only during Run's startup and later walked by socket threads to find AlarmViewer
        /// and Multicom servers.
        /// </summary>
        public static List<TcpSocketServer> SourceServerConnections = new List<TcpSocketServer>();
        public static StreamWriter swDebugFile = null;

        public static void Run()
        {
            String sIniFile = PrivateProfile.IniFileFullname();

            IsRunning = true;
            StartDateTime = DateTime.Now;
            List<String> sCategories = PrivateProfile.GetCategories(sIniFile);


            foreach (String sSection in sCategories)
            {
                // The prefix test ignores case, so a section named "port/x" is also started.
                if (sSection.StartsWith("Port/", StringComparison.OrdinalIgnoreCase))
                {
                    int iPortType = PrivateProfile.GetIniFileInt(sIniFile, sSection, "PortType", 0);
                    switch (iPortType)
                    {
                        case AVGateway.PortType_AlarmViewer:
                        case AVGateway.PortType_Multicom_XML:
                        case AVGateway.PortType_Multicom_XML_Encrypted:
                            SourceServerConnections.Add(new TcpSocketServer(iPortType, sSection));
                            break;
                        default:
                            AVGateway.SysLog.SysLog("Okänd protokolltyp i sektion [" + sSection + "]");
                            break;
                    }
                }
            }
            SysLog.SysLog("Startade alla sockets och trådar");

            // Kör loop tills IsRunning = False
            while (IsRunning)
            {
                // The sleep comes before the cleanups, so the first cleanup runs one interval
                // after startup and a cleared IsRunning is seen within about one interval.
                Thread.Sleep(CleanupLoopInterval);
                foreach (TcpSocketServer tssServer in SourceServerConnections)
                {
                    tssServer.CyclicCleanup(CleanupLoopInterval);
                }
                SysLog.CyclicCleanup(CleanupLoopInterval);
            }
            // Vi har fått order om att stänga av oss
            SysLog.SysLog("Stänger sockets och trådar");
            foreach (TcpSocketServer tssServer in SourceServerConnections)
            {
                tssServer.Shutdown();
            }
            // The debug file is closed only if something has opened it.
            if (swDebugFile != null)
            {
                swDebugFile.Close();
            }

            SysLog.SysLog("Alla trådar har avslutats");
            Thread.Sleep(CleanupLoopInterval);
            RunHasStopped = true;

        }

        private static void Main(String[] saArgs)
        {
            // Här kan vi välja att starta som Windows-Service, eller som Console-application
            // Kolla efter argumentet /I eller -I, isf, testa att installera som tjänst
            if (saArgs.Length > 0)
            {
                // Only the first argument is checked, and ToUpper lets "/i" and "-i" match as
                // well.
                if (saArgs[0].ToUpper() == "/I" || saArgs[0].ToUpper() == "-I")
                {
                    try
                    {
                        ServiceHelpStuff.InstallService(ApplicationName, "AlarmViewer Gateway Server", "", "");
                        Console.WriteLine("AVGateway installerades som tjänst");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    
                    // Installing or uninstalling returns without starting the gateway; errors are
                    // printed rather than rethrown.
                    return;
                }
                if (saArgs[0].ToUpper() == "/U" || saArgs[0].ToUpper() == "-U")
                {
                    try
                    {
                        ServiceHelpStuff.UnInstallService(ApplicationName);
                        Console.WriteLine("AVGateway avinstallerades som tjänst");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    return;
                }
            }

            // Skapa loggkatalog om den inte finns...
            try
            {
                // Failures here are ignored so that startup continues even without a log
                // directory.
                System.IO.Directory.CreateDirectory(PrivateProfile.LogFilesPath());
            }
            catch
            {
                // Ignorera...
            }

                // The mode is chosen by whether the service is registered, not by how the process
                // was launched.
                if (ServiceHelpStuff.IsServiceInstalled(ApplicationName) == true)
                {
                    // Kolla om vi kör som tjänst, isf startas vi som tjänst
                    SysLog.SysLog("AVGateway startas som tjänst");
                    SysLog.SysLog("Använder INI-fil '" + PrivateProfile.IniFileFullname() + "'");
                    ServiceBase[] ServicesToRun = new ServiceBase[] { new AVGatewayService() };
                    ServiceBase.Run(ServicesToRun);
                }
                else
                {
                    // annars startar vi i console mode innan allt kör
                    AVGatewayService AG = new AVGatewayService();

                    SysLog.SysLog("AVGateway startar som en normal applikation i konsolläge");
                    SysLog.SysLog("Använder INI-fil '" + PrivateProfile.IniFileFullname() + "'");
                    AG.Start();
                    Console.WriteLine("Tryck Enter för att avsluta AVGateway");
                    Console.ReadLine();
                    SysLog.SysLog("AVGateway stoppas (körs som en normal applikation i konsolläge)");
                    AG.Stop();
                    SysLog.SysLog("AVGateway stoppades (kördes som en normal applikation i konsolläge)");
                    SysLog.SysLog("");
                }
        }
    }
}
