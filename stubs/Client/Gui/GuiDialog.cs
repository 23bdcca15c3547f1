// The game's stand-in (see README): a dialog window. It opens and closes (joining and leaving the
// client's list of open dialogs) and hands mouse and key events to its composers.
namespace Vintagestory.API.Client
{
    public abstract partial class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        protected bool opened;

        /// <summary>The dialog's composers by name.</summary>
        public Dictionary<string, GuiComposer> Composers = [];

        protected GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public GuiComposer SingleComposer
        {
            get => Composers.GetValueOrDefault("single");
            set
            {
                if (value == null) Composers.Remove("single");
                else Composers["single"] = value;
            }
        }

        /// <summary>The code of the hotkey that opens and closes this dialog.</summary>
        public abstract string ToggleKeyCombinationCode { get; }

        public virtual bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        public virtual void Toggle()
        {
            if (IsOpened()) TryClose();
            else TryOpen();
        }

        public virtual void OnGuiOpened() { }

        public virtual void OnGuiClosed() { }

        public virtual void OnMouseDown(MouseEvent args)
        {
            foreach (GuiComposer composer in Composers.Values.ToList())
            {
                composer.OnMouseDown(args);
                if (args.Handled) return;
            }
        }

        /// <summary>Escape closes the dialog when no element took the key.</summary>
        public virtual void OnKeyDown(KeyEvent args)
        {
            foreach (GuiComposer composer in Composers.Values.ToList())
            {
                composer.OnKeyDown(args);
                if (args.Handled) return;
            }
            if (args.KeyCode == (int)GlKeys.Escape && TryClose()) args.Handled = true;
        }

        public virtual void Dispose()
        {
            foreach (GuiComposer composer in Composers.Values) composer.Dispose();
        }
    }

    public partial interface IGuiAPI
    {
        /// <summary>The open dialogs, the most recently opened last.</summary>
        List<GuiDialog> OpenedGuis { get; }

        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
    }

    public partial interface ICoreClientAPI
    {
        IGuiAPI Gui { get; }
    }
}
