/*
 * Checks three hot-test helpers. FileHierarchy builds and lists a folder tree on disk,
 * ChangeSpeedCounter turns change notices into a rate, and ChangeDynamic picks event numbers at
 * random within per-event limits. The first test deletes its temporary tree in a finally block, so
 * the tree goes even when an assert fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZaldaVia.HotTests;

namespace IBard.Core.Tests
{
    public class HotTestHelperTests
    {
        [Fact]
        public void FileHierarchyGeneratesATreeThatGetHierarchyLists()
        {
            string root = Path.Combine(Path.GetTempPath(), "IBardHierarchy_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // 3 levels counting the root: 2 folders under the root, 2 under each of them; 1 file of 10 bytes in each folder
                FileHierarchy.GenerateHierarchy(root, 3, new BinaryTreeDynamic(2, 1, 10));

                // The flags true, false list files, and false, true list folders with the root as
                // the first entry.
                var files = FileHierarchy.GetHierarchy(root, true, false);
                var directories = FileHierarchy.GetHierarchy(root, false, true);
                // Depth 3 with two subfolders each gives 1 + 2 + 4 = 7 folders. Six files and six
                // one-file folders show that the root itself holds none.
                Assert.Equal(6, files.Count);
                Assert.All(files, f => Assert.Equal(10, new FileInfo(f).Length));
                Assert.Equal(7, directories.Count);
                Assert.Equal(root, directories[0]);
                Assert.Equal(6, directories.Count(d => Directory.GetFiles(d).Length == 1));
                Assert.Equal(2, Directory.GetDirectories(root).Length);

                // A root that does not exist raises IOException rather than being created.
                Assert.Throws<IOException>(() => FileHierarchy.GenerateHierarchy(Path.Combine(root, "missing"), 2, new BinaryTreeDynamic(1, 1, 1)));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ChangeSpeedCounterCountsTheFirstIntervalFromTheStart()
        {
            var counter = new ChangeSpeedCounter();
            counter.StartTimer();
            counter.NotifyChange();
            // One change right after StartTimer is measured over almost no elapsed time, so the
            // rate comes out above one per second.
            Assert.True(counter.ChangesPerSecondLast > 1);
        }

        [Fact]
        public void ChangeDynamicGivesNoEventOnceEveryEventHasReachedItsMaxChanges()
        {
            // Events 0 and 1 each have weight 0.5 and a limit of one change; event 2 has zero
            // weight and a zero limit.
            var dynamic = new ChangeDynamic(new[] { 0.5, 0.5, 0 }, new[] { 1, 1, 0 }, new[] { 0, 0, 0 });
            Assert.Equal(new[] { 0, 1 }, new[] { dynamic.GenerateEvent(), dynamic.GenerateEvent() }.OrderBy(e => e));
            // Run on a task with a timeout so that a call which blocks fails the test instead of
            // hanging it; once every limit is used up, the call gives -1.
            var third = System.Threading.Tasks.Task.Run(() => dynamic.GenerateEvent());
            Assert.True(third.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(-1, third.Result);
        }
    }
}
