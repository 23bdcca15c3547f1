/*
 * Keeps an insertion-ordered list of stream chunk sections in which each world chunk coordinate
 * appears at most once; a companion hash set enforces this, and every mutation updates the set
 * together with the list. Public readers go through WithLock on _valueLock and return copies or
 * single items. For protobuf-net, the live list is copied into a buffer before writing, and the
 * buffer is emptied afterwards. After reading, the list and set are rebuilt from the buffer with
 * duplicates dropped. When the parent write lock is already held, the hooks skip WithLock on the
 * value lock.
 */
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems;

namespace Watersheds.WorldGen.Storage.ProtoBufContainers
{
    [ProtoContract]
    public class MainStreamChunkCoordinatesContainer<TCoordinate> : LockAble<MainStreamChunkCoordinatesContainer<TCoordinate>>
        where TCoordinate : struct, IChunkCoordinate
    {
        /// <summary>
        /// Supplied by the owner through SetParentLock, and only its IsWriteLockHeld state is read
        /// here; while it is null, the hooks always go through the value lock.
        /// </summary>
        private ReaderWriterLockSlim _parentLock;

        internal void SetParentLock(ReaderWriterLockSlim parentLock)
            => _parentLock = parentLock;

        [ProtoMember(1)] public int Version { get; set; }

        /// <summary>
        /// The only persisted copy of the sections; it holds data only between the serialization
        /// hooks and is otherwise kept empty.
        /// </summary>
        [ProtoMember(2)] private readonly List<StreamChunkSection<TCoordinate>> _serializedStreamChunkCoordinates = new List<StreamChunkSection<TCoordinate>>();

        private List<StreamChunkSection<TCoordinate>> _orderedList = new List<StreamChunkSection<TCoordinate>>();
        /// <summary>
        /// Holds exactly the worldChunkCoordinate of each entry in _orderedList; TryAdd, TruncateAt
        /// and the deserialization rebuild always change both collections together.
        /// </summary>
        private HashSet<TCoordinate> _uniqueSet = new HashSet<TCoordinate>();
        private readonly object _valueLock = new object();


        public MainStreamChunkCoordinatesContainer() { Version = 11; }

        // ── Public API ─────────────────────────────────────────────────────────
        public int Count => this.WithLock(_valueLock, () => _orderedList.Count);

        public bool TryAdd(StreamChunkSection<TCoordinate> section)
        {
            return this.WithLock(_valueLock, () =>
            {
                // A duplicate coordinate returns false and leaves the list unchanged, so the first
                // section added for a coordinate wins.
                if (_uniqueSet.Add(section.worldChunkCoordinate))
                {
                    _orderedList.Add(section);
                    return true;
                }
                return false;
            });
        }
        public bool Contains(TCoordinate coordinate)
            => this.WithLock(_valueLock, () => _uniqueSet.Contains(coordinate));

        public StreamChunkSection<TCoordinate> GetAt(int index)
        {
            return this.WithLock(_valueLock, () =>
            {
                // Valid indices run from 0 to Count - 1, so an empty container throws for every
                // index.
                if (index < 0 || index >= _orderedList.Count) throw new ArgumentOutOfRangeException(nameof(index));
                return _orderedList[index];
            });
        }

        public IReadOnlyList<StreamChunkSection<TCoordinate>> GetOrderedSections()
        {
            // Returns a new list, so callers can enumerate it while other threads keep adding.
            return this.WithLock(_valueLock, () => new List<StreamChunkSection<TCoordinate>>(_orderedList));
        }

        public IReadOnlyList<TCoordinate> GetOrderedCoordinates()
        {
            return this.WithLock(_valueLock, () => _orderedList.Select(s => s.worldChunkCoordinate).ToList());
        }

        public ConcurrentHashSet<StreamChunkSection<TCoordinate>> ToConcurrentHashSet()
        {
            return this.WithLock(_valueLock, () =>
            {
                var result = new ConcurrentHashSet<StreamChunkSection<TCoordinate>>();
                foreach (var section in _orderedList)
                {
                    // The resulting set keeps no ordering, unlike the other readers.
                    result.TryAdd(section);
                }
                return result;
            });
        }

        public void TruncateAt(int lastIndexToKeep)
        {
            WithLock(_valueLock, () =>
            {
                // Keeps indices 0 through lastIndexToKeep, so at least one entry always survives,
                // and an empty container throws for any argument.
                if (lastIndexToKeep < 0 || lastIndexToKeep >= _orderedList.Count)
                    throw new ArgumentOutOfRangeException(nameof(lastIndexToKeep));

                int toRemove = _orderedList.Count - lastIndexToKeep - 1;
                if (toRemove > 0)
                {
                    // Walks down from the end so removals shift nothing. With 5 entries and
                    // lastIndexToKeep 2, toRemove is 2, and indices 4 then 3 are removed from both
                    // the list and the set. When lastIndexToKeep equals Count - 1, nothing is
                    // removed.
                    for (int i = _orderedList.Count - 1; i > lastIndexToKeep; i--)
                    {
                        _uniqueSet.Remove(_orderedList[i].worldChunkCoordinate);
                        _orderedList.RemoveAt(i);
                    }
                }
            });
        }

        // ── Serialization Bridge ───────────────────────────────────────────────
        [ProtoBeforeSerialization]
        private void BeforeSerialization()
        {
            // If the caller already holds the parent write lock, do not take the value lock as well.
            if (_parentLock?.IsWriteLockHeld == true)
            {
                _serializedStreamChunkCoordinates.Clear();
                _serializedStreamChunkCoordinates.AddRange(_orderedList);
                return;
            }

            WithLock(_valueLock, () =>
            {
                _serializedStreamChunkCoordinates.Clear();
                _serializedStreamChunkCoordinates.AddRange(_orderedList);
            });
        }

        [ProtoAfterDeserialization]
        private void AfterDeserialization()
        {
            // Recreated if null so that the rebuild below always has both collections to fill.
            if (_orderedList == null) _orderedList = new List<StreamChunkSection<TCoordinate>>();
            if (_uniqueSet == null) _uniqueSet = new HashSet<TCoordinate>();

            if (_serializedStreamChunkCoordinates == null) return;

            if (_parentLock?.IsWriteLockHeld == true)
            {
                _orderedList.Clear();
                _uniqueSet.Clear();
                foreach (var section in _serializedStreamChunkCoordinates)
                {
                    // Duplicate coordinates in stored data are dropped, keeping the first
                    // occurrence and its position.
                    if (_uniqueSet.Add(section.worldChunkCoordinate))
                    {
                        _orderedList.Add(section);
                    }
                }
                // Emptying and trimming the buffer releases the stored copy, so the sections are
                // held only once in memory.
                TrimSerializationBuffer();
                return;
            }

            WithLock(_valueLock, () =>
            {
                _orderedList.Clear();
                _uniqueSet.Clear();
                foreach (var section in _serializedStreamChunkCoordinates)
                {
                    if (_uniqueSet.Add(section.worldChunkCoordinate))
                    {
                        _orderedList.Add(section);
                    }
                }
                TrimSerializationBuffer();
            });
        }

        [ProtoAfterSerialization]
        private void AfterSerialization()
        {
            if (_parentLock?.IsWriteLockHeld == true)
            {
                TrimSerializationBuffer();
                return;
            }

            // The buffer is emptied after writing for the same reason, so it never outlives a
            // serialization call.
            WithLock(_valueLock, TrimSerializationBuffer);
        }

        private void TrimSerializationBuffer()
        {
            _serializedStreamChunkCoordinates.Clear();
            _serializedStreamChunkCoordinates.TrimExcess();
        }
    }
}
