/*
 * Holds the data behind the dashboard: the changelog feed read from a JSON asset, and the named
 * config presets. NewsFeed and SettingsPreset.Load catch read failures and log them, returning an
 * empty feed or null instead of throwing. A SettingsPreset either points at a bundled config file
 * or, when it has no file, at the player's saved config. Its Matches compares a Snapshot of the
 * preset against one of the running config, both without Profiler and Core. KeepUnsetSections
 * carries those two sections across whenever a preset or the factory config becomes the running
 * one.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using IxviBex.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Gui.Dashboard {

    // What the mod has been doing lately: the newest version first, one entry per release. The tab copes with the notes
    // missing (every field defaults empty).
    public sealed class NewsFeed {
        /// <summary>
        /// The property starts as an empty list, but a feed file that sets it to null still yields
        /// null, which the dashboard checks for.
        /// </summary>
        public List<NewsEntry> Entries { get; set; } = new();

        private static readonly AssetLocation Location = new("ixvibex", "config/news.json");

        // Reads the feed off the mod's asset pack. A missing or unreadable file is a fine empty page, never a dialog error.
        public static NewsFeed Load(ICoreClientAPI capi) {
            try {
                // A missing asset, or JSON that deserializes to null, falls through to an empty
                // feed.
                return capi.Assets.TryGet(Location, true)?.ToObject<NewsFeed>() ?? new NewsFeed();
            } catch (System.Exception ex) {
                capi.Logger.Warning($"[IxviBex] Could not read {Location}: {ex.Message}");
                return new NewsFeed();
            }
        }
    }

    public sealed class NewsEntry {
        /// <summary>
        /// Empty defaults cover fields the JSON leaves out; the dashboard skips version and summary
        /// lines that are blank.
        /// </summary>
        public string Version { get; set; } = "";
        public string Summary { get; set; } = "";
        // One line each; a line that opens with "- " is a bullet in its own right, any other line lands on the left edge. A bullet whose first
        // word before a colon names one of the update tags (major, fixed, added, reworked, optimized, removed) gets a pill painted in its own
        // colour with the line beside it moved past the pill; "# " opens a boxed sub-section, a marked line lands in a box one step lighter and an
        // unmarked line sits on the frame.
        public List<string> Items { get; set; } = new();
    }

    // CONFIG PRESETS: one-click sets of options. The file is a whole config; loading one assigns every value, while the profiler and core
    // sections stay the player's own. "Custom" has no file: it reads the player's own saved config.
    public sealed class SettingsPreset {
        public string Name { get; }
        public string Description { get; }
        /// <summary>
        /// _file is null only for the Custom preset, and every method branches on that.
        /// </summary>
        private readonly AssetLocation _file;
        private JObject _values;
        /// <summary>
        /// A separate flag records that the file was read, so a file that failed to load is
        /// remembered as null and never read again.
        /// </summary>
        private bool _valuesRead;

        private SettingsPreset(string name, string description, string file) {
            Name = name;
            Description = description;
            // A file name such as "default.json" becomes the asset ixvibex:config/default.json.
            _file = file == null ? null : new AssetLocation("ixvibex", "config/" + file);
        }

        /// <summary>
        /// Default is simply the first entry of All, so reordering All changes which preset seeds a
        /// first run.
        /// </summary>
        public static SettingsPreset Default => All[0];

        // The options come from what is already saved. Without a saved file of its own the Default preset stands in, so the first run still
        // lands every player on the factory values.
        public static ConfigLoader StartConfig(ICoreClientAPI capi) {
            ConfigLoader own = ModConfig.LoadOwn(capi);
            if (own != null) return own;
            // If the default file cannot be read, a normalized fresh ConfigLoader stands in.
            ConfigLoader factory = Default.Load(capi) ?? ModConfig.Normalize(new ConfigLoader());
            // The Profiler and Core sections come from a fresh ConfigLoader, so a first run starts
            // those sections on their constructor values rather than on the preset file's.
            KeepUnsetSections(new ConfigLoader(), factory);
            return factory;
        }

        // A bundled preset's config, normalized; null when the file is missing or unreadable (the caller keeps the current config). The custom preset
        // reads the player's own config instead.
        public ConfigLoader Load(ICoreClientAPI capi) {
            // Custom returns the saved config as-is, or null when nothing has been saved.
            if (_file == null) return ModConfig.LoadOwn(capi);
            try {
                var cfg = capi.Assets.TryGet(_file, true)?.ToObject<ConfigLoader>();
                if (cfg == null) capi.Logger.Warning($"[IxviBex] Preset file {_file} is missing.");
                // Only a config that loaded is normalized; a missing file is logged and returns
                // null.
                return cfg == null ? null : ModConfig.Normalize(cfg);
            } catch (System.Exception ex) {
                capi.Logger.Warning($"[IxviBex] Could not read preset {_file}: {ex.Message}");
                return null;
            }
        }

        // Whether the current config already holds this preset's values, both compared without the sections a preset never carries. Bundled
        // presets read their file once; Custom reads the player's saved config each time.
        public bool Matches(ICoreClientAPI capi, JObject current) {
            JObject values;
            if (_file == null) {
                // Custom loads the saved config on every call, so a new Save changes its match
                // straight away.
                ConfigLoader own = ModConfig.LoadOwn(capi);
                values = own == null ? null : Snapshot(own);
            } else {
                if (!_valuesRead) {
                    ConfigLoader cfg = Load(capi);
                    _values = cfg == null ? null : Snapshot(cfg);
                    _valuesRead = true;
                }
                values = _values;
            }
            // A preset with no readable values never matches.
            return values != null && JToken.DeepEquals(values, current);
        }

        // The full config minus the tuning sections a preset never carries; such a preset leaves that tuning alone when (re)applied.
        public static JObject Snapshot(ConfigLoader cfg) {
            var json = JObject.FromObject(cfg);
            // Removing these two sections is what lets a preset match regardless of the player's
            // tuning there.
            json.Remove("Profiler");
            json.Remove("Core");
            return json;
        }

        /// <summary>
        /// Assigns the running config's Profiler and Core onto the loaded config, overwriting
        /// whatever the loaded one held.
        /// </summary>
        public static void KeepUnsetSections(ConfigLoader running, ConfigLoader loaded) {
            loaded.Profiler = running.Profiler;
            loaded.Core = running.Core;
        }

        /// <summary>
        /// Order matters here: Default must stay first for StartConfig, and Custom last, so bundled
        /// presets win ties in the active check.
        /// </summary>
        public static readonly SettingsPreset[] All = {
            new("Default", "Factory settings. Tuned for the RTX 3050 and equivalents", "default.json"),

            new("Performance only", "Enables only the performance increasing options for those who want vanilla visuals much more optimized", "performance.json"),

            new("Visual clearity", "A hand-tuned look that is tuned for visual clarity while enhancing the graphics.", "nil.json"),

            new("Custom", "Your own settings, as last stored with \"Save\".", null),
        };
    }
}
