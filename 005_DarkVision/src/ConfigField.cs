/*
 * Describes one YAML key of DarkVisionConfig as a pair: a getter and a parser from raw text. The
 * typed factories wrap a plain setter with string parsing, so loading, copying and template
 * regeneration can all work by key through strings alone.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DarkVision
{
	public sealed class ConfigField
	{
		private readonly Func<DarkVisionConfig, object> get;
		private readonly Action<DarkVisionConfig, string> parse;

		public string Key { get; }
		public ConfigCategory Category { get; }

		private ConfigField(string key, ConfigCategory category, Func<DarkVisionConfig, object> get, Action<DarkVisionConfig, string> parse)
		{
			Key = key;
			Category = category;
			this.get = get;
			this.parse = parse;
		}

		public bool IsGameplay => Category == ConfigCategory.Gameplay;

		public object GetValue(DarkVisionConfig c) => get(c);

		/// <summary>
		/// The copy goes through text: the source value is rendered by Display and then parsed into
		/// dest. A list therefore becomes "a, b" and is split back into its items.
		/// </summary>
		public void Copy(DarkVisionConfig dest, DarkVisionConfig src) => parse(dest, Display(src));

		public void ParseInto(DarkVisionConfig c, string raw) => parse(c, raw);

		/// <summary>
		/// The config's current value rendered the way the YAML writer should show it (lists joined
		/// with ", ", floats in invariant culture).
		/// </summary>
		public string Display(DarkVisionConfig c)
		{
			object v = get(c);
			if (v is string[] arr) return string.Join(", ", arr);
			if (v is float f) return f.ToString(CultureInfo.InvariantCulture);
			if (v is bool b) return b ? "true" : "false";
			return v?.ToString() ?? "";
		}

		/// <summary>
		/// Tries invariant culture first, then tries again with commas turned into dots. So "0,75"
		/// becomes 0.75, and "1,000" becomes 1.
		/// </summary>
		private static bool TryFloat(string s, out float value) =>
			float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
			|| float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

		public static ConfigField Flt(string key, ConfigCategory cat, Func<DarkVisionConfig, float> g, Action<DarkVisionConfig, float> s)
			=> new(key, cat, c => g(c), (c, raw) => {
				// Text that cannot be parsed leaves the current value, such as the class default,
				// unchanged.
				if (TryFloat(raw, out float v)) s(c, v);
			});

		public static ConfigField Int(string key, ConfigCategory cat, Func<DarkVisionConfig, int> g, Action<DarkVisionConfig, int> s)
			=> new(key, cat, c => g(c), (c, raw) => {
				// The cast truncates toward zero: "2.9" gives 2, and "-1.5" gives -1.
				if (TryFloat(raw, out float v)) s(c, (int)v);
			});

		public static ConfigField Bool(string key, ConfigCategory cat, Func<DarkVisionConfig, bool> g, Action<DarkVisionConfig, bool> s)
			=> new(key, cat, c => g(c), (c, raw) => s(c, raw.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)));

		public static ConfigField Str(string key, ConfigCategory cat, Func<DarkVisionConfig, string> g, Action<DarkVisionConfig, string> s)
			=> new(key, cat, c => g(c), (c, raw) => s(c, raw.Trim().ToLowerInvariant()));

		public static ConfigField StrArr(string key, ConfigCategory cat, Func<DarkVisionConfig, string[]> g, Action<DarkVisionConfig, string[]> s)
			=> new(key, cat, c => g(c), (c, raw) => s(c,
				raw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray()));
	}
}
