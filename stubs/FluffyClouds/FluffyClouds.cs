/*
 * Stand-in for the FluffyClouds mod (not that mod): its mod system holds a cloud map of tiles
 * around the player, which the render add-on reads for cloud shadows. The tiles are a fixed
 * field of cloud cover from a simple hash, so every run sees the same clouds; they are uploaded as a texture.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace FluffyClouds
{
    public class CloudTile
    {
        public short SelfThickness, CloudOpaqueness, UndulatingCloudMode, ThinCloudMode;
    }

    public class CloudTilesState
    {
        public Vec3i CenterTilePos = new();
    }

    public class CloudRendererMap
    {
        public int CloudTileSize = 50, CloudTileLength = 20;
        public CloudTile[] Tiles;
        public int TextureMap;
        public CloudTilesState committedState = new();
        public double windOffsetX, windOffsetZ;

        public CloudRendererMap()
        {
            Tiles = new CloudTile[CloudTileLength * CloudTileLength];
            for (int i = 0; i < Tiles.Length; i++)
            {
                short cover = (short)(i * 7919 % 3 == 0 ? 20000 : 0);
                Tiles[i] = new CloudTile { SelfThickness = cover, CloudOpaqueness = cover };
            }
        }
    }

    public class FluffyCloudsModSystem : ModSystem
    {
        CloudRendererMap map;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override void StartClientSide(ICoreClientAPI api)
        {
            map = new CloudRendererMap();
            // The tiles as a texture, one texel a tile, as the cloud renderer uploads them for its shader.
            map.TextureMap = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, map.TextureMap);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, map.CloudTileLength, map.CloudTileLength, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }
    }
}
