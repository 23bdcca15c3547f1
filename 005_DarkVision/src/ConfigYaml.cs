/*
 * Reads the hand-written settings text line by line and splits each line at its first colon into a
 * key and a value. Known keys are handed to the matching ConfigSchema field, which parses the
 * value onto a config. Parse starts from a fresh default config, while ParseInto writes only the
 * keys it finds, so callers can layer the file over values they have already set. GetVersion
 * separately scans the leading lines for a version header.
 */
using System;

namespace DarkVision
{
    /// <summary>
    /// Descriptive (hand-written config file) YAML parsing, driven by ConfigSchema:
    /// "#" comments, scalar values, and block lists (handled by ConfigField.ListValue).
    /// </summary>
    public static class ConfigYaml
    {
        /// <summary>
        /// Parse a standalone config snippet: every known key found is applied on top of defaults.
        /// </summary>
        public static DarkVisionConfig Parse(string yaml)
        {
            DarkVisionConfig config = new DarkVisionConfig();
            ParseInto(yaml, config);
            return config;
        }

        /// <summary>
        /// Apply the config file onto an existing config:
        /// only keys present in the file are touched, so any caller-preset defaults
        /// survive for keys the file omits. Unknown keys and bad values are ignored.
        /// </summary>
        public static void ParseInto(string yaml, DarkVisionConfig config)
        {
            if (string.IsNullOrEmpty(yaml)) return;

            // Splitting on both CR and LF with RemoveEmptyEntries handles Windows and Unix line
            // endings alike. The empty piece between a CR and its LF is simply dropped.
            string[] lines = yaml.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string rawLine in lines)
            {
                try
                {
                    string line = rawLine.Trim();
                    // Lines starting with "@" are skipped exactly like "#" comment lines.
                    if (line.StartsWith("#") || line.StartsWith("@") || string.IsNullOrWhiteSpace(line)) continue;

                    int colon = line.IndexOf(':');
                    // A line with no colon, or one that starts with a colon, has no key and is
                    // ignored.
                    if (colon <= 0) continue;

                    string key = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();

                    // Strip a trailing comment.
                    int commentIndex = value.IndexOf('#');
                    // Any "#" in the value cuts it at that point, so a value can never contain
                    // that character.
                    if (commentIndex >= 0)
                    {
                        value = value.Substring(0, commentIndex).Trim();
                    }

                    // The key is matched exactly as written after trimming. Unknown keys fall
                    // through with no effect.
                    if (ConfigSchema.TryGet(key, out ConfigField field))
                    {
                        field.ParseInto(config, value);
                    }
                }
                catch (Exception)
                {
                    // A malformed line is skipped; the rest of the file still loads.
                }
            }
        }

        /// <summary>
        /// Read the "version:" header. Returns 1 when absent or unreadable.
        /// </summary>
        public static int GetVersion(string content)
        {
            if (string.IsNullOrEmpty(content)) return 1;

            // Blank lines and "#" lines before the header are passed over. The first other line
            // ends the scan whether or not it is the header, so a "version:" line that comes after
            // a real key is never seen, and 1 is returned. A header with a non-integer value also
            // ends the scan with 1.
            foreach (string rawLine in content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("version:", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(line.Substring("version:".Length).Trim(), out int version))
                    {
                        return version;
                    }
                }

                // Version header is expected first; stop scanning when a real key appears.
                if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#")) break;
            }

            return 1;
        }
    }
}
