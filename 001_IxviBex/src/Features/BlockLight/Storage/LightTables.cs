/*
 * Converts the world map's sun light curve into a byte table and keeps it beside the float curve,
 * so a light level can be looked up in either form; levels past the curve's end read as zero.
 */
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Storage;

/// <summary>The engine's light curves, copied out once and kept as immutable bytes for the worker.</summary>
internal sealed class LightTables
{
    private readonly byte[] _sunBytes;      // the sun curve scaled to 0..255
    private readonly float[] _sunFractions; // 0..1, for the float path

    private LightTables(byte[] sunByteCurve, float[] sunLightCurve)
    {
        _sunBytes = sunByteCurve;
        _sunFractions = sunLightCurve;
    }

    internal static LightTables? TryCreate(ClientWorldMap worldMap)
    {
        float[]? curve = worldMap.SunLightLevels;
        // A missing or empty curve gives null rather than an empty table.
        if (curve is null || curve.Length <= 0) return null;

        byte[] bytes = new byte[curve.Length];
        for (int i = 0; i < curve.Length; i++)
            bytes[i] = (byte)(curve[i] * 255.999f);

        return new LightTables(bytes, curve);
    }

    /// <summary>
    /// Levels past the end return 0 rather than throwing.
    /// </summary>
    internal int SunByte(byte level) => level < _sunBytes.Length ? _sunBytes[level] : 0;
    internal float SunFraction(byte level) => level < _sunFractions.Length ? _sunFractions[level] : 0f;
}
