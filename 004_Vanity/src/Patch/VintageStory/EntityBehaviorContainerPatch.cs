/*
 * Transpiles EntityBehaviorContainer.addGearToShape so each gear slot in its loop is checked
 * before it is added. It declares a new int local as a slot counter and zeroes it before the loop.
 * The check with post-increment goes at the loop start, and the jump target gets a label.
 * Positions are found by counting occurrences of ldloc.0, ldloc.3 and ldloc.2, so they depend on
 * the exact IL layout of the game method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Vanity.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vanity.Patch.VintageStory
{
    [HarmonyPatch(typeof(EntityBehaviorContainer))]
    static class EntityBehaviorContainerPatch
    {
        [HarmonyTranspiler]
        [HarmonyPatch(nameof(EntityBehaviorContainer.addGearToShape), [typeof(Shape), typeof(string), typeof(bool), typeof(string[])],
            [ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Ref])]
        static IEnumerable<CodeInstruction> addGearToShape(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> list = [];
            // The counter is a newly declared local, so it does not share a slot with the method's
            // own variables.
            int slotIndex = generator.DeclareLocal(typeof(int)).LocalIndex;
            Label failCondition = generator.DefineLabel();

            // A counter rises only when its opcode matches, because && stops early. ldloc0Count++ == 2
            // is true on the third ldloc.0, and ldloc3Count++ == 0 on the first ldloc.3.
            int ldloc0Count = 0;
            int ldloc2Count = 0;
            int ldloc3Count = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                // Load slotIndex right before loop
                if (instruction.opcode == OpCodes.Ldloc_0 && ldloc0Count++ == 2)
                {
                    list.AddRange(VanityPatch.InitializeLocalInt(slotIndex));
                }
                // Check ShouldRenderGear at start of loop & increment slot index
                else if (instruction.opcode == OpCodes.Ldloc_3 && ldloc3Count++ == 0)
                {
                    list.AddRange(VanityPatch.ShouldRenderGear_IncrementSlotIndex(slotIndex, failCondition));
                }
                // Jump past loop if fail condition is met
                else if (instruction.opcode == OpCodes.Ldloc_2 && ldloc2Count++ == 1)
                {
                    instruction.labels.Add(failCondition);
                }

                // Inserted fragments land just before the matched instruction, and every original
                // instruction is kept in order.
                list.Add(instruction);
            }

            return list.AsEnumerable();
        }
    }
}
