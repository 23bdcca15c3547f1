/*
 * plain settings for baked sunlight; BlockLightGates clamps them before use.
 */
namespace IxviBex.Features.BlockLight;

public class BlockLightConfig {
    public bool Enabled { get; set; } = true;

    public float ShadowBrightness { get; set; } = 0.7f;
    public float AmbientFloor { get; set; } = 0.3f;
    public int RangeBlocks { get; set; } = 96;
    /// <summary>log bake stats, only honoured in debug builds</summary>
    public bool DebugBakeLog { get; set; }

}
