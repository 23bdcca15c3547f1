/*
 * Holds the settings for volumetric, standard and room fog as a plain property bag. The
 * initialisers are the defaults, and the class has no logic of its own. Properties without an
 * initialiser start at false or zero, such as the debug views, ForwardScattering and FogStart.
 */
namespace IxviBex.Features.VolumetricFog
{
    public class VolumetricFogConfig
    {
        public bool Enabled { get; set; } = true;
        public bool StandardFogEnabled { get; set; } = true;
        public bool StandardColoredGlass { get; set; } = true;
        public float Brightness { get; set; } = 1.0f;
        /// <summary>
        /// Density and NoonDensity share a default, and EveningDensity starts higher.
        /// </summary>
        public float Density { get; set; } = 0.008f;
        public float NoonDensity { get; set; } = 0.008f;
        public float EveningDensity { get; set; } = 0.0127f;
        public float MaxFogDepth { get; set; } = 10f;
        public float OpenLandFog { get; set; } = 0.10f;

        public bool NoiseEnabled { get; set; } = true;
        public float NoiseStrength { get; set; } = 0.2f;      // internal contrast/intensity
        public float NoiseDensity { get; set; } = 0.01f;
        public float NoiseSize { get; set; } = 2.75f;         // stored filament size, smaller = finer
        public float NoiseSunStretch { get; set; } = 2f;
        public float NoiseRadius { get; set; } = 24.0f;       // horizontal sample volume radius in blocks
        public float NoiseHeight { get; set; } = 5.0f;        // vertical sample volume height in blocks
        public int NoiseStepCount { get; set; } = 8;          // 3D noise sample steps

        // Room fog.
        public bool DebugLandMap { get; set; }
        public bool DebugRoomMask { get; set; }
        public bool RoomsEnabled { get; set; } = true;
        public bool RoomColoredGlass { get; set; } = true;
        public float ColoredGlassSaturation { get; set; } = 8f;
        /// <summary>
        /// All three room densities share one default, so room fog starts out the same at noon and
        /// in the evening.
        /// </summary>
        public float RoomDensity { get; set; } = 0.0256f;     // final room fog multiplier
        public float RoomNoonDensity { get; set; } = 0.0256f;
        public float RoomEveningDensity { get; set; } = 0.0256f;
        public float RoomBrightness { get; set; } = 1f;       // room fog noon multiplier
        public int RoomStepCount { get; set; } = 16;
        /// <summary>
        /// Zero by default, which applies neither the sun bias nor its reverse.
        /// </summary>
        public float ForwardScattering { get; set; }           // sun bias, negative reverses it
        public int StepCount { get; set; } = 16;              // 2D integration sample steps

        public float StormTintStrength { get; set; } = 1.0f;  // blend storm/volumetric route color into fog

        public float Smoothing { get; set; } = 2.56f;         // temporal smoothing speed, higher = faster
        /// <summary>
        /// At the default of zero, volumetric fog begins at zero distance.
        /// </summary>
        public float FogStart { get; set; }                   // distance where volumetric fog begins, meters
    }
}
