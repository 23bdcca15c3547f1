/*
 * Supplies the IL fragments that the transpilers splice into game rendering methods. Each fragment
 * loads the behavior's entity from argument 0 and asks the client system whether the gear should
 * be drawn. When it should not, the fragment branches to a label supplied by the caller, and the
 * caller attaches that label to the instruction where execution resumes.
 */
using System.Reflection.Emit;
using HarmonyLib;
using Vanity.Util;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace Vanity.Patch
{
    static class VanityPatch
    {
        /// <summary>
        /// Sets the given local to 0, so counting starts at the first slot.
        /// </summary>
        public static CodeInstruction[] InitializeLocalInt(int index) =>
        [
            new CodeInstruction(OpCodes.Ldc_I4_0),
            CodeInstruction.StoreLocal(index),
        ];
        /// <summary>
        /// slotIndex is the index of a local variable in the patched method, not a slot value; that
        /// local's current value is passed as the slot.
        /// </summary>
        public static CodeInstruction[] ShouldRenderGear(int slotIndex, Label failCondition) =>
        [
            CodeInstruction.LoadArgument(0),
            CodeInstruction.LoadField(typeof(EntityBehavior), nameof(EntityBehavior.entity)),
            CodeInstruction.LoadLocal(slotIndex),
            CodeInstruction.Call(() => _ShouldRenderGear(default, default)),
            new CodeInstruction(OpCodes.Brfalse_S, failCondition)
        ];

        /// <summary>
        /// Behaves like slotIndex++: it passes the current value and stores value + 1, so
        /// successive passes check slots 0, 1, 2. The increment happens before the branch, so a
        /// skipped slot still advances the counter.
        /// </summary>
        public static CodeInstruction[] ShouldRenderGear_IncrementSlotIndex(int slotIndex, Label failCondition) =>
        [
            CodeInstruction.LoadArgument(0),
            CodeInstruction.LoadField(typeof(EntityBehavior), nameof(EntityBehavior.entity)),
            CodeInstruction.LoadLocal(slotIndex),
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Ldc_I4_1),
            new CodeInstruction(OpCodes.Add),
            CodeInstruction.StoreLocal(slotIndex),
            CodeInstruction.Call(() => _ShouldRenderGear(default, default)),
            new CodeInstruction(OpCodes.Brfalse_S, failCondition)
        ];

        public static CodeInstruction[] ShouldRenderBackpack(Label failCondition) =>
        [
            CodeInstruction.LoadArgument(0),
            CodeInstruction.LoadField(typeof(EntityBehavior), nameof(EntityBehavior.entity)),
            CodeInstruction.Call(() => _ShouldRenderBackpack(default)),
            new CodeInstruction(OpCodes.Brfalse_S, failCondition)
        ];

        /// <summary>
        /// Both read VanitySystem.Client, which is created in StartClientSide before the patches
        /// are applied.
        /// </summary>
        static bool _ShouldRenderGear(Entity entity, int slotIndex) => VanitySystem.Client.ShouldRenderGear(entity, slotIndex);
        static bool _ShouldRenderBackpack(Entity entity) => VanitySystem.Client.ShouldRenderGear(entity, EnumGearType.Back);

        /// <summary>
        /// Matches only the short ldloc.s form whose operand is a LocalBuilder with the given
        /// index.
        /// </summary>
        public static bool IsLdloc_S(this CodeInstruction instruction, int index) =>
            instruction.opcode == OpCodes.Ldloc_S && ((LocalBuilder)instruction.operand).LocalIndex == index;
    }
}
