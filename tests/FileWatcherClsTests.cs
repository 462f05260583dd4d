/*
 * Runs FileWatcherCls on real temp folders and queues each reported line in a blocking collection.
 * The tests read that queue with a timeout because events arrive on other threads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using scriptmerger.Lib;
using Xunit;

namespace scriptmerger.Tests
{
    public class FileWatcherClsTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test starts with an empty queue.
        /// </summary>
        BlockingCollection<string> changes = new BlockingCollection<string>();
        FileWatcherCls watcher = new FileWatcherCls();

        public FileWatcherClsTests()
        {
            this.watcher.OnChange += this.changes.Add;
        }

        [Fact]
        public void reports_a_file_written_in_a_subfolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            this.watcher.watch(folder);

            var file = Path.Combine(folder, "sub", "a.ts");
            File.WriteAllText(file, "let a = 1;");

            // Waits up to 5000 ms and checks only the first event, since one write can raise
            // several.
            Assert.True(this.changes.TryTake(out var change, 5000));
            Assert.Contains(file, change);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void watching_another_folder_stops_reporting_the_first()
        {
            var first = Directory.CreateTempSubdirectory().FullName;
            var second = Directory.CreateTempSubdirectory().FullName;
            this.watcher.watch(first);
            this.watcher.watch(second);

            File.WriteAllText(Path.Combine(first, "a.ts"), "");
            var file = Path.Combine(second, "b.ts");
            File.WriteAllText(file, "");

            Assert.True(this.changes.TryTake(out var change, 5000));
            // Gives any event from the first folder time to arrive before the queue is read.
            Thread.Sleep(500);
            // TryTake removed the first event, so it is put back before the rest.
            var all = this.changes.Prepend(change).ToList();
            Assert.Contains(all, c => c.Contains(file));
            Assert.DoesNotContain(all, c => c.Contains(first));
            Directory.Delete(first, true);
            Directory.Delete(second, true);
        }
    }
}
