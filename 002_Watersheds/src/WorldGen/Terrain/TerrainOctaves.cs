/*
 * The landform octave amplitudes (octNoise) and thresholds (octTh) blended at the four corners of
 * one chunk, in BiLerp order: X0 upper left, X1 upper right, X2 lower left, X3 lower right.
 * WatershedsGenTerra.SampleTerrainOctavesForColumn lerps them to each column.
 */
namespace Watersheds.WorldGen.Terrain;

public class TerrainOctaves
{
    public double[] octNoiseX0, octNoiseX1, octNoiseX2, octNoiseX3;
    public double[] octThX0, octThX1, octThX2, octThX3;

    public TerrainOctaves(int octaves)
    {
        octNoiseX0 = new double[octaves]; octNoiseX1 = new double[octaves];
        octNoiseX2 = new double[octaves]; octNoiseX3 = new double[octaves];
        octThX0 = new double[octaves]; octThX1 = new double[octaves];
        octThX2 = new double[octaves]; octThX3 = new double[octaves];
    }
}
