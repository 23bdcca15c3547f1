/*
 * Carries the gameplay settings from server to players as a protobuf-net message. The server
 * builds it from its config with the two-argument constructor, protobuf-net serializes it by the
 * member numbers, and the receiving side turns it back into a DarkVisionConfig with ToConfig. The
 * property list, the constructor and ToConfig each name the same settings by hand, so all three
 * must change together; a setting left out of any one of them never arrives.
 */
using ProtoBuf;

namespace DarkVision
{
    /// <summary>
    /// Only members tagged with ProtoMember are serialized, and every property here carries one.
    /// </summary>
    [ProtoContract]
    public class ConfigSync
    {
        /// <summary>
        /// Each number is the member's identity on the wire, so sender and receiver must agree on
        /// it and an existing number must not be changed or given to another member; numbers need
        /// not be contiguous or follow declaration order, as 26 placed between 18 and 19 shows.
        /// </summary>
        [ProtoMember(1)]
        public bool EnforceServerConfig { get; set; }
        [ProtoMember(2)]
        public float AdaptationTime { get; set; }
        [ProtoMember(3)]
        public float AdaptationLossTime { get; set; }
        [ProtoMember(4)]
        public string AdaptationMode { get; set; }
        [ProtoMember(5)]
        public float MinBrightnessLevel { get; set; }

        [ProtoMember(7)]
        public float MinUnadaptationBrightnessLevel { get; set; }
        [ProtoMember(8)]
        public float MaxUnadaptationLightLevel { get; set; }
        [ProtoMember(9)]
        public float MaxUnadaptationMultiplier { get; set; }
        [ProtoMember(10)]
        public float RampTargetPercent { get; set; }
        [ProtoMember(11)]
        public float RampTime { get; set; }
        [ProtoMember(12)]
        public float MaxDesaturationStrength { get; set; }

        [ProtoMember(14)]
        public float SunLightCompensation { get; set; }
        [ProtoMember(15)]
        public float CloseRangeStart { get; set; }
        [ProtoMember(16)]
        public float CloseRangeEnd { get; set; }
        [ProtoMember(17)]
        public float CloseRangeMultiplier { get; set; }
        [ProtoMember(18)]
        public float LightSourceAdaptationCap { get; set; }
        [ProtoMember(26)]
        public float MinHeldLightLevel { get; set; }
        [ProtoMember(19)]
        public float MaxBrightness { get; set; }

        [ProtoMember(22)]
        public string[] TransparentBlocks { get; set; }

        [ProtoMember(24)]
        public float DesatStartLight { get; set; }
        [ProtoMember(25)]
        public float DesatEndLight { get; set; }

        [ProtoMember(27)]
        public bool EnableSkyCheck { get; set; }
        [ProtoMember(28)]
        public float SkyCheckMaxDistance { get; set; }
        [ProtoMember(29)]
        public float SkyCheckMinSunlight { get; set; }

        /// <summary>
        /// protobuf-net uses this constructor to create an empty instance before it fills the
        /// tagged properties during deserialization.
        /// </summary>
        public ConfigSync()
        {
        }

        /// <summary>
        /// EnforceServerConfig comes from the argument rather than from config, so the sender
        /// decides on each send whether players must use these values, whatever its own config
        /// holds.
        /// </summary>
        public ConfigSync(DarkVisionConfig config, bool enforceServerConfig)
        {
            EnforceServerConfig = enforceServerConfig;
            AdaptationTime = config.AdaptationTime;
            AdaptationLossTime = config.AdaptationLossTime;
            AdaptationMode = config.AdaptationMode;
            MinBrightnessLevel = config.MinBrightnessLevel;
            MinUnadaptationBrightnessLevel = config.MinUnadaptationBrightnessLevel;
            MaxUnadaptationLightLevel = config.MaxUnadaptationLightLevel;
            MaxUnadaptationMultiplier = config.MaxUnadaptationMultiplier;
            RampTargetPercent = config.RampTargetPercent;
            RampTime = config.RampTime;
            MaxDesaturationStrength = config.MaxDesaturationStrength;
            SunLightCompensation = config.SunLightCompensation;
            CloseRangeStart = config.CloseRangeStart;
            CloseRangeEnd = config.CloseRangeEnd;
            CloseRangeMultiplier = config.CloseRangeMultiplier;
            LightSourceAdaptationCap = config.LightSourceAdaptationCap;
            MinHeldLightLevel = config.MinHeldLightLevel;
            MaxBrightness = config.MaxBrightness;
            TransparentBlocks = config.TransparentBlocks;
            DesatStartLight = config.DesatStartLight;
            DesatEndLight = config.DesatEndLight;
            EnableSkyCheck = config.EnableSkyCheck;
            SkyCheckMaxDistance = config.SkyCheckMaxDistance;
            SkyCheckMinSunlight = config.SkyCheckMinSunlight;
        }

        /// <summary>
        /// Builds a new config that holds only the gameplay settings. Every client setting keeps
        /// whatever value a new DarkVisionConfig starts with, so using this object whole would
        /// replace a player's local choices; ConfigSchema.CopyGameplayFields moves only the
        /// gameplay values into an existing config.
        /// </summary>
        public DarkVisionConfig ToConfig()
        {
            return new DarkVisionConfig
            {
                EnforceServerConfig = EnforceServerConfig,
                AdaptationTime = AdaptationTime,
                AdaptationLossTime = AdaptationLossTime,
                AdaptationMode = AdaptationMode,
                MinBrightnessLevel = MinBrightnessLevel,
                MinUnadaptationBrightnessLevel = MinUnadaptationBrightnessLevel,
                MaxUnadaptationLightLevel = MaxUnadaptationLightLevel,
                MaxUnadaptationMultiplier = MaxUnadaptationMultiplier,
                RampTargetPercent = RampTargetPercent,
                RampTime = RampTime,
                MaxDesaturationStrength = MaxDesaturationStrength,
                SunLightCompensation = SunLightCompensation,
                CloseRangeStart = CloseRangeStart,
                CloseRangeEnd = CloseRangeEnd,
                CloseRangeMultiplier = CloseRangeMultiplier,
                LightSourceAdaptationCap = LightSourceAdaptationCap,
                MinHeldLightLevel = MinHeldLightLevel,
                MaxBrightness = MaxBrightness,
                TransparentBlocks = TransparentBlocks,
                DesatStartLight = DesatStartLight,
                DesatEndLight = DesatEndLight,
                EnableSkyCheck = EnableSkyCheck,
                SkyCheckMaxDistance = SkyCheckMaxDistance,
                SkyCheckMinSunlight = SkyCheckMinSunlight
            };
        }
    }
}
