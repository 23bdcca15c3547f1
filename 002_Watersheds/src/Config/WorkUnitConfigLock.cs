/*
 * Keeps one process-wide snapshot of the config values that decide how work units are made. LockIn
 * sets it and Clear removes it, and readers see it through Locked, which is null before the first
 * LockIn and after Clear.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Common;

namespace Watersheds.Config
{
    /// <summary>
    /// Immutable snapshot of the config values that determine work-unit identity and content.
    /// Only VALUE-TYPE config fields belong here.
    /// </summary>
    public sealed record WorkUnitDefiningValues(
        int FlowIterations,
        int PathingIterations,
        int ValidationRestarts,
        int DrainSearchRadius,
        int StreamTerrainInfluenceRadius,
        int BufferBetweenStreams,
        bool MassiveStreamsEnabled);

    /// <summary>
    /// Holds a frozen config snapshot.
    /// </summary>
    public static class WorkUnitConfigLock
    {
        /// <summary>
        /// Volatile so that a snapshot written on one thread is seen by other threads reading
        /// Locked; the record is immutable, so readers never see a half-changed snapshot.
        /// </summary>
        private static volatile WorkUnitDefiningValues? lockedValues;

        public static WorkUnitDefiningValues? Locked => lockedValues;

        /// <summary>
        /// Freezes the values.
        /// </summary>
        public static void LockIn(WorkUnitDefiningValues values)
        {
            // Replaces any earlier snapshot outright rather than merging with it.
            lockedValues = values; // volatile write
        }

        /// <summary>
        /// Clears the frozen values.
        /// </summary>
        public static void Clear()
        {
            lockedValues = null;
        }
    }
}
