/*
 * Rebuilds a settings file from a template, putting each setting's old value into the template's
 * line for that key, so the template's layout and comments stay while the values carry over.
 * Values are found by a line scan that skips blank and '#' lines, splits at the first colon,
 * matches keys ignoring case and drops trailing '#' comments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DarkVision
{
    public static class ConfigTemplate
    {
        /// <summary>
        /// When a key is absent from the old text, the value under its mapped key is read instead,
        /// so an "exposure-mult" line still fills "exposure-multiplier".
        /// </summary>
        private static readonly Dictionary<string, string> KeyAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["exposure-multiplier"] = "exposure-mult"
        };

        /// <summary>
        /// Output starts from the template, so old keys that match no field are dropped and a field
        /// missing from the template changes nothing. A null raw value keeps the template's
        /// default, and a non-null transparentOverride wins over the old value of
        /// transparent-blocks.
        /// </summary>
        public static string Regenerate(string template, IEnumerable<ConfigField> fields, string oldContent, string transparentOverride)
        {
            string result = template;

            foreach (ConfigField field in fields)
            {
                string raw = (field.Key == "transparent-blocks" && transparentOverride != null)
                    ? transparentOverride
                    : ReadRawValue(oldContent, field.Key);
                if (raw != null)
                {
                    result = SetValueLine(result, field.Key, raw);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for empty content or a key found under neither its name nor its alias;
        /// "key:" gives an empty string, which still counts as found.
        /// </summary>
        public static string ReadRawValue(string content, string key)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }

            string value = ReadRawValueExact(content, key);
            if (value != null)
            {
                return value;
            }

            if (KeyAliases.TryGetValue(key, out string canonicalKey))
            {
                return ReadRawValueExact(content, canonicalKey);
            }

            return null;
        }

        private static string ReadRawValueExact(string content, string key)
        {
            foreach (string line in content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("#") || string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                int colonIndex = trimmed.IndexOf(':');
                // Lines with no colon, or a colon first, have no key and are skipped; only the
                // first matching line counts.
                if (colonIndex <= 0)
                {
                    continue;
                }

                string lineKey = trimmed.Substring(0, colonIndex).Trim();
                if (!lineKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value = trimmed.Substring(colonIndex + 1).Trim();
                // Everything from the first '#' is cut, so "adaptation-time: 30 # seconds" gives
                // "30".
                int comment = value.IndexOf('#');
                if (comment >= 0)
                {
                    value = value.Substring(0, comment).Trim();
                }
                return value;
            }

            return null;
        }

        /// <summary>
        /// Only the first matching line is replaced, with the key written as passed in.
        /// </summary>
        public static string SetValueLine(string text, string key, string value)
        {
            string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string trimmed = line.Trim();
                if (trimmed.StartsWith("#") || string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                int colonIndex = trimmed.IndexOf(':');
                if (colonIndex <= 0)
                {
                    continue;
                }

                string lineKey = trimmed.Substring(0, colonIndex).Trim();
                if (!lineKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // IndexOf finds where the trimmed text begins, so the line keeps its original
                // indentation.
                string prefix = line.Substring(0, line.IndexOf(trimmed));
                string afterColon = trimmed.Substring(colonIndex + 1);
                int commentIndex = afterColon.IndexOf('#');
                // For example, "  ramp-time: 10   # secs" with value "20" becomes "  ramp-time: 20
                // # secs".
                string comment = commentIndex >= 0 ? " " + afterColon.Substring(commentIndex) : "";

                lines[i] = $"{prefix}{key}: {value}{comment}";
                break;
            }

            // Every call rejoins the lines with Environment.NewLine, even when no line matched.
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// For "X.config.yaml", the fallback takes the first resource ending in ".config.yaml"; the
        /// result is null if neither match is found.
        /// </summary>
        public static Stream GetEmbeddedStream(Assembly assembly, string resourceName)
        {
            string[] names = assembly.GetManifestResourceNames();
            string exact = names.FirstOrDefault(n => n.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return assembly.GetManifestResourceStream(exact);
            }

            string suffix = "." + string.Join(".", resourceName.Split('.').TakeLast(2));
            string partial = names.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (partial != null)
            {
                return assembly.GetManifestResourceStream(partial);
            }

            return null;
        }

        /// <summary>
        /// Resources are looked up in the assembly that holds this code. A using declaration on a
        /// null stream is allowed and does nothing on dispose.
        /// </summary>
        public static string ReadEmbedded(string resourceName)
        {
            using Stream stream = GetEmbeddedStream(Assembly.GetExecutingAssembly(), resourceName);
            if (stream == null)
            {
                return null;
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
