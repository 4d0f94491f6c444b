/*
 * Hosts the gateway as a Windows service: OnStart opens the Application event log under the
 * service name, launches AVGateway.Run on its own thread and logs the start to both the event log
 * and SysLog. OnStop and OnShutdown log, then call Stop, which clears the shared
 * AVGateway.IsRunning flag and blocks until AVGateway.RunHasStopped reads true. Those two static
 * flags are the only handshake between the service thread and RunThread. AppEventLog must be
 * assigned in OnStart before either stop path writes to it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;


namespace nsAVGateway
{
    public class AVGatewayService : ServiceBase
    {
        private System.ComponentModel.Container components = null;
        private Thread RunThread;

        public AVGatewayService()
        {
            // Events are written explicitly through AppEventLog, so the base class's automatic
            // start and stop entries are turned off.
            AutoLog = false;
            CanStop = true;
            CanShutdown = true;

            InitializeComponent();
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = AVGateway.ApplicationName;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Created first because OnStop and OnShutdown write to it without checking for null.
            AVGateway.AppEventLog = new EventLog("Application", ".", ServiceName);
            this.Start();
            AVGateway.AppEventLog.WriteEntry("AVGateway was started", EventLogEntryType.Information);

            AVGateway.SysLog.SysLog("AVGateway was started as a Service");
        }

        public void Start()
        {
            RunThread = new Thread(new ThreadStart(AVGateway.Run));
            RunThread.Start();
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            AVGateway.SysLog.SysLog("AVGateway is stopping (running as Service)");
            AVGateway.AppEventLog.WriteEntry("AVGateway is stopping", EventLogEntryType.Information);
            this.Stop();
            AVGateway.AppEventLog.WriteEntry("AVGateway was stopped", EventLogEntryType.Information);
            AVGateway.SysLog.SysLog("AVGateway was stopped (was run as Service)");
            AVGateway.SysLog.SysLog("");
        }

        protected override void OnShutdown()
        {
            AVGateway.SysLog.SysLog("AVGateway is stopping  due to system shutdown (running as Service)");
            try
            {
                AVGateway.AppEventLog.WriteEntry("AVGateway is stopping due to system shutdown", EventLogEntryType.Information);
            }
            catch
            {
                // Ignore errors, things should still shut down..
            }
            this.Stop();
            try
            {
                AVGateway.AppEventLog.WriteEntry("AVGateway was stopped due to system shutdown", EventLogEntryType.Information);
            }
            catch
            {
                // Ignore errors, things should still shut down..
            }
            AVGateway.SysLog.SysLog("AVGateway was stopped due to system shutdown (was run as Service)");
            AVGateway.SysLog.SysLog("");
        }


        public void Stop()
        {
            // Polls every 20 ms until the worker reports it has finished, so the stop paths log
            // "stopped" only after Run has actually ended.
            AVGateway.IsRunning = false;
            while (AVGateway.RunHasStopped == false)
            {
                Thread.Sleep(20);
            }

        }

    }
}
