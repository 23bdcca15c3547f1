/*
 * Client-side state that decides whether a player's gear is drawn. It keeps each known player's
 * config by UID, plus the server's mask of hideable types. The local player's entry is the same
 * object as the locally stored config. A local toggle is saved, sent to the server as a single
 * entry, and then rebuilds the player's shape. Packets from the server update the map and rebuild
 * the shape of the affected player.
 */
using System.Collections.Generic;
using Vanity.Gui;
using Vanity.Net;
using Vanity.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vanity.System
{
    public class VanitySystemClient
    {
        readonly ICoreClientAPI api;
        readonly VanitySlotConfig vanitySlots;
        readonly VanityConfig clientConfig;
        readonly GuiDialogVanityOptions dialog;
        readonly IClientNetworkChannel channel;

        /// <summary>
        /// Keyed by player UID. It is filled by the local player's own join and by packets about
        /// other players.
        /// </summary>
        readonly Dictionary<string, VanityConfig> playerConfigs = new();

        /// <summary>
        /// When true, the local player's own gear is always drawn, whatever the config says.
        /// </summary>
        public bool ForceRenderOwnGear { get; set; } = false;

        /// <summary>
        /// Starts with hiding disallowed for every type, so gear still renders until a mask
        /// arrives. Field initializers run before the constructor body, so the dialog receives this
        /// instance.
        /// </summary>
        VanityConfig serverConfig = new(false);

        public VanitySystemClient(ICoreClientAPI api)
        {
            this.api = api;

            vanitySlots = new(api, "config/vanityslots.json");
            clientConfig = VanityConfig.FromFile(api, "Vanity.json");
            dialog = new(api, clientConfig, serverConfig);

            channel = api.Network.RegisterChannel(VanitySystem.ModId)
                .RegisterMessageType<PlayerVanityConfigPacket>()
                .RegisterMessageType<PlayerVanityConfigEntryPacket>()
                .RegisterMessageType<ServerVanityConfigPacket>()
                .SetMessageHandler<PlayerVanityConfigPacket>(HandlePlayerVanityConfigPacket)
                .SetMessageHandler<PlayerVanityConfigEntryPacket>(HandlePlayerVanityConfigEntryPacket)
                .SetMessageHandler<ServerVanityConfigPacket>(HandleVanityServerConfigPacket);

            api.Event.PlayerJoin += OnPlayerJoin;
        }

        /// <summary>
        /// A slot with no gear type mapping is always rendered.
        /// </summary>
        public bool ShouldRenderGear(Entity entity, int slotIndex) =>
            !vanitySlots.TryGetGearType(slotIndex, out EnumGearType type) || ShouldRenderGear(entity, type);

        /// <summary>
        /// Gear is hidden only when the player's config hides the type and the mask allows hiding
        /// it. Non-player entities, and players with no known config, render everything.
        /// </summary>
        public bool ShouldRenderGear(Entity entity, EnumGearType type)
        {
            if (entity is EntityPlayer player &&
                (player.PlayerUID != api.World.Player.PlayerUID || !ForceRenderOwnGear))
            {
                if (playerConfigs.TryGetValue(player.PlayerUID, out VanityConfig config) &&
                    !config.IsGearVisible(type))
                {
                    // A mask value of true means hiding is allowed and yields false, so the gear
                    // is not drawn. A mask value of false yields true. A null mask yields false.
                    return serverConfig?.IsGearVisible(type) == false;
                }
            }

            return true;
        }

        /// <summary>
        /// Does nothing unless the flag really changes. Because the local player's playerConfigs
        /// entry is clientConfig itself, ShouldRenderGear sees the new value at once.
        /// </summary>
        public void SetGearVisible(EnumGearType type, bool visible)
        {
            if (!clientConfig.SetGearVisible(type, visible))
                return;

            clientConfig.Store();

            if (channel.Connected)
                channel.SendPacket(new PlayerVanityConfigEntryPacket
                {
                    GearType = type,
                    Visible = visible
                });

            MarkShapeModified(api.World.Player);
        }

        void OnPlayerJoin(IClientPlayer player)
        {
            if (player.PlayerUID != api.World.Player.PlayerUID)
                return;

            // Stores the object itself rather than a copy, so later SetGearVisible calls update
            // this entry.
            playerConfigs[player.PlayerUID] = clientConfig;

            if (channel.Connected)
            {
                channel.SendPacket(new PlayerVanityConfigPacket
                {
                    Config = clientConfig
                });
            }
            else
            {
                // With the channel not connected, a notice is shown and every gear type becomes
                // hideable locally.
                api.ShowChatMessage(VanitySystem.GetLang("servermissingvanity"));
                serverConfig = new(true);
                dialog.SetServerConfig(serverConfig);
            }
        }

        void HandleVanityServerConfigPacket(ServerVanityConfigPacket packet)
        {
            serverConfig = packet.Config;
            dialog.SetServerConfig(serverConfig);
        }

        void HandlePlayerVanityConfigPacket(PlayerVanityConfigPacket packet)
        {
            string playerUID = packet.PlayerUID;
            playerConfigs[playerUID] = packet.Config;
            MarkShapeModified(playerUID);
        }

        void HandlePlayerVanityConfigEntryPacket(PlayerVanityConfigEntryPacket packet)
        {
            string playerUID = packet.PlayerUID;

            // Entries for a player whose full config has not arrived are dropped. A redraw happens
            // only on an actual change.
            if (playerConfigs.TryGetValue(playerUID, out VanityConfig config) &&
                config.SetGearVisible(packet.GearType, packet.Visible))
                MarkShapeModified(playerUID);
        }

        void MarkShapeModified(string playerUID)
        {
            // The UID may match no player known here, and the player's entity may be null; either
            // case skips the rebuild.
            IPlayer player = api.World.PlayerByUid(playerUID);

            if (player != null)
                MarkShapeModified(player);
        }

        static void MarkShapeModified(IPlayer player) => player.Entity?.MarkShapeModified();
    }
}
