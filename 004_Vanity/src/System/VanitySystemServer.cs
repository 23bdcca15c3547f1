/*
 * Server-side relay of visibility configs. It loads the mask of hideable gear types, applies it to
 * each incoming player config, stores the result by UID and forwards it to the other players. A
 * player who starts playing receives the mask first, then the stored configs of everyone else
 * online.
 */
using System.Collections.Generic;
using Vanity.Net;
using Vanity.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Vanity.System
{
    public class VanitySystemServer
    {
        readonly ICoreServerAPI api;
        readonly VanityConfig serverConfig;
        readonly IServerNetworkChannel channel;

        readonly Dictionary<string, VanityConfig> playerConfigs = new();

		public VanitySystemServer(ICoreServerAPI api)
        {
            this.api = api;
            serverConfig = VanityConfig.FromFile(api, "Vanity-Server.json");

            channel = api.Network.RegisterChannel(VanitySystem.ModId)
                .RegisterMessageType<PlayerVanityConfigPacket>()
                .RegisterMessageType<PlayerVanityConfigEntryPacket>()
                .RegisterMessageType<ServerVanityConfigPacket>()
                .SetMessageHandler<PlayerVanityConfigPacket>(HandlePlayerVanityConfigPacket)
                .SetMessageHandler<PlayerVanityConfigEntryPacket>(HandlePlayerVanityConfigEntryPacket);

            api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        }

        /// <summary>
        /// Only players who have already sent a config are included, and the joining player's own
        /// entry is skipped.
        /// </summary>
        void OnPlayerNowPlaying(IServerPlayer player)
        {
            channel.SendPacket(new ServerVanityConfigPacket
            {
                Config = serverConfig
            }, player);

            string playerUID = player.PlayerUID;

            foreach (IPlayer other in api.World.AllOnlinePlayers)
            {
                string otherUID = other.PlayerUID;

                if (otherUID != playerUID &&
                    playerConfigs.TryGetValue(otherUID, out VanityConfig config))
                {
                    channel.SendPacket(new PlayerVanityConfigPacket()
                    {
                        PlayerUID = otherUID,
                        Config = config
                    }, player);
                }
            }
        }

        void HandlePlayerVanityConfigPacket(IServerPlayer player, PlayerVanityConfigPacket packet)
        {
            string playerUID = player.PlayerUID;
            VanityConfig config = packet.Config;

            // Masking before storing means later players receive configs in which forbidden types
            // are already visible. For example, a type the player hid but the mask disallows
            // arrives as visible.
            config.ApplyMask(serverConfig);
            playerConfigs[playerUID] = config;

            // The sender is left out, since its own client applies the mask in ShouldRenderGear.
            channel.BroadcastPacket(new PlayerVanityConfigPacket
            {
                PlayerUID = playerUID,
                Config = config
            }, player);
        }

        void HandlePlayerVanityConfigEntryPacket(IServerPlayer player, PlayerVanityConfigEntryPacket packet)
        {
            EnumGearType gearType = packet.GearType;

            // A change to a type the mask forbids hiding is dropped, which keeps the stored config
            // masked. Entries from players with no stored config are dropped too.
            if (!serverConfig.IsGearVisible(gearType))
                return;

            string playerUID = player.PlayerUID;
            bool visible = packet.Visible;

            if (playerConfigs.TryGetValue(playerUID, out VanityConfig config) &&
                config.SetGearVisible(gearType, visible))
            {
                channel.BroadcastPacket(new PlayerVanityConfigEntryPacket
                {
                    PlayerUID = playerUID,
                    GearType = gearType,
                    Visible = visible
                }, player);
            }
        }
    }
}
