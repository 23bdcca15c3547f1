/*
 * Holds one visibility flag per gear type. The same class serves as a player's choices and as the
 * server's mask of which gear types may be hidden. It is loaded from and stored to a mod config
 * file as a plain dictionary. Over the network, protobuf serializes only that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Common;

namespace Vanity.Util
{
    /// <summary>
    /// Deserialization skips the constructors, so received instances have no api or file name. Only
    /// instances built by FromFile are meant to call Store.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class VanityConfig
    {
        readonly ICoreAPI api;
        readonly string fileName;

        [ProtoMember(1)]
        readonly Dictionary<EnumGearType, bool> visible;

        public VanityConfig(bool defaultVisibility = true)
        {
            visible = Enum.GetValues<EnumGearType>().ToDictionary(type => type, _ => defaultVisibility);
        }

        VanityConfig(ICoreAPI api, string fileName) : this()
        {
            this.api = api;
            this.fileName = fileName;
        }

        VanityConfig(ICoreAPI api, string fileName, Dictionary<EnumGearType, bool> visible)
        {
            this.api = api;
            this.fileName = fileName;
            this.visible = visible;
        }

        /// <summary>
        /// Uses the dictionary indexer. FromFile fills in any gear type that the loaded file lacks,
        /// using the default of visible.
        /// </summary>
        public bool IsGearVisible(EnumGearType type) => visible[type];

        /// <summary>
        /// Returns false when the flag already had that value, which lets callers skip storing,
        /// sending and redrawing.
        /// </summary>
        public bool SetGearVisible(EnumGearType type, bool visible)
        {
            if (this.visible[type] == visible)
                return false;

            this.visible[type] = visible;

            return true;
        }

        /// <summary>
        /// A type stays hidden only where the mask allows hiding it. Player false with mask true
        /// gives false || false, so it stays hidden. Player false with mask false gives false ||
        /// true, so it is forced visible.
        /// </summary>
        public void ApplyMask(VanityConfig mask)
        {
			foreach (KeyValuePair<EnumGearType, bool> entry in visible)
				visible[entry.Key] = entry.Value || !mask.visible[entry.Key];
		}

        public void Store() => api.StoreModConfig(visible, fileName);

        public static VanityConfig FromFile(ICoreAPI api, string fileName)
        {
            Dictionary<EnumGearType, bool> visible = null;

            try
            {
                visible = api.LoadModConfig<Dictionary<EnumGearType, bool>>(fileName);
            }
            catch (JsonSerializationException ex)
            {
                api.Logger.Warning(
                    "Failed to load config '{0}' due to syntax error {1} at line {2}, position {3}. Overwriting the file with default values.",
                    fileName, ex.Path != null ? $" '{ex.Path}'" : string.Empty, ex.LineNumber, ex.LinePosition);
            }
            catch
            {
                api.Logger.Warning("Failed to load config '{0}'. Overwriting the file with default values.",
                                   fileName);
            }

            // The file load might have failed with no exception, so check for null
            if (visible == null)
            {
				// Every gear type defaults to visible, and the file is rewritten, so a missing or
				// unreadable file is replaced.
				VanityConfig defaultConfig = new(api, fileName);
                defaultConfig.Store();
				return defaultConfig;
            }

            foreach (EnumGearType type in Enum.GetValues<EnumGearType>())
                visible.TryAdd(type, true);

            return new(api, fileName, visible);
        }
    }
}
