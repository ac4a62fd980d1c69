/*
 * Runs a Windows service that reports this machine's status as soon as it starts and then again on
 * each tick of a timer. The constructor makes sure the log directory exists before the component
 * setup. OnStart queues the first report and creates the timer, and OnStop stops the timer and
 * drops it. Each report is a call to ApplicationIdHelper.PostStatus. The private wrappers pass
 * logging and request-body building on to HelperManager.
 */
namespace LastStatusService
{
    using global::MachineService;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Timers;

    public class LastStatus : ServiceBase
    {
        #region Global Variables

        /// <summary>
        /// Resolved once, when the class is first used. On 64-bit Windows this is the 32-bit
        /// Program Files folder.
        /// </summary>
        public static string ProgramFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        private Timer statusTimer = null;
        private System.ComponentModel.IContainer components;
        public const string HostAddress = "https://secure.gobrimetec.com";
        public static string PathString = "Brimetec\\Windows Agent Discovery\\Log\\BrimetecAgentLogs.txt";
        /// <summary>
        /// Read from the entry assembly each time an instance is created.
        /// </summary>
        private string Version = Assembly.GetEntryAssembly().GetName().Version.ToString();

        #endregion Global Variables

        public LastStatus()
        {
            HelperManager.find_or_create_log_dir();
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Reports once at start, so the server hears from the machine without waiting for the
            // first tick, on a pool thread so that the start does not wait for the server.
            System.Threading.ThreadPool.QueueUserWorkItem(state => this.send_status_update());
            // 14,400,000 ms is 4 × 60 × 60 × 1000, so the timer fires every four hours. The first
            // report is started just above.
            this.statusTimer = new Timer { Interval = 14400000 };
            // AutoReset defaults to true, so Elapsed keeps firing at every interval until the
            // timer is stopped.
            this.statusTimer.Elapsed += this.OnTimedEvent;
            this.statusTimer.Enabled = true;
        }

        protected override void OnStop()
        {
            // Assumes that OnStart has run, because the field stays null until then.
            this.statusTimer.Stop();
            this.statusTimer = null;
        }

        private void send_status_update()
        {
            ApplicationIdHelper.PostStatus();
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            this.send_status_update();
        }

        #region General Helper Methods

        private void add_logs(String reason)
        {
            HelperManager.add_logs(reason);
        }

        private StringContent SimpleStringValue(String content)
        {
            return HelperManager.SetStringRequestContent(content);
        }

        private StringContent SerializedStringValue(List<String> macList)
        {
            return HelperManager.SetSerializedStringRequestContent(macList);
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit Dispose and not from a finalizer.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName must match the name the service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "LastStatusService";
        }
    }
}
