/*
 * Lists the landform ids that the add-on may erode or change, with a fixed description that is
 * serialized next to the list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Watersheds.Config
{
    ///<summary>
    ///<para>WatershedModSystem's Mod Config to contain configs for settings related to erosion potential of various landform ids.</para>
    ///<para>WatershedModSystem's Mod Config is mainly for datetime or world gen settings (like the name suggests).</para>
    ///</summary>
    public class ErodableLandformsConfig
    {
        /// <summary>
        /// Getter-only, so the text always stays the built-in one.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "List of ids of landforms that can be eroded by Watersheds mod or otherwise being changed.";

        /// <summary>
        /// Replace makes a loaded list take the place of the four defaults instead of being
        /// appended to them, which would repeat entries on every load.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> ErodableLandforms { get; set; } =
            [
                "3_25", // High salt marsh
                "6_17", // Mangrove marsh
                "9_25", // Freshwater marsh
                "9_14", // River delta fresh water marsh
            ];
    }
}
