namespace QuaraNo.Common.Threading
{
    using System;
    using System.Linq;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Concurrent;

    /// <summary>
    /// ConcurrentBag keeps no insertion order. "First" means whatever the bag enumerates first.
    /// </summary>
    public class ThreadSafeList<T> : IEnumerable
    {
        /// <summary>
        /// Remove and Clear swap in a new bag under _lock. Readers that skip the lock see either
        /// the old bag or the new one.
        /// </summary>
        ConcurrentBag<T> _list = new ConcurrentBag<T>();
        bool _OnlyOneInstance;
        readonly object _lock = new object();

        public ThreadSafeList() { }
        public ThreadSafeList(bool UniqueList) { this._OnlyOneInstance = UniqueList; }

        public T[] ToArray()
        {
            return _list.ToArray();
        }

        /// <summary>
        /// Get amount of items in the list
        /// </summary>
        public int Count { get { return _list.Count; } }

        /// <summary>
        /// Add an instance to the list
        /// Checks if it is unique if required
        /// </summary>
        public void Add(T obj)
        {
            lock (this._lock)
            {
                // Uniqueness uses default equality through a linear Contains scan, and holds only
                // because every Add takes _lock.
                if (!this._OnlyOneInstance || !this._list.Contains(obj))
                    this._list.Add(obj);
            }
        }

        /// <summary>
        /// Remove an item from the list
        /// </summary>
        public void Remove(T obj)
        {
            lock (this._lock)
            {
                // Removes one matching occurrence by rebuilding the bag, which costs O(n) per
                // call.
                var items = this._list.ToList();
                items.Remove(obj);
                this._list = new ConcurrentBag<T>(items);
            }
        }

        /// <summary>
        /// Clear all items in the list
        /// </summary>
        public void Clear()
        {
            lock (this._lock) this._list = new ConcurrentBag<T>();
        }

        /// <summary>
        /// No deque
        /// </summary>
        /// <returns></returns>
        public T Peek()
        {
            // Returns default(T) when empty.
            return this._list.FirstOrDefault();
        }

        /// <summary>
        /// Removes the first item in the list and returns it to the caller
        /// </summary>
        /// <returns></returns>
        public T PopFirst()
        {
            lock (this._lock)
            {
                var ret = this._list.FirstOrDefault();
                // An empty list returns default(T). For reference types, a null entry is returned
                // but left in the list.
                if(ret != null)
                {
                    // Remove takes _lock again. C# lock is reentrant on the same thread.
                    this.Remove(ret);
                }

                return ret;
            }
        }


        /// <summary>
        /// Called to enumerate the collection
        /// implements IEnumerable
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            // Enumerates a snapshot of the bag at call time. Later adds and removes are not seen.
            return _list.GetEnumerator();
        }
    }
}
