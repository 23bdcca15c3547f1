/*
 * Bundles the client world values every ray step needs into one read-only struct passed by
 * reference: map size, sun brightness, chunk provider, block accessor, block list and its
 * profiles. From reads them from the client game when called, so a context reflects the block list
 * and map as they were at that moment.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.BlockLight.Rays
{
    internal readonly struct LightContext
    {
        /// <summary>
        /// Map sizes in blocks. SunRay uses them as the bounds a ray may travel in before it counts
        /// as having left the world.
        /// </summary>
        internal readonly int MapSizeX;
        internal readonly int MapSizeY;
        internal readonly int MapSizeZ;
        internal readonly int SunBrightness;
        internal readonly IWorldAccessor World;
        internal readonly IChunkProvider Provider;
        internal readonly IBlockAccessor BlockAccess;
        internal readonly IList<Block> BlockTypes;
        /// <summary>
        /// Built from the same list as BlockTypes, so one id indexes both. When From runs, the
        /// profile arrays cover every id in the list.
        /// </summary>
        internal readonly BlockProfiles Profiles;

        private LightContext(
            int mapSizeX,
            int mapSizeY,
            int mapSizeZ,
            int sunBrightness,
            IWorldAccessor world,
            IChunkProvider provider,
            IBlockAccessor blockAccess,
            IList<Block> blockTypes,
            BlockProfiles profiles)
        {
            MapSizeX = mapSizeX;
            MapSizeY = mapSizeY;
            MapSizeZ = mapSizeZ;
            SunBrightness = sunBrightness;
            World = world;
            Provider = provider;
            BlockAccess = blockAccess;
            BlockTypes = blockTypes;
            Profiles = profiles;
        }

        internal static LightContext From(ClientMain game)
        {
            // The client game serves as the world accessor and its map as the chunk provider.
            // BlockProfiles.For returns cached profiles while the list is unchanged, so repeated
            // calls stay cheap.
            IList<Block> blockTypes = game.Blocks;
            ClientWorldMap map = game.WorldMap;
            return new LightContext(
                map.MapSizeX,
                map.MapSizeY,
                map.MapSizeZ,
                map.SunBrightness,
                game,
                map,
                map.RelaxedBlockAccess,
                blockTypes,
                BlockProfiles.For(blockTypes));
        }
    }
}
