/*
 * Client-only mod entry point that loads the settings, builds the adaptation, light detection,
 * stats, debug and render systems, and drives them from a 100 ms game tick. Each tick it resolves
 * the effective config (local file, then server gameplay values when enforced, then stat
 * overrides) and pushes it to every system. It then feeds held and attached light penalties into
 * the eye adaptation update and advances the exposure lag. Results are published through public
 * static fields, which Harmony postfixes on the game's shader program read to upload uniforms when
 * an allowed pass is bound. Server packets can switch enforcement on or off or force a reload, and
 * chat commands toggle debug views and dump which layer each setting came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.Client.NoObf;
using HarmonyLib;

namespace DarkVision
{
    public class DarkVisionMod : ModSystem
    {
        /// <summary>
        /// These fields are static so the Harmony postfixes can read them without an instance. They
        /// are written by the tick and by the config pushes.
        /// </summary>
        public static float CurrentMinUnlitBright = 0f;
        public static float DesaturationStrength = 0f;
        public static float MaxBrightnessValue = 0f;
        public static float ExposureMultiplier = 0f;
        public static float Lag = 0f;
        /// <summary>
        /// A running clock advanced by the tick's elapsed seconds and wrapped back by 1000 once it
        /// passes 1000.
        /// </summary>
        public static float Time = 0f;

        // Additional state tracking
        public static float SmoothedMinUnlitBright = 0f;
        /// <summary>
        /// Texture id last bound to the "glowTex" sampler while the findbright pass was active. It
        /// stays 0 until such a binding is seen.
        /// </summary>
        public static int CapturedGlowTexId = 0;
        public static bool IsFindBrightActive = false;
        public static float SmoothedSunLight = 0f;
        public static float? ForcedLag = null;

        /// <summary>
        /// Case-insensitive set of shader pass names that receive the uniforms. It is filled in
        /// StartClientSide, and while it is empty no pass is written to.
        /// </summary>
        public static HashSet<string> AllowedShaderPassNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private ICoreClientAPI capi;
        private DarkVisionConfig config;
        internal EyeAdaptationSystem adaptationSystem;
        internal LightDetectionSystem lightDetection;
        private DebugSystem debugSystem;
        private ConfigManager configManager;
        private Harmony harmony;
        private DarkVisionRenderer renderer;
        private StatsManager statsManager;
        /// <summary>
        /// The last enforced snapshot from the server. It is only used while useServerConfig is
        /// true and is set to null when enforcement is off.
        /// </summary>
        private DarkVisionConfig serverConfig;
        private bool useServerConfig = false;

        /// <summary>
        /// Channel names used to receive the server's config and reload messages.
        /// </summary>
        private const string SERVER_CHANNEL = "darkvision:config";
        private const string RELOAD_CHANNEL = "darkvision:reload";
        private DynamicLightSystem dynamicLightSystem;

        public static ILogger StaticLogger;

        // === SHADER PATCHES ===
        public static class ShaderProgramPatch
        {
            /// <summary>
            /// Runs after every shader program Use call, with Harmony passing the bound program as
            /// __instance. Every exception is swallowed, so an error here never propagates into the
            /// game's render call.
            /// </summary>
            public static void Use_Postfix(object __instance)
            {
                try
                {
                    if (!(__instance is IShaderProgram instance)) return;

                    string passName = "unknown";
                    try
                    {
                        // PassName is read inside its own guard, so a throwing or null name falls
                        // back to "unknown".
                        passName = instance.PassName ?? passName;
                    }
                    catch { }

                    if (string.IsNullOrEmpty(passName)) passName = "unknown";

                    // The flag is set before the allow-list check, so glowTex capture works even
                    // though findbright itself is not in the list.
                    IsFindBrightActive = string.Equals(passName, "findbright", StringComparison.OrdinalIgnoreCase);

                    bool allowed = false;
                    if (AllowedShaderPassNames.Contains(passName)) allowed = true;

                    if (!allowed) return;
                    // Uniforms are never uploaded to a disposed program.
                    if (instance.Disposed) return;

                    instance.Uniform("minUnlitBright", SmoothedMinUnlitBright);
                    instance.Uniform("desaturationStrength", DesaturationStrength);
                }
                catch { }
            }

            public static void Stop_Postfix(object __instance)
            {
                // Clears the flag whenever any program stops, so glowTex bindings made by later
                // passes are not captured.
                IsFindBrightActive = false;
            }

            /// <summary>
            /// Harmony matches these parameters by name to BindTexture2D's arguments. Only a
            /// glowTex binding made during findbright is recorded.
            /// </summary>
            public static void BindTexture2D_Postfix(string samplerName, int textureId, int textureNumber)
            {
                if (IsFindBrightActive && samplerName == "glowTex")
                {
                    CapturedGlowTexId = textureId;
                }
            }
        }

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            // The mod never loads on a dedicated server; server settings reach it over the network
            // instead.
            return forSide == EnumAppSide.Client;
        }

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            // Apply the shader patch whenever shaders are (re)compiled: after
            // AssetsLoaded on the first load, and again on a shader reload.
            if (api is ICoreClientAPI cApi)
            {
                // The manager is not stored here. AssetsLoaded reaches a manager through
                // ShaderPatchManager.Instance.
                new ShaderPatchManager(cApi);
            }
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);

            capi = api;
            StaticLogger = api.Logger;

            try
            {
                // The local file is loaded first because every system below is constructed with
                // it.
                configManager = new ConfigManager(capi);
                config = configManager.LoadConfig();

                capi.Network.RegisterChannel(SERVER_CHANNEL)
                    .RegisterMessageType<ConfigSync>()
                    .SetMessageHandler<ConfigSync>(OnServerConfigReceived);

                capi.Network.RegisterChannel(RELOAD_CHANNEL)
                    .RegisterMessageType<ReloadRequest>()
                    .SetMessageHandler<ReloadRequest>(OnReloadRequest);

                // debugSystem must exist before LightDetectionSystem, which receives it. The
                // dynamic light system is taken from lightDetection rather than built here.
                debugSystem = new DebugSystem(capi, config);
                adaptationSystem = new EyeAdaptationSystem(config);
                lightDetection = new LightDetectionSystem(capi, config, debugSystem);
                dynamicLightSystem = lightDetection.GetDynamicLightSystem();
                statsManager = new StatsManager(capi, config);

                // The statics are seeded from the file so the shaders have values before the first
                // tick runs.
                DesaturationStrength = config.MaxDesaturationStrength;
                MaxBrightnessValue = config.MaxBrightness;

                renderer = new DarkVisionRenderer(capi, config);
                renderer.Register();

                capi.ChatCommands.Create("dvdebug")
                    .WithDescription("Toggle debug logs and other stuff")
                    .HandleWith(OnToggleDebug);

                capi.ChatCommands.Create("dvraycast")
                    .WithDescription("Toggle raycast visualization particles")
                    .HandleWith(OnToggleRaycastParticles);

                capi.ChatCommands.Create("dvtraversal")
                    .WithDescription("Toggle block traversal particles")
                    .HandleWith(OnToggleTraversalParticles);

                capi.ChatCommands.Create("dvdynamic")
                    .WithDescription("Toggle dynamic light particles")
                    .HandleWith(OnToggleDynamicParticles);

                capi.ChatCommands.Create("dvshowrings")
                    .WithDescription("Toggle dynamic light ring visualization")
                    .HandleWith(OnToggleShowRings);

                capi.ChatCommands.Create("dvconfigdump")
                    .WithDescription("Dump resolved config and the source (client/server/stats) of every value")
                    .WithArgs(api.ChatCommands.Parsers.OptionalWord("target"))
                    .HandleWith(OnConfigDump);

                capi.Event.RegisterGameTickListener(OnClientTick, 100);

                // The list is filled before ApplyHarmonyPatch, so the Use postfix has its pass
                // names from the first patched call.
                AllowedShaderPassNames.Clear();
                AllowedShaderPassNames.Add("fogandlight");
                AllowedShaderPassNames.Add("chunkliquid");
                AllowedShaderPassNames.Add("chunktopsoil");
                AllowedShaderPassNames.Add("chunkopaque");
                AllowedShaderPassNames.Add("chunktransparent");
                AllowedShaderPassNames.Add("entityanimated");
                AllowedShaderPassNames.Add("particlescube");
                AllowedShaderPassNames.Add("particlesquad");
                AllowedShaderPassNames.Add("particlesquad2d");
                AllowedShaderPassNames.Add("standard");
                AllowedShaderPassNames.Add("instanced");

                ApplyHarmonyPatch();
            }
            catch (Exception e)
            {
                // Only the message is logged. Any system not reached before the exception stays
                // null.
                api.Logger.Error($"[DarkVision] Failed to initialize: {e.Message}");
            }
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            if (api is ICoreClientAPI) ShaderPatchManager.Instance?.LoadAll();
        }

        private void OnServerConfigReceived(ConfigSync packet)
        {
            bool isSinglePlayer = capi.IsSinglePlayer;

            // Enforcement is ignored in single player, where the local file always applies.
            if (packet.EnforceServerConfig && !isSinglePlayer)
            {
                serverConfig = packet.ToConfig();
                useServerConfig = true;
            }
            else
            {
                useServerConfig = false;
                serverConfig = null;
                // Re-load from disk so the local file applies again.
                config = configManager.LoadConfig();
            }

            ApplyActiveConfig();
        }

        private void OnReloadRequest(ReloadRequest packet)
        {
            // Requests without ForceReload are ignored.
            if (packet.ForceReload)
            {
                config = configManager.LoadConfig();
                ApplyActiveConfig();
            }
        }

        /// <summary>
        /// Push the effective config to every runtime system. Called when a
        /// server ConfigSync or a reload request arrives.
        /// </summary>
        private void ApplyActiveConfig()
        {
            // These are the same pushes the tick makes, plus DesaturationStrength, which the tick
            // leaves unchanged.
            DarkVisionConfig activeConfig = GetActiveConfig();
            adaptationSystem.UpdateConfig(activeConfig);
            lightDetection.UpdateConfig(activeConfig);
            dynamicLightSystem.UpdateConfig(activeConfig);
            renderer?.UpdateConfig(activeConfig);
            MaxBrightnessValue = activeConfig.MaxBrightness;
            ExposureMultiplier = activeConfig.ExposureMult;
            DesaturationStrength = activeConfig.MaxDesaturationStrength;
        }

        /// <summary>
        /// The effective runtime config for this frame: the synced server snapshot when
        /// server enforcement is on, otherwise the local file config; with local stat
        /// classes applied last, but only when the stats are actually modified.
        /// </summary>
        internal DarkVisionConfig GetActiveConfig()
        {
            // The loaded config is cloned so layering never writes into it. The clone is shallow,
            // so TransparentBlocks is still the same array.
            DarkVisionConfig baseConfig = config.Clone();
            // Only gameplay fields are taken from the server config; client-only fields stay local.
            if (useServerConfig && serverConfig != null)
            {
                ConfigSchema.CopyGameplayFields(baseConfig, serverConfig);
            }

            // The stats manager is refreshed with the layered base on every call. When any stat is
            // modified, the config built by CreateRuntimeConfig from the current stat values is
            // returned instead of the base. For example, a server enforcing AdaptationTime 120
            // over a local 60 yields 120 unless a stat is modified.
            statsManager.UpdateConfig(baseConfig);
            if (statsManager.AreStatsModified())
            {
                return statsManager.CreateRuntimeConfig(statsManager.GetCurrentValues());
            }
            return baseConfig;
        }

        private TextCommandResult OnToggleDebug(TextCommandCallingArgs args)
        {
            debugSystem.debugMode = !debugSystem.debugMode;
            capi.ShowChatMessage(debugSystem.debugMode ? "Debug logging enabled (raycast / blockpos + dyn lights)" : "Debug logging disabled");
            return TextCommandResult.Success();
        }

        private TextCommandResult OnToggleRaycastParticles(TextCommandCallingArgs args)
        {
            debugSystem.ShowRaycastParticles = !debugSystem.ShowRaycastParticles;
            capi.ShowChatMessage(debugSystem.ShowRaycastParticles ? "Raycast debug visualization enabled" : "Raycast debug visualization disabled");
            return TextCommandResult.Success();
        }

        private TextCommandResult OnToggleTraversalParticles(TextCommandCallingArgs args)
        {
            debugSystem.ShowTraversedBlocks = !debugSystem.ShowTraversedBlocks;
            capi.ShowChatMessage(debugSystem.ShowTraversedBlocks ? "Block traversal debug particles enabled" : "Block traversal debug particles disabled");
            return TextCommandResult.Success();
        }

        private TextCommandResult OnToggleDynamicParticles(TextCommandCallingArgs args)
        {
            if (lightDetection?.GetDynamicLightSystem() != null)
            {
                var dynSys = lightDetection.GetDynamicLightSystem();
                dynSys.EnableDynamicLightParticles = !dynSys.EnableDynamicLightParticles;
                capi.ShowChatMessage(dynSys.EnableDynamicLightParticles ? "Dynamic light debug particles enabled" : "Dynamic light debug particles disabled");
            }
            return TextCommandResult.Success();
        }

        private TextCommandResult OnToggleShowRings(TextCommandCallingArgs args)
        {
            if (lightDetection?.GetDynamicLightSystem() != null)
            {
                var dynSys = lightDetection.GetDynamicLightSystem();
                dynSys.ShowAllRings = !dynSys.ShowAllRings;
                capi.ShowChatMessage(dynSys.ShowAllRings ? "Dynamic light debug ring visualization enabled (requires .dvdynamic)" : "Dynamic light debug ring visualization disabled");
            }
            return TextCommandResult.Success();
        }

        private TextCommandResult OnConfigDump(TextCommandCallingArgs args)
        {
            try
            {
                string report = BuildConfigDump();
                capi.Logger.Notification("\n" + report);
                // The report always goes to the log. Only the optional word "file" also writes it
                // to darkvision-configdump.txt in the mod config folder.
                if (string.Equals(args[0] as string, "file", StringComparison.OrdinalIgnoreCase))
                {
                    string path = Path.Combine(Vintagestory.API.Config.GamePaths.ModConfig, "darkvision-configdump.txt");
                    File.WriteAllText(path, report);
                    capi.ShowChatMessage("[DarkVision] Config dump written to " + path);
                }
                return TextCommandResult.Success();
            }
            catch (Exception e)
            {
                // File or formatting errors are returned to the command caller instead of thrown.
                return TextCommandResult.Error("[DarkVision] Config dump failed: " + e.Message);
            }
        }

        /// <summary>
        /// Effective config plus the source of every value: client vs server vs
        /// stats. The effective config never says which layer won, which is exactly
        /// the question a "my change does nothing" report needs answered. Generated
        /// from the schema, so new fields appear here automatically.
        /// </summary>
        private string BuildConfigDump()
        {
            DarkVisionConfig active = GetActiveConfig();
            // These flags are read with the same conditions GetActiveConfig uses, so the labels
            // reflect the layers it applied.
            bool statsMod = statsManager.AreStatsModified();
            bool serverActive = useServerConfig && serverConfig != null;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"DarkVision config dump");
            sb.AppendLine($"IsSinglePlayer: {capi.IsSinglePlayer}");
            sb.AppendLine($"Server enforcement: {useServerConfig}");
            sb.AppendLine($"Server config received: {serverConfig != null}");
            sb.AppendLine($"Stats: {statsMod}");
            sb.AppendLine($"Source: CLIENT = local, SERVER = synced, STATS = class/ability override");
            sb.AppendLine();
            sb.AppendLine("GAMEPLAY (syncable)");
            foreach (ConfigField f in ConfigSchema.GameplayFields)
            {
                AppendDumpField(sb, f, active, statsMod, serverActive);
            }
            sb.AppendLine();
            sb.AppendLine("CLIENT ONLY (never synced)");
            foreach (ConfigField f in ConfigSchema.ClientFields)
            {
                AppendDumpField(sb, f, active, statsMod, serverActive);
            }
            return sb.ToString();
        }

        private void AppendDumpField(StringBuilder sb, ConfigField f, DarkVisionConfig active, bool statsMod, bool serverActive)
        {
            string from;
            if (f.IsGameplay)
            {
                // A field is labelled STATS only when stats are modified overall and that specific
                // key is modified.
                bool stat = statsMod && statsManager.IsStatModified(f.Key);
                // Precedence mirrors GetActiveConfig: stats > server > client.
                from = stat ? "STATS" : (serverActive ? "SERVER" : "CLIENT");
            }
            else
            {
                bool stat = statsMod && statsManager.IsStatModified(f.Key);
                from = stat ? "STATS" : "CLIENT";
            }
            // client= shows the loaded file config, not the layered one. server= appears for
            // gameplay fields whenever a server snapshot is held.
            string extra = $"client={f.Display(config)}";
            if (f.IsGameplay && serverConfig != null) extra += $", server={f.Display(serverConfig)}";
            // Padding aligns the columns: the key is 38 characters wide, the value 24 and the
            // source 6.
            sb.AppendLine($"  {f.Key,-38} = {f.Display(active),-24} [{from,-6}] ({extra})");
        }

        private void ApplyHarmonyPatch()
        {
            try
            {
                // Dispose uses this same id to remove exactly these patches.
                harmony = new Harmony("com.darkvision.mod");
                // Targets are looked up by name string at runtime. A missing Use or
                // LoadShaderProgram is logged, while a missing Stop or BindTexture2D is skipped
                // without a message, which leaves glowTex capture inactive.
                var targetMethod = AccessTools.Method("Vintagestory.Client.NoObf.ShaderProgramBase:Use");
                var postfixMethod = AccessTools.Method(typeof(ShaderProgramPatch), nameof(ShaderProgramPatch.Use_Postfix));
                if (targetMethod != null && postfixMethod != null)
                {
                    harmony.Patch(targetMethod, postfix: new HarmonyMethod(postfixMethod));
                }
                else
                {
                    capi.Logger.Error("[DarkVision] Failed to find ShaderProgramBase.Use() for patching");
                }

                var registryMethod = AccessTools.Method(typeof(ShaderRegistry), "LoadShaderProgram", null, null);
                var registryPostfix = AccessTools.Method(typeof(ShaderPatchHook), nameof(ShaderPatchHook.OnShaderProgramLoaded));
                if (registryMethod != null && registryPostfix != null)
                {
                    harmony.Patch(registryMethod, postfix: new HarmonyMethod(registryPostfix));
                }
                else
                {
                    capi.Logger.Error("[DarkVision] Failed to find ShaderRegistry.LoadShaderProgram() for patching");
                }

                var stopMethod = AccessTools.Method("Vintagestory.Client.NoObf.ShaderProgramBase:Stop");
                var stopPostfix = AccessTools.Method(typeof(ShaderProgramPatch), nameof(ShaderProgramPatch.Stop_Postfix));
                if (stopMethod != null && stopPostfix != null)
                {
                    harmony.Patch(stopMethod, postfix: new HarmonyMethod(stopPostfix));
                }

                // The argument types select the string, int, int overload.
                var bindTexMethod = AccessTools.Method("Vintagestory.Client.NoObf.ShaderProgramBase:BindTexture2D", new Type[] { typeof(string), typeof(int), typeof(int) });
                var bindTexPostfix = AccessTools.Method(typeof(ShaderProgramPatch), nameof(ShaderProgramPatch.BindTexture2D_Postfix));
                if (bindTexMethod != null && bindTexPostfix != null)
                {
                    harmony.Patch(bindTexMethod, postfix: new HarmonyMethod(bindTexPostfix));
                }
            }
            catch (Exception e)
            {
                capi.Logger.Error($"[DarkVision] Failed to apply Harmony patches: {e.Message}");
            }
        }

        /// <summary>
        /// Core system updates every 100ms.
        /// </summary>
        private void OnClientTick(float dt)
        {
            try
            {
                statsManager.TryRegisterStats();

                long currentTime = capi.World.ElapsedMilliseconds;

                // A reload replaces only the local base. The layered config is rebuilt below in
                // the same tick, so file edits take effect at once.
                if (configManager.ShouldReloadConfig(currentTime))
                {
                    config = configManager.LoadConfig();
                }

                // Elapsed seconds come from the world clock difference since the last adaptation
                // update, not from the tick's dt argument. With a 100 ms tick this is normally
                // about 0.1.
                float newDt = (currentTime - adaptationSystem.LastUpdateMs) / 1000f;
                adaptationSystem.LastUpdateMs = currentTime;

                // Time counter
                DarkVisionMod.Time += newDt;
                // Wrapping keeps Time between 0 and 1000.
                if (DarkVisionMod.Time > 1000f)
                {
                    DarkVisionMod.Time -= 1000f;
                }

                DarkVisionConfig activeConfig = GetActiveConfig();

                MaxBrightnessValue = activeConfig.MaxBrightness;
                ExposureMultiplier = activeConfig.ExposureMult;

                adaptationSystem.UpdateConfig(activeConfig);
                lightDetection.UpdateConfig(activeConfig);
                dynamicLightSystem.UpdateConfig(activeConfig);
                renderer?.UpdateConfig(activeConfig);

                bool hasNightVisionMask = lightDetection.IsWearingNightVisionMask(capi.World.Player.Entity);
                float lightSourcePenalty = lightDetection.GetHeldLightSourcePenalty(capi.World.Player.Entity);
                float selfAttachedLight = lightDetection.GetSelfAttachedLightLevel(capi.World.Player.Entity);

                // Held and attached light are not added together; the stronger one counts. For
                // example, a penalty of 0.4 and an attached level of 0.7 give 0.7.
                float combinedPenalty = Math.Max(lightSourcePenalty, selfAttachedLight);

                // This update must run before the brightness and lag below, which read its
                // CurrentAdaptation. With adaptation 0.5 and MaxBrightness 0.25,
                // CurrentMinUnlitBright becomes 0.125.
                adaptationSystem.Update(capi.World.Player.Entity, lightDetection, newDt, combinedPenalty, hasNightVisionMask);

                // Calculate effective brightness: Adaptation multiplied by MaxBrightness
                DarkVisionMod.CurrentMinUnlitBright = adaptationSystem.CurrentAdaptation * activeConfig.MaxBrightness;

                // Exposure Lag update (processed on the game tick, not on every rendered frame).
                float adaptation = adaptationSystem.CurrentAdaptation;
                float lagDuration = activeConfig.ExposureLag;

                // Any light penalty or a night vision mask sets the lag target to 0, so exposure
                // falls back while light is present.
                float targetExposureLag = (hasNightVisionMask || combinedPenalty > 0) ? 0f : adaptation;

                // An ExposureLag of 0 turns the lag off completely.
                if (lagDuration <= 0)
                {
                    DarkVisionMod.Lag = 0f;
                }
                else
                {
                    float maxExposureAtAdaptation = activeConfig.MaxExposureAtAdaptation;
                    // Adaptation is rescaled so that reaching MaxExposureAtAdaptation counts as
                    // full. For example, adaptation 0.3 with a maximum of 0.5 gives 0.6.
                    float realAdaptation = Math.Clamp(targetExposureLag / maxExposureAtAdaptation, 0f, 1f);

                    // A rising lag moves at 1/ExposureLag per second and stops at the target. With
                    // 7 s and 0.1 s ticks it gains about 0.0143 per tick, so going from 0 to 0.6
                    // takes about 4.2 s.
                    if (realAdaptation > DarkVisionMod.Lag)
                    {
                        float gainPerSec = (1f / lagDuration);
                        float gain = gainPerSec * newDt;
                        float correction = Math.Min(realAdaptation - DarkVisionMod.Lag, gain);
                        DarkVisionMod.Lag += correction;
                    }
                    else
                    {
                        // A falling lag uses the same rate, but a mask speeds it up to a full drop
                        // in 2 s. The Max below keeps it from going under the target.
                        float lossDuration = hasNightVisionMask ? 2f : lagDuration;
                        float lossPerSec = 1f / lossDuration;
                        float loss = lossPerSec * newDt;

                        DarkVisionMod.Lag -= loss;
                        DarkVisionMod.Lag = Math.Max(DarkVisionMod.Lag, realAdaptation);
                    }
                }

                // Debug Logs
                if (debugSystem.ShouldLogDebug(currentTime))
                {
                    // Logging is throttled by the debug system's own timing check on the current
                    // time.
                    debugSystem.LogDebugInfo(adaptationSystem);
                }
            }
            catch (Exception e)
            {
                // Errors are logged on every tick they occur, and the tick listener stays
                // registered.
                capi.Logger.Error($"[DarkVision] Error in OnClientTick: {e.Message}");
            }
        }

        public override void Dispose()
        {
            try
            {
                // The renderer is released before the patches are removed. The null checks let
                // both calls run even after a failed startup.
                renderer?.Dispose();
                harmony?.UnpatchAll("com.darkvision.mod");
            }
            catch (Exception e)
            {
                capi?.Logger.Error($"[DarkVision] Error during cleanup: {e.Message}");
            }

            base.Dispose();
        }
    }
}
