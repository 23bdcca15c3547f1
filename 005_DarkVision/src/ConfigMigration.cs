/*
 * Brings an outdated darkvision.yaml up to format version 7 by regenerating it from the embedded
 * template. The user's values and their transparent-blocks list are carried over, and the separate
 * arrays file is removed. Any exception is logged and swallowed, so loading continues with
 * whatever file remains.
 */
using System;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace DarkVision
{
	public class ConfigMigration
	{
		private readonly ILogger logger;
		private const string CONFIG_FILENAME = "darkvision.yaml";
		private const string ARRAYS_FILENAME = "darkvision-arrays.yaml";
		/// <summary>
		/// Raising this number makes every file with a lower version be rewritten on the next load.
		/// </summary>
		private const int CURRENT_CONFIG_VERSION = 7;

		public ConfigMigration(ILogger logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// Migrates the config file to the current format when its version is older:
		/// merges user values into the current template and deletes darkvision-arrays.yaml.
		/// </summary>
		public void MigrateConfigIfNeeded()
		{
			try
			{
				string configPath = Path.Combine(GamePaths.ModConfig, CONFIG_FILENAME);
				
				if (!File.Exists(configPath))
				{
					// No config file exists, nothing to migrate
					return;
				}

				string configContent = File.ReadAllText(configPath);
				int configVersion = ConfigYaml.GetVersion(configContent);

				// Files at or above the current version are left exactly as they are.
				if (configVersion >= CURRENT_CONFIG_VERSION) return;

				logger.Notification("[DarkVision] Migrating darkvision.yaml from version " + configVersion + " to " + CURRENT_CONFIG_VERSION);

				// Read transparent blocks from arrays file (if it exists) or from config
				string arraysPath = Path.Combine(GamePaths.ModConfig, ARRAYS_FILENAME);
				string arraysContent = File.Exists(arraysPath) ? File.ReadAllText(arraysPath) : null;
				string template = ConfigTemplate.ReadEmbedded(ConfigManager.CONFIG_RESOURCE);
				if (template == null)
				{
					logger.Error("[DarkVision] Embedded resource not found: " + ConfigManager.CONFIG_RESOURCE);
					return;
				}

				// Migrate: keep user's transparent-blocks and rewrite the config from the current template.
				string transparentBlocks = ConfigTemplate.ReadRawValue(arraysContent, "transparent-blocks")
					?? ConfigTemplate.ReadRawValue(configContent, "transparent-blocks");
				// The arrays-file value is used unless ReadRawValue returns null for it, in which
				// case the value from the config file is used.
				string newConfig = ConfigTemplate.Regenerate(template, ConfigSchema.Fields, configContent, transparentBlocks);
				// The arrays file is deleted only after this write. If the write throws, the
				// arrays file survives for the next attempt.
				File.WriteAllText(configPath, newConfig);

				// Remove the deprecated arrays file.
				if (File.Exists(arraysPath))
				{
					File.Delete(arraysPath);
					logger.Notification("[DarkVision] Removed deprecated " + ARRAYS_FILENAME);
				}

				logger.Notification("[DarkVision] Config migration completed");
			}
			catch (Exception ex)
			{
				logger.Error("[DarkVision] Failed to migrate config: " + ex.Message);
			}
		}
	}
}
