/*
 * A thread-safe set built on a ConcurrentDictionary. The members are its keys and every value is
 * 0. Add overwrites, so adding a duplicate is harmless. Remove reports whether the item was
 * present.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LansaLin
{
    internal sealed class XConcurrentHashSet<T>
    {
        private ConcurrentDictionary<T, int> myDict;

        public XConcurrentHashSet()
        {
            myDict = new ConcurrentDictionary<T, int>();
        }

        /// <summary>
        /// ConcurrentDictionary.Keys is a snapshot, so changes made while a caller enumerates Items
        /// are not reflected in it.
        /// </summary>
        public IEnumerable<T> Items => myDict.Keys;

        public int Count => myDict.Count;

        public void Add(T item)
        {
            myDict[item] = 0;
        }

        public bool Remove(T item)
        {
            return myDict.TryRemove(item, out _);
        }

        public bool Contains(T item) => myDict.ContainsKey(item);

        public void Clear()
        {
            myDict.Clear();
        }
    }
}
