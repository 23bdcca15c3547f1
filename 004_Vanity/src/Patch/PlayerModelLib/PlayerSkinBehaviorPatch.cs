/*
 * Hooks two rendering paths so that gear a player chose to hide is left out of their model. A
 * Harmony transpiler rewrites PlayerModelLib's PlayerSkinBehavior.RemoveHiddenElements: it adds a
 * slot-index local and a visibility check that can branch past part of the loop body. An event
 * handler on WearablesTesselatorBehavior skips the tessellation of hidden slots. Both paths ask
 * VanitySystem.Client.ShouldRenderGear.
 */
using HarmonyLib;
using PlayerModelLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vanity.Patch.PlayerModelLib;

static class PlayerSkinBehaviorPatch
{
    public static void Apply(Harmony harmony)
    {
        // The type is looked up by name and only a transpiler is applied; prefix, postfix and
        // finalizer are null.
        harmony.Patch(
            AccessTools.TypeByName("PlayerModelLib.PlayerSkinBehavior").Method(nameof(RemoveHiddenElements)),
            null, null, new(RemoveHiddenElements), null
        );
    }

    static IEnumerable<CodeInstruction> RemoveHiddenElements(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var list = new List<CodeInstruction>();
        // A new int local that the inserted instructions use to track the slot index across loop
        // iterations.
        int slotIdx = generator.DeclareLocal(typeof(int)).LocalIndex;
        var gotoLabel = generator.DefineLabel();

        int ldloc1Count = 0, ldloc3Count = 0, ldlocS4Count = 0;

        foreach (var ci in instructions)
        {
            // The counters use post-increment, so "== 1" matches the second ldloc.1 and "== 0"
            // matches the first ldloc.s 4. Each insertion is added before the matched instruction,
            // because list.Add(ci) runs after it.
            if (ci.opcode == OpCodes.Ldloc_1 && ldloc1Count++ == 1)
            {
                list.AddRange(VanityPatch.InitializeLocalInt(slotIdx));
            }
            else if (VanityPatch.IsLdloc_S(ci, 4) && ldlocS4Count++ == 0)
            {
                list.AddRange(VanityPatch.ShouldRenderGear_IncrementSlotIndex(slotIdx, gotoLabel));
            }
            else if (ci.opcode == OpCodes.Ldloc_3 && ldloc3Count++ == 1)
            {
                // The branch target sits on the second ldloc.3, so the check inserted at ldloc.s 4
                // can jump there.
                ci.labels.Add(gotoLabel);
            }

            list.Add(ci);
        }

        return list.AsEnumerable();
    }
}

static class WearablesTesselatorBehaviorPatch
{
    public static void Apply()
    {
        WearablesTesselatorBehavior.BeforeWearableTesselated += BeforeWearableTesselated;
    }

    static void BeforeWearableTesselated(WearablesTesselatorBehavior behavior, IInventory inventory, ref ItemSlot slot, ref Shape entityShape, ref string[] willDeleteElements, ref bool skipSlot)
    {
        // Backpack slots are checked as the Back gear type and return early, so they never go
        // through the slot-id lookup.
        if (slot is ItemSlotBackpack)
        {
            if (!VanitySystem.Client.ShouldRenderGear(behavior.entity, Util.EnumGearType.Back))
            {
                skipSlot = true;
            }
            return;
        }

        // Other slots are checked by their index in the inventory. skipSlot is only ever set to
        // true, so a skip already set by another handler stays in place.
        int slotId = inventory.GetSlotId(slot);
        if (!VanitySystem.Client.ShouldRenderGear(behavior.entity, slotId))
        {
            skipSlot = true;
        }
    }
}
