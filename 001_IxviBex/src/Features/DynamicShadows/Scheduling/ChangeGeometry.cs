/*
 * Geometry and bookkeeping for change tracking. ChangeBox is an axis-aligned box in world blocks,
 * built around a block or a 32-block chunk plus a margin, which can grow by union and tell its
 * squared distance from a point. ChangePairing is a locked set of packed chunk keys: marking adds
 * a key, and taking a key removes it, so each mark is reported once.
 */
using System;
using System.Collections.Generic;

namespace IxviBex.Features.DynamicShadows.Scheduling
{
    internal readonly struct ChangeBox
    {
        internal readonly double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        public ChangeBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            MinX = minX; MinY = minY; MinZ = minZ;
            MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
        }

        internal static ChangeBox AroundBlock(int x, int y, int z, int margin)
        {
            // A block spans x to x+1, so x = 5 with margin 2 gives 3 to 8.
            return new ChangeBox(x - margin, y - margin, z - margin, x + 1 + margin, y + 1 + margin, z + 1 + margin);
        }

        internal static ChangeBox AroundChunk(int cx, int cy, int cz, int margin)
        {
            const int cs = 32;
            // For cx = -1 with margin 0, the box spans -32 to 0.
            return new ChangeBox(cx * cs - margin, cy * cs - margin, cz * cs - margin,
                (cx + 1) * cs + margin, (cy + 1) * cs + margin, (cz + 1) * cs + margin);
        }

        internal ChangeBox Union(in ChangeBox o)
        {
            return new ChangeBox(
                Math.Min(MinX, o.MinX), Math.Min(MinY, o.MinY), Math.Min(MinZ, o.MinZ),
                Math.Max(MaxX, o.MaxX), Math.Max(MaxY, o.MaxY), Math.Max(MaxZ, o.MaxZ));
        }

        internal double DistanceSq(double x, double y, double z)
        {
            // Per axis, the gap to the nearer face, or 0 when the point lies between the faces; a
            // point inside the box gives 0.
            double dx = x < MinX ? MinX - x : x > MaxX ? x - MaxX : 0;
            double dy = y < MinY ? MinY - y : y > MaxY ? y - MaxY : 0;
            double dz = z < MinZ ? MinZ - z : z > MaxZ ? z - MaxZ : 0;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Spans the whole double range, so its union with any box is itself.
        /// </summary>
        internal static readonly ChangeBox Everything = new ChangeBox(
            double.MinValue, double.MinValue, double.MinValue,
            double.MaxValue, double.MaxValue, double.MaxValue);
    }

    /// <summary>
    /// A thread-safe set of chunks marked as changed; each mark is taken at most once.
    /// </summary>
    internal sealed class ChangePairing
    {
        private readonly object _lock = new object();
        private readonly HashSet<long> _exactChunks = new HashSet<long>();

        internal void BlockChanged(int cx, int cy, int cz)
        {
            lock (_lock) _exactChunks.Add(CellKey.Pack(cx, cy, cz));
        }

        internal bool TakeChunk(int cx, int cy, int cz)
        {
            // Returns true only for the first take after a mark; a later take returns false until
            // the chunk is marked again.
            lock (_lock) return _exactChunks.Remove(CellKey.Pack(cx, cy, cz));
        }

        internal void Clear()
        {
            lock (_lock) _exactChunks.Clear();
        }
    }
}
