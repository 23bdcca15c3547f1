/*
 * Client debug switches and the readings they show. .dvdebug turns on a throttled log line with the
 * adaptation state and the latest light readings that LightDetectionSystem stores here (and lets
 * DynamicLightSystem log its sources); .dvraycast shows the look rays and their brightest hit as
 * particles, and .dvtraversal marks every block those rays walk through. Each spawn method returns
 * at once while its switch is off, since the ray walk calls it for every cell.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace DarkVision
{
    public class DebugSystem
    {
        private readonly ICoreClientAPI capi;
        private long lastDebugLogMs;
        /// <summary>
        /// Minimum gap in world milliseconds between two debug log lines.
        /// </summary>
        private const long DEBUG_LOG_INTERVAL = 1000;
        /// <summary>
        /// Blocks between two particles along a visualized ray.
        /// </summary>
        private const double RAY_PARTICLE_SPACING = 2.0;

        /// <summary>
        /// Toggled by .dvdebug; IsDebugEnabled reads the same value.
        /// </summary>
        public bool debugMode;
        public bool IsDebugEnabled => debugMode;

        public bool ShowRaycastParticles { get; set; }
        public bool ShowTraversedBlocks { get; set; }

        // Readings at the player's block
        public int BlockLight { get; set; }
        public int SunLight { get; set; }

        // Readings of the look-target raycast
        public int LookBlockLight { get; set; }
        public int LookSunLight { get; set; }
        public int LookLight { get; set; }
        public float LookDistance { get; set; }
        public BlockPos LookPos { get; set; }
        public string LookBlock { get; set; } = "none";

        /// <summary>
        /// The config is not kept: nothing here depends on a setting.
        /// </summary>
        public DebugSystem(ICoreClientAPI capi, DarkVisionConfig config)
        {
            this.capi = capi;
        }

        /// <summary>
        /// True at most once per DEBUG_LOG_INTERVAL, and only while debug mode is on.
        /// </summary>
        public bool ShouldLogDebug(long nowMs)
        {
            if (!debugMode || nowMs - lastDebugLogMs < DEBUG_LOG_INTERVAL) return false;
            lastDebugLogMs = nowMs;
            return true;
        }

        public void LogDebugInfo(EyeAdaptationSystem adaptation)
        {
            string lookPos = LookPos == null ? "none" : $"{LookPos.X},{LookPos.Y},{LookPos.Z}";
            capi.Logger.Notification(
                $"[DarkVision] Adaptation={adaptation.CurrentAdaptation:F3} Target={adaptation.TargetAdaptation:F3} " +
                $"MinUnlitBright={DarkVisionMod.CurrentMinUnlitBright:F3} Desaturation={DarkVisionMod.DesaturationStrength:F2} Lag={DarkVisionMod.Lag:F2} | " +
                $"BlockLight={BlockLight} SunLight={SunLight} | " +
                $"Look: Light={LookLight} (block {LookBlockLight}, sun {LookSunLight}) Distance={LookDistance:F1} Pos={lookPos} Block={LookBlock}");
        }

        /// <summary>
        /// Marks a cell the look ray walked through: air green, see-through blocks yellow, and the
        /// solid block that stopped the ray red.
        /// </summary>
        public void SpawnTraversedBlockMarker(Vec3d pos, bool isSolidAir, bool shouldIgnore)
        {
            if (!ShowTraversedBlocks) return;
            int color = isSolidAir ? ColorUtil.ToRgba(120, 0, 255, 0)
                : shouldIgnore ? ColorUtil.ToRgba(160, 255, 255, 0)
                : ColorUtil.ToRgba(200, 255, 0, 0);
            SpawnMarker(pos, color, 0.5f, 0.3f);
        }

        /// <summary>
        /// Marks the brightest cell the look raycast found.
        /// </summary>
        public void SpawnHitMarker(Vec3d pos)
        {
            if (!ShowRaycastParticles) return;
            SpawnMarker(pos, ColorUtil.ToRgba(255, 255, 80, 0), 1.5f, 0.2f);
        }

        /// <summary>
        /// Draws one look ray as a dotted line of small particles.
        /// </summary>
        public void VisualizeRay(Vec3d start, Vec3d end)
        {
            if (!ShowRaycastParticles) return;
            Vec3d delta = end - start;
            double length = delta.Length();
            if (length <= 0) return;
            Vec3d step = delta.Normalize() * RAY_PARTICLE_SPACING;
            Vec3d pos = start.Clone();
            for (double t = 0; t <= length; t += RAY_PARTICLE_SPACING)
            {
                SpawnMarker(pos.Clone(), ColorUtil.ToRgba(100, 80, 160, 255), 0.25f, 0.2f);
                pos.Add(step);
            }
        }

        private void SpawnMarker(Vec3d pos, int color, float size, float lifeLength)
        {
            capi.World.SpawnParticles(new SimpleParticleProperties()
            {
                MinPos = pos,
                AddPos = new Vec3d(0.0, 0.0, 0.0),
                MinVelocity = new Vec3f(0f, 0f, 0f),
                LifeLength = lifeLength,
                MinQuantity = 1,
                ParticleModel = EnumParticleModel.Cube,
                Color = color,
                MinSize = size,
                MaxSize = size
            }, null);
        }
    }
}
