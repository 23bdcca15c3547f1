/*
 * Holds the landform ids that the coastal erosion slope must leave untouched, with a read-only
 * description written next to the list in the saved JSON.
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
    public class CoastalErosionSlopeLandformBlacklistConfig
    {
        /// <summary>
        /// There is no setter, so code can only read this fixed text.
        /// </summary>
        [JsonPropertyName("Description")]
        public string Description { get; } = "List of ids of landforms that shouldn't be included in the Coastal Erosion Slope.";

        /// <summary>
        /// Replace makes Newtonsoft build a new list from the loaded JSON instead of adding loaded
        /// ids to the defaults, so a saved list fully decides the contents and the defaults are not
        /// doubled.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> BlacklistedLandforms { get; set; } =
        [
            "10_0", // The Krater (ocean volcano) - shouldn't be turned into a small island by the slope
            "10_25" // The void - not a real landform
            // Any other landforms you want to be immune to the Coastal Erosion Slope go here.
        ];
    }
}
