/*
 * Re-bakes directional sun around doors and trapdoors on the client, calling DoorBlockers.KickDoor
 * or KickTrapdoor whenever their open state flips, they are placed, or their block is removed. The
 * ToggleDoorState and FromTreeAttributes patches pair a prefix that stores Opened in Harmony's
 * __state with a postfix that kicks only if Opened differs afterwards, so syncs that repeat the
 * same state do nothing. Placement always kicks. Removal kicks from a prefix on
 * Block.OnBlockRemoved, before the original runs, so the block entity can still be looked up.
 * Every path first checks the gate and the side.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using IxviBex.Core;
using IxviBex.Features.BlockLight.Rays;

namespace IxviBex.Features.BlockLight.Patches;

internal static class DoorRelight
{
    /// <summary>
    /// True when the directional sun gate is off or the API is not a client-side API; the property
    /// pattern also fails on null, so a behaviour without an Api counts as inactive.
    /// </summary>
    internal static bool Inactive(ICoreAPI api)
        => !BlockLightGates.DirectionalSun || api is not { Side: EnumAppSide.Client };
}

[HarmonyPatch(typeof(BEBehaviorDoor))]
[EngineBinding(ModFeature.BlockLightDoors)]
internal static class DoorStatePatches
{
    // stash-and-kick in every door path,
    // state attr only rides syncs so FromTreeAttributes has its own check
    [HarmonyPrefix, HarmonyPatch(nameof(BEBehaviorDoor.ToggleDoorState))]
    private static void TogglePrefix(BEBehaviorDoor __instance, out bool __state) => __state = __instance.Opened;

    [HarmonyPostfix, HarmonyPatch(nameof(BEBehaviorDoor.ToggleDoorState))]
    private static void TogglePostfix(BEBehaviorDoor __instance, bool __state) => KickIfMoved(__instance, __state);

    [HarmonyPrefix, HarmonyPatch(nameof(BEBehaviorDoor.FromTreeAttributes))]
    private static void FromTreePrefix(BEBehaviorDoor __instance, out bool __state) => __state = __instance.Opened;

    [HarmonyPostfix, HarmonyPatch(nameof(BEBehaviorDoor.FromTreeAttributes))]
    private static void FromTreePostfix(BEBehaviorDoor __instance, bool __state) => KickIfMoved(__instance, __state);

    // fresh block events would kick too at init, placement is the actual add
    [HarmonyPostfix, HarmonyPatch(nameof(BEBehaviorDoor.OnBlockPlaced))]
    private static void PlacedPostfix(BEBehaviorDoor __instance)
    {
        if (!DoorRelight.Inactive(__instance.Api)) DoorBlockers.KickDoor(__instance);
    }

    /// <summary>
    /// Compares the Opened value captured by the prefix with the value after the original ran; only
    /// a change from open to closed or back triggers a kick.
    /// </summary>
    private static void KickIfMoved(BEBehaviorDoor door, bool wasOpened)
    {
        if (!DoorRelight.Inactive(door.Api) && wasOpened != door.Opened) DoorBlockers.KickDoor(door);
    }
}

[HarmonyPatch(typeof(BEBehaviorTrapDoor))]
[EngineBinding(ModFeature.BlockLightDoors)]
internal static class TrapdoorStatePatches
{
    [HarmonyPrefix, HarmonyPatch(nameof(BEBehaviorTrapDoor.ToggleDoorState))]
    private static void TogglePrefix(BEBehaviorTrapDoor __instance, out bool __state) => __state = __instance.Opened;

    [HarmonyPostfix, HarmonyPatch(nameof(BEBehaviorTrapDoor.ToggleDoorState))]
    private static void TogglePostfix(BEBehaviorTrapDoor __instance, bool __state) => KickIfMoved(__instance, __state);

    [HarmonyPrefix, HarmonyPatch(nameof(BEBehaviorTrapDoor.FromTreeAttributes))]
    private static void FromTreePrefix(BEBehaviorTrapDoor __instance, out bool __state) => __state = __instance.Opened;

    [HarmonyPostfix, HarmonyPatch(nameof(BEBehaviorTrapDoor.FromTreeAttributes))]
    private static void FromTreePostfix(BEBehaviorTrapDoor __instance, bool __state) => KickIfMoved(__instance, __state);

    [HarmonyPostfix, HarmonyPatch(nameof(BEBehaviorTrapDoor.OnBlockPlaced))]
    private static void PlacedPostfix(BEBehaviorTrapDoor __instance)
    {
        if (!DoorRelight.Inactive(__instance.Api)) DoorBlockers.KickTrapdoor(__instance);
    }

    /// <summary>
    /// Same rule as the door version: a kick happens only when the prefix and postfix Opened values
    /// differ.
    /// </summary>
    private static void KickIfMoved(BEBehaviorTrapDoor trapdoor, bool wasOpened)
    {
        if (!DoorRelight.Inactive(trapdoor.Api) && wasOpened != trapdoor.Opened)
            DoorBlockers.KickTrapdoor(trapdoor);
    }
}

// broken/picked doors never reach a block entity kick, blockers has to drop before the entity goes
[HarmonyPatch(typeof(Block), nameof(Block.OnBlockRemoved))]
[EngineBinding(ModFeature.BlockLightDoors)]
internal static class DoorRemovePatch
{
    private static void Prefix(Block __instance, IWorldAccessor world, BlockPos pos)
    {
        // Returns at once when the gate is off or the world is not the client, before any block
        // entity lookup.
        if (!BlockLightGates.DirectionalSun || world.Side != EnumAppSide.Client) return;
        try
        {
            // The block-level behaviour picks the kick; a missing block entity or behaviour hands
            // null to KickDoor or KickTrapdoor, and a block with neither behaviour does nothing.
            if (__instance.GetBehavior<BlockBehaviorDoor>() != null)
                DoorBlockers.KickDoor(world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDoor>());
            else if (__instance.GetBehavior<BlockBehaviorTrapDoor>() != null)
                DoorBlockers.KickTrapdoor(world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorTrapDoor>());
        }
        catch (Exception e) { EngineCompat.Failed(ModFeature.BlockLightDoors, e); }
    }
}
