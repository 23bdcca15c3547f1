/*
 * A thread-safe set built on a ConcurrentDictionary: its keys are the members and its byte values
 * are unused placeholders, always 0. Every add, remove and lookup goes straight to the dictionary,
 * so concurrent callers need no extra locking.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Watersheds.WorldGen.Storage
{
    public class ConcurrentHashSet<T> : IEnumerable<T>
    {
        private readonly ConcurrentDictionary<T, byte> _dictionary;

        public ConcurrentHashSet()
        {
            _dictionary = new ConcurrentDictionary<T, byte>();
        }

        public ConcurrentHashSet(IEnumerable<T> collection)
        {
            // A collection that repeats an item makes the dictionary constructor throw an
            // ArgumentException rather than merge the copies.
            _dictionary = new ConcurrentDictionary<T, byte>(collection.Select(x => new KeyValuePair<T, byte>(x, 0)));
        }

        public bool Remove(T item)
        {
            byte o;
            return _dictionary.TryRemove(item, out o);
        }

        public bool Contains(T item)
        {
            return _dictionary.ContainsKey(item);
        }

        public void Clear()
        {
            _dictionary.Clear();
        }

        public int Count => _dictionary.Count;

        public IEnumerator<T> GetEnumerator()
        {
            return _dictionary.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool TryAdd(T item)
        {
            // Returns false and leaves the set unchanged when the item is already present.
            return _dictionary.TryAdd(item, 0);
        }

        public List<T> ToList()
        {
            // Keys is read once, so the list is sized from the same collection it is filled from.
            // SetCount gives the list its full length up front, which lets the span be written by
            // index without Add calls.
            ICollection<T> keys = _dictionary.Keys;
            int count = keys.Count;
            List<T> list = new List<T>(count);
            CollectionsMarshal.SetCount(list, count);
            Span<T> span = CollectionsMarshal.AsSpan(list);
            int index = 0;
            foreach (T item in keys)
            {
                span[index] = item;
                index++;
            }
            return list;
        }

        public bool IsEmpty => _dictionary.IsEmpty;
    }
}
