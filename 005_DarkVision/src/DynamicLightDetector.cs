/*
 * Finds the light-emitting blocks around the player that DynamicLightSystem asks for. It scans a
 * cylinder of DynamicLightsScanHorizontalRadius and DynamicLightsScanVerticalRadius around the
 * player's block and keeps every block whose light value is above zero and that lies inside the
 * view cone of DynamicLightsViewConeFov degrees around the camera's forward axis; within
 * DynamicLightsFullFovDistance of the eye every direction counts. Sources are returned brightest
 * first by the light they still carry to the eye, so the first one that contributes wins.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace DarkVision
{
    public class DynamicLightDetector
    {
        /// <summary>
        /// One light-emitting block: its centre, its light level and its distance from the eye.
        /// </summary>
        public class LightSource
        {
            public Vec3d Position;
            public float Intensity;
            public float Distance;
            public string DebugName;
        }

        private readonly ICoreClientAPI capi;
        private DarkVisionConfig config;
        private readonly DebugSystem debugSystem;
        private readonly BlockPos scanPos = new BlockPos(0);

        private long lastDebugLogMs;
        private const long DEBUG_LOG_INTERVAL = 2000;

        public DynamicLightDetector(ICoreClientAPI api, DarkVisionConfig config, DebugSystem debug)
        {
            capi = api;
            this.config = config;
            debugSystem = debug;
        }

        public void UpdateConfig(DarkVisionConfig newConfig)
        {
            config = newConfig;
        }

        /// <summary>
        /// DynamicLightSystem throttles the calls, so every call scans.
        /// </summary>
        public List<LightSource> DetectLightSources(EntityPlayer player, Vec3d playerPos, Vec3d playerEye, long nowMs)
        {
            List<LightSource> sources = DetectLightSourcesInRadius(playerPos, playerEye);

            if (debugSystem.IsDebugEnabled && nowMs - lastDebugLogMs >= DEBUG_LOG_INTERVAL)
            {
                lastDebugLogMs = nowMs;
                capi.Logger.Notification($"[DarkVision] Dynamic light scan: {sources.Count} source(s)" +
                    (sources.Count > 0 ? $", first {sources[0].DebugName}" : ""));
            }
            return sources;
        }

        private List<LightSource> DetectLightSourcesInRadius(Vec3d playerPos, Vec3d playerEye)
        {
            var sources = new List<LightSource>();
            IBlockAccessor blockAccessor = capi.World.BlockAccessor;

            int radiusH = (int)Math.Ceiling(config.DynamicLightsScanHorizontalRadius);
            int radiusV = (int)Math.Ceiling(config.DynamicLightsScanVerticalRadius);
            double radiusHSq = config.DynamicLightsScanHorizontalRadius * config.DynamicLightsScanHorizontalRadius;

            // Cosine of half the cone: 150 degrees keeps directions up to 75 degrees off the view
            // axis, and 360 keeps all (cos 180 = -1).
            double minCos = Math.Cos(config.DynamicLightsViewConeFov * 0.5 * Math.PI / 180.0);
            bool fullCone = config.DynamicLightsViewConeFov >= 360f;
            Vec3d forward = GetViewForward();

            int baseX = (int)Math.Floor(playerPos.X);
            int baseY = (int)Math.Floor(playerPos.Y);
            int baseZ = (int)Math.Floor(playerPos.Z);

            for (int dx = -radiusH; dx <= radiusH; dx++)
            {
                for (int dz = -radiusH; dz <= radiusH; dz++)
                {
                    if (dx * dx + dz * dz > radiusHSq) continue;

                    for (int dy = -radiusV; dy <= radiusV; dy++)
                    {
                        int y = baseY + dy;
                        if (y < 0) continue;

                        scanPos.Set(baseX + dx, y, baseZ + dz);
                        Block block = blockAccessor.GetBlock(scanPos);
                        if (block == null || block.Id == 0) continue;

                        // The block's light in the world; for a ground storage this is the light
                        // of what it holds.
                        byte[] hsv = block.GetLightHsv(blockAccessor, scanPos, null);
                        if (hsv == null || hsv.Length < 3 || hsv[2] == 0) continue;

                        Vec3d center = new Vec3d(scanPos.X + 0.5, scanPos.Y + 0.5, scanPos.Z + 0.5);
                        Vec3d toLight = center - playerEye;
                        double distance = toLight.Length();

                        if (!fullCone && distance > config.DynamicLightsFullFovDistance)
                        {
                            Vec3d dir = toLight.Normalize();
                            double cos = dir.X * forward.X + dir.Y * forward.Y + dir.Z * forward.Z;
                            if (cos < minCos) continue;
                        }

                        sources.Add(new LightSource
                        {
                            Position = center,
                            Intensity = hsv[2],
                            Distance = (float)distance,
                            DebugName = $"{block.Code} at {scanPos.X},{scanPos.Y},{scanPos.Z}"
                        });
                    }
                }
            }

            // Block light loses one level per block, so the light left at the eye ranks the
            // sources; equal ones go nearest first.
            sources.Sort((a, b) =>
            {
                int byArriving = (b.Intensity - b.Distance).CompareTo(a.Intensity - a.Distance);
                return byArriving != 0 ? byArriving : a.Distance.CompareTo(b.Distance);
            });
            return sources;
        }

        /// <summary>
        /// The camera's forward axis, read from the view matrix as GetCameraRays does.
        /// </summary>
        private Vec3d GetViewForward()
        {
            float[] mat = capi.Render.CameraMatrixOriginf;
            return new Vec3d(-mat[2], -mat[6], -mat[10]).Normalize();
        }
    }
}
