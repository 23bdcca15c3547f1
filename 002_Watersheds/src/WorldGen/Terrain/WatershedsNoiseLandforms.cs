/*
 * Loads the world's landforms (worldgen/landforms.json) for Watersheds' own terrain generator, in
 * place of the game's loader: each variant and each of its mutations gets its index in one
 * by-index table and its per-height thresholds for the current world height. Safe to call again
 * (on /wgen regen): the new set replaces the old one whole.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.ServerMods.NoObf;

namespace Watersheds.WorldGen.Terrain;

public static class WatershedsNoiseLandforms
{
    private static readonly object _loadLock = new();

    public static LandformsWorldProperty? Landforms { get; private set; }

    public static void LoadLandforms(ICoreServerAPI api)
    {
        lock (_loadLock)
        {
            IAsset? asset = api.Assets.TryGet(new AssetLocation("game", "worldgen/landforms.json"));
            LandformsWorldProperty? landforms = asset?.ToObject<LandformsWorldProperty>();
            if (landforms == null)
            {
                api.Logger.Error("[Watersheds] worldgen/landforms.json not found; no landforms loaded.");
                Landforms = new LandformsWorldProperty();
                return;
            }

            var byIndex = new List<LandformVariant>();
            foreach (LandformVariant variant in landforms.Variants)
            {
                variant.Init(api.WorldManager, byIndex.Count);
                byIndex.Add(variant);
            }
            foreach (LandformVariant variant in landforms.Variants)
            {
                foreach (LandformVariant mutation in variant.Mutations ?? [])
                {
                    mutation.Init(api.WorldManager, byIndex.Count);
                    byIndex.Add(mutation);
                }
            }
            landforms.LandFormsByIndex = byIndex.ToArray();
            Landforms = landforms;
        }
    }
}
