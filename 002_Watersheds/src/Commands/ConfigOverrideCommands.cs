/*
 * Implements a chat command that finds a config category by name, then lists its settable
 * properties, shows one property's value, or parses and assigns a new value in place on the live
 * config object. CmdTestConfigChange splits the single text argument on spaces into a category, a
 * dotted property path and a value. It finds the category by reflection over
 * WatershedsConfigAccess and walks the path with TryNavigatePropertyPath. It reaches TryParseValue
 * only after the property is found, settable and of a supported type. Entries in ProtectedConfigs
 * can be read but never set, and nothing is written to disk, so a set value lasts only as long as
 * the in-memory config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Watersheds;
using Watersheds.Config;

namespace Watersheds.Commands
{
    /// <summary>
    /// Commands to modify Watersheds config properties at runtime for testing.
    /// Changes are stored on the in-memory config instance and will reset on server restart.
    /// </summary>
    public class ConfigOverrideCommands
    {
        /// <summary>
        /// Used only in usage and error text; the lookup itself goes through FindCategoryProperty,
        /// so this list does not decide which categories are accepted.
        /// </summary>
        private static readonly string[] CategoryNames = new[]
        {
            "TerrainAnalysis", "FlowSimulation",
            "StreamGeneration", "StreamPathing", "StreamNoiseAndCarving",
            "Meandering", "Braided",
            "StreamDimensions", "StreambedFeatures",
            "StreamWater", "StreambankVegetation", "StreambedDecoration",
            "StreamSound", "RiversCompatibility",
            "RidgeGullyErosionFilter"
        };

        // Keys are "Category.PropertyPath" (case-insensitive compare).
        // These are physics/algorithm-driving values that Watersheds bakes into streammaps, groundstreams,
        // and pathed-stream carvings cached on disk — mutating them at runtime would corrupt on-disk data
        // that would then be incorrectly accepted by the manifest check, never regenerating.
        private static readonly HashSet<string> ProtectedConfigs = new(StringComparer.OrdinalIgnoreCase)
        {
            "FlowSimulation.FlowStageIterationsPerChunk",
            "FlowSimulation.PressureTowardsDrainRadiusInChunks",
            "StreamGeneration.MaxStreamLength",
            "StreamGeneration.StreamTerrainInfluenceRadius",
            "StreamPathing.StreamConflictChainDepth",
        };

        // Supported parseable types for --set
        private static readonly HashSet<Type> SupportedTypes = new()
        {
            typeof(int), typeof(float), typeof(double), typeof(bool), typeof(float[])
        };

        /// <summary>
        /// The whole input arrives as one string argument. A category alone lists its properties, a
        /// category plus a path shows that property's value, and any further words form the new
        /// value.
        /// </summary>
        public TextCommandResult CmdTestConfigChange(TextCommandCallingArgs args)
        {
            if (args.Parsers[0].IsMissing)
            {
                return ShowUsage();
            }

            var input = ((string)args[0]).Trim();

            // Empty entries are dropped, so repeated spaces between words are ignored; words after
            // the second are rejoined with single spaces at the value step.
            var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var categoryName = parts[0];

            // The command can run before the config exists, so an error is returned here instead
            // of reflecting over a null instance.
            var config = WatershedsConfigAccess.InstanceOrNull;
            if (config == null)
                return TextCommandResult.Error("Config not initialised yet.");

            // The category match ignores case, so "meandering" and "Meandering" resolve to the
            // same property; catProp.Name keeps the declared casing for messages and for the
            // protected-key check.
            var catProp = FindCategoryProperty(categoryName);
            if (catProp == null)
            {
                return TextCommandResult.Error($"Unknown category '{categoryName}'. Valid categories: {string.Join(", ", CategoryNames)}");
            }

            var catObj = catProp.GetValue(config);
            if (catObj == null)
            {
                return TextCommandResult.Error($"Category '{categoryName}' has no config object.");
            }

            // No property given – list valid properties for this category
            if (parts.Length < 2)
            {
                return ListProperties(catProp.Name, catObj);
            }

            var propPath = parts[1];

            // The path may pass through nested objects with dots, for example "Outer.Inner". On
            // failure, errorMsg carries the valid names at the level where the lookup stopped.
            if (!TryNavigatePropertyPath(catObj, propPath, out var targetObj, out var targetProp, out var errorMsg))
            {
                return TextCommandResult.Error($"Unknown property '{propPath}' in {catProp.Name}. {errorMsg}");
            }

            // Checked before the type test, so a read-only property gets its own message rather
            // than an unsupported-type one.
            if (targetProp!.GetSetMethod() == null)
                return TextCommandResult.Error($"Property '{propPath}' is read-only.");

            // This is an exact type match: a long or nullable numeric property is refused, because
            // TryParseValue handles only these five types.
            if (!SupportedTypes.Contains(targetProp.PropertyType))
            {
                return TextCommandResult.Error($"Property '{propPath}' has unsupported type '{targetProp.PropertyType.Name}'.");
            }

            // Read before any change so that set mode can report the previous value.
            var oldValue = targetProp.GetValue(targetObj);

            // No value given → inspect mode
            if (parts.Length < 3)
            {
                var typeLabel = GetTypeLabel(targetProp.PropertyType);
                var oldValueStr = FormatValue(oldValue);
                return TextCommandResult.Success($"{propPath} is currently {oldValueStr} ({typeLabel})");
            }

            // ---- SET MODE ----
            var fullPath = $"{catProp.Name}.{propPath}";
            // Checked only in set mode, so protected values can still be inspected. The key joins
            // the declared category name to the path as typed, and the set ignores case, so
            // "streamgeneration maxstreamlength 10" is still refused.
            if (ProtectedConfigs.Contains(fullPath))
            {
                return TextCommandResult.Error($"'{propPath}' can't be changed at runtime for a world that's already been created without corrupting the watershed model. Change it in the config file and start a new world instead.");
            }

            // Rejoining lets a float[] be typed with spaces after the commas: "1, 2.5" arrives as
            // two words and becomes "1, 2.5" again before parsing.
            var valueStr = string.Join(" ", parts.Skip(2));
            if (!TryParseValue(valueStr, targetProp.PropertyType, out var newValue, out var hintStr))
            {
                return TextCommandResult.Error($"Cannot parse '{valueStr}' as {GetTypeLabel(targetProp.PropertyType)}. Expected: {hintStr}");
            }

            // Assigns on the object reached by navigation, which for a nested path is the inner
            // object, not the category; anything holding the same config instance sees the change.
            targetProp.SetValue(targetObj, newValue);

            var oldVal = FormatValue(oldValue);
            var newVal = FormatValue(newValue);
            return TextCommandResult.Success($"{propPath} is set to {newVal}, Previous: {oldVal}. This setting will reset to the config file values on next restart. Regenerate some chunks with \"/wgen regen\" to see your changes.");
        }

        private static TextCommandResult ShowUsage()
        {
            return TextCommandResult.Success(
                $"Usage: testconfigchange [Category] [PropertyPath] [Value]\nCategories: {string.Join(", ", CategoryNames)}"
            );
        }

        /// <summary>
        /// Scans the public instance properties of WatershedsConfigAccess and takes the first whose
        /// name equals the input, ignoring case; null means no such category.
        /// </summary>
        private static PropertyInfo? FindCategoryProperty(string categoryName)
        {
            var type = typeof(WatershedsConfigAccess);
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name.Equals(categoryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Navigates a property path like "BasicTerrain.SlopeNoisePrimaryOctaves" starting from the provided root object.
        /// Returns true if the full path resolves to a property.
        /// </summary>
        private static bool TryNavigatePropertyPath(object rootObj, string path, out object? targetObj, out PropertyInfo? targetProp, out string? errorMessage)
        {
            var parts = path.Split('.');
            object? current = rootObj;
            var currentType = rootObj.GetType();

            for (int i = 0; i < parts.Length; i++)
            {
                // Each step looks the name up on the runtime type of the current object, ignoring
                // case, so an object whose runtime type derives from the declared type also
                // exposes the derived type's properties.
                var propInfo = currentType.GetProperty(parts[i], BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                if (propInfo == null)
                {
                    var available = GetSettablePropertyNames(currentType);
                    errorMessage = $"Valid properties: {string.Join(", ", available)}";
                    targetObj = null;
                    targetProp = null;
                    return false;
                }

                // Not the last part – must be non-null to descend into
                if (i < parts.Length - 1)
                {
                    // Descends into each intermediate value; a null value stops the walk, since
                    // there is no object to read from or set on.
                    current = propInfo.GetValue(current);
                    if (current == null)
                    {
                        errorMessage = $"Intermediate property '{parts[i]}' is null.";
                        targetObj = null;
                        targetProp = null;
                        return false;
                    }
                    currentType = current.GetType();
                }
                else
                {
                    // The last segment is returned without reading its value, so the caller gets
                    // the owning object and the property to get or set.
                    targetObj = current;
                    targetProp = propInfo;
                    errorMessage = null;
                    return true;
                }
            }

            targetObj = null;
            targetProp = null;
            errorMessage = "Empty property path.";
            return false;
        }

        private static TextCommandResult ListProperties(string categoryName, object categoryObj)
        {
            // This count comes from declared types only, while the entries below come from live
            // objects and skip null nested objects, so the listing can be shorter than the count
            // suggests.
            var properties = GetSettablePropertyNames(categoryObj.GetType());
            if (properties.Count == 0)
                return TextCommandResult.Success($"{categoryName} has no settable properties.");

            // Build qualified list: "StreamBankVegetationSpawnNearStreamDepositMinBaseMaximum.Min (float)"
            var entries = new List<string>();
            // Starts with an empty prefix, so top-level properties appear without a dot and nested
            // ones as "Outer.Inner (type)".
            CollectPropertyEntries(categoryObj, categoryObj.GetType(), "", entries);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Settable properties for {categoryName}:");
            foreach (var entry in entries)
            {
                sb.AppendLine($"  {entry}");
            }
            // TrimEnd drops the final line break that AppendLine added.
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Recurses by declared type into every settable non-string class property, without needing
        /// an instance, and returns the dotted paths of the supported-type leaves. float[] matches
        /// the SupportedTypes test before the class test, so arrays are treated as leaves and not
        /// descended into.
        /// </summary>
        private static List<string> GetSettablePropertyNames(Type type, string prefix = "")
        {
            var result = new List<string>();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetSetMethod() == null) continue;
                var path = string.IsNullOrEmpty(prefix) ? p.Name : $"{prefix}.{p.Name}";
                if (SupportedTypes.Contains(p.PropertyType))
                {
                    result.Add(path);
                }
                else if (p.PropertyType != typeof(string) && p.PropertyType.IsClass)
                {
                    result.AddRange(GetSettablePropertyNames(p.PropertyType, path));
                }
            }
            return result;
        }

        /// <summary>
        /// Same walk as GetSettablePropertyNames but over live values, adding a "path (type)" line
        /// for each leaf; a null nested object adds nothing.
        /// </summary>
        private static void CollectPropertyEntries(object obj, Type type, string prefix, List<string> entries)
        {
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetSetMethod() == null) continue;
                var path = string.IsNullOrEmpty(prefix) ? p.Name : $"{prefix}.{p.Name}";
                if (SupportedTypes.Contains(p.PropertyType))
                {
                    var label = GetTypeLabel(p.PropertyType);
                    entries.Add($"{path} ({label})");
                }
                else if (p.PropertyType != typeof(string) && p.PropertyType.IsClass)
                {
                    var nested = p.GetValue(obj);
                    if (nested != null)
                        CollectPropertyEntries(nested, p.PropertyType, path, entries);
                }
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so a dot is always the decimal separator whatever the
        /// server locale; on failure, errorHint describes the expected form for the error message.
        /// </summary>
        private static bool TryParseValue(string input, Type targetType, out object? result, out string? errorHint)
        {
            result = null;
            errorHint = null;

            if (targetType == typeof(int))
            {
                if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var val))
                {
                    result = val;
                    return true;
                }
                errorHint = "an integer number (e.g. 12)";
                return false;
            }
            if (targetType == typeof(float))
            {
                if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                {
                    result = val;
                    return true;
                }
                errorHint = "a decimal number (e.g. 1.5)";
                return false;
            }
            if (targetType == typeof(double))
            {
                if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                {
                    result = val;
                    return true;
                }
                errorHint = "a decimal number (e.g. 1.5)";
                return false;
            }
            if (targetType == typeof(bool))
            {
                // bool.TryParse accepts only true or false, ignoring case and surrounding
                // whitespace, so 1 and 0 are rejected.
                if (bool.TryParse(input, out var val))
                {
                    result = val;
                    return true;
                }
                errorHint = "true or false";
                return false;
            }
            if (targetType == typeof(float[]))
            {
                // Each comma-separated entry is trimmed and parsed, so "1.0, 2.5" gives [1.0,
                // 2.5]. An entry that fails to parse, such as the empty one in "1,,2", rejects the
                // whole value, so no partial array is ever assigned.
                var parts = input.Split(',', StringSplitOptions.TrimEntries);
                var floats = new float[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out floats[i]))
                    {
                        errorHint = "comma-separated decimal numbers (e.g. 1.0,2.5,3.0)";
                        return false;
                    }
                }
                result = floats;
                return true;
            }

            // Reached only for types outside SupportedTypes, which the caller already filters out.
            errorHint = $"unsupported type {targetType.Name}";
            return false;
        }

        /// <summary>
        /// Short names used in listings and messages; any other type falls back to its runtime type
        /// name.
        /// </summary>
        private static string GetTypeLabel(Type type)
        {
            if (type == typeof(int)) return "int";
            if (type == typeof(float)) return "float";
            if (type == typeof(double)) return "double";
            if (type == typeof(bool)) return "bool";
            if (type == typeof(float[])) return "float[]";
            return type.Name;
        }

        /// <summary>
        /// Floats, doubles and float arrays are written with the invariant culture and arrays are
        /// comma-joined, the same form TryParseValue accepts, so a shown value can be pasted back
        /// into a set command. Other values use ToString, and null shows as "null".
        /// </summary>
        private static string FormatValue(object? value)
        {
            if (value is float[] fa) return string.Join(",", fa.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            if (value is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString(CultureInfo.InvariantCulture);
            return value?.ToString() ?? "null";
        }
    }
}
