/*
 * Transpiles EntityBehaviorTexturedClothing.reloadSkin so a clothing item is checked before it is
 * drawn onto the skin. A check is inserted before the 26th ldarg.0, reading the slot from the
 * method's own local 5. The skip label goes on the second ldloc.s of local 4. Both positions
 * depend on the game method's IL.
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
    [HarmonyPatch(typeof(EntityBehaviorTexturedClothing))]
    static class EntityBehaviorTexturedClothingPatch
    {
        [HarmonyTranspiler]
        [HarmonyPatch(nameof(EntityBehaviorTexturedClothing.reloadSkin))]
        static IEnumerable<CodeInstruction> reloadSkin(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> list = [];
            Label failCondition = generator.DefineLabel();
            // This is the index of a local that reloadSkin already has; unlike the loop patches,
            // no new local is declared.
            const int slotIndex = 5;

            int ldarg0Count = 0;
            int ldlocS4Count = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                // After null check, check ShouldRenderGear
                if (instruction.opcode == OpCodes.Ldarg_0 && ldarg0Count++ == 25)
                {
                    // No increment is emitted, so the local's value is used as the method itself
                    // holds it.
                    list.AddRange(VanityPatch.ShouldRenderGear(slotIndex, failCondition));
                }
                // Jump past clothing rendering if fail condition is met
                // New label method doesn't work across instructions, have to attach to existing instruction
                else if (VanityPatch.IsLdloc_S(instruction, 4) && ldlocS4Count++ == 1)
				{
					// ldlocS4Count++ == 1 selects the second ldloc.s of local 4 as the place a failed
					// check resumes.
					instruction.labels.Add(failCondition);
				}

                list.Add(instruction);
            }

            return list.AsEnumerable();
        }
    }
}
