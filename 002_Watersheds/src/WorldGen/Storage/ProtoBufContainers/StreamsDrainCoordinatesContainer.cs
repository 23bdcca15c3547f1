/*
 * Holds a set of stream drain coordinates for runtime use and copies it into a plain list only
 * while protobuf-net reads or writes it. Before a write, the set is copied into the list. After
 * the write, the list is cleared and its capacity released. After a read, the list is copied into
 * the set and then trimmed the same way, so between callbacks the set is the only live copy. Each
 * callback goes through WithLock on _valueLock, unless the current thread already holds the write
 * lock of the parent lock given by SetParentLock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ProtoBuf;
using Watersheds.WorldGen.Coordinates;

namespace Watersheds.WorldGen.Storage.ProtoBufContainers;

/// <summary>
/// Proto-serializable container for Stream Drain Coordinates
/// </summary>
[ProtoContract]
public class StreamsDrainCoordinatesContainer<TCoordinate> : LockAble<StreamsDrainCoordinatesContainer<TCoordinate>>
    where TCoordinate : struct, IChunkCoordinate
{
    /// <summary>
    /// Lock of an owning structure. Only its IsWriteLockHeld flag is read, to decide whether the
    /// callbacks can skip _valueLock; when this is null, _valueLock is always taken.
    /// </summary>
    private ReaderWriterLockSlim? _parentLock;

    internal void SetParentLock(ReaderWriterLockSlim? parentLock)
    {
        _parentLock = parentLock;
    }

    [ProtoMember(1)] public int Version { get; set; }

    /// <summary>
    /// Internal serialization buffer - used ONLY by proto-buf
    /// This is the actual serialized data that gets written/read
    /// </summary>
    [ProtoMember(2)]
    private List<TCoordinate> _concurrentHashSetOfStreamDrainCoordinates { get; set; } = new();

    // Cached runtime structure (initialized from proto data)
    private ConcurrentHashSet<TCoordinate> _value = new();

    // Lock object for thread-safe initialization
    private readonly object _valueLock = new();

    public StreamsDrainCoordinatesContainer()
    {
        // Written as field 1 on every save; a read replaces it with the stored number.
        Version = 11;
    }

    /// <summary>
    /// Public accessor with lazy conversion from proto-buf List to ConcurrentHashSet
    /// Use this for all runtime operations - NEVER use proto-buf buffer directly
    /// </summary>
    public ConcurrentHashSet<TCoordinate> Value
    {
        get
        {
            return WithLock(_valueLock, () =>
            {
                // _value starts as an empty set, so this branch runs only after the setter was
                // given null. It then rebuilds from the buffer, which is empty once any callback
                // has trimmed it.
                if (_value == null)
                {
                    _value = new ConcurrentHashSet<TCoordinate>();

                    if (_concurrentHashSetOfStreamDrainCoordinates != null)
                    {
                        foreach (var item in _concurrentHashSetOfStreamDrainCoordinates)
                        {
                            _value.TryAdd(item);
                        }
                    }
                }

                return _value;
            });
        }
        set
        {
            WithLock(_valueLock, () => _value = value);
        }
    }

    /// <summary>
    /// Before serialization callback - copy runtime data to proto-buf buffer
    /// </summary>
    [ProtoBeforeSerialization]
    private void BeforeSerialization()
    {
        // IsWriteLockHeld is true only when the calling thread itself owns the parent write lock,
        // so another thread holding that lock does not count.
        if (_parentLock is null || !_parentLock.IsWriteLockHeld)
        {
            // fallback (should only happen for loose containers not under root lock)
            WithLock(_valueLock, () =>
            {
                _concurrentHashSetOfStreamDrainCoordinates.Clear();
                foreach (var item in _value)
                {
                    _concurrentHashSetOfStreamDrainCoordinates.Add(item);
                }
            });
            return;
        }
        
        // Fast path: caller already holds writer lock -> no inner lock, no WithLock overhead
        _concurrentHashSetOfStreamDrainCoordinates.Clear();
        foreach (var item in _value)
        {
            _concurrentHashSetOfStreamDrainCoordinates.Add(item);
        }
    }

    /// <summary>
    /// After deserialization callback - initialize wrapper and copy proto data to runtime structure
    /// </summary>
    [ProtoAfterDeserialization]
    private void AfterDeserialization()
    {
        if (_value == null) _value = new ConcurrentHashSet<TCoordinate>();
        // When the buffer is null there is nothing to copy, and the set keeps whatever it already
        // held.
        if (_concurrentHashSetOfStreamDrainCoordinates == null) return;
        
        if (_parentLock is null || !_parentLock.IsWriteLockHeld)
        {
            // fallback (should only happen for loose containers not under root lock)
            WithLock(_valueLock, () =>
            {
                // Copy from internal buffer to our cached structure
                _value.Clear();
                foreach (var item in _concurrentHashSetOfStreamDrainCoordinates)
                {
                    _value.TryAdd(item);
                }

                // The set now holds every coordinate, with duplicates in the list collapsed by
                // TryAdd, so the list is emptied and its capacity released.
                TrimSerializationBuffer();
            });
            return;
        }
        
        // Fast path: caller already holds writer lock -> no inner lock, no WithLock overhead
        // Copy from internal buffer to our cached structure
        _value.Clear();
        foreach (var item in _concurrentHashSetOfStreamDrainCoordinates)
        {
            _value.TryAdd(item);
        }

        TrimSerializationBuffer();
    }

    /// <summary>
    /// After serialization callback - clears and trims the serialization buffer
    /// </summary>
    [ProtoAfterSerialization]
    private void AfterSerialization()
    {
        if (_parentLock is null || !_parentLock.IsWriteLockHeld)
        {
            // fallback (should only happen for loose containers not under root lock)
            WithLock(_valueLock, TrimSerializationBuffer);
            return;
        }
        
        TrimSerializationBuffer();
    }

    private void TrimSerializationBuffer()
    {
        if (_concurrentHashSetOfStreamDrainCoordinates == null)
            return;

        _concurrentHashSetOfStreamDrainCoordinates.Clear();
        _concurrentHashSetOfStreamDrainCoordinates.TrimExcess();
    }

    /// <summary>
    /// Clear the container data (both proto-buf buff and runtime values)
    /// </summary>
    public void ClearData()
    {
        // Only the set is cleared inside WithLock; the buffer is cleared afterwards without it.
        WithLock(_valueLock, _value.Clear);
        _concurrentHashSetOfStreamDrainCoordinates.Clear();
    }
}
