/*
 * Checks that a FileEventQueue bound to a LockyCheck keeps working after heavy concurrent
 * enqueuing. Four threads push 800,000 items that have no path. A real Deleted event for a decoy
 * is queued after them. The test passes only if the worker then restores that file and the private
 * queue ends up empty.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace LockyMonitor.Tests
{
    public class FileEventQueueTests
    {
        [Fact]
        public void EnqueueingFromSeveralThreadsWhileTheWorkerDrainsKeepsTheQueueWorking()
        {
            var monitorPath = Path.Combine(Path.GetTempPath(), "lockytest_" + Path.GetRandomFileName());
            var lockyCheck = new LockyCheck(new FileSystemWatcher(), monitorPath);
            // RecreateMonitorPath fills the fresh temporary folder with decoy files, and the test
            // later uses the first of them.
            lockyCheck.RecreateMonitorPath();
            var queue = new FileEventQueue();
            queue.Initialize(lockyCheck);
            try
            {
                // Items without a path are dequeued and skipped, so the worker drains as fast as it can.
                var skipped = new FileEventQueue.QueueItem { FullPath = "", OldFullPath = "" };
                Parallel.For(0, 4, thread =>
                {
                    for (int i = 0; i < 200000; i++)
                        queue.EnqueueFileEvent(skipped);
                });

                var decoy = Directory.GetFiles(monitorPath).First();
                File.Delete(decoy);
                queue.EnqueueFileEvent(new FileEventQueue.QueueItem { ChangeType = WatcherChangeTypes.Deleted, FullPath = decoy, OldFullPath = "" });

                // The deleted decoy reappears within WaitUntil's ten seconds only if the worker
                // got past all 800,000 skipped items to the event queued last.
                Assert.True(LockyTests.WaitUntil(() => File.Exists(decoy)), "the worker no longer processes events");
                // The field is private, so it is read by reflection and cast to ICollection, which
                // lets Assert.Empty check its count.
                var pending = (ICollection)typeof(FileEventQueue).GetField("fileSystemEventQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue);
                Assert.Empty(pending);
            }
            finally
            {
                queue.Dispose();
                Directory.Delete(monitorPath, true);
            }
        }
    }
}
