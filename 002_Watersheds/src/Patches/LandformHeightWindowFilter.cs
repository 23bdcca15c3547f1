/*
 * Limits a landform pick to the landforms whose height window holds the sampled height. The
 * windows come from the terrain add-on's per-landform height table (an array indexed like the
 * landforms, read through the two accessors). The default filter, or one without a table, lets
 * every landform through.
 */
using System;

namespace Watersheds.Patches;

public readonly struct LandformHeightWindowFilter
{
    private readonly Array? windowsByIndex;
    private readonly Func<object, double>? readMin;
    private readonly Func<object, double>? readMax;
    private readonly double sampledHeight;

    public LandformHeightWindowFilter(Array? windowsByIndex, Func<object, double> readMin, Func<object, double> readMax, double sampledHeight)
    {
        this.windowsByIndex = windowsByIndex;
        this.readMin = readMin;
        this.readMax = readMax;
        this.sampledHeight = sampledHeight;
    }

    /// <summary>True when the landform has no window or the sampled height lies within [min, max].</summary>
    public bool Allows(int landformIndex)
    {
        if (windowsByIndex == null) return true;
        if (landformIndex < 0 || landformIndex >= windowsByIndex.Length) return true;
        object window = windowsByIndex.GetValue(landformIndex)!;
        return sampledHeight >= readMin(window) && sampledHeight <= readMax(window);
    }
}
