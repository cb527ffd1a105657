/*
 * Hands file system events from watcher callbacks to one worker thread, which runs
 * LockyCheck.CheckForLocky on them in arrival order. EnqueueFileEvent adds items under a lock and
 * signals an auto-reset event. The worker drains the queue and waits on that event whenever the
 * queue is empty. Initialize sets the LockyCheck and starts the worker, and Dispose stops it by
 * enqueuing null as a sentinel.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LockyMonitor
{
    class FileEventQueue : IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Auto-reset, so one Set wakes the worker once; a Set made while the worker is busy stays
        /// pending and causes at most one extra empty pass.
        /// </summary>
        private EventWaitHandle waitHandle = new AutoResetEvent(false);       
        private readonly object locker = new object();
        // Thank you for this answer !       
        // https://stackoverflow.com/questions/21989771/handling-multiple-calls-fromfilesystemwatcher
        private Queue<QueueItem> fileSystemEventQueue = new Queue<QueueItem>();
        private Thread worker;        
        private LockyCheck lockyCheck;

        /// <summary>
        /// Starts a foreground thread, which keeps the process running until its loop returns.
        /// </summary>
        public void Initialize(LockyCheck lockyCheck)
        {
            this.lockyCheck = lockyCheck;
            worker = new Thread(DequeueAndProcessFileEvents);
            worker.Start();
        }

        // Clone IO.WatcherChangeTypes -> no exception case when file or directory already deleted
        public class QueueItem
        {
            public System.IO.WatcherChangeTypes ChangeType;
            public string OldFullPath;
            public string FullPath;
        }

        /// <summary>
        /// Copies the event's fields into a QueueItem with an empty OldFullPath, so the worker gets
        /// one uniform item type.
        /// </summary>
        public QueueItem ToQueueFileSystemEventArg(System.IO.FileSystemEventArgs fswEventArg)
        {
            return new QueueItem()
            {
                ChangeType = fswEventArg.ChangeType,
                FullPath = fswEventArg.FullPath,
                OldFullPath = "",
            };
        }

        public QueueItem ToQueueRenamedEventArg(System.IO.RenamedEventArgs fswRenamedEventArg)
        {
            return new QueueItem()
            {
                ChangeType = fswRenamedEventArg.ChangeType,
                FullPath = fswRenamedEventArg.FullPath,
                OldFullPath = fswRenamedEventArg.OldFullPath,
            };
        }

        /// <summary>
        /// Takes at most one item per lock, so CheckForLocky runs outside the lock and never blocks
        /// enqueuing. A null item is the stop sentinel and ends the thread; items with an empty
        /// FullPath are skipped.
        /// </summary>
        private void DequeueAndProcessFileEvents()
        {
            while (true)
            {
                QueueItem dequeuedFileEvent = null;
                bool hasFileEvent;

                lock (locker)
                {
                    hasFileEvent = fileSystemEventQueue.Count > 0;
                    if (hasFileEvent)
                        dequeuedFileEvent = fileSystemEventQueue.Dequeue();
                }
                if (hasFileEvent)
                {
                    if (dequeuedFileEvent == null)
                        return;
                    if (!String.IsNullOrEmpty(dequeuedFileEvent.FullPath))
                        lockyCheck.CheckForLocky(dequeuedFileEvent);

                    continue;
                }
                // Reached only when the queue was empty; an Enqueue between the check and this
                // wait leaves the event set, so that item is not missed.
                waitHandle.WaitOne();
            }
        }

        public void EnqueueFileEvent(QueueItem fileEvent)
        {
            lock (locker)
            {
                fileSystemEventQueue.Enqueue(fileEvent);
            }
            waitHandle.Set();
        }

        /// <summary>
        /// Stops the worker before closing the wait handle it waits on; Join blocks until every
        /// item queued ahead of the sentinel has been checked.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {                    
                    EnqueueFileEvent(null);
                    worker.Join();
                    waitHandle.Close();
                    waitHandle.Dispose();
                    if (worker != null)
                        worker = null;
                    if (waitHandle != null)
                        waitHandle = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
