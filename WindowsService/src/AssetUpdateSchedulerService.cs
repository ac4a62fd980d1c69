/*
 * Runs as a Windows service that, on start, makes sure a log folder under Program Files (x86)
 * exists, then runs one asset update on a pool thread and another each time a 24-hour timer fires.
 * Each update gets JSON from MachineBuilder and posts it through AssetHandler. It then uploads the
 * log file and deletes the local logs only if that upload succeeds. Exception messages are
 * appended to a service log, and one shared lock serializes all appends.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.ComponentModel;
using MachineService;
using System.IO;
using System.Management;
using System.Threading;

namespace WindowsService
{
    public class AssetUpdateSchedulerService : ServiceBase
    {
        private System.Timers.Timer timer;
        private System.ComponentModel.IContainer components;
        string programFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        /// <summary>
        /// Shared by every add_log call, because the pool-thread run and the timer runs write from
        /// different threads.
        /// </summary>
        ReaderWriterLock locker = new ReaderWriterLock();
        public AssetUpdateSchedulerService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            find_or_create_log_dir();
            // The first update runs on a pool thread, so the start does not wait for the server;
            // each daily run counts from the start.
            ThreadPool.QueueUserWorkItem(state => RunAssetUpdate());
            timer = new System.Timers.Timer();
            // The interval is in milliseconds: 24 × 60 × 60 × 1000 = 86,400,000, and the timer
            // keeps repeating until stopped.
            timer.Interval = 24 * 60 * 60 * 1000; // 24 hours
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimedEvent);
            timer.Enabled = true;
        }

        protected override void OnStop()
        {
            timer.Stop();
            timer = null;
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // This check runs again on each run, so a log folder removed after start is recreated
            // before the append needs it.
            find_or_create_log_dir();
            add_log("Asset Data Service Start at: " + DateTime.Now);
            RunAssetUpdate();
        }

        private void RunAssetUpdate()
        {
            try
            {
                MachineService.MachineBuilder machineBuilder = new MachineService.MachineBuilder();
                MachineService.AssetHandler assetHandler = new MachineService.AssetHandler();
                assetHandler.PostAssetData(machineBuilder.GetJsonData());
                // Local logs are removed only on a successful upload, so a failed upload keeps
                // them for the next run.
                if (assetHandler.UploadLogFile()){
                    assetHandler.removeLogFiles();
                }
            }
            catch (Exception ex)
            {
                add_log(ex.Message);
            }
            // This is outside the try, so the end marker is written whether the update succeeded
            // or threw.
            add_log("Asset Data Service End at: " + DateTime.Now);
        }

        private void add_log(string value)
        {
            try
            {
                locker.AcquireWriterLock(Int32.MaxValue);
                // The true argument opens the file for appending, and the file is created if it
                // does not exist yet.
                using (StreamWriter w = new StreamWriter(Path.Combine(programFilePath, "Brimetec\\Windows Agent Discovery\\Log\\ServiceLogs.txt"), true))
                {
                    w.WriteLine(value);
                }
            }
            finally
            {
                locker.ReleaseWriterLock();
            }
        }

        private void find_or_create_log_dir()
        {
            string logpath = Path.Combine(programFilePath, "Brimetec\\Windows Agent Discovery\\Log");
            if (!Directory.Exists(logpath))
            {
                Directory.CreateDirectory(logpath);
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
