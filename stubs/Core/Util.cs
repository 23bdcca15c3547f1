// The game's stand-in (not the game): config paths, translations and the protobuf serializer the game ships.
using Vintagestory.API.Common;

namespace Vintagestory.API.Config
{
    public static partial class GamePaths
    {
        /// <summary>The data folder; the host sets it for each run.</summary>
        public static string DataPath { get; set; } = Path.Combine(Path.GetTempPath(), "standin-data");
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
    }

    public static partial class GameVersion
    {
        public const string ShortGameVersion = "1.22.7";
    }

    /// <summary>Translations: every domain's lang/en.json, keys stored as "domain:key".</summary>
    public static partial class Lang
    {
        static readonly Dictionary<string, string> entries = new();

        /// <summary>
        /// Only each domain's lang/en.json is read here, whatever language is set; the game loads
        /// the files of the chosen language.
        /// </summary>
        public static void Load(IAssetManager assets)
        {
            entries.Clear();
            foreach (var asset in assets.GetMany("lang/en.json"))
            {
                var dict = asset.ToObject<Dictionary<string, string>>();
                foreach (var (key, value) in dict) entries[key.Contains(':') ? key : asset.Location.Domain + ":" + key] = value;
            }
        }

        public static string Get(string key, params object[] args)
        {
            string full = key.Contains(':') ? key : "game:" + key;
            if (!entries.TryGetValue(full, out var value)) value = key;
            try { return args == null || args.Length == 0 ? value : string.Format(value, args); } catch (FormatException) { return value; }
        }

    }
}

namespace Vintagestory.API.Util
{
    public static partial class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, data);
            return ms.ToArray();
        }
        public static T Deserialize<T>(byte[] data)
        {
            using var ms = new MemoryStream(data);
            return ProtoBuf.Serializer.Deserialize<T>(ms);
        }
        public static T Deserialize<T>(byte[] data, T defaultValue) => data == null ? defaultValue : Deserialize<T>(data);
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial interface IAttribute { object GetValue(); }
}
