/*
 * A column as the terrain would be without the watershed overlay: its height and climate, for
 * comparison with the generated column.
 */
namespace Watersheds.WorldGen.Terrain;

public sealed class WatershedsTerrainColumnSample
{
    public int Height { get; init; }
    public int ClimateColor { get; init; }
    public float Rainfall { get; init; }
    public float Temperature { get; init; }
    public float ForestDensity { get; init; }
    public float ShrubDensity { get; init; }
}
