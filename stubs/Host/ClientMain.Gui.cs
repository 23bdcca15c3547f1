// The game's stand-in (see README): a client's GUI: its open dialogs, and the mouse and keyboard the
// host works them with (list the open dialogs' elements, click a point or an element, turn the wheel,
// press a key).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Client.NoObf
{
    public partial class GuiAPI : IGuiAPI
    {
        readonly ICoreClientAPI capi;

        public GuiAPI(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public List<GuiDialog> OpenedGuis { get; } = [];

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(capi, bounds, dialogName);
    }

    public partial class ClientCoreAPI
    {
        GuiAPI gui;
        public IGuiAPI Gui => gui ??= new GuiAPI(this);
    }

    public partial class ClientMain
    {
        /// <summary>The elements of the open dialogs, numbered in the order the list shows them.</summary>
        public List<GuiElement> OpenDialogElements() =>
            ClientApi.Gui.OpenedGuis.SelectMany(dialog => dialog.Composers.Values).SelectMany(composer => composer.Elements.SelectMany(element => element.WithChildren())).ToList();

        /// <summary>One line per open dialog, then one per element: its number, what it is and where.</summary>
        public List<string> ListDialogs()
        {
            List<string> lines = [];
            List<GuiElement> elements = OpenDialogElements();
            foreach (GuiDialog dialog in ClientApi.Gui.OpenedGuis)
                foreach (GuiComposer composer in dialog.Composers.Values)
                {
                    lines.Add($"Dialog {composer.DialogName} ({dialog.GetType().Name}) {composer.Bounds}");
                    lines.AddRange(composer.Elements.SelectMany(element => element.WithChildren()).Select(element => $"  #{elements.IndexOf(element)} {element}"));
                }
            if (lines.Count == 0) lines.Add("No dialog is open.");
            return lines;
        }

        /// <summary>A left click at a screen point: the most recently opened dialog under it takes it first.</summary>
        public bool ClickAt(int x, int y)
        {
            ClientApi.Activate();
            MouseEvent mouse = new(x, y);
            foreach (GuiDialog dialog in Enumerable.Reverse(ClientApi.Gui.OpenedGuis.ToList()))
            {
                if (!dialog.Composers.Values.Any(composer => composer.Bounds.PointInside(x, y))) continue;
                dialog.OnMouseDown(mouse);
                if (mouse.Handled) break;
            }
            // The button goes up again: elements that act on a completed click (buttons) act now.
            MouseEvent up = new(x, y);
            foreach (GuiDialog dialog in Enumerable.Reverse(ClientApi.Gui.OpenedGuis.ToList())) dialog.OnMouseUp(up);
            Game.Pump();
            return mouse.Handled || up.Handled;
        }

        /// <summary>The mouse moves to a screen point and its wheel turns (negative scrolls down): the most recently
        /// opened dialog takes it first.</summary>
        public bool MouseWheel(int x, int y, int delta)
        {
            ClientApi.Activate();
            Input.MouseX = x;
            Input.MouseY = y;
            MouseWheelEventArgs args = new() { delta = delta, deltaPrecise = delta };
            foreach (GuiDialog dialog in Enumerable.Reverse(ClientApi.Gui.OpenedGuis.ToList()))
            {
                dialog.OnMouseWheel(args);
                if (args.IsHandled) break;
            }
            Game.Pump();
            return args.IsHandled;
        }

        /// <summary>A left click on the middle of the element with that number in ListDialogs.</summary>
        public bool ClickElement(int number)
        {
            ElementBounds bounds = OpenDialogElements()[number].Bounds;
            return ClickAt((int)(bounds.renderX + bounds.OuterWidth / 2), (int)(bounds.renderY + bounds.OuterHeight / 2));
        }

        /// <summary>How this client builds a player's shape: its elements as a tree, and the skin's layers.</summary>
        public List<string> DescribePlayer(string playerName)
        {
            EntityPlayer entity = players.First(p => p.PlayerName == playerName).Entity;
            List<string> lines = [$"{playerName} as {player.PlayerName} sees them:"];
            Describe(entity.TesselatedShape.Elements, "  ", lines);
            if (entity.GetBehavior<EntityBehaviorTexturedClothing>() is { } skin) lines.Add("  skin: " + string.Join(", ", skin.SkinTextureLayers));
            return lines;
        }

        static void Describe(ShapeElement[] elements, string indent, List<string> lines)
        {
            foreach (ShapeElement element in elements)
            {
                lines.Add(indent + element.Name);
                Describe(element.Children, indent + "  ", lines);
            }
        }

        public void OpenCharacterDialog()
        {
            ClientApi.Activate();
            new GuiDialogCreateCharacter(ClientApi).TryOpen();
            Game.Pump();
        }

        /// <summary>A key goes to the most recently opened dialog first, then to the hotkeys mapped to it until
        /// one handler handles it.</summary>
        public bool KeyDown(GlKeys key, bool ctrl = false, bool alt = false, bool shift = false)
        {
            ClientApi.Activate();
            KeyEvent args = new() { KeyCode = (int)key, CtrlPressed = ctrl, AltPressed = alt, ShiftPressed = shift };
            foreach (GuiDialog dialog in Enumerable.Reverse(ClientApi.Gui.OpenedGuis.ToList()))
            {
                dialog.OnKeyDown(args);
                if (args.Handled) break;
            }
            foreach (var hk in Input.HotKeys.Values.ToList())
            {
                if (args.Handled) break;
                var m = hk.CurrentMapping;
                args.Handled = m.KeyCode == (int)key && m.Ctrl == ctrl && m.Alt == alt && m.Shift == shift && hk.Handler != null && hk.Handler(m);
            }
            Game.Pump();
            return args.Handled;
        }
    }
}
