/*
 * Transpiles EntityBehaviorPlayerInventory.OnTesselation so its backpack drawing is skipped when
 * the back gear type is hidden for the entity. The check runs before any original instruction and
 * branches to the third ldarg.0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Vanity.Patch.VintageStory
{
    [HarmonyPatch(typeof(EntityBehaviorPlayerInventory))]
    internal static class EntityBehaviorPlayerInventoryPatch
    {
        [HarmonyTranspiler]
        [HarmonyPatch(nameof(EntityBehaviorPlayerInventory.OnTesselation), [typeof(Shape), typeof(string), typeof(bool), typeof(string[])],
            [ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Ref])]
        static IEnumerable<CodeInstruction> OnTesselation(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> list = [];
            // A single label suffices, since one check guards one skipped range.
            Label failCondition = generator.DefineLabel();

            // Need to inject early since shape gets replaced
            list.AddRange(VanityPatch.ShouldRenderBackpack(failCondition));

            int ldarg0Count = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                // Jump past backpack rendering if fail condition is met
                // New label method doesn't work across instructions, have to attach to existing instruction
                if (instruction.opcode == OpCodes.Ldarg_0 && ldarg0Count++ == 2)
				{
					// ldarg0Count++ == 2 selects the third ldarg.0. When the backpack is hidden, every
					// original instruction before it is skipped.
					instruction.labels.Add(failCondition);
				}

                list.Add(instruction);
            }

            return list.AsEnumerable();
        }
    }
}
