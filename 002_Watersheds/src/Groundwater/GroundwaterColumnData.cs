/*
 * Per-chunk groundwater data serialized with protobuf-net. It keeps two flat per-column arrays,
 * surface height and groundwater depth, indexed by GetMapIndex. It also keeps a lazily created set
 * of packed position keys for seeps already spawned. IsInGroundwaterZone combines the two arrays
 * to test whether a Y lies in a column's wet band, while HasSpawnedAt and MarkSpawned keep the
 * same position from being used twice.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Watersheds.Groundwater
{
    /// <summary>
    /// Per-chunk groundwater data storing surface heights and spawned seep positions.
    /// </summary>
    [ProtoContract]
    public class GroundwaterColumnData
    {
        /// <summary>
        /// Dry crust thickness below the surface — no groundwater zone within this many blocks
        /// of the top.
        /// </summary>
        private const int DryCrustThickness = 2;

        [ProtoMember(1)]
        public int Version { get; set; } = 1;

        /// <summary>
        /// Leaves every array null; IsInGroundwaterZone and HasSpawnedAt return false in that
        /// state.
        /// </summary>
        internal GroundwaterColumnData()
        {
        }

        /// <summary>
        /// Create a new data-collection map for a chunk.
        /// </summary>
        public GroundwaterColumnData(int chunkSize)
        {
            // For example, a chunk size of 32 gives 1024 columns per array.
            int arraySize = chunkSize * chunkSize;
            SurfaceY = new ushort[arraySize];
            GroundwaterDepth = new byte[arraySize];
            SpawnedPositions = null; // Lazy allocation
        }

        /// <summary>
        /// Per-column surface heights (chunkSize * chunkSize).
        /// </summary>
        [ProtoMember(2)]
        public ushort[] SurfaceY { get; set; }

        /// <summary>
        /// Per-column groundwater layer depth (solid/soil blocks below surface).
        /// </summary>
        [ProtoMember(3)]
        public byte[] GroundwaterDepth { get; set; }

        /// <summary>
        /// Encoded positions of already-spawned groundwater entities.
        /// Format: localX | (localZ << 5) | (blockY << 10)
        /// Max index = 31 | (31 << 5) | (worldHeight << 10).
        /// </summary>
        [ProtoMember(4)]
        public HashSet<int> SpawnedPositions { get; set; }

        /// <summary>
        /// Get the linear map index for local chunk coordinates.
        /// </summary>
        public static int GetMapIndex(int localX, int localZ, int chunkSize = 32)
        {
            // Row-major with Z as the row, so (3, 2) at size 32 maps to 67. chunkSize must match
            // the size the arrays were built with.
            return (localZ * chunkSize) + localX;
        }

        /// <summary>
        /// True when (mapIndex, blockY) sits in this column's groundwater band: below the dry
        /// crust and within the column's groundwater depth.
        /// </summary>
        public bool IsInGroundwaterZone(int mapIndex, int blockY)
        {
            if (SurfaceY == null || GroundwaterDepth == null)
            {
                return false;
            }

            if (mapIndex < 0 || mapIndex >= SurfaceY.Length)
            {
                return false;
            }

            int surface = SurfaceY[mapIndex];
            int depth = GroundwaterDepth[mapIndex];

            // Depth must exceed the dry crust; a depth of 2 or less has no band.
            if (depth <= DryCrustThickness)
            {
                return false;
            }

            int zoneTop = surface - DryCrustThickness;
            // Example: surface 100 and depth 6 give zoneTop 98 and zoneBottom 94, so Y 95 through
            // 98 qualify, which is depth minus crust, or four blocks.
            int zoneBottom = zoneTop - (depth - DryCrustThickness);

            return blockY <= zoneTop && blockY > zoneBottom;
        }

        /// <summary>
        /// Encode local position with blockY into a single int for hash set storage.
        /// </summary>
        public static int EncodePosition(int localX, int localZ, int blockY)
        {
            // X and Z each take 5 bits, so keys are distinct only when both are in 0..31. Example:
            // (1, 2, 64) gives 1 | 64 | 65536 = 65601.
            return localX | (localZ << 5) | (blockY << 10);
        }

        /// <summary>
        /// True when a groundwater entity was already spawned at this position.
        /// </summary>
        public bool HasSpawnedAt(int localX, int localZ, int blockY)
        {
            if (SpawnedPositions == null)
            {
                return false;
            }

            int key = EncodePosition(localX, localZ, blockY);
            return SpawnedPositions.Contains(key);
        }

        /// <summary>
        /// Record that a groundwater entity was spawned at this position.
        /// </summary>
        public void MarkSpawned(int localX, int localZ, int blockY)
        {
            if (SpawnedPositions == null)
            {
                // Created on the first mark, so chunks with no seeps keep this null.
                SpawnedPositions = new HashSet<int>();
            }

            int key = EncodePosition(localX, localZ, blockY);
            SpawnedPositions.Add(key);
        }

        [ProtoBeforeSerialization]
        private void TrimBeforeSerialize()
        {
            // Drops unused set capacity before writing, without changing its contents.
            SpawnedPositions?.TrimExcess();
        }
    }
}
