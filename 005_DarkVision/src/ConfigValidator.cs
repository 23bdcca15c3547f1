/*
 * Forces every numeric config setting into a fixed range and replaces an unknown mode or preset,
 * or an empty block list, with a default, changing the passed config in place. Several bounds
 * depend on other settings, so those settings are clamped first: MinBrightnessLevel before the
 * unadaptation levels, AdaptationTime before RampTime, DesatStartLight before DesatEndLight,
 * CloseRangeStart before CloseRangeEnd, and DynamicLightsMaxRings before
 * DynamicLightsDistantMaxRings. Reordering the lines can change results or make Math.Clamp throw,
 * because it rejects a minimum above its maximum.
 */
using System;

namespace DarkVision
{
    public static class ConfigValidator
    {
        /// <summary>
        /// Changes the given config in place and returns nothing, so every caller that shares this
        /// instance sees the clamped values.
        /// </summary>
        public static void Validate(DarkVisionConfig config)
        {
            config.AdaptationTime = Math.Clamp(config.AdaptationTime, 1f, 600f);
            config.AdaptationLossTime = Math.Clamp(config.AdaptationLossTime, 0.5f, 300f);
            config.MaxBrightness = Math.Clamp(config.MaxBrightness, 0f, 1f);
            config.MinBrightnessLevel = Math.Clamp(config.MinBrightnessLevel, 0f, 32f);
            config.LightSamplingRate = Math.Clamp(config.LightSamplingRate, 100, 1000);
            config.LightSourceAdaptationCap = Math.Clamp(config.LightSourceAdaptationCap, 0f, 1f);
            config.MinHeldLightLevel = Math.Clamp(config.MinHeldLightLevel, 0f, 32f);

            // MinUnadaptationBrightnessLevel is kept at least 0.1 above MinBrightnessLevel, within the cap of 32. With
            // MinBrightnessLevel 5 and a file value of 4, Max(5.1, 4) gives 5.1, which the clamp
            // then keeps.
            float minUnadaptation = Math.Max(config.MinBrightnessLevel + 0.1f, config.MinUnadaptationBrightnessLevel);
            config.MinUnadaptationBrightnessLevel = Math.Clamp(minUnadaptation, Math.Min(config.MinBrightnessLevel + 0.1f, 32f), 32f);

            // MaxUnadaptationLightLevel is kept at or above the value corrected just above, so the
            // three levels stay in order. Continuing the example, a file value of 3 becomes 5.1.
            float maxUnadaptation = Math.Max(config.MinUnadaptationBrightnessLevel, config.MaxUnadaptationLightLevel);
            config.MaxUnadaptationLightLevel = Math.Clamp(maxUnadaptation, config.MinUnadaptationBrightnessLevel, 32f);
            config.MaxUnadaptationMultiplier = Math.Clamp(config.MaxUnadaptationMultiplier, 1f, 50f);
            config.RampTargetPercent = Math.Clamp(config.RampTargetPercent, 0f, 100f);
            // RampTime can never exceed AdaptationTime. Because AdaptationTime is already at least
            // 1, the 0.1 lower bound never rises above the upper one.
            config.RampTime = Math.Clamp(config.RampTime, 0.1f, config.AdaptationTime);
            config.MaxDesaturationStrength = Math.Clamp(config.MaxDesaturationStrength, 0f, 1f);
            config.DesatStartLight = Math.Clamp(config.DesatStartLight, 0f, 32f);
            config.DesatEndLight = Math.Clamp(config.DesatEndLight, 0f, config.DesatStartLight);
            config.SunLightCompensation = Math.Clamp(config.SunLightCompensation, 0f, 10f);
            config.RaycastMaxDistance = Math.Clamp(config.RaycastMaxDistance, 1f, 128f);
            config.RaycastUpdateInterval = Math.Clamp(config.RaycastUpdateInterval, 100, 2000);
            config.CloseRangeStart = Math.Clamp(config.CloseRangeStart, 0.1f, 50f);
            // CloseRangeEnd stays at least 0.1 below CloseRangeStart, so a start of 12 caps the
            // end at 11.9. The 0.1 floor on CloseRangeStart keeps this upper bound from going
            // negative.
            config.CloseRangeEnd = Math.Clamp(config.CloseRangeEnd, 0f, config.CloseRangeStart - 0.1f);
            config.CloseRangeMultiplier = Math.Clamp(config.CloseRangeMultiplier, 1f, 50f);
            config.ExposureLag = Math.Clamp(config.ExposureLag, 0f, 30f);
            config.MaxExposureAtAdaptation = Math.Clamp(config.MaxExposureAtAdaptation, 0f, 1f);
            config.ExposureMult = Math.Clamp(config.ExposureMult, 0f, 2f);
            config.DynamicLightsMaxRings = Math.Clamp(config.DynamicLightsMaxRings, 1, 30);
            config.DynamicLightsUpdateInterval = Math.Clamp(config.DynamicLightsUpdateInterval, 200, 2000);
            config.DynamicLightsMaxSources = Math.Clamp(config.DynamicLightsMaxSources, 1, 20);
            config.DynamicLightsDistantThreshold = Math.Clamp(config.DynamicLightsDistantThreshold, 10f, 50f);
            // Distant sources never get more rings than near ones. DynamicLightsMaxRings is
            // already clamped to at least 1 here, so the range is valid.
            config.DynamicLightsDistantMaxRings = Math.Clamp(config.DynamicLightsDistantMaxRings, 1, config.DynamicLightsMaxRings);
            config.DynamicLightsScanHorizontalRadius = Math.Clamp(config.DynamicLightsScanHorizontalRadius, 1f, 80f);
            config.DynamicLightsScanVerticalRadius = Math.Clamp(config.DynamicLightsScanVerticalRadius, 1f, 60f);
            config.DynamicLightsViewConeFov = Math.Clamp(config.DynamicLightsViewConeFov, 60f, 360f);
            config.DynamicLightsFullFovDistance = Math.Clamp(config.DynamicLightsFullFovDistance, 1f, 20f);
            config.SkyCheckMaxDistance = Math.Clamp(config.SkyCheckMaxDistance, 10f, 200f);
            config.SkyCheckMinSunlight = Math.Clamp(config.SkyCheckMinSunlight, 0f, 24f);
            config.StreaksIntensity = Math.Clamp(config.StreaksIntensity, 0f, 2f);
            config.StreaksLength = Math.Clamp(config.StreaksLength, 0f, 2f);

            // This check is case-sensitive, and a null mode also falls back to "ramp".
            // RaycastPreset below is different: it is lower-cased first, so "High" is accepted as
            // "high".
            if (config.AdaptationMode != "linear" && config.AdaptationMode != "ramp")
            {
                config.AdaptationMode = "ramp";
            }

            config.RaycastPreset = (config.RaycastPreset ?? "normal").ToLowerInvariant();
            if (config.RaycastPreset != "normal" && config.RaycastPreset != "high")
            {
                config.RaycastPreset = "normal";
            }

            if (config.TransparentBlocks == null || config.TransparentBlocks.Length == 0)
            {
                // A missing or empty list is refilled from a fresh instance's initializer, so the
                // default block names are defined in one place.
                config.TransparentBlocks = new DarkVisionConfig().TransparentBlocks;
            }
        }
    }
}
