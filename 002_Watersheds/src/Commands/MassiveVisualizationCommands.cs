/*
 * Admin-only chat command that opens or closes the massive chunk visualization window held by the
 * mod and reports which of the two it did.
 */
using Vintagestory.API.Common;
using Watersheds.GUI;

namespace Watersheds.Commands;

public class MassiveVisualizationCommands
{
    private readonly WatershedsMod watershedsMod;

    public MassiveVisualizationCommands(WatershedsMod watershedsMod)
    {
        this.watershedsMod = watershedsMod;
    }

    /// <summary>
    /// Toggles the massive chunk visualization window on or off.
    /// Shows abstracted regions of massive chunk wall types with stream bitmaps for the top 8 interior chunks.
    /// </summary>
    public TextCommandResult CmdToggleMassiveVisualization(TextCommandCallingArgs args)
    {
        bool isAdmin = args.Caller.Player.HasPrivilege("admin") || args.Caller.Player.HasPrivilege("root");
        if (!isAdmin)
        {
            return TextCommandResult.Success("This command is for admins only.");
        }

        // The mod leaves this reference null when no window was created, so the command reports
        // the window as unavailable instead of toggling it.
        MassiveChunkVisualizationWindow? window = watershedsMod.massiveChunkVisualizationWindow;
        if (window is null)
        {
            return TextCommandResult.Success("The massive chunk visualization window is not available (debug builds only).");
        }

        // The window's running state is read on every call, so repeated calls alternate between
        // closing and opening.
        if (window.IsRunning)
        {
            window.Close();
            return TextCommandResult.Success("Massive chunk visualization window closed.");
        }
        else
        {
            window.Open();
            return TextCommandResult.Success("Massive chunk visualization window opened.");
        }
    }
}
