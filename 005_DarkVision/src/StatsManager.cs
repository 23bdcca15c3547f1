/*
 * Lets in-game player stats override individual dark-vision settings, falling back to the loaded
 * config for any stat left at its neutral value. TryRegisterStats must succeed once the player
 * entity exists. Until then, every reader returns config values or false. GetCurrentValues
 * resolves each setting separately, and CreateRuntimeConfig lays the results over a clone of the
 * base config. UpdateConfig swaps that base after a reload. GetAdaptationMode follows a separate
 * path: it reads a watched attribute on the player and does not depend on registration.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

public class StatsManager
{
	/// <summary>
	/// The player entity is looked up again on every call instead of being cached, because it can
	/// be absent before the world is joined.
	/// </summary>
	private readonly ICoreClientAPI capi;
	private DarkVision.DarkVisionConfig config;
	/// <summary>
	/// Becomes true only after all fourteen Register calls succeed. While it is false, readers skip
	/// the stats and TryRegisterStats tries again.
	/// </summary>
	private bool statsRegistered;

	/// <summary>
	/// Each of these names appears in Register, GetBlended and KeyToStat, so renaming one means
	/// changing all three places.
	/// </summary>
	public const string STAT_MAX_BRIGHTNESS = "dv-maxBrightness";
	public const string STAT_ADAPTATION_TIME = "dv-adaptationTime";
	public const string STAT_ADAPTATION_LOSS_TIME = "dv-adaptationLossTime";
	public const string STAT_MAX_DESATURATION = "dv-maxDesaturation";
	public const string STAT_EXPOSURE_MULTIPLIER = "dv-exposureMultiplier";
	public const string STAT_EXPOSURE_LAG = "dv-exposureLag";
	public const string STAT_RAMP_TIME = "dv-rampTime";
	public const string STAT_RAMP_TARGET_PERCENT = "dv-rampTargetPercent";
	public const string STAT_DESAT_START_LIGHT = "dv-desatStartLight";
	public const string STAT_DESAT_END_LIGHT = "dv-desatEndLight";
	public const string STAT_MAX_UNADAPTATION_MULTIPLIER = "dv-maxUnadaptationMultiplier";
	public const string STAT_CLOSE_RANGE_MULTIPLIER = "dv-closeRangeMultiplier";
	public const string STAT_STREAKS_INTENSITY = "dv-streaksIntensity";
	public const string STAT_STREAKS_LENGTH = "dv-streaksLength";

	/// <summary>
	/// YAML key to Stat name lookup, for per-stat indicators in the UI
	/// </summary>
	public static readonly Dictionary<string, string> KeyToStat =
		new(StringComparer.OrdinalIgnoreCase) {
			{ "max-brightness", STAT_MAX_BRIGHTNESS },
			{ "adaptation-time", STAT_ADAPTATION_TIME },
			{ "adaptation-loss-time", STAT_ADAPTATION_LOSS_TIME },
			{ "max-desaturation-strength", STAT_MAX_DESATURATION },
			{ "exposure-multiplier", STAT_EXPOSURE_MULTIPLIER },
			{ "exposure-lag", STAT_EXPOSURE_LAG },
			{ "ramp-time", STAT_RAMP_TIME },
			{ "ramp-target-percent", STAT_RAMP_TARGET_PERCENT },
			{ "desat-start-light", STAT_DESAT_START_LIGHT },
			{ "desat-end-light", STAT_DESAT_END_LIGHT },
			{ "max-unadaptation-multiplier", STAT_MAX_UNADAPTATION_MULTIPLIER },
			{ "close-range-multiplier", STAT_CLOSE_RANGE_MULTIPLIER },
			{ "streaks-intensity", STAT_STREAKS_INTENSITY },
			{ "streaks-length", STAT_STREAKS_LENGTH },
		};

	/// <summary>
	/// The config is kept by reference and serves both as the fallback for every stat and as the
	/// source cloned by CreateRuntimeConfig.
	/// </summary>
	public StatsManager(ICoreClientAPI api, DarkVision.DarkVisionConfig config)
	{
		capi = api;
		this.config = config;
	}

	/// <summary>
	/// Only the fallback and clone source change. Registration state and the player's current stat
	/// values are untouched.
	/// </summary>
	public void UpdateConfig(DarkVision.DarkVisionConfig newConfig)
	{
		config = newConfig;
	}

	/// <summary>
	/// Meant to be called repeatedly. It returns at once after a success, and returns without doing
	/// anything while the world, player or Stats is still null.
	/// </summary>
	public void TryRegisterStats()
	{
		if (statsRegistered) return;

		var player = capi.World?.Player?.Entity;
		var stats = player?.Stats;
		if (stats == null) return;

		try
		{
			player.Stats.Register(STAT_MAX_BRIGHTNESS, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_ADAPTATION_TIME, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_ADAPTATION_LOSS_TIME, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_MAX_DESATURATION, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_EXPOSURE_MULTIPLIER, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_EXPOSURE_LAG, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_RAMP_TIME, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_RAMP_TARGET_PERCENT, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_DESAT_START_LIGHT, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_DESAT_END_LIGHT, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_MAX_UNADAPTATION_MULTIPLIER, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_CLOSE_RANGE_MULTIPLIER, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_STREAKS_INTENSITY, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);
			player.Stats.Register(STAT_STREAKS_LENGTH, Vintagestory.API.Common.EnumStatBlendType.FlatMultiplier);

			statsRegistered = true;
		}
		catch (Exception ex)
		{
			capi.Logger.Debug("[DarkVision] Stats registration failed: " + ex.Message);
			// The flag stays false, so the next call retries all fourteen registrations from the
			// start.
			statsRegistered = false;
		}
	}

	/// <summary>
	/// Treats a blended value of 1 as "no modifier" and returns configValue. Any other blended
	/// value minus 1, clamped, becomes the setting itself. For example, 1.5 gives 0.5, and 0.2
	/// gives -0.8, which clamps to 0 for a [0,1] range. The fallback path returns configValue
	/// without clamping.
	/// </summary>
	private float GetStatOrConfig(string statCategory, float configValue, float minClamp, float maxClamp)
	{
		if (!statsRegistered) return configValue;

		var player = capi.World?.Player?.Entity;
		var stats = player?.Stats;
		if (stats == null) return configValue;

		try
		{
			float blended = player.Stats.GetBlended(statCategory);
			// The 0.001 tolerance absorbs float noise around 1. As a result, a stat cannot produce
			// a result within 0.001 of zero, because such values fall back to config.
			if (Math.Abs(blended - 1.0f) > 0.001f)
			{
				return Math.Clamp(blended - 1.0f, minClamp, maxClamp);
			}
			return configValue;
		}
		catch (Exception ex)
		{
			capi.Logger.Debug($"[DarkVision] Error reading stat {statCategory}: {ex.Message}");
			return configValue;
		}
	}

	/// <summary>
	/// A non-empty "darkvision_adaptationmode" watched attribute wins over the config. A null or
	/// empty attribute, or any exception while reading it, gives the config value.
	/// </summary>
	public string GetAdaptationMode()
	{
		var player = capi.World?.Player?.Entity;
		if (player == null) return config.AdaptationMode;

		try
		{
			string mode = player.WatchedAttributes.GetString("darkvision_adaptationmode", null);
			if (!string.IsNullOrEmpty(mode))
			{
				return mode;
			}
		}
		catch {}

		return config.AdaptationMode;
	}

	/// <summary>
	/// Each setting is resolved on its own, so one setting can come from a stat while the others
	/// stay on config. The per-setting clamp ranges are set here, such as [1,600] for adaptation
	/// time.
	/// </summary>
	public StatValues GetCurrentValues()
	{
		return new StatValues
		{
			MaxBrightness = GetStatOrConfig(STAT_MAX_BRIGHTNESS, config.MaxBrightness, 0f, 1f),
			AdaptationTime = GetStatOrConfig(STAT_ADAPTATION_TIME, config.AdaptationTime, 1f, 600f),
			AdaptationLossTime = GetStatOrConfig(STAT_ADAPTATION_LOSS_TIME, config.AdaptationLossTime, 0.5f, 300f),
			MaxDesaturation = GetStatOrConfig(STAT_MAX_DESATURATION, config.MaxDesaturationStrength, 0f, 1f),
			ExposureMultiplier = GetStatOrConfig(STAT_EXPOSURE_MULTIPLIER, config.ExposureMult, 0f, 2f),
			ExposureLag = GetStatOrConfig(STAT_EXPOSURE_LAG, config.ExposureLag, 0f, 30f),
			RampTime = GetStatOrConfig(STAT_RAMP_TIME, config.RampTime, 0.1f, 600f),
			RampTargetPercent = GetStatOrConfig(STAT_RAMP_TARGET_PERCENT, config.RampTargetPercent, 0f, 100f),
			DesatStartLight = GetStatOrConfig(STAT_DESAT_START_LIGHT, config.DesatStartLight, 0f, 32f),
			DesatEndLight = GetStatOrConfig(STAT_DESAT_END_LIGHT, config.DesatEndLight, 0f, 32f),
			MaxUnadaptationMultiplier = GetStatOrConfig(STAT_MAX_UNADAPTATION_MULTIPLIER, config.MaxUnadaptationMultiplier, 1f, 50f),
			CloseRangeMultiplier = GetStatOrConfig(STAT_CLOSE_RANGE_MULTIPLIER, config.CloseRangeMultiplier, 1f, 50f),
			StreaksIntensity = GetStatOrConfig(STAT_STREAKS_INTENSITY, config.StreaksIntensity, 0f, 2f),
			StreaksLength = GetStatOrConfig(STAT_STREAKS_LENGTH, config.StreaksLength, 0f, 2f)
		};
	}

	/// <summary>
	/// Stops at the first stat whose blended value is more than 0.001 away from 1. If GetBlended
	/// throws before any stat has matched, the result is false.
	/// </summary>
	public bool AreStatsModified()
	{
		if (!statsRegistered) return false;

		var player = capi.World?.Player?.Entity;
		var stats = player?.Stats;
		if (stats == null) return false;

		try
		{
			if (Math.Abs(player.Stats.GetBlended(STAT_MAX_BRIGHTNESS) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_ADAPTATION_TIME) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_ADAPTATION_LOSS_TIME) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_MAX_DESATURATION) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_EXPOSURE_MULTIPLIER) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_EXPOSURE_LAG) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_RAMP_TIME) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_RAMP_TARGET_PERCENT) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_DESAT_START_LIGHT) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_DESAT_END_LIGHT) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_MAX_UNADAPTATION_MULTIPLIER) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_CLOSE_RANGE_MULTIPLIER) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_STREAKS_INTENSITY) - 1f) > 0.001f) return true;
			if (Math.Abs(player.Stats.GetBlended(STAT_STREAKS_LENGTH) - 1f) > 0.001f) return true;
		}
		catch {}

		return false;
	}

	/// <summary>
	/// Whether the stat for the given YAML key is currently modified
	/// </summary>
	public bool IsStatModified(string yamlKey)
	{
		if (!statsRegistered) return false;

		// The lookup ignores case, so "Max-Brightness" matches. Unknown keys count as not
		// modified.
		if (!KeyToStat.TryGetValue(yamlKey, out string stat)) return false;

		var player = capi.World?.Player?.Entity;
		var stats = player?.Stats;
		if (stats == null) return false;

		try
		{
			return Math.Abs(player.Stats.GetBlended(stat) - 1f) > 0.001f;
		}
		catch
		{
			return false;
		}
	}

	/// Create a runtime config with stat-modified values
	public DarkVision.DarkVisionConfig CreateRuntimeConfig(StatValues values)
	{
		// Cloning keeps the base config unchanged across frames. Settings not assigned below, such
		// as AdaptationMode, keep their base values.
		var cfg = config.Clone();
		cfg.MaxBrightness = values.MaxBrightness;
		cfg.AdaptationTime = values.AdaptationTime;
		cfg.AdaptationLossTime = values.AdaptationLossTime;
		cfg.MaxDesaturationStrength = values.MaxDesaturation;
		cfg.ExposureMult = values.ExposureMultiplier;
		cfg.ExposureLag = values.ExposureLag;
		cfg.RampTime = values.RampTime;
		cfg.RampTargetPercent = values.RampTargetPercent;
		cfg.DesatStartLight = values.DesatStartLight;
		cfg.DesatEndLight = values.DesatEndLight;
		cfg.MaxUnadaptationMultiplier = values.MaxUnadaptationMultiplier;
		cfg.CloseRangeMultiplier = values.CloseRangeMultiplier;
		cfg.StreaksIntensity = values.StreaksIntensity;
		cfg.StreaksLength = values.StreaksLength;
		return cfg;
	}

	/// <summary>
	/// One resolved value per stat-backed setting, filled by GetCurrentValues and consumed by
	/// CreateRuntimeConfig.
	/// </summary>
	public struct StatValues
	{
		public float MaxBrightness;
		public float AdaptationTime;
		public float AdaptationLossTime;
		public float MaxDesaturation;
		public float ExposureMultiplier;
		public float ExposureLag;
		public float RampTime;
		public float RampTargetPercent;
		public float DesatStartLight;
		public float DesatEndLight;
		public float MaxUnadaptationMultiplier;
		public float CloseRangeMultiplier;
		public float StreaksIntensity;
		public float StreaksLength;
	}
}
