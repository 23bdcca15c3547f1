/*
 * Tile lookup for the mouth-fade source: a tile known to be empty reads as null; any other tile is
 * built on first use and kept in its slot; a tile that turns out all zero is remembered as empty.
 */
using System.Threading;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    internal sealed partial class VirtualMouthFadeSource
    {
        private ushort[]? GetTile(int tileIndex)
        {
            if (disposed || Volatile.Read(ref tileEmpty[tileIndex]) == 1) return null;
            lock (tileLocks[tileIndex])
            {
                ushort[]? tile = slots[tileIndex];
                if (tile != null) return tile;
                tile = Materialize(tileIndex);
                if (tile == null)
                {
                    Volatile.Write(ref tileEmpty[tileIndex], 1);
                    return null;
                }
                slots[tileIndex] = tile;
                return tile;
            }
        }
    }
}
