/*
 * Builds a map from wearable slot index to gear type out of the JSON assets found at one path in
 * every asset domain. Render checks use it to find which toggle covers a slot.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vanity.Util
{
    public class VanitySlotConfig
    {
        readonly Dictionary<int, EnumGearType> gearTypes = new();

        public VanitySlotConfig(ICoreClientAPI api, string path)
        {
            Load(api, path);
        }

        public bool TryGetGearType(int slotIndex, out EnumGearType type) => gearTypes.TryGetValue(slotIndex, out type);

        void Load(ICoreClientAPI api, string path)
        {
            foreach ((AssetLocation location, Dictionary<EnumGearType, int[]> config) in api.Assets.GetMany<Dictionary<EnumGearType, int[]>>(api.Logger, path))
            {
                string domain = location.Domain;

                // Files from the domain of a mod that is not enabled are ignored.
                if (api.ModLoader.IsModEnabled(domain))
                    MapVanitySlots(api.Logger, domain, config);
            }
        }

        void MapVanitySlots(ILogger logger, string modID, Dictionary<EnumGearType, int[]> config)
        {
            foreach ((EnumGearType type, int[] slots) in config)
                foreach (int slot in slots)
                {
                    // The first mapping for a slot wins, and later ones only log a warning. Slots
                    // that are never mapped make TryGetGearType return false, and such slots are
                    // always rendered.
                    if (gearTypes.ContainsKey(slot))
                        logger.Warning($"Failed to map slot index '{slot}' to gear type '{type}' for '{modID}'. A mapping already exists for this slot index.");
                    else
                        gearTypes[slot] = type;
                }
        }
    }
}
