/*
 * Keeps a registry of item caches, grouped by their runtime type, so they can be reported on or
 * emptied together. TrackCache registers a cache behind a weak reference, together with closures
 * that count or clear it. Dump logs how many live caches each type has and their total item count.
 * PurgeAll clears every cache that is still alive.
 */
using System;
using System.Collections.Generic;
using TorleMex.LoggingLV;

namespace TorleMex.Storage
{
    public static class ItemCacheTracker
    {
        /// <summary>
        /// Caches are keyed by their runtime type. Entries hold only weak references, so tracking
        /// never keeps a cache alive, and dead entries are removed from a list when another cache
        /// is added to it.
        /// </summary>
        static private readonly Dictionary<Type, List<Countable>> Caches = 
            new Dictionary<Type, List<Countable>>();

        private class Countable
        {
            public Func<int> CountFunc { get; set; }
            public Action PurgeAction { get; set; }
            public WeakReference Reference { get; set; } 
        }

        public static void Dump()
        {
            foreach (Type t in Caches.Keys)
            {
                var caches = Caches[t];

                if (caches.Count > 0)
                    DumpCaches(caches, t);
            }
        }

        public static void PurgeAll()
        {
            foreach (Type t in Caches.Keys)
            {
                var caches = Caches[t];

                if (caches.Count > 0)
                    PurgeCaches(caches, t);
            }
        }

        public static void TrackCache<T, TItem> (ItemCache<TItem> cache)
            where T : ItemCache<TItem>
            where TItem : IEquatable<TItem>
        {
            Type type = cache.GetType();

            List<Countable> caches;

            if (Caches.ContainsKey(type))
            {
                caches = Caches[type];
            }
            else
            {
                caches = new List<Countable>();
                Caches.Add(type, caches);
            }


            // Entries whose cache has been collected drop out only here. Dump and PurgeAll skip
            // such entries but never remove them.
            caches.RemoveAll(c => !c.Reference.IsAlive);
            WeakReference wr = new WeakReference(cache);

            // The closures capture wr, not cache, so the registered entry does not root the cache.
            // Both closures cast the target to ItemCache<TItem>.
            caches.Add(
                    new Countable
                    {
                        Reference = wr, CountFunc = () => CountCache<ItemCache<TItem>, TItem>(wr),
                        PurgeAction = () => PurgeCache<ItemCache<TItem>, TItem>(wr)
                    });
        }

        static private int CountCache<T, TItem>(WeakReference wr)
                where T : ItemCache<TItem>
                where TItem : IEquatable<TItem>
        {
            // The target can be collected between the IsAlive check and the Target read, so the
            // target read is checked too.
            if (wr.IsAlive)
            {
                T ic = (T)wr.Target;

                return ic != null ? ic.Count : 0;
            }
            else
            {
                return 0;
            }
        }

        static private void PurgeCache<T, TItem>(WeakReference wr)
                where T : ItemCache<TItem>
                where TItem : IEquatable<TItem>
        {
            if (wr.IsAlive)
            {
                T ic = (T)wr.Target;

                if (ic != null)
                    ic.Clear();
            }
        }

        static private void DumpCaches (List<Countable> caches, Type t)
        {
            int iItemCount = 0;
            int iLiveCaches = 0;

            foreach(Countable c in caches)
            {
                // A cache alive at this check counts as live even if it is collected before
                // CountFunc reads it. In that case it adds 0 items.
                if (c.Reference.IsAlive)
                {
                    iLiveCaches++;

                    if (c.CountFunc != null)
                        iItemCount += c.CountFunc();
                }
            }

            // With two live caches holding 3 and 5 items, this logs the type with 2 live caches
            // and 8 items.
            Logger.LogInformation("{0}: {1} live caches, {2} items", t, iLiveCaches, iItemCount);
        }

        static private void PurgeCaches(List<Countable> caches, Type t)
        {
            // Clearing leaves each entry in the list, so later Dumps still count the cache as live
            // while it stays reachable.
            foreach (Countable c in caches)
            {
                if (c.Reference.IsAlive)
                {
                    if (c.PurgeAction != null)
                        c.PurgeAction();
                }
            }
        }
    }
}
