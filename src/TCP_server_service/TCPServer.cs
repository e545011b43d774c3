/*
 * Runs the TCP server as a Windows service named CanOverIpSrv. Main hands a new instance to the
 * service control manager and writes any exception from that call to the Application event log.
 * OnStart creates a SynchronousSocketListener whose accept loop runs on its own thread. OnStop
 * asks that listener to close the clients, the CAN controller and the listener, then disposes the
 * service. Entries from these handlers use name_service as their event-log source.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.Diagnostics;

using Tcp_server_queue;

namespace TCP_server_service
{
    public class TCPServer : ServiceBase
    {
        private System.Timers.Timer timer1;
        private System.ComponentModel.Container components = null;
        SynchronousSocketListener server;

        public string name_service = "";
        public TCPServer()
        {
            InitializeComponent();
            // Copies the name that InitializeComponent just set, so the field already holds
            // CanOverIpSrv before OnStart assigns it again.
            name_service = this.ServiceName;
            this.CanPauseAndContinue = false;
        }

        private static void Main()
        {
            try
            {
                ServiceBase.Run(new TCPServer());
            }
            catch (Exception e)
            {
                string eventSourceName = "WindowsService.ExceptionLog";

                
                // The source is registered in the Application log only the first time it is
                // missing; later failures write under that same source.
                if (!EventLog.SourceExists(eventSourceName))
                {
                    EventLog.CreateEventSource(eventSourceName, "Application");
                }

                EventLog log = new EventLog();
                log.Source = eventSourceName;

                string logEntry = string.Format("Exception: {0} \n\nStack: {1}",
                e.Message, e.StackTrace);

                log.WriteEntry(logEntry, EventLogEntryType.Error);
            }
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "CanOverIpSrv";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Event Handlers
        protected override void OnStart(string[] args)
        {
            name_service = this.ServiceName;
            // Asks the service control manager for 180000 ms (3 minutes) of extra start time;
            // a host that does not implement the call (Mono's mono-service) starts without it.
            try
            {
                base.RequestAdditionalTime(180000);
            }
            catch (NotImplementedException)
            {
            }
            System.Diagnostics.EventLog.WriteEntry(name_service, "Server starting");
            server = new SynchronousSocketListener();
            // startServer returns as soon as the listening thread starts, so the success entry
            // below means the thread was launched, not that the port is bound.
            server.startServer(name_service);

            System.Diagnostics.EventLog.WriteEntry(name_service, "Server is started successfully!");

            timer1 = new System.Timers.Timer();
            timer1.Interval = 10000;
            timer1.Elapsed += new ElapsedEventHandler(this.timer1_Elapsed);
            timer1.Enabled = false;
        }
        
        private void timer1_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Diagnostics.EventLog.WriteEntry(name_service, "Timer scattato!");
        }

        protected override void OnStop()
        {
            try
            {
                server.stopServer(name_service);     
                server = null;
                // Disposes the component container and the base service after the listener
                // reference is dropped.
                Dispose(true);
            }
            catch
            {
                System.Diagnostics.EventLog.WriteEntry(name_service, "Problem on stop server!");
            }
            System.Diagnostics.EventLog.WriteEntry(name_service, "Server stopped");
        }

        #endregion
    }
}
