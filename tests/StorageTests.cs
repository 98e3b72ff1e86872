using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorleMex.Storage;
using Xunit;

namespace TorleMex.Tests
{
    public class ItemCacheTests
    {
        [Fact]
        public void AddedItemIsGot()
        {
            // The argument is the cache's capacity, 10 items.
            var cache = new ItemCache<string>(10);
            cache.Add("key", "item");

            Assert.Equal("item", cache.Get("key"));
        }

        [Fact]
        public void ExpiredEntryIsMissed()
        {
            var cache = new ItemCache<string>(10);
            // An expiry time already in the past makes the entry miss at once, through both Get
            // and TryGet.
            cache.Add("key", "item", DateTime.UtcNow.AddSeconds(-1));

            Assert.Null(cache.Get("key"));
            Assert.False(cache.TryGet("key", out _));
        }

        [Fact]
        public void FullCacheIsPurgedBelowTargetLeastRecentlyUsedFirst()
        {
            var cache = new ItemCache<string>(10);
            // Each add is two milliseconds apart, so recency follows insertion order from key 0 to
            // key 9.
            for (int i = 0; i < 10; i++)
            {
                cache.Add(i, "item" + i);
                Thread.Sleep(2);
            }
            // Reading key 0 makes it the most recently used, so the order from oldest becomes 1 to
            // 9, then 0.
            cache.Get(0);

            // The cache is full at 10. Purging to the target of 8 removes keys 1, 2 and 3, which
            // leaves 4 to 9 and 0 (seven entries), and key 10 makes eight.
            cache.Add(10, "item10");

            // The target is 8: three least recently used entries go, then the new one comes in.
            Assert.Equal(8, cache.Count);
            Assert.True(cache.Contains(0));
            Assert.False(cache.Contains(1));
            Assert.False(cache.Contains(3));
            Assert.True(cache.Contains(4));
            Assert.True(cache.Contains(10));
        }

        [Fact]
        public void ValueTypeItemOutlivesACollection()
        {
            var cache = new ItemCache<int>(10);
            cache.Add("key", 42);
            // A forced collection with finalizers run must not lose an int item: TryGet still
            // finds 42.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.True(cache.TryGet("key", out int item));
            Assert.Equal(42, item);
        }
    }

    public class PersistentStreamTests
    {
        [Fact]
        public void SavedBytesAreRestoredByNewInstance()
        {
            var bytes = new byte[] { 1, 2, 3, 250 };
            var stream = new PersistentStream("stream-test");
            stream.Write(bytes, 0, bytes.Length);
            // Save writes the stream's bytes to the stored file and keeps the stream open.
            stream.Save();

            // A second instance on a path that is open is refused.
            Assert.Throws<UnauthorizedAccessException>(() => new PersistentStream("stream-test"));

            var closed = new ManualResetEventSlim();
            // CloseCompleted comes later, so the test waits for it before a new instance opens the
            // same path.
            stream.CloseCompleted += (s, e) => closed.Set();
            stream.Close();
            Assert.True(closed.Wait(5000));

            // The error starts as a non-null value, so the Null check below fails unless
            // RestoreCompleted has already run, with no error, by the time Restore returns.
            Exception error = new TimeoutException();
            var restored = new PersistentStream("stream-test");
            restored.RestoreCompleted += (s, e) => error = e.Error;
            restored.Restore();

            Assert.Null(error);
            var read = new byte[10];
            // After Restore, the stream reads from the start: 4 bytes into a 10-byte buffer.
            Assert.Equal(bytes.Length, restored.Read(read, 0, read.Length));
            Assert.Equal(bytes, read[..bytes.Length]);
            restored.Close();
        }

        [Fact]
        public void RestoreReplacesWhatWasWrittenSinceTheSave()
        {
            var stream = new PersistentStream("stream-rewritten");
            stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            stream.Save();
            // These two bytes are never saved. Restore discards them, so 4 bytes are read back,
            // not 6.
            stream.Write(new byte[] { 9, 9 }, 0, 2);

            stream.Restore();

            var read = new byte[10];
            Assert.Equal(4, stream.Read(read, 0, read.Length));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, read[..4]);
            stream.Close();
        }

        [Fact]
        public void RestoreOfAFileHeldOpenReportsTheError()
        {
            var saved = new PersistentStream("stream-held");
            saved.Write(new byte[] { 1 }, 0, 1);
            saved.Save();
            saved.Close();
            // Lets the close finish, so the test's handle below is not refused because of the
            // earlier stream.
            TestSetup.Settle();

            // FileShare.None makes the restore's own open of the file fail while this handle is
            // held.
            using (File.Open(TestSetup.StoredPath("stream-held"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var stream = new PersistentStream("stream-held");
                var completed = new TaskCompletionSource<Exception>();
                stream.RestoreCompleted += (s, e) => completed.TrySetResult(e.Error);
                stream.Restore();

                // The failure is reported through RestoreCompleted as an IOException rather than
                // thrown by Restore.
                Assert.True(completed.Task.Wait(5000));
                Assert.IsAssignableFrom<IOException>(completed.Task.Result);
            }
        }

        [Fact]
        public void StreamIsUsableAfterTheContainerFailsToOpen()
        {
            // A file where the container's folder belongs makes the open fail.
            string root = Environment.GetEnvironmentVariable("XNA_STORAGE_ROOT");
            string blocked = Directory.CreateTempSubdirectory("torlemex-blocked-").FullName;
            File.WriteAllText(Path.Combine(blocked, "Application Data"), "");
            Environment.SetEnvironmentVariable("XNA_STORAGE_ROOT", blocked);
            // Drops any container already opened, so the stream has to open one again under the
            // blocked root.
            PersistentStream.CloseStorageContainer();
            try
            {
                var stream = new PersistentStream("stream-blocked");
                // Here Restore and Save throw directly, because the container cannot be opened at
                // all.
                Assert.ThrowsAny<Exception>(() => stream.Restore());
                Assert.ThrowsAny<Exception>(() => stream.Save());

                // The stream still works in memory: one written byte gives Length 1.
                stream.Write(new byte[] { 1 }, 0, 1);
                Assert.Equal(1, stream.Length);
                stream.Close();
            }
            finally
            {
                // Puts the usual root back for later tests, even when an assertion above fails.
                Environment.SetEnvironmentVariable("XNA_STORAGE_ROOT", root);
            }
        }
    }

    public class PersistentDictionaryTests
    {
        /// <summary>
        /// Subscribes before starting, so a completion raised at once is not missed. It waits up to
        /// five seconds, then settles so that work queued after the completion, such as closing the
        /// file, is done before the caller goes on. It returns the reported error, or null on
        /// success.
        /// </summary>
        private static Exception Await(Action<AsyncCompletedEventHandler> subscribe, Action start)
        {
            var completed = new TaskCompletionSource<Exception>();
            subscribe((s, e) => completed.TrySetResult(e.Error));
            start();
            Assert.True(completed.Task.Wait(5000));
            TestSetup.Settle();
            return completed.Task.Result;
        }

        [Fact]
        public void SavedEntriesAreRestoredByNewInstance()
        {
            var saved = new PersistentDictionary("dictionary-test");
            // Text with stray braces must round-trip unchanged, and so must a byte array with 0
            // and 255 in it.
            saved["text"] = "a {0} b}";
            saved["bytes"] = new byte[] { 0, 7, 255 };
            Assert.Null(Await(h => saved.SaveCompleted += h, saved.Save));

            var restored = new PersistentDictionary("dictionary-test");
            Assert.Null(Await(h => restored.RestoreCompleted += h, restored.Restore));

            Assert.Equal("a {0} b}", restored["text"]);
            Assert.Equal(new byte[] { 0, 7, 255 }, restored["bytes"]);
            // A freshly restored dictionary is not dirty.
            Assert.False(restored.IsDirty);
        }

        [Fact]
        public void RestoreOfIdNeverSavedReportsFileNotFound()
        {
            var dictionary = new PersistentDictionary("never-saved");

            // A failed restore leaves the dictionary empty.
            Assert.IsType<FileNotFoundException>(Await(h => dictionary.RestoreCompleted += h, dictionary.Restore));
            Assert.Empty(dictionary);
        }

        [Fact]
        public void FailedSaveIsReportedAndLeavesDictionaryDirty()
        {
            // A folder standing where the dictionary's file goes makes the save fail.
            Directory.CreateDirectory(TestSetup.StoredPath("dictionary-blocked"));
            var dictionary = new PersistentDictionary("dictionary-blocked");
            dictionary["text"] = "a";

            Assert.NotNull(Await(h => dictionary.SaveCompleted += h, dictionary.Save));
            // The failed save keeps the unsaved changes marked dirty.
            Assert.True(dictionary.IsDirty);
        }

        [Fact]
        public void SaveOfValueWithoutEncoderIsReportedAsFailed()
        {
            var dictionary = new PersistentDictionary("dictionary-unencoded");
            // An int has no encoder (only strings and byte arrays are shown to round-trip), so the
            // save reports an InvalidOperationException.
            dictionary["number"] = 5;

            Assert.IsType<InvalidOperationException>(Await(h => dictionary.SaveCompleted += h, dictionary.Save));
        }

        [Fact]
        public void SaveRightAfterRestoreReportsTheOpenStream()
        {
            var saved = new PersistentDictionary("dictionary-resaved");
            saved["text"] = "a";
            Assert.Null(Await(h => saved.SaveCompleted += h, saved.Save));

            // As on the UI thread: the save is queued before the restore's stream has closed.
            var dictionary = new PersistentDictionary("dictionary-resaved");
            // Everything runs inside one dispatcher action, so the restore's stream closes only in
            // a later action. Save then opens the same path while it is still open and is refused,
            // as a second PersistentStream would be.
            Assert.IsType<UnauthorizedAccessException>(Await(h => dictionary.SaveCompleted += h, () => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                dictionary.Restore();
                dictionary["more"] = "b";
                dictionary.Save();
            })));
        }
    }

    public class SharingNotificationTests
    {
        [Fact]
        public void FlagSetForGamerTagIsReadBackForThatTagOnly()
        {
            var first = new SharingNotification { GamerTag = "Player One" };
            // Setting GamerTag starts a read of that tag's flag; settling lets the read finish
            // before the flag is set.
            TestSetup.Settle();
            first.SharingNotificationShown = true;
            TestSetup.Settle();

            var second = new SharingNotification { GamerTag = "Player One" };
            var other = new SharingNotification { GamerTag = "Player Two" };
            TestSetup.Settle();

            Assert.True(second.SharingNotificationShown);
            // The flag is stored per gamer tag, so "Player Two" stays false.
            Assert.False(other.SharingNotificationShown);

            // Clearing the flag is saved too: a fresh instance then reads false.
            second.SharingNotificationShown = false;
            TestSetup.Settle();
            var cleared = new SharingNotification { GamerTag = "Player One" };
            TestSetup.Settle();
            Assert.False(cleared.SharingNotificationShown);
        }

        [Fact]
        public void TagChangedWhileASaveIsPendingReadsTheNewTag()
        {
            var shown = new SharingNotification { GamerTag = "Player Three" };
            TestSetup.Settle();
            shown.SharingNotificationShown = true;
            TestSetup.Settle();

            // As on the UI thread: the tag changes after the save ran, before it reported back.
            var notification = new SharingNotification { GamerTag = "Player Four" };
            TestSetup.Settle();
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                notification.SharingNotificationShown = true;
                // Queued from inside the outer action, the tag change runs after the save but
                // before anything the save itself queues. The flag must end up as "Player Three"'s
                // stored value, true.
                Deployment.Current.Dispatcher.BeginInvoke(() => notification.GamerTag = "Player Three");
            });
            TestSetup.Settle();

            Assert.True(notification.SharingNotificationShown);
        }
    }
}

namespace TorleMex.Tests
{
    using System.Collections.Generic;
    using TorleMex.LoggingLV;

    /// <summary>
    /// One persistent log serves every test here: its writer thread and open session file stay.
    /// </summary>
    public class PersistentLogTests : IDisposable
    {
        /// <summary>
        /// One log is created on first use and shared by every test in this class.
        /// </summary>
        private static readonly Lazy<PersistentLog> SharedLog = new Lazy<PersistentLog>(() => new PersistentLog(0));
        private readonly PersistentLog log;

        public PersistentLogTests()
        {
            Logger.Settings.WriteToStorage = true;
            Logger.Settings.MaxSizeOfLog = 100000;
            Logger.Settings.MaxNumOfLogsToKeep = 3;
            log = SharedLog.Value;
            TestSetup.UseLog(log);
            // A new log reports 0 until its first session opens as 1; otherwise the test waits on
            // the session already current.
            WaitForSession(log.CurrentSessionId == 0 ? 1 : log.CurrentSessionId);
        }

        public void Dispose()
        {
            // Turns storage writing off again, so tests in other classes do not add lines to the
            // session files.
            Logger.Settings.WriteToStorage = false;
        }

        private void WaitForSession(int sessionId)
        {
            // Fails the test if the session does not reach that id within five seconds, then lets
            // queued work finish.
            Assert.True(SpinWait.SpinUntil(() => log.CurrentSessionId == sessionId, 5000));
            TestSetup.Settle();
        }

        [Fact]
        public void SavesGoToSessionFilesThatWrapAtMaxNumOfLogsToKeep()
        {
            int first = log.CurrentSessionId;
            // Ids wrap at MaxNumOfLogsToKeep, 3: starting from session 1, the next two are 2 and
            // 0.
            int second = (first + 1) % 3;
            int third = (first + 2) % 3;

            Logger.LogInformation("first {0}", first);
            Logger.LogWarning("second {0}", first);
            log.Save();
            WaitForSession(second);
            Logger.LogError(null, "third {0}", second);
            log.Save();
            WaitForSession(third);

            // Each session has a file named "log" plus its id; the first session's file holds its
            // two lines.
            var lines = TestSetup.StoredText("log" + first).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(":S1: first " + first, lines[0]);
            Assert.EndsWith(":S2: second " + first, lines[1]);
            Assert.EndsWith(":S3: third " + second + "\n", TestSetup.StoredText("log" + second));
        }

        [Fact]
        public void SessionRotatesWhenMaxSizeOfLogIsReached()
        {
            int first = log.CurrentSessionId;
            // A line longer than 60 bytes fills the session, so it rotates without a Save.
            Logger.Settings.MaxSizeOfLog = 60;

            Logger.LogInformation("a line that brings the session to its maximum size");
            WaitForSession((first + 1) % 3);

            Assert.EndsWith("its maximum size\n", TestSetup.StoredText("log" + first));
        }

        [Fact]
        public void SessionRotatesWhenItsSaveFails()
        {
            int first = log.CurrentSessionId;
            string blocked = TestSetup.StoredPath("log" + first);
            File.Delete(blocked);
            // A folder standing where the session's file goes makes its save fail; the session
            // rotates anyway.
            Directory.CreateDirectory(blocked);
            try
            {
                Logger.LogInformation("a line that can't be saved");
                log.Save();
                WaitForSession((first + 1) % 3);
            }
            finally
            {
                // Removes the folder so that a later session wrapping back to this id can write
                // its file.
                Directory.Delete(blocked);
            }
        }
    }

    public class ItemCacheTrackerTests
    {
        private class ReportedCache : ItemCache<string>
        {
            public ReportedCache() : base(10)
            {
            }
        }

        private class RecordingLog : Log
        {
            public readonly List<string> Messages = new List<string>();

            public override void LogMessage(Logger.Severity level, string message)
            {
                Messages.Add(level + " " + message);
            }
        }

        [Fact]
        public void DumpReportsLiveCachesAndItemsPerType()
        {
            var log = new RecordingLog();
            TestSetup.UseLog(log);
            var one = new ReportedCache();
            one.Add("a", "1");
            var other = new ReportedCache();
            other.Add("b", "2");
            other.Add("c", "3");
            // The cache type is given as the first type argument, and Dump groups by it: two
            // caches holding 1 and 2 items give "2 live caches, 3 items".
            ItemCacheTracker.TrackCache<ReportedCache, string>(one);
            ItemCacheTracker.TrackCache<ReportedCache, string>(other);

            ItemCacheTracker.Dump();

            Assert.Contains("Information " + typeof(ReportedCache) + ": 2 live caches, 3 items", log.Messages);
            // Keeps both caches reachable until after Dump, so neither can be collected before it
            // is counted.
            GC.KeepAlive(one);
            GC.KeepAlive(other);
        }

        [Fact]
        public void PurgeAllClearsEveryTrackedCache()
        {
            var strings = new ItemCache<string>(10);
            strings.Add("a", "1");
            var versions = new ItemCache<Version>(10);
            versions.Add("b", new Version(1, 2));
            ItemCacheTracker.TrackCache<ItemCache<string>, string>(strings);
            ItemCacheTracker.TrackCache<ItemCache<Version>, Version>(versions);

            // PurgeAll empties tracked caches whatever their item type.
            ItemCacheTracker.PurgeAll();

            Assert.Equal(0, strings.Count);
            Assert.Equal(0, versions.Count);
        }
    }
}
