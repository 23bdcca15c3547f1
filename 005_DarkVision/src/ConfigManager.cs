/*
 * Manages darkvision.yaml in the game's mod-config folder. A load runs in this order: migrate an
 * older file, create one from the embedded template if none exists, parse over class defaults,
 * then validate. The file's last write time is recorded after a successful parse or creation, so
 * ShouldReloadConfig can poll cheaply and report only newer edits.
 */
using System;
using System.IO;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace DarkVision
{
	/// <summary>
	/// Owns the DarkVision config file: location, file name, loading and validation.
	/// Migration logic lives in <see cref="ConfigMigration"/>.
	/// </summary>
	public class ConfigManager
	{
		private readonly ICoreClientAPI capi;
		/// <summary>
		/// Starting at MinValue makes any existing file look newer until the first successful load.
		/// </summary>
		private DateTime lastConfigWriteTime = DateTime.MinValue;
		private long lastConfigCheckMs = 0;
		private readonly ConfigMigration migration;

		public const string CONFIG_FILENAME = "darkvision.yaml";
		public const string CONFIG_RESOURCE = "darkvision.assets.darkvision.config.darkvision-default.yaml";
		private const long CONFIG_CHECK_INTERVAL = 2000; // ms between disk checks

		public ConfigManager(ICoreClientAPI api)
		{
			capi = api;
			migration = new ConfigMigration(api.Logger);
		}

		/// <summary>
		/// Disk-check throttle: true at most once per <see cref="CONFIG_CHECK_INTERVAL"/> ms, and
		/// only when the config file has a newer write time than the last load.
		/// </summary>
		public bool ShouldReloadConfig(long nowMs)
		{
			// With a last check at 1000 ms, a call at 3000 returns false and a call at 3001 goes
			// ahead. The timestamp is updated before the disk check, so a failed check still waits
			// out the interval.
			if (nowMs - lastConfigCheckMs <= CONFIG_CHECK_INTERVAL) return false;
			lastConfigCheckMs = nowMs;

			try
			{
				string configPath = Path.Combine(GamePaths.ModConfig, CONFIG_FILENAME);
				return File.Exists(configPath) && File.GetLastWriteTime(configPath) > lastConfigWriteTime;
			}
			catch (Exception ex)
			{
				capi.Logger.Error("[DarkVision] Error checking config reload: " + ex.Message);
			}

			return false;
		}

		/// <summary>
		/// Ensures the config file exists, parses it into a config object, and validates values.
		/// </summary>
		public DarkVisionConfig LoadConfig()
		{
			// Migration runs before parsing so the parser always sees the current file layout.
			migration.MigrateConfigIfNeeded(); // check for migration needs

			string configPath = Path.Combine(GamePaths.ModConfig, CONFIG_FILENAME);

			if (!File.Exists(configPath))
			{
				CreateDefaultConfig();
			}

			// If the file is missing or parsing throws, the class defaults remain. Because the
			// write time is not updated on failure, the next poll reports a reload again.
			var cfg = new DarkVisionConfig(); // start from class defaults
			if (File.Exists(configPath))
			{
				try
				{
					ConfigYaml.ParseInto(File.ReadAllText(configPath), cfg);
					lastConfigWriteTime = File.GetLastWriteTime(configPath);
				}
				catch (Exception ex)
				{
					capi.Logger.Error("[DarkVision] Failed to load config: " + ex.Message);
				}
			}

			ConfigValidator.Validate(cfg);

			return cfg;
		}


		/// <summary>
		/// Creates the default config file from the embedded asset template.
		/// </summary>
		private void CreateDefaultConfig() {
			try {
				Directory.CreateDirectory(GamePaths.ModConfig);
				string configPath = Path.Combine(GamePaths.ModConfig, CONFIG_FILENAME);
				// The file could already have been written since LoadConfig checked for it, so an
				// existing file is never overwritten.
				if (File.Exists(configPath)) return;

				Assembly asm = Assembly.GetExecutingAssembly();
				using (var stream = ConfigTemplate.GetEmbeddedStream(asm, CONFIG_RESOURCE)) {
					if (stream == null) {
						capi.Logger.Error("[DarkVision] Embedded resource not found: " + CONFIG_RESOURCE);
						return;
					}
					using (var fileStream = File.Create(configPath)) {
						stream.CopyTo(fileStream);
					}
					// Recording the new file's time keeps the next poll from treating this freshly
					// created file as an edit.
					lastConfigWriteTime = File.GetLastWriteTime(configPath);
					capi.Logger.Notification("[DarkVision] Created default config: " + configPath);
				}
			}
			catch (Exception ex) {
				capi.Logger.Error("[DarkVision] Failed to create default config: " + ex);
			}
		}
	}
}
