/*
 * Works out how much memory the add-on's caches may use and how many entries each cache may hold,
 * then packs the figures into a CalculatedCacheSizes value that can describe itself for logs.
 * Calculate takes a total budget, either the override or 10% of what the GC reports as available,
 * kept between 512 MiB and 4 GiB. It splits that budget into fixed pool shares. Byte pools are
 * turned into entry counts with the per-entry estimates and per-kind instance counts below. The
 * class keeps no state, so every call works from scratch.
 */
using System;

namespace Watersheds.Config
{
    public static class CacheSizeCalculator
    {
        #region Memory Budget Constants
        /// <summary>
        /// Floor for the automatic budget only; a positive override is used as given and can be
        /// lower.
        /// </summary>
        private const long MinMemoryBudgetBytes = 512L * 1024 * 1024;
        private const long MaxMemoryBudgetBytes = 4L * 1024L * 1024 * 1024;
        /// <summary>
        /// With 16 GiB available, 10% is about 1.6 GiB, which lies inside the 512 MiB to 4 GiB
        /// range and is kept as it is.
        /// </summary>
        private const double MemoryBudgetPercent = 0.10;
        #endregion

        #region Pool Split Percentages
        /// <summary>
        /// The five shares add up to exactly 1.0 (0.55 + 0.25 + 0.10 + 0.08 + 0.02), so the pools
        /// divide the whole budget before any floor is applied.
        /// </summary>
        private const double ChunkPoolShare = 0.55;
        /// <summary>
        /// This share is divided by three, one part per scale, and can be raised by the warm-map
        /// floor in Calculate.
        /// </summary>
        private const double StreamMapPoolShare = 0.25;
        private const double RegionMapPoolShare = 0.10;
        private const double MetadataPoolShare = 0.08;
        /// <summary>
        /// Slack is only reported in the result; no cache limit is derived from it.
        /// </summary>
        private const double SlackShare = 0.02;
        #endregion

        #region Cache Entry Size Estimates
        /// <summary>
        /// Per-entry byte guesses; MetadataEntryLimit divides a per-instance budget by these to get
        /// an entry count.
        /// </summary>
        private const int ChunkTypeEntryBytes = 64;
        private const int BoolFlagEntryBytes = 64;
        /// <summary>
        /// A neighbour entry counts double, so these caches get half as many entries as chunk-type
        /// caches from the same budget.
        /// </summary>
        private const int NeighbourEntryBytes = 64 * 2;
        private const int StreamDrainInfoEntryBytes = 128;
        private const int StreamInfluenceEntryBytes = 256;
        /// <summary>
        /// Added to the apron mask bytes from ApronMaskByteCount to price one apron entry.
        /// </summary>
        private const int ApronEntryOverheadBytes = 48;
        #endregion

        #region Cache Kind Instance Counts (one per active stream map scale)
        /// <summary>
        /// Each kind's budget is split across its instances, so with six instances a bool-flag
        /// cache gets half the per-instance bytes of a chunk-type cache.
        /// </summary>
        private const int ChunkTypeCacheInstances = 3;
        private const int NeighbourCacheInstances = 3;
        private const int BoolFlagCacheInstances = 6;
        private const int ApronCacheInstances = 3;
        private const int StreamDrainInfoCacheInstances = 3;
        private const int StreamInfluenceCacheInstances = 2;
        /// <summary>
        /// The metadata pool is split evenly among six kinds, one for each MetadataEntryLimit call
        /// in Calculate.
        /// </summary>
        private const int MetadataCacheKinds = 6;
        #endregion

        #region Stream Map Pool Constants
        /// <summary>
        /// Fraction of the per scale stream map budget kept as headroom for compaction.
        /// </summary>
        public const double StreamMapCompactionPercentage = 0.25;

        /// <summary>
        /// No metadata cache limit goes below this count, however small the budget.
        /// </summary>
        private const int MinMetadataCacheEntries = 1000;
        /// <summary>
        /// No metadata cache limit goes above this count, however large the budget.
        /// </summary>
        private const int MaxMetadataCacheEntries = 200000;

        /// <summary>
        /// Estimated size in bytes of one cached region map.
        /// </summary>
        internal const int EstimatedRegionMapSizeBytes = 65000;

        /// <summary>
        /// Number of raw maps held per region.
        /// </summary>
        private const int MapTypesPerRegion = 5;

        /// <summary>
        /// Blocks per chunk edge at the small, large and massive scales; multiplied by the file
        /// side to get each scale's pixel count.
        /// </summary>
        private const int SmallChunkBlockSize = 32;
        private const int LargeChunkBlockSize = 64;
        private const int MassiveChunkBlockSize = 128;

        /// <summary>
        /// Number of compressed layers counted for a warm stream map.
        /// </summary>
        private const int CompressedLayersPerStreamMap = 4;

        /// <summary>
        /// Number of decompressed sub-chunks in the working set of a layer.
        /// </summary>
        private const int DecompressedSubChunksPerLayerWorkingSet = 4;
        private const int SubChunkSizePixels = 256;
        private const int BytesPerPixelUShort = sizeof(ushort);

        /// <summary>
        /// Entry caps for the sample and bank point caches.
        /// </summary>
        private const int SampleCacheEntriesPerMap = 4096;
        /// <summary>
        /// The sample and bank-point caps are fixed and copied straight into the result, whatever
        /// the budget.
        /// </summary>
        private const int BankPointsCacheEntriesPerMap = 1024;

        /// <summary>
        /// Estimated per entry cost of the coordinate keyed caches, which are bounded by entry count
        /// rather than by bytes.
        /// </summary>
        private const int EstimatedSampleEntryBytes = 128;
        private const int EstimatedBankPointEntryBytes = 80;
        #endregion

        #region Virtualisation Threshold
        /// <summary>
        /// Sizes used for disk backed virtual caches.
        /// </summary>
        private const long VirtualCurveDataBytes = 2_097_152;
        private const long VirtualBboxMaskBytes = 102_400;
        #endregion


        /// <summary>
        /// Returns every budget and limit for one set of settings; none of the inputs are checked
        /// first, so zero or negative values fall through to the Math.Max guards and clamps.
        /// </summary>
        public static CalculatedCacheSizes Calculate(
            int maxStreamLength,
            int streamMapSizeMultiplier,
            int smallBlockColumnsPerPixel,
            int largeBlockColumnsPerPixel,
            int massiveBlockColumnsPerPixel,
            int validationDependencyRadius,
            int streamMapFloorPerScale,
            int memoryBudgetOverrideMB)
        {
            // Read even when an override is given, so AvailableMemoryMB is always filled.
            long availableMemory = GetAvailableMemory();

            // Example: with 2 GiB available, 10% is about 205 MiB, so it is raised to 512 MiB;
            // with 64 GiB available, 6.4 GiB is cut to 4 GiB; an override of 1024 gives exactly 1
            // GiB.
            long budget = memoryBudgetOverrideMB > 0
                ? memoryBudgetOverrideMB * 1024L * 1024L
                : Math.Clamp((long)(availableMemory * MemoryBudgetPercent), MinMemoryBudgetBytes, MaxMemoryBudgetBytes);

            // A product of zero or less becomes 1.
            int streamMapDimension = Math.Max(1, maxStreamLength * streamMapSizeMultiplier);
            // Always an odd side length: a dimension of 8 gives a side of 17.
            int streamMapFileSide = streamMapDimension * 2 + 1;

            // Guards the divisions below against zero or negative columns per pixel.
            int smallStreamMapPixels = Math.Max(1, smallBlockColumnsPerPixel);
            int largeStreamMapPixels = Math.Max(1, largeBlockColumnsPerPixel);
            int massiveStreamMapPixels = Math.Max(1, massiveBlockColumnsPerPixel);

            // Example: side 17 × 32 blocks / 1 column per pixel = 544 px; with 4 columns per pixel
            // it is 136 px.
            long smallPixels = (long)streamMapFileSide * SmallChunkBlockSize / smallStreamMapPixels;
            long largePixels = (long)streamMapFileSide * LargeChunkBlockSize / largeStreamMapPixels;
            long massivePixels = (long)streamMapFileSide * MassiveChunkBlockSize / massiveStreamMapPixels;

            // A fixed figure that does not depend on any argument.
            long warmMapBytes = EstimateWarmStreamMapBytes();

            long poolStreamMapShare = (long)(budget * StreamMapPoolShare);

            // The per scale budget never drops below what the configured floor of warm maps needs,
            // with the compaction share kept on top as headroom.
            int floorPerScale = Math.Max(1, streamMapFloorPerScale);
            // The long warm-map size makes the product long; one map of 4,902,912 bytes / 0.75
            // gives a floor of 6,537,216 bytes.
            long streamMapFloorBudget = (long)(floorPerScale * warmMapBytes / (1 - StreamMapCompactionPercentage));
            // Example: a 1 GiB budget gives 268,435,456 / 3 = 89,478,485 per scale, which beats a
            // one-map floor; when the floor wins, the three scales together exceed the stream map
            // share.
            long streamMapBudgetPerScale = Math.Max(poolStreamMapShare / 3, streamMapFloorBudget);
            // Shares are cut down to whole bytes by the long casts.
            long chunkPoolBudget = (long)(budget * ChunkPoolShare);
            long metadataPoolBudget = (long)(budget * MetadataPoolShare);
            long regionMapPoolBudget = (long)(budget * RegionMapPoolShare);

            // Example: a 1 GiB budget gives 85,899,345 metadata bytes, or 14,316,557 per kind.
            long metadataPerKindBudget = metadataPoolBudget / MetadataCacheKinds;
            // A radius of 6 gives a 10-byte mask plus 48 bytes of overhead, so 58 bytes per entry.
            int validationApronEntryBytes = ApronMaskByteCount(validationDependencyRadius) + ApronEntryOverheadBytes;

            // With 14,316,557 per kind: chunk type 14,316,557 / 3 / 64 = 74,565, neighbour and
            // drain info 37,282, bool flag 37,282, apron at 58 bytes 82,279, influence 27,962.
            int chunkTypeEntryLimit = MetadataEntryLimit(metadataPerKindBudget, ChunkTypeCacheInstances, ChunkTypeEntryBytes);
            int chunkNeighbourEntryLimit = MetadataEntryLimit(metadataPerKindBudget, NeighbourCacheInstances, NeighbourEntryBytes);
            int drainAreaEntryLimit = MetadataEntryLimit(metadataPerKindBudget, BoolFlagCacheInstances, BoolFlagEntryBytes);
            int apronEntryLimit = MetadataEntryLimit(metadataPerKindBudget, ApronCacheInstances, validationApronEntryBytes);
            int streamDrainInfoEntryLimit = MetadataEntryLimit(metadataPerKindBudget, StreamDrainInfoCacheInstances, StreamDrainInfoEntryBytes);
            int streamInfluenceEntryLimit = MetadataEntryLimit(metadataPerKindBudget, StreamInfluenceCacheInstances, StreamInfluenceEntryBytes);

            // A 1 GiB budget gives 107,374,182 / 65,000 = 1,651 region maps.
            int regionMapMasterEntryLimit = (int)(regionMapPoolBudget / EstimatedRegionMapSizeBytes);
            // Example: a maximum stream length of 4 gives 32 regions, 160 raw maps and 480 wanted
            // entries.
            int regionsPerStream = maxStreamLength * 8;
            int rawMapsPerStream = regionsPerStream * MapTypesPerRegion;
            int regionMapWantedEntries = rawMapsPerStream * 3;
            // The upper bound is never below 500, as Math.Clamp requires; in the 1 GiB example,
            // 480 is raised to 500 and 1,200 would stay at 1,200, below the cap of 1,651.
            int regionMapMasterClamped = Math.Clamp(regionMapWantedEntries, 500, Math.Max(500, Math.Min(5000, regionMapMasterEntryLimit)));

            int streamMapSampleEntryLimit = SampleCacheEntriesPerMap;
            int streamMapBankPointsEntryLimit = BankPointsCacheEntriesPerMap;

            // Byte figures and the MB figures below are both kept; the MB ones are truncated by
            // integer division.
            CalculatedCacheSizes result = new CalculatedCacheSizes
            {
                MemoryBudgetBytes = budget,
                ChunkPoolBudgetBytes = chunkPoolBudget,
                StreamMapBudgetBytesPerScale = streamMapBudgetPerScale,
                MetadataPoolBudgetBytes = metadataPoolBudget,
                RegionMapPoolBudgetBytes = regionMapPoolBudget,
                SlackBudgetBytes = (long)(budget * SlackShare),

                EstimatedStreamMapBytes = warmMapBytes,

                ChunkTypeCacheLimit = chunkTypeEntryLimit,
                ChunkNeighbourCacheLimit = chunkNeighbourEntryLimit,
                DrainAreaCacheLimit = drainAreaEntryLimit,
                ApronCacheLimit = apronEntryLimit,
                StreamDrainInfoCacheLimit = streamDrainInfoEntryLimit,
                StreamInfluenceCacheLimit = streamInfluenceEntryLimit,
                RegionMapMasterCacheLimit = regionMapMasterClamped,
                StreamMapSampleCacheLimit = streamMapSampleEntryLimit,
                StreamMapBankPointsCacheLimit = streamMapBankPointsEntryLimit,

                AvailableMemoryMB = availableMemory / (1024 * 1024),
                MemoryBudgetMB = budget / (1024 * 1024),

                ApronEntryBytes = validationApronEntryBytes,
                MaxStreamLength = maxStreamLength,
                SmallStreamMapPixels = smallPixels,
                LargeStreamMapPixels = largePixels,
                MassiveStreamMapPixels = massivePixels
            };

            return result;
        }

        /// <summary>
        /// Converts a per kind byte budget into an entry count, rounded to a per kind entry size and
        /// clamped so no cache shrinks to nothing on a tiny budget or grows past what would ever be
        /// looked back up before being dropped.
        /// </summary>
        private static int MetadataEntryLimit(long perKindBudget, int instanceCount, int perEntryBytes)
        {
            // Math.Max guards against zero divisors; a budget of zero gives a count of zero, which
            // the clamp raises to 1000.
            long perInstanceBudget = perKindBudget / Math.Max(1, instanceCount);
            long entryLimit = perInstanceBudget / Math.Max(1, perEntryBytes);
            // Example: a 10 MiB override gives 10,485,760 × 0.08 / 6 / 3 / 64 = 682 chunk-type
            // entries, which is raised to 1000.
            return (int)Math.Clamp(entryLimit, MinMetadataCacheEntries, MaxMetadataCacheEntries);
        }

        /// <summary>
        /// Number of bytes needed for a validation apron mask of the given radius.
        /// </summary>
        private static int ApronMaskByteCount(int validationDependencyRadius)
        {
            // A negative radius counts as zero.
            long radius = Math.Max(0, validationDependencyRadius);
            // 2r² + 2r + 1 is the number of cells within taxicab distance r; five cells are taken
            // off, and radii of 0 and 1 both give zero.
            long maskedCells = Math.Max(0L, 2 * radius * radius + 2 * radius + 1 - 5);
            // Rounds up to whole bytes: 80 cells at radius 6 need 10 bytes.
            return (int)((maskedCells + 7) / 8);
        }

        /// <summary>
        /// The estimated in-memory footprint of one warm stream map, used for the per scale byte budget.
        /// </summary>
        public static long EstimateWarmStreamMapBytes()
        {
            long flatLayerBytes = 524_288;
            // Four layers of 524,288 bytes give 2,097,152 bytes.
            long compressedBaseBytes = flatLayerBytes * CompressedLayersPerStreamMap;

            // The sum is 4,902,912 bytes, so the 500,000 floor never applies with these literals.
            return Math.Max(compressedBaseBytes + 524_288 + 81_920 + 2_199_552, 500_000);
        }

        /// <summary>
        /// Uses the memory the GC reports as available, and falls back to a flat 4GB when that
        /// cannot be read.
        /// </summary>
        private static long GetAvailableMemory()
        {
            // Any exception is caught, so Calculate never fails here; the 4 GiB fallback leads to
            // a budget of 512 MiB, since 10% of 4 GiB is about 410 MiB.
            try
            {
                GCMemoryInfo memInfo = GC.GetGCMemoryInfo();
                return memInfo.TotalAvailableMemoryBytes;
            }
            catch
            {
                return MaxMemoryBudgetBytes;
            }
        }
    }

    /// <summary>
    /// Plain data produced by CacheSizeCalculator.
    /// </summary>
    public struct CalculatedCacheSizes
    {
        /// <summary>
        /// The override in bytes, or the clamped 10% share of available memory.
        /// </summary>
        public long MemoryBudgetBytes;

        public long ChunkPoolBudgetBytes;
        /// <summary>
        /// The part for one scale; three scales together may use three times this.
        /// </summary>
        public long StreamMapBudgetBytesPerScale;
        public long MetadataPoolBudgetBytes;
        public long RegionMapPoolBudgetBytes;
        public long SlackBudgetBytes;

        /// <summary>
        /// Always the fixed figure from EstimateWarmStreamMapBytes.
        /// </summary>
        public long EstimatedStreamMapBytes;

        /// <summary>
        /// Entry counts, each between 1000 and 200,000, taken from the metadata pool.
        /// </summary>
        public int ChunkTypeCacheLimit;
        public int ChunkNeighbourCacheLimit;
        public int DrainAreaCacheLimit;
        public int ApronCacheLimit;
        public int StreamDrainInfoCacheLimit;
        public int StreamInfluenceCacheLimit;
        /// <summary>
        /// Between 500 and 5000 entries.
        /// </summary>
        public int RegionMapMasterCacheLimit;
        /// <summary>
        /// Fixed caps that do not depend on the budget.
        /// </summary>
        public int StreamMapSampleCacheLimit;
        public int StreamMapBankPointsCacheLimit;

        public long AvailableMemoryMB;
        public long MemoryBudgetMB;
        /// <summary>
        /// Mask bytes plus 48 bytes of overhead, kept so the breakdown can report it.
        /// </summary>
        public int ApronEntryBytes;

        public int MaxStreamLength;

        /// <summary>
        /// Edge length in pixels of one stream map at each scale, as shown in the "NxN px" text.
        /// </summary>
        public long SmallStreamMapPixels;
        public long LargeStreamMapPixels;
        public long MassiveStreamMapPixels;

        /// <summary>
        /// Each line starts with two spaces so it can sit under a log heading; because the method
        /// is readonly, it can be called on readonly copies without making defensive copies.
        /// </summary>
        public readonly string[] DescribeBreakdown()
        {
            // The region map MB figure multiplies two ints; with at most 5000 × 65,000 =
            // 325,000,000, the product stays within int range.
            return new string[]
            {
                $"  Worked out for MaxStreamLength={MaxStreamLength}",
                $"  Small stream map ({SmallStreamMapPixels}x{SmallStreamMapPixels} px), " +
                $"large ({LargeStreamMapPixels}x{LargeStreamMapPixels} px), " +
                $"massive ({MassiveStreamMapPixels}x{MassiveStreamMapPixels} px)",
                $"  Stream maps: {ToMB(StreamMapBudgetBytesPerScale)}MB per scale",
                $"  Chunk caches: {ToMB(ChunkPoolBudgetBytes)}MB shared between all three scales",
                $"  Metadata caches: {ToMB(MetadataPoolBudgetBytes)}MB, apron entries cost {ApronEntryBytes} bytes " +
                $"so {ApronCacheLimit} of them fit per scale",
                $"  Region map cache: {RegionMapMasterCacheLimit} entries " +
                $"(~{ToMB(RegionMapMasterCacheLimit * CacheSizeCalculator.EstimatedRegionMapSizeBytes)}MB)"
            };
        }

        /// <summary>
        /// The same pools as the breakdown, on one line, with the budget shown against available
        /// memory.
        /// </summary>
        public readonly string GetSummary()
        {
            return $"Budget={MemoryBudgetMB}MB of {AvailableMemoryMB}MB available " +
                $"(chunks {ToMB(ChunkPoolBudgetBytes)}MB shared, " +
                $"stream maps {ToMB(StreamMapBudgetBytesPerScale)}MB per scale, " +
                $"metadata {ToMB(MetadataPoolBudgetBytes)}MB, region maps {ToMB(RegionMapPoolBudgetBytes)}MB)";
        }

        /// <summary>
        /// Truncates: 1,572,863 bytes gives 1 MB.
        /// </summary>
        private static long ToMB(long bytes)
        {
            return bytes / (1024 * 1024);
        }
    }
}
