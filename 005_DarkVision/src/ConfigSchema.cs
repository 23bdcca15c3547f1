/*
 * Keeps one table of every setting, pairing its settings-file key and category with a getter and a
 * setter on DarkVisionConfig, so other code can read, write and copy settings by key instead of
 * naming each property. Key lookups ignore case. The gameplay and client subsets are cut from the
 * table once, when the class is first used. CopyGameplayFields walks only the gameplay subset, so
 * one config can take over the shared settings of another while its local settings stay as they
 * were. Adding a setting means adding one row here, with a key that is unique ignoring case.
 */
using System.Collections.Generic;
using System.Linq;

namespace DarkVision
{
    /// <summary>
    /// Static field initializers run in the order they are written, so Fields must stay above
    /// ByKey, GameplayFields and ClientFields; moved below them, those three would read a null list
    /// and the type would fail to initialize.
    /// </summary>
    public static class ConfigSchema
    {
        /// <summary>
        /// Each row gives the key written in the settings file, its category, and lambdas that read
        /// and write the matching DarkVisionConfig property, while the factory name (Bool, Str,
        /// Flt, Int, StrArr) picks the value type. Gameplay rows come first and client rows after,
        /// and this row order is the order callers walking the list see. Every gameplay row is also
        /// written out by hand in ConfigSync, so a new gameplay setting must be added there as well
        /// or it never reaches players.
        /// </summary>
        public static readonly IReadOnlyList<ConfigField> Fields = new List<ConfigField>
        {
            ConfigField.Bool  ("enforce-server-config",             ConfigCategory.Gameplay, c => c.EnforceServerConfig,             (c, v) => c.EnforceServerConfig = v),
            ConfigField.Str   ("adaptation-mode",                   ConfigCategory.Gameplay, c => c.AdaptationMode,                  (c, v) => c.AdaptationMode = v),
            ConfigField.Flt   ("adaptation-time",                   ConfigCategory.Gameplay, c => c.AdaptationTime,                  (c, v) => c.AdaptationTime = v),
            ConfigField.Flt   ("adaptation-loss-time",              ConfigCategory.Gameplay, c => c.AdaptationLossTime,              (c, v) => c.AdaptationLossTime = v),
            ConfigField.Flt   ("ramp-target-percent",               ConfigCategory.Gameplay, c => c.RampTargetPercent,               (c, v) => c.RampTargetPercent = v),
            ConfigField.Flt   ("ramp-time",                         ConfigCategory.Gameplay, c => c.RampTime,                        (c, v) => c.RampTime = v),
            ConfigField.Flt   ("max-brightness",                    ConfigCategory.Gameplay, c => c.MaxBrightness,                   (c, v) => c.MaxBrightness = v),
            ConfigField.Flt   ("min-brightness-level",              ConfigCategory.Gameplay, c => c.MinBrightnessLevel,              (c, v) => c.MinBrightnessLevel = v),
            ConfigField.Flt   ("min-unadaptation-brightness-level", ConfigCategory.Gameplay, c => c.MinUnadaptationBrightnessLevel,  (c, v) => c.MinUnadaptationBrightnessLevel = v),
            ConfigField.Flt   ("max-unadaptation-light-level",      ConfigCategory.Gameplay, c => c.MaxUnadaptationLightLevel,       (c, v) => c.MaxUnadaptationLightLevel = v),
            ConfigField.Flt   ("max-unadaptation-multiplier",       ConfigCategory.Gameplay, c => c.MaxUnadaptationMultiplier,       (c, v) => c.MaxUnadaptationMultiplier = v),
            ConfigField.Flt   ("light-source-adaptation-cap",       ConfigCategory.Gameplay, c => c.LightSourceAdaptationCap,        (c, v) => c.LightSourceAdaptationCap = v),
            ConfigField.Flt   ("min-held-light-level",              ConfigCategory.Gameplay, c => c.MinHeldLightLevel,               (c, v) => c.MinHeldLightLevel = v),
            ConfigField.Flt   ("max-desaturation-strength",         ConfigCategory.Gameplay, c => c.MaxDesaturationStrength,         (c, v) => c.MaxDesaturationStrength = v),
            ConfigField.Flt   ("desat-start-light",                 ConfigCategory.Gameplay, c => c.DesatStartLight,                 (c, v) => c.DesatStartLight = v),
            ConfigField.Flt   ("desat-end-light",                   ConfigCategory.Gameplay, c => c.DesatEndLight,                   (c, v) => c.DesatEndLight = v),
            ConfigField.Flt   ("sun-light-compensation",            ConfigCategory.Gameplay, c => c.SunLightCompensation,            (c, v) => c.SunLightCompensation = v),
            ConfigField.Flt   ("close-range-start",                 ConfigCategory.Gameplay, c => c.CloseRangeStart,                 (c, v) => c.CloseRangeStart = v),
            ConfigField.Flt   ("close-range-end",                   ConfigCategory.Gameplay, c => c.CloseRangeEnd,                   (c, v) => c.CloseRangeEnd = v),
            ConfigField.Flt   ("close-range-multiplier",            ConfigCategory.Gameplay, c => c.CloseRangeMultiplier,            (c, v) => c.CloseRangeMultiplier = v),
            ConfigField.StrArr("transparent-blocks",                ConfigCategory.Gameplay, c => c.TransparentBlocks,               (c, v) => c.TransparentBlocks = v),
            ConfigField.Bool  ("enable-sky-check",                  ConfigCategory.Gameplay, c => c.EnableSkyCheck,                  (c, v) => c.EnableSkyCheck = v),
            ConfigField.Flt   ("sky-check-max-distance",            ConfigCategory.Gameplay, c => c.SkyCheckMaxDistance,             (c, v) => c.SkyCheckMaxDistance = v),
            ConfigField.Flt   ("sky-check-min-sunlight",            ConfigCategory.Gameplay, c => c.SkyCheckMinSunlight,             (c, v) => c.SkyCheckMinSunlight = v),

            ConfigField.Int   ("light-sampling-rate",               ConfigCategory.Client,   c => c.LightSamplingRate,               (c, v) => c.LightSamplingRate = v),
            ConfigField.Bool  ("enable-raycast-detection",          ConfigCategory.Client,   c => c.EnableRaycastDetection,          (c, v) => c.EnableRaycastDetection = v),
            ConfigField.Str   ("raycast-preset",                    ConfigCategory.Client,   c => c.RaycastPreset,                   (c, v) => c.RaycastPreset = v),
            ConfigField.Flt   ("raycast-max-distance",              ConfigCategory.Client,   c => c.RaycastMaxDistance,              (c, v) => c.RaycastMaxDistance = v),
            ConfigField.Int   ("raycast-update-interval",           ConfigCategory.Client,   c => c.RaycastUpdateInterval,           (c, v) => c.RaycastUpdateInterval = v),
            ConfigField.Bool  ("enable-dynamic-light-detection",    ConfigCategory.Client,   c => c.DynamicLightsEnabled,            (c, v) => c.DynamicLightsEnabled = v),
            ConfigField.Int   ("dynamic-lights-max-rings",          ConfigCategory.Client,   c => c.DynamicLightsMaxRings,           (c, v) => c.DynamicLightsMaxRings = v),
            ConfigField.Int   ("dynamic-lights-update-interval",    ConfigCategory.Client,   c => c.DynamicLightsUpdateInterval,     (c, v) => c.DynamicLightsUpdateInterval = v),
            ConfigField.Int   ("dynamic-lights-max-sources",        ConfigCategory.Client,   c => c.DynamicLightsMaxSources,         (c, v) => c.DynamicLightsMaxSources = v),
            ConfigField.Flt   ("dynamic-lights-distant-threshold",  ConfigCategory.Client,   c => c.DynamicLightsDistantThreshold,   (c, v) => c.DynamicLightsDistantThreshold = v),
            ConfigField.Int   ("dynamic-lights-distant-max-rings",  ConfigCategory.Client,   c => c.DynamicLightsDistantMaxRings,    (c, v) => c.DynamicLightsDistantMaxRings = v),
            ConfigField.Flt   ("dynamic-lights-scan-horizontal-radius", ConfigCategory.Client, c => c.DynamicLightsScanHorizontalRadius, (c, v) => c.DynamicLightsScanHorizontalRadius = v),
            ConfigField.Flt   ("dynamic-lights-scan-vertical-radius",   ConfigCategory.Client, c => c.DynamicLightsScanVerticalRadius,   (c, v) => c.DynamicLightsScanVerticalRadius = v),
            ConfigField.Flt   ("dynamic-lights-view-cone-fov",      ConfigCategory.Client,   c => c.DynamicLightsViewConeFov,        (c, v) => c.DynamicLightsViewConeFov = v),
            ConfigField.Flt   ("dynamic-lights-full-fov-distance",  ConfigCategory.Client,   c => c.DynamicLightsFullFovDistance,    (c, v) => c.DynamicLightsFullFovDistance = v),
            ConfigField.Flt   ("streaks-intensity",                 ConfigCategory.Client,   c => c.StreaksIntensity,                (c, v) => c.StreaksIntensity = v),
            ConfigField.Flt   ("streaks-length",                    ConfigCategory.Client,   c => c.StreaksLength,                   (c, v) => c.StreaksLength = v),
            ConfigField.Flt   ("exposure-lag",                      ConfigCategory.Client,   c => c.ExposureLag,                     (c, v) => c.ExposureLag = v),
            ConfigField.Flt   ("exposure-multiplier",               ConfigCategory.Client,   c => c.ExposureMult,                    (c, v) => c.ExposureMult = v),
            ConfigField.Flt   ("max-exposure-at-adaptation",        ConfigCategory.Client,   c => c.MaxExposureAtAdaptation,         (c, v) => c.MaxExposureAtAdaptation = v),
        };

        /// <summary>
        /// ToDictionary throws on two keys that differ only in case, and because this runs in the
        /// static initializer, the whole class then fails on first use; the case-insensitive
        /// comparer makes "Adaptation-Time" and "adaptation-time" find the same field.
        /// </summary>
        private static readonly Dictionary<string, ConfigField> ByKey = Fields.ToDictionary(f => f.Key, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Where keeps list order, so both subsets follow the table order; they are built once and
        /// not rebuilt, so a row's category is fixed for the life of the process.
        /// </summary>
        public static readonly IReadOnlyList<ConfigField> GameplayFields = Fields.Where(f => f.IsGameplay).ToList();
        public static readonly IReadOnlyList<ConfigField> ClientFields = Fields.Where(f => !f.IsGameplay).ToList();

        /// <summary>
        /// Matching ignores case, and a key not in the table gives false.
        /// </summary>
        public static bool TryGet(string key, out ConfigField field) => ByKey.TryGetValue(key, out field);
        /// <summary>
        /// An unknown key counts as not gameplay, so "no-such-key" gives false just as the client
        /// key "exposure-lag" does.
        /// </summary>
        public static bool IsGameplayKey(string key) => ByKey.TryGetValue(key, out ConfigField field) && field.IsGameplay;

        /// <summary>
        /// Argument order is destination first, then source, so swapping them overwrites the source
        /// instead. enforce-server-config is in the gameplay category and is copied along with the
        /// rest.
        /// </summary>
        public static void CopyGameplayFields(DarkVisionConfig dest, DarkVisionConfig src)
        {
            // Only the prebuilt gameplay list is walked, so a row's category in the table alone
            // decides whether it is copied, and no client field is visited.
            foreach (ConfigField field in GameplayFields)
            {
                field.Copy(dest, src);
            }
        }
    }
}
