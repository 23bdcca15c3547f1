/*
 * Keeps a YAML config file in the mod config folder and sends its settings to players. If the file
 * is missing, the default is copied from an embedded resource; the file is then parsed and
 * validated. LoadServerConfig sets the shared fields serverConfig, enforceServerConfig and
 * lastConfigWriteTime. A one-second tick listener checks the file's write time at most every two
 * seconds and reloads it when the file is newer. When the enforcement flag flips, a ReloadRequest
 * goes out first; a ConfigSync always goes to every online player after that. Joining players
 * receive the current ConfigSync.
 */
using System;
using System.IO;
using System.Reflection;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace DarkVision
{
    /// <summary>
    /// A network message on the reload channel. ForceReload is protobuf field 1 and is always sent
    /// as true here.
    /// </summary>
    [ProtoContract]
    public class ReloadRequest
    {
        [ProtoMember(1)]
        public bool ForceReload { get; set; }
    }
    /// <summary>
    /// Server-side mod system for distributing configuration to clients
    /// Only loaded on servers (EnumAppSide.Server)
    /// </summary>
    public class DarkVisionServerMod : ModSystem
    {
        private ICoreServerAPI sapi;

        // Config file constants
        private const string CONFIG_FILENAME = "darkvision.yaml";
        private const string CONFIG_RESOURCE = "darkvision.assets.darkvision.config.darkvision-default.yaml";

        // Config reload check interval (in milliseconds)
        private const long CONFIG_CHECK_INTERVAL = 2000; // Check every 2 seconds
        private long lastConfigCheckMs = 0;
        private DateTime lastConfigWriteTime = DateTime.MinValue;

        // Server config tracking
        private DarkVisionConfig serverConfig;
        private bool enforceServerConfig;
        private bool lastEnforcementState = true;

        // Network channel name for config distribution
        private const string SERVER_CHANNEL = "darkvision:config";
        private const string RELOAD_CHANNEL = "darkvision:reload";

        /// <summary>
        /// Returning true only for the server side keeps this system off pure clients.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            sapi = api;

            // Load server config
            serverConfig = LoadServerConfig();

            // Initialize lastEnforcementState to current value to prevent false trigger on first check
            lastEnforcementState = enforceServerConfig;

            // Register network channel for sending config to clients
            sapi.Network.RegisterChannel(SERVER_CHANNEL)
                .RegisterMessageType<ConfigSync>();

            sapi.Network.RegisterChannel(RELOAD_CHANNEL)
                .RegisterMessageType<ReloadRequest>();

            // Subscribe to player joined event
            sapi.Event.PlayerJoin += OnPlayerJoin;

            // Register server tick listener to check for config changes
            sapi.Event.RegisterGameTickListener(OnServerTick, 1000);
        }

        /// <summary>
        /// Server tick handler to check for config file changes
        /// </summary>
        private void OnServerTick(float dt)
        {
            // Check for config changes every 2 seconds
            if (sapi.World.ElapsedMilliseconds - lastConfigCheckMs <= CONFIG_CHECK_INTERVAL)
            {
                return;
            }

            lastConfigCheckMs = sapi.World.ElapsedMilliseconds;
            try
            {
                var configPath = Path.Combine(GamePaths.ModConfig, CONFIG_FILENAME);

                if (File.Exists(configPath))
                {
                    var fileWriteTime = File.GetLastWriteTime(configPath);

                    // Only a write time later than the one stored at the last successful load
                    // counts as a change. A failed parse leaves the stored time unchanged, so the
                    // file is tried again at each check until it parses.
                    if (fileWriteTime > this.lastConfigWriteTime)
                    {
                        // Store old enforcement state to detect transition
                        var wasEnforcing = enforceServerConfig;

                        serverConfig = LoadServerConfig();

                        // Broadcast if enforcement state changed
                        if (wasEnforcing != enforceServerConfig)
                        {
                            BroadcastReloadRequest();
                        }

                        // Always broadcast config changes (even if enforcement state didn't change)
                        BroadcastConfigToAllPlayers();
                    }
                }
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[DarkVision Server] Error checking config reload: " + ex.Message);
            }
        }
        /// <summary>
        /// Loads the server-side configuration
        /// </summary>
        private DarkVisionConfig LoadServerConfig()
        {
            // Migrate legacy config to the current schema before loading.
            new ConfigMigration(sapi.Logger).MigrateConfigIfNeeded();

            var configPath = Path.Combine(GamePaths.ModConfig, CONFIG_FILENAME);

            // Create default config if it doesn't exist
            if (!File.Exists(configPath))
            {
                CreateDefaultConfig();
            }

            // Load config from file
            if (File.Exists(configPath))
            {
                try
                {
                    var config = ConfigYaml.Parse(File.ReadAllText(configPath));
                    ConfigValidator.Validate(config);
                    enforceServerConfig = config.EnforceServerConfig;
                    this.lastConfigWriteTime = File.GetLastWriteTime(configPath);
                    return config;
                }
                catch (Exception ex)
                {
                    sapi.Logger.Error("[DarkVision Server] Failed to load config: " + ex.Message);
                }
            }

            // Default to enforcing if config loading fails
            enforceServerConfig = true;
            return new DarkVisionConfig();
        }

        /// <summary>
        /// Creates the default configuration file from the embedded resource.
        /// </summary>
        private void CreateDefaultConfig()
        {
            const string LogPrefix = "[DarkVision Server]";
            try
            {
                System.IO.Directory.CreateDirectory(GamePaths.ModConfig);

                var destPath = System.IO.Path.Combine(GamePaths.ModConfig, CONFIG_FILENAME);

                // Returns early rather than overwrite a file that already exists.
                if (File.Exists(destPath))
                {
                    return;
                }

                using (Stream stream = ConfigTemplate.GetEmbeddedStream(System.Reflection.Assembly.GetExecutingAssembly(), CONFIG_RESOURCE))
                {
                    if (stream == null)
                    {
                        sapi.Logger.Error($"{LogPrefix} Embedded resource not found: {CONFIG_RESOURCE}");
                        return;
                    }

                    using (var fileStream = File.Create(destPath))
                    {
                        stream.CopyTo(fileStream);
                    }
                    // Records the write time of the file just created, so it does not look newer
                    // than the stored time at the next tick check.
                    this.lastConfigWriteTime = File.GetLastWriteTime(destPath);
                    sapi.Logger.Notification($"{LogPrefix} Created default config: {destPath}");
                }
            }
            catch (Exception ex)
            {
                sapi.Logger.Error($"{LogPrefix} Failed to create default config: {ex}");
            }
        }

        private void OnPlayerJoin(IServerPlayer byPlayer)
        {
            // Send config to newly joined player
            SendConfigToPlayer(byPlayer);
        }

        /// <summary>
        /// Sends the server config to a specific player
        /// </summary>
        private void SendConfigToPlayer(IServerPlayer byPlayer)
        {
            // Sends whatever is loaded at that moment, including the fallback defaults after a
            // failed load.
            var msg = new ConfigSync(serverConfig, enforceServerConfig);
            sapi.Network.GetChannel(SERVER_CHANNEL).SendPacket(msg, byPlayer);
        }

        /// <summary>
        /// Broadcasts config to all connected players (used when config is reloaded)
        /// </summary>
        private void BroadcastConfigToAllPlayers()
        {
            var msg = new ConfigSync(serverConfig, enforceServerConfig);
            foreach (var player in sapi.World.AllOnlinePlayers)
            {
                // Only server-side player objects can be addressed by SendPacket, so other entries
                // are skipped.
                if (player is IServerPlayer splayer)
                {
                    sapi.Network.GetChannel(SERVER_CHANNEL).SendPacket(msg, splayer);
                }
            }
        }

        private void BroadcastReloadRequest()
        {
            var msg = new ReloadRequest { ForceReload = true };
            foreach (var player in sapi.World.AllOnlinePlayers)
            {
                if (player is IServerPlayer splayer)
                {
                    sapi.Network.GetChannel(RELOAD_CHANNEL).SendPacket(msg, splayer);
                }
            }
        }

        public override void Dispose()
        {
            if (sapi != null)
            {
                // The null check covers a Dispose that runs before StartServerSide has set sapi.
                sapi.Event.PlayerJoin -= OnPlayerJoin;
            }
            base.Dispose();
        }
    }
}
