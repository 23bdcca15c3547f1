/*
 * Stores drain coordinates that are still waiting to be advanced, grouped by iteration stage, in a
 * form protobuf-net can persist. MainStreamPathsContainer owns one stage container, pre-creates an
 * empty set for every stage, and hands the container the owner's parent lock each time it is read.
 * The stage container keeps a live dictionary from stage to coordinate set. Before serialization
 * each stage becomes a stage/list pair in a buffer; after deserialization the dictionary is
 * rebuilt from those pairs and the buffer is emptied. The hooks skip the value lock when the
 * parent write lock is already held.
 */
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Watersheds.Config;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.StreamSystems;

namespace Watersheds.WorldGen.Storage.ProtoBufContainers
{
    [ProtoContract]
    public class MainStreamPathsContainer<TCoordinate> : LockAble<MainStreamPathsContainer<TCoordinate>>
        where TCoordinate : struct, IChunkCoordinate
    {
        /// <summary>
        /// Null until SetParentLock is called; it is only forwarded to the stage container.
        /// </summary>
        private ReaderWriterLockSlim _parentLock;

        internal void SetParentLock(ReaderWriterLockSlim parentLock)
            => _parentLock = parentLock;

        /// <summary>
        /// Persisted shape of this container: a schema version plus the per-stage frontier queues.
        /// </summary>
        [ProtoMember(1)] public int Version { get; set; }

        /// <summary>
        /// Drain coordinates not yet advanced, grouped by iteration stage.
        /// </summary>
        [ProtoMember(2)] public readonly PotentialStreamsDrainCoordinatesByStageContainer<TCoordinate> _potentialStreamsDrainCoordinatesByStageContainer = new PotentialStreamsDrainCoordinatesByStageContainer<TCoordinate>();

        /// <summary>
        /// Separate from the stage container's own value lock; it is used only by the property
        /// getter below.
        /// </summary>
        private readonly object _potentialStreamsDrainCoordinatesByStageContainerLock = new object();

        public MainStreamPathsContainer()
        {
            Version = 11;
            // Stages run from 0 to MAIN_STREAM_PATH_ITERATION_DISTANCE - 1, so a distance of 3
            // creates keys 0, 1 and 2. TryAdd leaves an existing stage untouched.
            for (int i = 0; i < WatershedsConfigAccess.MAIN_STREAM_PATH_ITERATION_DISTANCE; i++)
            {
                _potentialStreamsDrainCoordinatesByStageContainer.Value.TryAdd(i, new ConcurrentHashSet<TCoordinate>());
            }
        }

        public PotentialStreamsDrainCoordinatesByStageContainer<TCoordinate> PotentialStreamsDrainCoordinatesByStageContainer => this.WithLock(_potentialStreamsDrainCoordinatesByStageContainerLock, () =>
        {
            // The parent lock is pushed down on every read, so the stage container's serialization
            // hooks see the current lock as long as callers reach the container through this
            // property.
            _potentialStreamsDrainCoordinatesByStageContainer.SetParentLock(_parentLock);
            return _potentialStreamsDrainCoordinatesByStageContainer;
        });
    }

    [ProtoContract]
    public class PotentialStreamsDrainCoordinatesByStageContainer<TCoordinate> : LockAble<PotentialStreamsDrainCoordinatesByStageContainer<TCoordinate>>
        where TCoordinate : struct, IChunkCoordinate
    {
        private ReaderWriterLockSlim _parentLock;

        internal void SetParentLock(ReaderWriterLockSlim parentLock)
            => _parentLock = parentLock;

        [ProtoMember(1)] public int Version { get; set; }

        [ProtoContract]
        public class StageStreamsDrainCoordinatesPair : LockAble<StageStreamsDrainCoordinatesPair>
        {
            [ProtoMember(1)] public int Version { get; set; }

            [ProtoMember(2)] private int _stage;
            public int Stage
            {
                // CompareExchange with the same comparand and value is an atomic read that never
                // changes _stage.
                get => Interlocked.CompareExchange(ref _stage, 0, 0);
                set => Interlocked.Exchange(ref _stage, value);
            }

            [ProtoMember(3)] private System.Collections.Generic.List<TCoordinate> _streamsDrainCoordinates { get; set; }

            private readonly object _streamsDrainCoordinatesLock = new object();

            public StageStreamsDrainCoordinatesPair(int stage, System.Collections.Generic.List<TCoordinate> streamsDrainCoordinates)
            {
                Version = 11;
                // The constructor writes the field directly; later changes go through the
                // interlocked setter.
                _stage = stage;
                _streamsDrainCoordinates = streamsDrainCoordinates;
            }

            public StageStreamsDrainCoordinatesPair() { Version = 11; }

            public System.Collections.Generic.List<TCoordinate> StreamsDrainCoordinates
            {
                // Returns the stored list itself rather than a copy, so callers share it with this
                // pair.
                get => this.WithLock(_streamsDrainCoordinatesLock, () => _streamsDrainCoordinates);
                set => this.WithLock(_streamsDrainCoordinatesLock, () => _streamsDrainCoordinates = value);
            }
        }

        /// <summary>
        /// Serialized form of the per-stage drain coordinates; filled only around serialization.
        /// </summary>
        [ProtoMember(2)] private readonly System.Collections.Generic.List<StageStreamsDrainCoordinatesPair> _serializedPotentialStreamsByStage = new System.Collections.Generic.List<StageStreamsDrainCoordinatesPair>();

        /// <summary>
        /// Live data: maps each stage number to the set of drain coordinates at that stage.
        /// </summary>
        private ConcurrentDictionary<int, ConcurrentHashSet<TCoordinate>> _value = new ConcurrentDictionary<int, ConcurrentHashSet<TCoordinate>>();

        private readonly object _valueLock = new object();

        public PotentialStreamsDrainCoordinatesByStageContainer() { Version = 11; }

        public ConcurrentDictionary<int, ConcurrentHashSet<TCoordinate>> Value
        {
            get => this.WithLock(_valueLock, () =>
            {
                // A container can be deserialized rather than constructed, so the backing
                // dictionary is materialised on first access instead of being assumed to exist.
                if (_value == null)
                {
                    _value = new ConcurrentDictionary<int, ConcurrentHashSet<TCoordinate>>();
                    // Each stored pair becomes a fresh set for its stage. A pair with a null list
                    // yields an empty set, and a stage stored twice keeps the later pair.
                    if (_serializedPotentialStreamsByStage != null)
                    {
                        foreach (var pair in _serializedPotentialStreamsByStage)
                        {
                            if (pair.StreamsDrainCoordinates != null)
                            {
                                _value[pair.Stage] = new ConcurrentHashSet<TCoordinate>(pair.StreamsDrainCoordinates);
                            }
                            else
                            {
                                _value[pair.Stage] = new ConcurrentHashSet<TCoordinate>();
                            }
                        }
                    }
                }
                return _value;
            });
            // Replaces the dictionary wholesale; the next serialization writes whatever the new
            // dictionary holds.
            set => this.WithLock(_valueLock, () => _value = value);
        }

        // -- Serialization Bridge ---------------------------------------------
        [ProtoBeforeSerialization]
        private void BeforeSerialization()
        {
            if (_parentLock?.IsWriteLockHeld == true)
            {
                _serializedPotentialStreamsByStage.Clear();
                // Each stage's set is copied into a new list, so the written pairs are a snapshot
                // and later changes to the set do not reach them.
                foreach (var kvp in _value)
                {
                    var pair = new StageStreamsDrainCoordinatesPair(kvp.Key, kvp.Value.ToList());
                    _serializedPotentialStreamsByStage.Add(pair);
                }
                return;
            }

            WithLock(_valueLock, () =>
            {
                _serializedPotentialStreamsByStage.Clear();
                foreach (var kvp in _value)
                {
                    var pair = new StageStreamsDrainCoordinatesPair(kvp.Key, kvp.Value.ToList());
                    _serializedPotentialStreamsByStage.Add(pair);
                }
            });
        }

        [ProtoAfterDeserialization]
        private void AfterDeserialization()
        {
            if (_value == null) _value = new ConcurrentDictionary<int, ConcurrentHashSet<TCoordinate>>();
            if (_serializedPotentialStreamsByStage == null) return;

            if (_parentLock?.IsWriteLockHeld == true)
            {
                // Cleared first, so any stage absent from the stored pairs is gone after loading,
                // even if the owning constructor had already created it.
                _value.Clear();
                foreach (var pair in _serializedPotentialStreamsByStage)
                {
                    if (pair.StreamsDrainCoordinates != null)
                    {
                        _value[pair.Stage] = new ConcurrentHashSet<TCoordinate>(pair.StreamsDrainCoordinates);
                    }
                    else
                    {
                        _value[pair.Stage] = new ConcurrentHashSet<TCoordinate>();
                    }
                }
                // The buffer is emptied once the dictionary holds the data, so the pairs are not
                // kept alongside the sets.
                TrimSerializationBuffer();
                return;
            }

            WithLock(_valueLock, () =>
            {
                _value.Clear();
                foreach (var pair in _serializedPotentialStreamsByStage)
                {
                    if (pair.StreamsDrainCoordinates != null)
                    {
                        _value[pair.Stage] = new ConcurrentHashSet<TCoordinate>(pair.StreamsDrainCoordinates);
                    }
                    else
                    {
                        _value[pair.Stage] = new ConcurrentHashSet<TCoordinate>();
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

            WithLock(_valueLock, TrimSerializationBuffer);
        }

        private void TrimSerializationBuffer()
        {
            _serializedPotentialStreamsByStage.Clear();
            _serializedPotentialStreamsByStage.TrimExcess();
        }

        public void ClearData()
        {
            // Removes every stage key as well as its coordinates, so the stages created by the
            // owner's constructor are gone too, and Value returns an empty dictionary until stages
            // are added again.
            WithLock(_valueLock, _value.Clear);
            _serializedPotentialStreamsByStage.Clear();
        }
    }
}
