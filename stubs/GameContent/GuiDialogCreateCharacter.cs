// The game's stand-in (see README): the character dialog, where a player looks at their own character
// as it is dressed. Opening it rebuilds the player's shape for the preview; closing it rebuilds it again.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public partial class GuiDialogCreateCharacter : GuiDialog
    {
        public GuiDialogCreateCharacter(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;

        public override void OnGuiOpened()
        {
            EntityPlayer player = capi.World.Player.Entity;
            player.MarkShapeModified();

            SingleComposer = capi.Gui.CreateCompo("createcharacter", ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar("Create character", () => TryClose())
                .BeginChildElements(ElementStdBounds.DialogBackground())
                .AddStaticText(string.Join(", ", player.TesselatedShape.ElementNames()), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, GuiStyle.TitleBarHeight, 400, 30))
                .EndChildElements()
                .Compose();
        }

        public override void OnGuiClosed()
        {
            capi.World.Player.Entity.MarkShapeModified();
        }
    }
}
