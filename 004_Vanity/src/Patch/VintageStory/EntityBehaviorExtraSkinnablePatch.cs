/*
 * Transpiles EntityBehaviorExtraSkinnable.OnTesselation with the same slot-counter scheme. A new
 * int local is zeroed before the second ldloc.2. The check with post-increment is inserted before
 * the first ldloc.s of local 11, and the skip label goes on the second ldloc.s of local 10. These
 * positions are tied to the game method's IL and its local numbering.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Vanity.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace Vanity.Patch.VintageStory
{
    [HarmonyPatch(typeof(EntityBehaviorExtraSkinnable))]
    internal static class EntityBehaviorExtraSkinnablePatch
    {
        [HarmonyTranspiler]
        [HarmonyPatch(nameof(EntityBehaviorExtraSkinnable.OnTesselation))]
        static IEnumerable<CodeInstruction> OnTesselation(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> list = [];
            int slotIndex = generator.DeclareLocal(typeof(int)).LocalIndex;
            Label failCondition = generator.DefineLabel();

            int ldloc2Count = 0;
            int ldlocS10Count = 0;
            int ldlocS11Count = 0;

            foreach (CodeInstruction instruction in instructions)
			{
				// Load slotIndex right before loop
				if (instruction.opcode == OpCodes.Ldloc_2 && ldloc2Count++ == 1)
				{
					list.AddRange(VanityPatch.InitializeLocalInt(slotIndex));
				}
				// Check ShouldRenderGear at start of loop
				else if (VanityPatch.IsLdloc_S(instruction, 11) && ldlocS11Count++ == 0)
				{
					// The counter is read and advanced in one step, so each pass of the loop
					// checks the next slot.
					list.AddRange(VanityPatch.ShouldRenderGear_IncrementSlotIndex(slotIndex, failCondition));
				}
				// Jump past loop if fail condition is met
				else if (VanityPatch.IsLdloc_S(instruction, 10) && ldlocS10Count++ == 1)
				{
					// The label must sit on an existing instruction, so a failed check branches
					// straight to it.
					instruction.labels.Add(failCondition);
				}

				list.Add(instruction);
			}

			return list.AsEnumerable();
        }
    }
}
