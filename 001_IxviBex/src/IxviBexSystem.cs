/*
 * Runs the add-on on the client only. StartPre raises the shader slot capacity. StartClientSide
 * then loads the config and applies the Harmony patches that the config asks for. It also builds
 * one FeatureHost that holds every render feature, and one settings page per feature for a main
 * menu toggled by F8 or a chat command. Features, pages and the dashboard all reach the config
 * through closures over the single _config field, so replacing that field is how new settings
 * spread. Every replacement goes through InvalidateRendererStatics. Dispose releases renderers and
 * runtime state first and removes the Harmony patches last.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IxviBex.Core;
using IxviBex.Features.BlockLight;
using IxviBex.Features.Bloom;
using IxviBex.Features.ColorGrading;
using IxviBex.Features.CloudShadows;
using IxviBex.Features.Deferred;
using IxviBex.Features.DynamicShadows;
using IxviBex.Features.LensFlare;
using IxviBex.Features.MechShadows;
using IxviBex.Features.Overexposure;
using IxviBex.Features.ShadowColor;
using IxviBex.Features.SpecularMapping;
using IxviBex.Features.SubSurface;
using IxviBex.Features.GodRays;
using IxviBex.Features.GTAO;
using IxviBex.Features.VolumetricFog;
using IxviBex.Features.WaterRipples;
using IxviBex.Features.WaterShader;
using IxviBex.Features.WorldFog;
using IxviBex.Features.SunShadows;
using IxviBex.Gui;
using IxviBex.Gui.Dashboard;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace IxviBex
{
    public class IxviBexSystem : ModSystem
    {
        /// <summary>
        /// When true, StartClientSide adds the profiler overlay, the profiler settings page and a
        /// ready log line; it is read only there, so changing it later adds or removes nothing.
        /// </summary>
        public static bool Debug = false;
        /// <summary>
        /// Starts as a fresh instance so the field is never null before StartClientSide replaces it
        /// with the loaded config.
        /// </summary>
        private ConfigLoader _config = new ConfigLoader();
        private ModContext _ctx;
        private FeatureHost _host;
        private EvvirixMainMenu _mainMenu;
        private FeatureProfilerOverlay _profilerOverlay;
        private Harmony _harmony;
        /// <summary>
        /// Pages in the order they are added, which is the order handed to the main menu and to
        /// ConflictReport.
        /// </summary>
        private readonly List<GuiInterface> _panels = new List<GuiInterface>();
        private BlockLightSystem _chunkRelight;
        private BlockLightRuntime _blockLightRuntime;
        /// <summary>
        /// Whether the block-light patch family is currently applied; InvalidateRendererStatics
        /// compares it with the config so it repatches only when the flag actually changes.
        /// </summary>
        private bool _blockLightPatched;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            // Returning false on the server side keeps every part of this system client-only.
            return forSide == EnumAppSide.Client;
        }

        public override void StartPre(ICoreAPI api)
        {
            // StartPre runs before StartClientSide, so the capacity is raised before any feature
            // below is created.
            ShaderSlotCapacity.Raise(api);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            ConflictReport.Begin(api);
            // Both reports are logged only once the level has finalized, after the Scan call
            // further down has run.
            api.Event.LevelFinalize += () =>
            {
                ShaderSlotCapacity.Report(api.Logger);
                ConflictReport.Report(api);
            };

            // The config must be loaded first, because the block-light runtime, the gates and the
            // patch filter below all read it.
            _config = SettingsPreset.StartConfig(api);
            _blockLightRuntime = new BlockLightRuntime(api.Logger);
            BlockLightGates.Update(_config.BlockLight);

            // Patches are registered under the mod id, which Dispose later passes to UnpatchAll so
            // only these patches are removed.
            _harmony = new Harmony(Mod.Info.ModID);
            // Subscribing before ApplyPatches means any availability change raised from patching
            // onward refreshes the block-light gates.
            EngineCompat.AvailabilityChanged += BlockLightGates.Refresh;
            // The filter calls IsPatchWanted, which reads _config at call time, so patches the
            // config has switched off are skipped.
            EngineCompat.ApplyPatches(_harmony, api.Logger, feature => IsPatchWanted(feature));
            // Records the block-light state that matches the filter just used, as the baseline for
            // later toggles.
            _blockLightPatched = _config.BlockLight.Enabled;

            TerrainVertexShaderPatch.Configure(api);
            ConflictReport.Scan(api);

            // ModContext gets a getter rather than the object, so it sees every later replacement
            // of _config.
            _ctx = new ModContext(api, () => _config);
            Provider frame = _ctx.Frame;

            _host = new FeatureHost(_ctx);
            // All features run through this one renderer at the Before stage instead of each
            // registering itself.
            api.Event.RegisterRenderer(_host, EnumRenderStage.Before, "EvvirixFeatureHost");

            _host.Add(new SubSurfaceFeature(() => _config));
            _host.Add(new WorldFogFeature(api, () => _config));
            _host.Add(new LensFlareFeature(api, () => _config));

            VolumetricFogRenderer volumetric = new VolumetricFogRenderer(api, () => _config, _ctx);
            _host.Add(volumetric);
            SpecularFeature specular = new SpecularFeature(api, () => _config);
            _host.Add(specular);
            _host.Add(new OverexposureFeature(api, () => _config));
            _host.Add(new BloomRenderer(api, () => _config, _ctx));
            _host.Add(new GtaoRenderer(api, () => _config, _ctx));
            _host.Add(new GodRaysRenderer(api, () => _config, _ctx));
            _host.Add(new ColorGradingFeature(api, () => _config));
            _host.Add(new MechShadowRenderer(api));
            SunShadowRenderer sunShadows = new SunShadowRenderer(api, () => _config);
            _host.Add(sunShadows);
            // Volumetric fog is given the sun shadow renderer after both exist, since the fog was
            // constructed first.
            volumetric.SunShadows = sunShadows;

            _host.Add(new ShadowColorFeature(api, () => _config));
            CloudShadowRenderer cloudShadows = new CloudShadowRenderer(api, () => _config);
            _host.Add(cloudShadows);
            DynamicShadowRenderer dynamicShadows = new DynamicShadowRenderer(api, () => _config);
            _host.Add(dynamicShadows);

            // The deferred renderer takes the host and the specular, dynamic, sun and cloud shadow
            // instances, so all of them must be created above this line.
            _host.Add(new DeferredRenderer(api, () => _config, _host, specular, dynamicShadows, sunShadows, cloudShadows));

            WaterRippleFeature rippleSource = new WaterRippleFeature(api, () => _config);
            _host.Add(rippleSource);

            // The relight system is not added to the host; Dispose releases it separately.
            _chunkRelight = new BlockLightSystem(api, _blockLightRuntime);

            _host.Add(new WaterSsrRenderer(api, () => _config, frame, rippleSource));

            // Called once, after every Add, so the host registers the full feature set.
            _host.RegisterAll();

            if (Debug)
            {
                _profilerOverlay = new FeatureProfilerOverlay(api, _ctx.Profiler);
                api.Event.RegisterRenderer(_profilerOverlay, EnumRenderStage.Ortho, "EvvirixProfilerOverlay");
            }

            // Each page gets the current config reference, a callback that swaps in a new config
            // and invalidates the renderers, and a save action.
            _panels.Add(new SubSurfaceSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new WorldFogSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new LensFlareSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new VolumetricFogSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new SpecularSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new WaterSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new WaterRippleSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new BloomSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new GtaoSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new GodRaysSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            // The colour grading page is added only when ColorGradingSettingsPage.InMenu is true.
            if (ColorGradingSettingsPage.InMenu)
            {
                _panels.Add(new ColorGradingSettingsPage(api, _config, cfg =>
                {
                    _config = cfg;
                    InvalidateRendererStatics();
                }, () => SaveConfig(api)));
            }

            _panels.Add(new MechShadowSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new SunShadowsSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new ShadowColorSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new CloudShadowsSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new DeferredSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new OverexposureSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new DynamicShadowsSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            _panels.Add(new BlockLightSettingsPage(api, _config, cfg =>
            {
                _config = cfg;
                InvalidateRendererStatics();
            }, () => SaveConfig(api)));

            if (Debug)
            {
                _panels.Add(new ProfilerSettingsPage(api, _config, cfg =>
                {
                    _config = cfg;
                    InvalidateRendererStatics();
                }, () => SaveConfig(api)));
            }

            // ConflictReport keeps a reference to this same list, not a copy of it.
            ConflictReport.FeaturePages = _panels;

            // The dashboard's callback also pushes the new config into every page, because each
            // page holds its own reference and would otherwise keep editing the old object.
            DashboardPage dashboard = new DashboardPage(api, () => _config, cfg =>
            {
                _config = cfg;
                foreach (GuiInterface page in _panels)
                {
                    page.SetConfig(_config);
                }
                InvalidateRendererStatics();
            });

            _mainMenu = new EvvirixMainMenu(api, _panels, dashboard, () => SaveConfig(api));
            // Bound to F8 with no modifier keys by default.
            api.Input.RegisterHotKey(
                "ixvibex-gui",
                Lang.Get("IxviBex Settings Panel"),
                GlKeys.F8,
                HotkeyType.CharacterControls,
                ctrlPressed: false,
                altPressed: false,
                shiftPressed: false);
            // Toggles the menu; returning true marks the key as handled.
            api.Input.SetHotKeyHandler("ixvibex-gui", _ =>
            {
                if (_mainMenu?.IsOpened() ?? false)
                {
                    _mainMenu.TryClose();
                }
                else
                {
                    _mainMenu?.TryOpen();
                }
                return true;
            });

            api.ChatCommands
                .Create("evvirix").WithDescription("IxviBex Commands")
                .BeginSubCommand("reload").WithDescription("Reload Config")
                .HandleWith(_ =>
                {
                    // Reload rereads the config, pushes it into every page, invalidates the
                    // renderers and rebuilds the menu so the widgets show the new values.
                    _config = SettingsPreset.StartConfig(api);
                    foreach (GuiInterface page in _panels)
                    {
                        page.SetConfig(_config);
                    }
                    InvalidateRendererStatics();
                    _mainMenu?.Rebuild();
                    return TextCommandResult.Success($"Reloaded: SubSurface={_config.SubSurface.Strength:F2} | WorldFog={_config.WorldFog.Enabled} | LensFlare={_config.LensFlare.Enabled} | VolumetricFog={_config.VolumetricFog.Enabled} | Specular={_config.Specular.Enabled}({_config.Specular.Strength:F2})");
                })
                .EndSubCommand()
                .BeginSubCommand("save").WithDescription("Config Saved")
                .HandleWith(_ =>
                {
                    SaveConfig(api);
                    return TextCommandResult.Success("Config Saved.");
                })
                .EndSubCommand()
                .BeginSubCommand("gui").WithDescription("Open Menu/Close Menu")
                .HandleWith(_ =>
                {
                    // Same toggle as the hotkey handler.
                    if (_mainMenu?.IsOpened() ?? false)
                    {
                        _mainMenu.TryClose();
                    }
                    else
                    {
                        _mainMenu?.TryOpen();
                    }
                    return TextCommandResult.Success("GUI toggled.");
                })
                .EndSubCommand();

            if (Debug)
            {
                api.Logger.Notification("[IxviBex] Mod ready. Commands: .evvirix reload | save | gui");
            }
        }

        public override void Dispose()
        {
            _host?.Dispose();
            _host = null;
            _profilerOverlay?.Dispose();
            _profilerOverlay = null;
            _ctx?.Dispose();
            _ctx = null;
            _chunkRelight?.Dispose();
            _chunkRelight = null;
            // Static schedule and gate state are cleared so nothing carries over into the next
            // session.
            Features.BlockLight.Bake.SunSchedule.Reset();
            BlockLightGates.Clear();
            ConflictReport.End();
            _blockLightRuntime?.Dispose();
            _blockLightRuntime = null;

            _mainMenu?.Dispose();
            _panels.Clear();
            // Unsubscribes from the static event so it no longer refers to this system's gates
            // handler after disposal.
            EngineCompat.AvailabilityChanged -= BlockLightGates.Refresh;
            // Removes only the patches registered under this instance's id.
            _harmony?.UnpatchAll(_harmony.Id);
            _harmony = null;
        }

        /// <summary>
        /// Runs after every replacement of _config. It notifies the host, toggles the block-light
        /// patch family when its enabled flag has changed, then updates the gates. Example: the
        /// flag goes from false to true while _blockLightPatched is false, so the family is patched
        /// and the field becomes true.
        /// </summary>
        private void InvalidateRendererStatics()
        {
            _host?.OnConfigChanged(_config);
            // Skipped before Harmony exists and when the flag is unchanged, so the family is never
            // applied or removed twice in a row.
            if (_harmony != null && _config.BlockLight.Enabled != _blockLightPatched)
            {
                _blockLightPatched = _config.BlockLight.Enabled;
                EngineCompat.SetFamilyPatched(_harmony, IsBlockLightFeature, _blockLightPatched);
            }
            // The gates are updated on every change, even when the patch state stays the same.
            BlockLightGates.Update(_config.BlockLight);
        }

        private bool IsPatchWanted(ModFeature feature)
        {
            // The transparent receivers patch follows the dynamic shadows setting rather than the
            // block-light flag.
            if (feature == ModFeature.ShadowTransparentReceivers)
            {
                return _config.DynamicShadows.TransparentReceivers;
            }
            // Block-light features need BlockLight.Enabled; every other feature is always wanted.
            return !IsBlockLightFeature(feature) || _config.BlockLight.Enabled;
        }

        private static bool IsBlockLightFeature(ModFeature feature)
        {
            // Family membership is decided by the enum member's name prefix, using an ordinal
            // comparison, so renaming a member changes which family it is in.
            return feature.ToString().StartsWith("BlockLight", StringComparison.Ordinal);
        }

        private void SaveConfig(ICoreClientAPI api)
        {
            // A failed save is logged as a warning instead of thrown; the chat confirmation
            // appears only when the store succeeds.
            try
            {
                api.StoreModConfig(_config, "ixvibex.json");
                api.ShowChatMessage("[IxviBex] Settings Saved.");
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[IxviBex] Could not save the config: " + ex.Message);
            }
        }
    }
}
