using Vintagestory.API.MathTools;

namespace Watersheds.WorldGen.Water;

/// <summary>
/// A piece of water that needs to spread.
/// </summary>
/// <param name="position">Position of the water.</param>
/// <param name="waterLevel">Water level of the water.</param>
/// <param name="chunkY">Chunk Y of the water.</param>
public readonly struct WaterSpreadPosition(BlockPos position, int waterLevel, int chunkY) {
    /// <summary>
    /// Position of the water.
    /// </summary>
    public BlockPos Position { get; init; } = position;

    /// <summary>
    /// Water level of the water.
    /// </summary>
    public int WaterLevel { get; init; } = waterLevel;

    /// <summary>
    /// Chunk Y of the water.
    /// </summary>
    public int ChunkY { get; init; } = chunkY;

    /// <summary>
    /// Whether the water is rapids.
    /// </summary>
    public bool IsRapids { get; init; }
}
