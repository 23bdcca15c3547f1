/*
 * Loads the world's landforms (worldgen/landforms.json, with the mutations of each variant listed
 * after the variants) and initialises every variant for this world's height, once per call and
 * under a lock, so concurrent world-gen threads never see a half-built table.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.ServerMods.NoObf;

namespace Watersheds.WorldGen.Terrain;

public static class WatershedsNoiseLandforms
{
    private static readonly Lock loadLock = new();

    public static LandformsWorldProperty Landforms { get; private set; }

    public static void LoadLandforms(ICoreServerAPI api)
    {
        lock (loadLock)
        {
            LandformsWorldProperty property = api.Assets.Get(new AssetLocation("worldgen/landforms.json")).ToObject<LandformsWorldProperty>();

            var all = new List<LandformVariant>();
            foreach (LandformVariant variant in property.Variants ?? [])
            {
                all.Add(variant);
            }
            foreach (LandformVariant variant in property.Variants ?? [])
            {
                foreach (LandformVariant mutation in variant.Mutations ?? []) all.Add(mutation);
            }

            property.LandFormsByIndex = all.ToArray();
            for (int i = 0; i < property.LandFormsByIndex.Length; i++)
            {
                property.LandFormsByIndex[i].Init(api.WorldManager, i);
            }
            Landforms = property;
        }
    }
}
