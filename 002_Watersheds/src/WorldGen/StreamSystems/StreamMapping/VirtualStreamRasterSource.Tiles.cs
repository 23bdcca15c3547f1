/*
 * Tile lookup for the stream raster: a tile known to be empty reads as null; any other tile is
 * rasterized on first use and kept in its slot; a tile with nothing on it is remembered as empty.
 */
using System.Threading;

namespace Watersheds.WorldGen.StreamSystems.StreamMapping
{
    internal sealed partial class VirtualStreamRasterSource<TCoordinate>
    {
        private MaterializedTile? GetTile(int tileIndex)
        {
            if (disposed || Volatile.Read(ref tileEmpty[tileIndex]) == 1) return null;
            lock (tileLocks[tileIndex])
            {
                MaterializedTile? tile = slots[tileIndex];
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
