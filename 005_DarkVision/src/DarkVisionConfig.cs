/*
 * Holds every DarkVision setting as a property with its default value, marked for protobuf-net so
 * the object can be serialized by tag number. These initializers are the defaults that
 * ConfigYaml.Parse starts from and that ConfigValidator uses to refill an empty TransparentBlocks
 * list. They already satisfy the validator's cross-field rules, for example RampTime 15 ≤
 * AdaptationTime 60 and DesatEndLight 2 ≤ DesatStartLight 8. Clone produces the per-call copy that
 * the mod layers server and stat values onto.
 */
using ProtoBuf;

namespace DarkVision
{
    /// <summary>
    /// The config model. Field declarations only: metadata (YAML key, type, range,
    /// whether it is gameplay-and-syncable or client-only) lives in ConfigSchema.
    /// </summary>
    [ProtoContract]
    public class DarkVisionConfig
    {
        /// <summary>
        /// The two sky-check settings have no initializer, so they default to false and 0.
        /// </summary>
        [ProtoMember(1)]
        public bool EnableSkyCheck { get; set; }
        [ProtoMember(2)]
        public float SkyCheckMinSunlight { get; set; }

        /// <summary>
        /// Each ProtoMember number identifies its property in serialized data and must match on
        /// both sides of an exchange. Number 42 is not assigned to any property.
        /// </summary>
        [ProtoMember(3)]
        public float AdaptationTime { get; set; } = 60f;
        [ProtoMember(4)]
        public float AdaptationLossTime { get; set; } = 30f;
        [ProtoMember(5)]
        public string AdaptationMode { get; set; } = "ramp";
        [ProtoMember(6)]
        public float MinBrightnessLevel { get; set; } = 5f;
        /// <summary>
        /// The default of 6 is above the 5.1 floor the validator derives from MinBrightnessLevel 5.
        /// MaxUnadaptationLightLevel 18 is above 6 in turn, so the defaults pass unchanged.
        /// </summary>
        [ProtoMember(7)]
        public float MinUnadaptationBrightnessLevel { get; set; } = 6f;
        [ProtoMember(8)]
        public float MaxUnadaptationLightLevel { get; set; } = 18f;
        [ProtoMember(9)]
        public float MaxUnadaptationMultiplier { get; set; } = 10f;
        [ProtoMember(10)]
        public float RampTargetPercent { get; set; } = 60f;
        [ProtoMember(11)]
        public float RampTime { get; set; } = 15f;
        [ProtoMember(12)]
        public float MaxDesaturationStrength { get; set; } = 0.8f;
        [ProtoMember(13)]
        public float DesatStartLight { get; set; } = 8f;
        [ProtoMember(14)]
        public float DesatEndLight { get; set; } = 2f;
        [ProtoMember(15)]
        public float SunLightCompensation { get; set; } = 5f;
        [ProtoMember(16)]
        public bool EnableRaycastDetection { get; set; } = true;
        [ProtoMember(17)]
        public float RaycastMaxDistance { get; set; } = 40f;
        [ProtoMember(18)]
        public int RaycastUpdateInterval { get; set; } = 500;
        [ProtoMember(19)]
        public string RaycastPreset { get; set; } = "normal";
        /// <summary>
        /// The default CloseRangeEnd of 2 sits inside the 0 to 11.9 range the validator allows for
        /// a start of 12.
        /// </summary>
        [ProtoMember(20)]
        public float CloseRangeStart { get; set; } = 12f;
        [ProtoMember(21)]
        public float CloseRangeEnd { get; set; } = 2f;
        [ProtoMember(22)]
        public float CloseRangeMultiplier { get; set; } = 4f;
        [ProtoMember(23)]
        public float LightSourceAdaptationCap { get; set; } = 0.3f;
        [ProtoMember(24)]
        public float MinHeldLightLevel { get; set; } = 2f;
        [ProtoMember(25)]
        public int LightSamplingRate { get; set; } = 200;
        [ProtoMember(26)]
        public float MaxBrightness { get; set; } = 0.25f;
        [ProtoMember(27)]
        public float ExposureLag { get; set; } = 7f;
        [ProtoMember(28)]
        public float MaxExposureAtAdaptation { get; set; } = 0.5f;
        [ProtoMember(29)]
        public float ExposureMult { get; set; } = 1f;
        /// <summary>
        /// The validator replaces this whole array with this default when the loaded value is null
        /// or empty; a list with entries is kept as given.
        /// </summary>
        [ProtoMember(30)]
        public string[] TransparentBlocks { get; set; } = new[] {
            "leaves", "glass", "clutter", "tallgrass", "water", "fern", "flower",
            "tallplant", "mushroom", "wildvine", "bush", "fence", "beam", "coral",
            "snowlayer", "groundstorage", "loosestones", "looseflints", "looseboulders"
        };
        [ProtoMember(31)]
        public bool EnforceServerConfig { get; set; } = true;
        [ProtoMember(32)]
        public bool DynamicLightsEnabled { get; set; } = true;
        [ProtoMember(33)]
        public int DynamicLightsMaxRings { get; set; } = 11;
        [ProtoMember(34)]
        public int DynamicLightsUpdateInterval { get; set; } = 500;
        [ProtoMember(35)]
        public int DynamicLightsMaxSources { get; set; } = 5;
        [ProtoMember(36)]
        public float DynamicLightsDistantThreshold { get; set; } = 20f;
        /// <summary>
        /// The default of 6 is within the validator's cap of DynamicLightsMaxRings, which defaults
        /// to 11.
        /// </summary>
        [ProtoMember(37)]
        public int DynamicLightsDistantMaxRings { get; set; } = 6;
        [ProtoMember(38)]
        public float DynamicLightsScanHorizontalRadius { get; set; } = 40f;
        [ProtoMember(39)]
        public float DynamicLightsScanVerticalRadius { get; set; } = 20f;
        [ProtoMember(40)]
        public float DynamicLightsViewConeFov { get; set; } = 150f;
        [ProtoMember(41)]
        public float DynamicLightsFullFovDistance { get; set; } = 5f;
        [ProtoMember(43)]
        public float SkyCheckMaxDistance { get; set; } = 50f;
        [ProtoMember(44)]
        public float StreaksIntensity { get; set; } = 1f;
        [ProtoMember(45)]
        public float StreaksLength { get; set; } = 0.5f;

        /// <summary>
        /// MemberwiseClone is shallow. Strings are immutable, but the TransparentBlocks array is
        /// shared, so writing into an element of the clone's array also changes the source config.
        /// Assigning a new array to the clone's property does not affect the source.
        /// </summary>
        public DarkVisionConfig Clone()
        {
            return (DarkVisionConfig)MemberwiseClone();
        }
    }
}
