/*
 * Groups one stream type's dimension and water settings. It builds per-type dimension defaults by
 * starting from the shared StreamDimensionsConfig values and overriding a few for Braided, Big and
 * Meandering streams.
 */
namespace Watersheds.Config
{
    /// <summary>
    /// Per-stream-type settings. Wraps sub-categories (Dimensions, Water, etc.)
    /// so related settings group together in the config file under one type's block.
    /// </summary>
    public class StreamTypeConfig
    {
        public StreamDimensionsConfig Dimensions { get; set; } = new StreamDimensionsConfig();
        public StreamWaterConfig Water { get; set; } = new StreamWaterConfig();
    }

    /// <summary>
    /// Type-specific overrides for the defaults that are shared between streams.
    /// Each stream type's config creates a new default dimension set from itself,
    /// and that new set is stored in the stream's type config. And then each stream uses
    /// its type config within generation, so the per-type overrides must be here.
    /// </summary>
    public static class StreamTypeSpecificDefaults
    {
        /// <summary>
        /// Returns a fresh object on every call, so callers may change it without touching another
        /// type's set. Types not named here get the shared defaults unchanged: bed 15, bank 50,
        /// depth 7.
        /// </summary>
        public static StreamDimensionsConfig Dimensions(StreamType type)
        {
            var d = new StreamDimensionsConfig();
            if (type == StreamType.Braided)
            {
                // Braided narrows bed and bank to 8 and 18 but keeps the valley at 65, so bed <
                // bank < valley still holds. Its minimum bed of 1.85 is above the shared 1.5.
                // Setting BedLowestDepth to 7 matches the shared default, so only the other three
                // fields differ.
                d.StreamBedWidthAtAnchor = 8f;
                d.StreamBankWidthAtAnchor = 18f;
                d.MinimumBedWidth = 1.85f;
                d.BedLowestDepth = 7f;
            }
            else if (type == StreamType.Big)
                d.BedLowestDepth = 8f;
            else if (type == StreamType.Meandering)
                d.BedLowestDepth = 6f;

            return d;
        }
    }
}
