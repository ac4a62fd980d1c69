/*
 * Runs as a Windows service that checks for application updates once at start on a thread-pool
 * thread, then every six hours from a timer. Each check reads a result dictionary from a
 * VersionHandler and either downloads from the returned URL or, on a not-found message, launches
 * an uninstall shortcut. Progress and exceptions are appended to a log file under the Program
 * Files (x86) folder, and a writer lock serialises those appends.
 */
using MachineService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using Microsoft.Win32;

namespace WindowsUpdateService
{
    public class AppUpdateService : ServiceBase
    {
        private System.Timers.Timer timer;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Needed because the startup work item and timer callbacks run on separate threads and may
        /// append to the log at the same time.
        /// </summary>
        private ReaderWriterLock locker = new ReaderWriterLock();
        
        private string programFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        public AppUpdateService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            find_or_create_log_dir();
            // Queued so OnStart returns without waiting for the check; the first timed run follows
            // only after a full interval.
            ThreadPool.QueueUserWorkItem(state => RunAssetUpdate());
            // Allow the following code to execute every 6 hours
            timer = new System.Timers.Timer();
            // 6 hours × 3,600,000 ms per hour = 21,600,000 ms.
            timer.Interval = 21600000; /*6 Hours*/
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimedEvent);
            timer.Enabled = true;
        }
        protected override void OnStop()
        {
            timer.Stop();
            timer = null;
        }
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            find_or_create_log_dir();
            this.add_log("App Update Service Start at: " + DateTime.Now);
            this.RunAssetUpdate();
        }
        private void RunAssetUpdate()
        {
            try
            {
                var value = new Dictionary<string, dynamic>();
                VersionHandler autoUpdate = new VersionHandler();
                value = autoUpdate.is_update_available();
                // The values are dynamic, so a missing key, or "result" not holding a bool at run
                // time, throws and is handled by the catch below.
                if (value["result"] && !string.IsNullOrEmpty(value["app_url"]))
                {
                    autoUpdate.download_updates(value["app_url"], true);
                }
                else
                {
                    // If the latest version is false and the message is Company not found
                    if(value["message"] == "Company not found")
                    {
                        Process.Start(Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\AdminUninstall.lnk"));
                    }
                }
                this.add_log("App Update Service End at: " + DateTime.Now);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so later timed runs still happen.
                this.add_log("Exception occur in RunAssetUpdate: " + ex.Message + " at: " + DateTime.Now);
            }
        }
        private void add_log(string value)
        {
            try
            {
                // An int.MaxValue timeout makes the caller wait for the lock with effectively no
                // limit.
                locker.AcquireWriterLock(int.MaxValue);
                // append value to the text file
                using (var wr = new StreamWriter(Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\ServiceLogs.txt"), true))
                {
                    // The append flag keeps earlier lines and creates the file if it is absent.
                    wr.WriteLine(value);
                }
            }
            finally
            {
                locker.ReleaseWriterLock();
            }
        }

        private void find_or_create_log_dir()
        {
            string dirpath = Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log");
            if (!Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            base.ServiceName = "Service1";
        }
        #endregion
    }
}
