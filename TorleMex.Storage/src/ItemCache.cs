/*
 * Keeps up to a fixed number of items under object keys, each with an expiry time and a last-used
 * time. Add enforces the bound. Once the count reaches maxItems, it purges in stages until the
 * count falls below 80 percent of the bound: dead entries first, then expired ones, then the least
 * recently used. Contains, Get and TryGet treat dead or expired entries as absent but leave them
 * in place, so only a purge, Remove or Clear drops them. Get, TryGet and MarkUse refresh the
 * last-used time, which decides what the final purge stage evicts.
 */
using System;
using System.Collections.Generic;

namespace TorleMex.Storage
{
    public class ItemCache<T> where T : IEquatable<T>
    {
        /// <summary>
        /// Keys are compared with their own Equals and GetHashCode, so key objects need stable
        /// equality while they are in the cache.
        /// </summary>
        private readonly Dictionary<object, CacheItem<T>> cache;
        private readonly int maxItems = 100;

        /// <summary>
        /// A maxItems of zero or less is rejected, so every instance has a positive bound and the
        /// 100 initializer is always replaced.
        /// </summary>
        public ItemCache(int maxItems)
        {
            if (maxItems <= 0)
            {
                throw new ArgumentOutOfRangeException("maxItems");
            }

            this.maxItems = maxItems;
            this.cache = new Dictionary<object, CacheItem<T>>();
        }

        public int Count
        {
            get
            {
                return this.cache.Count;
            }
        }

        public void Clear()
        {
            this.cache.Clear();
        }

        public void Add(object key, T item)
        {
            // The default lifetime is three hours from now, in UTC like the check in IsExpired.
            this.Add(key, item, DateTime.UtcNow + TimeSpan.FromHours(3));
        }

        public void Add(object key, T item, DateTime expires)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Contains ignores dead and expired entries, so an expired key is not rejected here.
            // The indexer assignment below then replaces that stale entry without changing Count.
            if (this.Contains(key))
            {
                throw new ArgumentException("key already in cache", "key");
            }

            if (this.maxItems == 0)
            {
                return;
            }

            // target is 80 percent of the bound, rounded down by integer division: maxItems 100
            // gives 80, maxItems 4 gives 3, and maxItems 1 gives 0.
            int target = (this.maxItems * 8) / 10;
            // Purging starts only when the cache is full; below the bound the new item is simply
            // stored.
            if (this.cache.Count >= this.maxItems && this.cache.Count > 0)
            {
                int retryCount = 0;
                // Each pass runs one stage and then loops back to recheck the count. If Count is
                // still at or above target after the third stage, the fourth pass throws.
                while (this.cache.Count >= target)
                {
                    // With maxItems 1, target is 0, so Count >= target stays true even when the
                    // cache is empty; this break ends the loop once everything is gone.
                    if (this.cache.Count == 0)
                    {
                        break;
                    }

                    ++retryCount;
                    if (retryCount == 1)
                    {
                        this.PurgeUnrefed();
                        continue;
                    }
                    if (retryCount == 2)
                    {
                        this.PurgeExpired();
                        continue;
                    }
                    if (retryCount == 3)
                    {
                        // Evicting maxItems - target + 1 least recently used entries takes a full
                        // cache down to target - 1. For maxItems 100 that is 21 entries, leaving
                        // 79, so the loop exits on the next check.
                        this.PurgeOldest((this.maxItems - target) + 1);
                        continue;
                    }

                    throw new InvalidOperationException("Can't purge cache");
                }
            }

            var cacheItem = new CacheItem<T>(item, expires);
            this.cache[key] = cacheItem;
        }

        /// <summary>
        /// True only for a present entry whose item is still reachable and whose expiry has not
        /// passed. It does not refresh the last-used time.
        /// </summary>
        public bool Contains(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (this.maxItems > 0)
            {
                if (this.cache.ContainsKey(key))
                {
                    var cacheItem = FindItem(key);
                    if (cacheItem != null)
                    {
                        if (cacheItem.IsAlive && !cacheItem.IsExpired)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns default(T) for a missing, dead or expired entry, which looks the same as a
        /// stored default value; TryGet tells the two apart. A hit refreshes the last-used time.
        /// </summary>
        public T Get(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (this.maxItems == 0)
            {
                return default(T);
            }

            var cacheItem = FindItem(key);
            if (cacheItem != null)
            {
                if (cacheItem.IsAlive && !cacheItem.IsExpired)
                {
                    cacheItem.MarkUse();
                    return cacheItem.Item;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Same lookup as Get, but the return value separates a hit from a miss, and item is set to
        /// default(T) on every miss.
        /// </summary>
        public bool TryGet(object key, out T item)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (this.maxItems == 0)
            {
                item = default(T);
                return false;
            }

            var cacheItem = FindItem(key);
            item = default(T);
            if (cacheItem != null)
            {
                if (cacheItem.IsAlive && !cacheItem.IsExpired)
                {
                    cacheItem.MarkUse();
                    item = cacheItem.Item;
                    return true;
                }
            }

            return false;
        }

        public void Remove(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // A missing key is ignored, since Dictionary.Remove returns false instead of throwing.
            this.cache.Remove(key);
        }

        /// <summary>
        /// Works on any present entry, including one already expired, so a later time makes an
        /// expired entry visible again to Contains, Get and TryGet. Returns false only when the key
        /// is absent.
        /// </summary>
        public bool SetExpiration(object key, DateTime expires)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            var cacheItem = this.FindItem(key);
            if (cacheItem != null)
            {
                cacheItem.SetExpiration(expires);
                return true;
            }

            return false;
        }

        public bool SetExpirationNow(object key)
        {
            // Sets the expiry to the current instant. IsExpired uses a strict comparison, so the
            // entry counts as expired from the next clock tick on.
            return this.SetExpiration(key, DateTime.UtcNow);
        }

        public bool SetExpirationLater(object key)
        {
            // Refreshing last use first also moves the entry later in the eviction order before
            // its lifetime is extended by three hours.
            this.MarkUse(key);
            return this.SetExpiration(key, DateTime.UtcNow + TimeSpan.FromHours(3));
        }

        /// <summary>
        /// Refreshes last use for a present, reachable entry, even one that has expired.
        /// </summary>
        public void MarkUse(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            var cacheItem = this.FindItem(key);
            if (cacheItem != null)
            {
                if (cacheItem.IsAlive)
                {
                    cacheItem.MarkUse();
                }
            }
        }

        /// <summary>
        /// Linear scan in dictionary enumeration order. It returns the key of the first entry whose
        /// item equals the argument by IEquatable&lt;T&gt;.Equals, expired entries included, and
        /// null when nothing matches.
        /// </summary>
        public object FindItemKey(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            var e = this.cache.GetEnumerator();
            while (e.MoveNext())
            {
                var kvp = e.Current;
                if (item.Equals(kvp.Value.Item))
                {
                    return e.Current.Key;
                }
            }

            return null;
        }

        private void PurgeUnrefed()
        {
            // Keys to drop are gathered first and removed afterwards, because removing from a
            // Dictionary while enumerating it makes the enumerator throw.
            var keys = this.cache.Keys.GetEnumerator();
            var killlist = new List<object>();
            while (keys.MoveNext())
            {
                CacheItem<T> cacheItem = this.cache[keys.Current];
                if (cacheItem != null)
                {
                    if (!cacheItem.IsAlive)
                    {
                        killlist.Add(keys.Current);
                    }
                }
            }

            this.RemoveKeys(killlist);
        }

        /// <summary>
        /// Drops every entry whose expiry lies before now, using the same collect-then-remove
        /// pattern as PurgeUnrefed.
        /// </summary>
        private void PurgeExpired()
        {
            var keys = this.cache.Keys.GetEnumerator();
            var killlist = new List<object>();
            while (keys.MoveNext())
            {
                CacheItem<T> cacheItem = this.cache[keys.Current];
                if (cacheItem != null)
                {
                    if (cacheItem.IsExpired)
                    {
                        killlist.Add(keys.Current);
                    }
                }
            }

            this.RemoveKeys(killlist);
        }

        /// <summary>
        /// Collects every key with a non-null entry and sorts them by last-used time, earliest
        /// first. Only the first num are kept for removal; if fewer than num exist, all are
        /// removed.
        /// </summary>
        private void PurgeOldest(int num)
        {
            var evictions = new List<object>();
            var e = this.cache.GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current.Value != null)
                {
                    evictions.Add(e.Current.Key);
                }
            }

            if (evictions.Count > 0)
            {
                // Evict oldest 20%
                evictions.Sort(this.CompareLastUsedKeys);
                if (evictions.Count > num)
                {
                    evictions.RemoveRange(num, evictions.Count - num);
                }

                this.RemoveKeys(evictions);
            }
        }

        private void RemoveKeys(ICollection<object> keys)
        {
            foreach (var key in keys)
            {
                this.cache.Remove(key);
            }
        }

        /// <summary>
        /// Sort comparison that resolves each key to its entry. Every key passed in comes from the
        /// cache, so neither lookup returns null.
        /// </summary>
        private int CompareLastUsedKeys(object oneKey, object otherKey)
        {
            var one = this.FindItem(oneKey);
            var other = this.FindItem(otherKey);
            return CacheItem<T>.CompareLastUsed(one, other);
        }

        /// <summary>
        /// Returns null for an absent key instead of throwing, and the callers test for that.
        /// </summary>
        private CacheItem<T> FindItem(object key)
        {
            if (this.cache.ContainsKey(key))
            {
                return this.cache[key];
            }

            return null;
        }

        /// <summary>
        /// Keeps both a strong and a weak reference to the item. IsAlive and Item read only the
        /// weak reference, whose target is the object the strong reference holds, so a value
        /// type item is boxed once and kept alive by both.
        /// </summary>
        private class CacheItem<TItem> where TItem : IEquatable<TItem>
        {
            private readonly WeakReference reference;
            private readonly object strongReference;
            private readonly DateTime added;
            private DateTime expires;
            private DateTime used;

            public CacheItem(TItem item, DateTime expires)
            {
                this.strongReference = item;
                this.reference = new WeakReference(this.strongReference);
                this.added = DateTime.UtcNow;
                this.used = DateTime.UtcNow;
                this.expires = expires;
            }

            public bool IsAlive
            {
                get { return this.reference.IsAlive; }
            }

            public bool IsExpired
            {
                // Strict comparison against UtcNow, so an expiry equal to the current instant is
                // not yet expired. Expiry times given to the cache should therefore be in UTC.
                get { return this.expires < DateTime.UtcNow; }
            }

            public DateTime LastUsed
            {
                get { return this.used; }
            }

            public TItem Item
            {
                get
                {
                    // Falls back to default(TItem) once the weak reference no longer has a target.
                    if (this.reference.IsAlive)
                    {
                        return (TItem)this.reference.Target;
                    }

                    return default(TItem);
                }
            }

            public static int CompareLastUsed(CacheItem<TItem> one, CacheItem<TItem> other)
            {
                // Orders by last use, earliest first; both arguments must be non-null.
                return one.LastUsed.CompareTo(other.LastUsed);
            }

            public void MarkUse()
            {
                this.used = DateTime.UtcNow;
            }

            public void SetExpiration(DateTime expires)
            {
                this.expires = expires;
            }
        }
    }
}
