using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorleMex.Storage;
using Xunit;

namespace TorleMex.Tests
{
    public class ItemCacheTests
    {
        [Fact]
        public void AddedItemIsGot()
        {
            var cache = new ItemCache<string>(10);
            cache.Add("key", "item");

            Assert.Equal("item", cache.Get("key"));
        }

        [Fact]
        public void ExpiredEntryIsMissed()
        {
            var cache = new ItemCache<string>(10);
            cache.Add("key", "item", DateTime.UtcNow.AddSeconds(-1));

            Assert.Null(cache.Get("key"));
            Assert.False(cache.TryGet("key", out _));
        }

        [Fact]
        public void FullCacheIsPurgedBelowTargetLeastRecentlyUsedFirst()
        {
            var cache = new ItemCache<string>(10);
            for (int i = 0; i < 10; i++)
            {
                cache.Add(i, "item" + i);
                Thread.Sleep(2);
            }
            cache.Get(0);

            cache.Add(10, "item10");

            // The target is 8: three least recently used entries go, then the new one comes in.
            Assert.Equal(8, cache.Count);
            Assert.True(cache.Contains(0));
            Assert.False(cache.Contains(1));
            Assert.False(cache.Contains(3));
            Assert.True(cache.Contains(4));
            Assert.True(cache.Contains(10));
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
            stream.Save();

            // A second instance on a path that is open is refused.
            Assert.Throws<UnauthorizedAccessException>(() => new PersistentStream("stream-test"));

            var closed = new ManualResetEventSlim();
            stream.CloseCompleted += (s, e) => closed.Set();
            stream.Close();
            Assert.True(closed.Wait(5000));

            Exception error = new TimeoutException();
            var restored = new PersistentStream("stream-test");
            restored.RestoreCompleted += (s, e) => error = e.Error;
            restored.Restore();

            Assert.Null(error);
            var read = new byte[10];
            Assert.Equal(bytes.Length, restored.Read(read, 0, read.Length));
            Assert.Equal(bytes, read[..bytes.Length]);
            restored.Close();
        }
    }

    public class PersistentDictionaryTests
    {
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
            saved["text"] = "a {0} b}";
            saved["bytes"] = new byte[] { 0, 7, 255 };
            Assert.Null(Await(h => saved.SaveCompleted += h, saved.Save));

            var restored = new PersistentDictionary("dictionary-test");
            Assert.Null(Await(h => restored.RestoreCompleted += h, restored.Restore));

            Assert.Equal("a {0} b}", restored["text"]);
            Assert.Equal(new byte[] { 0, 7, 255 }, restored["bytes"]);
            Assert.False(restored.IsDirty);
        }

        [Fact]
        public void RestoreOfIdNeverSavedReportsFileNotFound()
        {
            var dictionary = new PersistentDictionary("never-saved");

            Assert.IsType<FileNotFoundException>(Await(h => dictionary.RestoreCompleted += h, dictionary.Restore));
            Assert.Empty(dictionary);
        }
    }

    public class SharingNotificationTests
    {
        [Fact]
        public void FlagSetForGamerTagIsReadBackForThatTagOnly()
        {
            var first = new SharingNotification { GamerTag = "Player One" };
            TestSetup.Settle();
            first.SharingNotificationShown = true;
            TestSetup.Settle();

            var second = new SharingNotification { GamerTag = "Player One" };
            var other = new SharingNotification { GamerTag = "Player Two" };
            TestSetup.Settle();

            Assert.True(second.SharingNotificationShown);
            Assert.False(other.SharingNotificationShown);
        }
    }
}
