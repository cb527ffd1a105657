/*
 * Watches a target folder tree and passes each Created, Changed, Deleted and Renamed event to
 * LockyCheck through a FileEventQueue. RunLocky builds the LockyCheck, starts the queue worker,
 * recreates the monitor folder, then configures and enables the FileSystemWatcher. It then starts
 * a background task that recreates the folder and re-enables the watcher every
 * PollingSleepValueSeconds. StopLocky cancels that task and wakes it from its sleep; Dispose
 * releases the watcher, the queue and the synchronization objects.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LockyMonitor
{
    public class Locky : IDisposable
    {
        /// <summary>
        /// Interval between polling cycles, read once from settings in the constructor.
        /// </summary>
        int pollingSleepValueSeconds;

        CancellationTokenSource cancellationTokenSource;
        ManualResetEvent resetEvent;

        bool doAddHostToMonitorPath;
        bool disposed = false;

        /// <summary>
        /// Opens the file with FileShare.None, so it returns false whenever any other handle is
        /// open on the file; any exception maps to false.
        /// </summary>
        private bool IsFileAccessPossible(string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) { return true; }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the file for reading while allowing other readers; it returns false if the file is
        /// missing, if another handle conflicts, or on any other exception.
        /// </summary>
        private bool CanAccessFile(string path)
        {
            // check file access possible or locked
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { return true; }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Created together with the instance; RunLocky sets its path and attaches its handlers
        /// each time it is called.
        /// </summary>
        private FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
        private FileEventQueue queue = new FileEventQueue();

        public Locky()
        {
            pollingSleepValueSeconds = Properties.Settings.Default.PollingSleepValueSeconds;
            doAddHostToMonitorPath = Properties.Settings.Default.DoAddHostToMonitorPath;
        }

        public void RunLocky(string monitorTargetPath)
        {
            // put \host to monitor target path    
            var machineName = Environment.MachineName;
            // E.g. target D:\mon with DoAddHostToMonitorPath set, on machine PC1, watches
            // D:\mon\PC1.
            if (doAddHostToMonitorPath & !String.IsNullOrEmpty(machineName))
                monitorTargetPath = monitorTargetPath + "\\" + machineName;

            // A new token and event for each run; StopLocky does nothing until RunLocky has
            // created them.
            cancellationTokenSource = new CancellationTokenSource();
            resetEvent = new ManualResetEvent(false);

            // LockyCheck receives the same watcher instance, and the queue worker starts before
            // any event can be raised.
            var lockyCheck = new LockyCheck(fileSystemWatcher, monitorTargetPath);
            queue.Initialize(lockyCheck);

            // The folder is created before Path is assigned, because setting Path to a missing
            // directory throws, and that error is only logged here.
            lockyCheck.RecreateMonitorPath(); // first time

            // set target path of filesystemwatcher
            try
            {
                fileSystemWatcher.Path = lockyCheck.MonitorTargetPath;
            }
            catch (Exception e)
            {
                Logger.Log("RunLocky fileSystemWatcher.Path exception : " + e.ToString());
            }

            // watch netwatching                      
            fileSystemWatcher.IncludeSubdirectories = true;
            fileSystemWatcher.Filter = "*.*"; // All files      
            // Reports only file name and last-write changes; attribute-only or security changes
            // raise no events.
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;

            // Add end events to fileSystemWatcher "watchLocky"                              
            fileSystemWatcher.Changed += new FileSystemEventHandler(fsw_Changed);
            fileSystemWatcher.Created += new FileSystemEventHandler(fsw_Created);
            fileSystemWatcher.Deleted += new FileSystemEventHandler(fsw_Deleted);
            fileSystemWatcher.Renamed += new RenamedEventHandler(fsw_Renamed);
            fileSystemWatcher.Error += new ErrorEventHandler(fsw_Error);

            // Fire events from filesystemwatcher "watchLocky"
            try
            {
                fileSystemWatcher.EnableRaisingEvents = true;
                Logger.Log("RunLocky Monitoring folder : " + lockyCheck.MonitorTargetPath);
            }
            catch (Exception e)
            {
                Logger.Log("RunLocky exception : " + e.ToString());
            }

            // run polling sleep main thread
            Task.Factory.StartNew(() =>
            {
                // The wait returns early when StopLocky sets resetEvent, otherwise after the
                // interval, and the cancellation check then decides whether to exit. StopLocky
                // cancels before setting the event, so the wake-up always sees the cancellation.
                while (true)
                {
                    Logger.Log("RunLocky - polling main thread sleeping sec : " + pollingSleepValueSeconds.ToString());
                    // sleep
                    resetEvent.WaitOne(TimeSpan.FromSeconds(pollingSleepValueSeconds));

                    // check thread end requested
                    if (cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Logger.Log("RunLocky - polling main thread canceling");
                        break;
                    }

                    // work on
                    Logger.Log("RunLocky - polling main thread running");
                    // Each cycle recreates the folder and turns the watcher back on if it was
                    // switched off in between; the log is flushed at the end of each cycle.
                    lockyCheck.RecreateMonitorPath();

                    // check reenable event watchLocky
                    try
                    {
                        fileSystemWatcher.EnableRaisingEvents = true;
                        Logger.Log("RunLocky - polling cycle fileSystemWatcher re-enable: " + monitorTargetPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("RunLocky - polling cycle fileSystemWatcher.EnableRaisingEvents exception : " + e.ToString());
                    }
                    Logger.FlushLog();
                }
            }, cancellationTokenSource.Token);

        }// END RUNLOCKY

        /// <summary>
        /// Signals only the polling task; the watcher and the queue worker keep running until
        /// Dispose.
        /// </summary>
        public void StopLocky()
        {
            // end the main thread
            if (cancellationTokenSource != null)
                cancellationTokenSource.Cancel();
            if (resetEvent != null)
                resetEvent.Set(); // resume thread and wake up everything it paused
        }

        /// <summary>
        /// Disposing the queue enqueues its stop sentinel and joins the worker, so this call blocks
        /// until queued events have been checked. The token source and event are created in
        /// RunLocky, so RunLocky must have run before this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    fileSystemWatcher.Dispose();
                    queue.Dispose();
                    cancellationTokenSource.Dispose();
                    resetEvent.Dispose();

                    // Dispose other objects if they exist
                    if (queue != null)
                        queue = null;
                    if (fileSystemWatcher != null)
                        fileSystemWatcher = null;
                    if (cancellationTokenSource != null)
                        cancellationTokenSource = null;
                    if (resetEvent != null)
                        resetEvent = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The watcher callbacks only convert and enqueue, so checking happens on the queue's
        /// worker thread instead of in the watcher's callback.
        /// </summary>
        private void fsw_Renamed(object sender, RenamedEventArgs e)
        {
            queue.EnqueueFileEvent(queue.ToQueueRenamedEventArg(e));
        }

        private void fsw_Deleted(object sender, FileSystemEventArgs e)
        {
            queue.EnqueueFileEvent(queue.ToQueueFileSystemEventArg(e));
        }

        private void fsw_Created(object sender, FileSystemEventArgs e)
        {
            queue.EnqueueFileEvent(queue.ToQueueFileSystemEventArg(e));
        }

        private void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            queue.EnqueueFileEvent(queue.ToQueueFileSystemEventArg(e));
        }

        /// <summary>
        /// Errors are only logged; the polling loop's periodic re-enable is what restores watching.
        /// </summary>
        private void fsw_Error(object sender, ErrorEventArgs e)
        {
            Exception currentException = e.GetException();
            Logger.Log("RunLocky - FileSystemWatcher error has occurred: " + currentException.Message);
        }

    }// END LOCKY
}// END NAMESPACE
