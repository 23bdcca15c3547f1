/*
 * Gives each world-generation thread its own heightmap buffers and a write cursor, so the patched
 * landform-noise methods can record sampled heights without sharing arrays across threads. A
 * prepare call allocates the arrays and sets the sizes. Each save writes at ZPos * XSize + XPos
 * and then advances the cursor, Z fastest and then X. A height-data request copies the buffer into
 * a padded region map. Landform noise instances seen by the constructor guard are held per thread,
 * with one volatile shared fallback, and the comparison-threshold delegate is cached once, when
 * the patches are prepared.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;
using Watersheds.WorldGen.GenMapsReplacement;

namespace Watersheds.Patches
{
    public static class TerraPretyThreadSafeState
    {
        /// <summary>
        /// ThreadStatic fields start as null or zero on every thread. A thread that never ran the
        /// prepare-heightmap prefix has a null HeightMapValues, so its saves do nothing.
        /// </summary>
        [ThreadStatic] public static int[] HeightMapValues;
        [ThreadStatic] public static int[] MountainRangeMapValues;
        [ThreadStatic] public static int[] UpliftMapValues;
        [ThreadStatic] public static int XPos;
        [ThreadStatic] public static int ZPos;
        [ThreadStatic] public static int XSize;
        [ThreadStatic] public static int ZSize;
        [ThreadStatic] public static object ThreadLocalNoiseLandforms;

        /// <summary>
        /// Set by the first constructor postfix that sees a new instance. Threads without their own
        /// instance fall back to it.
        /// </summary>
        public static volatile object SharedNoiseLandforms;

        public static volatile bool IsComparisonThresholdAvailable;

        public static Func<object, int, int, float, float> GetComparisonThresholdDelegate;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetOceanicityComparisonThreshold(int worldX, int worldZ, float oceanicity)
        {
            // Returns 1f when the delegate was never resolved, or when no landform noise instance
            // is known on this thread or globally.
            if (!IsComparisonThresholdAvailable) return 1f;
            object target = ThreadLocalNoiseLandforms ?? SharedNoiseLandforms;
            if (target == null) return 1f;
            return GetComparisonThresholdDelegate(target, worldX, worldZ, oceanicity);
        }

        public static void SaveNextHeightmapValue(double height)
        {
            int[] heightMapValues = HeightMapValues;
            if (heightMapValues == null) return;
            // With XSize 4, ZPos 2 and XPos 1, the index is 9.
            int index = ZPos * XSize + XPos;
            // The unsigned cast rejects negative and too-large indexes in one compare. The cursor
            // still advances after a rejected write, so later samples keep their positions.
            if ((uint)index < heightMapValues.Length)
            {
                // Heights are stored as fixed point times 10000, truncated toward zero, so 0.45678
                // becomes 4567.
                heightMapValues[index] = (int)(height * 10000.0);
            }
            AdvanceHeightmapCursor();
        }

        public static void SaveNextHeightmapValue(double height, double mountainRangeOpacity)
        {
            SaveNextHeightmapValue(height, mountainRangeOpacity, 0);
        }

        public static void SaveNextHeightmapValue(double height, double mountainRangeOpacity, int upliftAmount)
        {
            int[] heightMapValues = HeightMapValues;
            if (heightMapValues == null) return;
            int index = ZPos * XSize + XPos;
            if ((uint)index < heightMapValues.Length)
            {
                heightMapValues[index] = (int)(height * 10000.0);
                int[] mountainRangeMapValues = MountainRangeMapValues;
                if (mountainRangeMapValues != null && index < mountainRangeMapValues.Length)
                {
                    // Opacity is clamped to 0..1 and scaled to 0..255, so 0.5 becomes 127 and 1.7
                    // becomes 255.
                    mountainRangeMapValues[index] = (int)(GameMath.Clamp(mountainRangeOpacity, 0.0, 1.0) * 255.0);
                }
                int[] upliftMapValues = UpliftMapValues;
                if (upliftMapValues != null && index < upliftMapValues.Length)
                {
                    upliftMapValues[index] = upliftAmount;
                }
            }
            AdvanceHeightmapCursor();
        }

        private static void AdvanceHeightmapCursor()
        {
            // With ZSize 3, saves go (x0,z0), (x0,z1), (x0,z2), then wrap to (x1,z0).
            int nextZ = ZPos + 1;
            if (nextZ >= ZSize)
            {
                nextZ = 0;
                XPos++;
            }
            ZPos = nextZ;
        }

        public static IntDataMap2D CopyToLandformRegionMap(int[] source, ICoreServerAPI sapi)
        {
            int padding = TerraGenConfig.landformMapPadding;
            // Size adds padding on both sides of the scaled region width, and the copied data is
            // used as is, without resizing.
            int regionSize = sapi.WorldManager.RegionSize / TerraGenConfig.landformMapScale;

            // Copying keeps the returned map independent of the thread buffer, which later saves
            // can overwrite.
            int[] copy = new int[source.Length];
            source.CopyTo(copy, 0);

            return new IntDataMap2D
            {
                Data = copy,
                Size = regionSize + 2 * padding,
                TopLeftPadding = padding,
                BottomRightPadding = padding
            };
        }

        /// <summary>
        /// Clears only the calling thread's ThreadStatic fields, but the shared fallback for every
        /// thread.
        /// </summary>
        public static void Reset()
        {
            HeightMapValues = null;
            MountainRangeMapValues = null;
            UpliftMapValues = null;
            XPos = 0;
            ZPos = 0;
            XSize = 0;
            ZSize = 0;
            ThreadLocalNoiseLandforms = null;
            SharedNoiseLandforms = null;
        }
    }
}
