/*
 * Makes the player's own gear always render while the character creation dialog is open. A prefix
 * sets a client flag before the dialog opens, and another prefix clears it before the dialog
 * closes.
 */
using HarmonyLib;
using Vintagestory.GameContent;

namespace Vanity.Patch.VintageStory;

[HarmonyPatch(typeof(GuiDialogCreateCharacter))]
static class GuiDialogCreateCharacterPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(GuiDialogCreateCharacter.OnGuiOpened))]
    static void OnGuiOpened()
    {
        VanitySystem.Client.ForceRenderOwnGear = true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(GuiDialogCreateCharacter.OnGuiClosed))]
    static void OnGuiClosed()
    {
        VanitySystem.Client.ForceRenderOwnGear = false;
    }
}
