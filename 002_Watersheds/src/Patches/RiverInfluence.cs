/*
 * What the rivers add-on contributes at one block column. RiverColumnInfluence is the cached
 * per-column sample (distance to the river, bank factor, flow direction, valley lerp);
 * RiverTerrainInfluence is what terrain generation reads from it: how far the column is pulled into
 * the river valley, whether it lies inside the channel, and the bank factor. None is a column with
 * no river near.
 */
namespace Watersheds.Patches;

public struct RiverColumnInfluence
{
    /// <summary>Distance to the river edge in blocks; zero or below is inside the channel.</summary>
    public double RiverDistance;
    public double BankFactor;
    public float FlowVectorX;
    public float FlowVectorZ;
    public float RiverLerp;
}

public readonly struct RiverTerrainInfluence
{
    public static readonly RiverTerrainInfluence None = new(0f, false, 0.0);

    public float RiverLerp { get; }
    public bool IsInsideChannel { get; }
    public double BankFactor { get; }

    public RiverTerrainInfluence(float riverLerp, bool isInsideChannel, double bankFactor)
    {
        RiverLerp = riverLerp;
        IsInsideChannel = isInsideChannel;
        BankFactor = bankFactor;
    }
}
