/*
 * Turns a save's validation result into either a stop signal or a locked-in work-unit layout.
 * ApplyToWorld checks for incompatibility first, and in that case it only logs errors and returns
 * false. Otherwise it locks in the stored defining values, rebuilds WorkUnitDefinitions and
 * recalculates cache sizes. When values were overridden, it logs them and keeps them in static
 * fields. A PlayerJoin handler reads those fields to repeat the warning to each joining player,
 * and Reset unhooks that handler and clears the fields.
 */
using System.Collections.Generic;

using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

using Watersheds.Config;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// Applies a save's locked-in work-unit definition once its <see cref="ConfigValidationResult"/> has been
/// consulted, and reports what happened: regenerating the stage layout from the values the save was
/// created under, or reporting that the save is not compatible with this code at all.
/// </summary>
/// <remarks>
/// Owns the <see cref="WorkUnitConfigLock"/> transition and the ordering around it. When the save is
/// incompatible the lock-in does not run at all, and the caller is told to stop.
/// </remarks>
public static class WorkUnitConfigLockIn
{
    private const string IncompatibleSaveHeader =
        "[Watersheds] The current Watersheds version has breaking changes that make your save " +
        "incompatible because it was made with an older version of Watersheds.";

    private const string OverrideHeader =
        "[Watersheds] Some of the core watersheds configs are different from what this save started with. " +
        "The originals are locked in, so your current ones wont be used.";

    // The server API is held so a player who joins later can also be told.
    private static ICoreServerAPI serverAPI;
    /// <summary>
    /// Null until overrides are reported, and null again after Reset; NotifyJoiningPlayer sends
    /// nothing while it is null.
    /// </summary>
    private static List<string> overriddenDetails;
    /// <summary>
    /// Guards the PlayerJoin subscription so repeated reports attach the handler only once; a later
    /// report only replaces the details the handler sends.
    /// </summary>
    private static bool joinHandlerRegistered;

    /// <summary>
    /// Applies a save's locked-in definition, regenerating the stage layout from the values that save was
    /// created under, or reporting that it is not compatible at all.
    /// </summary>
    /// <returns>
    /// <c>true</c> when the layout now matches the save and startup may go on: <c>false</c> when the save
    /// is incompatible and nothing was locked in.
    /// </returns>
    public static bool ApplyToWorld(ICoreServerAPI api, ConfigValidationResult result)
    {
        // Checked before any lock-in, so an incompatible save leaves the lock and the layout as
        // they were, and the caller gets false to stop on.
        if (result.IsSaveIncompatible)
        {
            ReportIncompatibleSave(api, result.IncompatibleSaveDetail);

            return false;
        }

        // Lock-in comes before Rebuild because Rebuild recomputes every range from the values it
        // reads; reversing the two would number work units from the values in place before the
        // save's were applied.
        WorkUnitConfigLock.LockIn(result.StoredConfig.ToDefiningValues());
        WorkUnitDefinitions.Rebuild();

        // Recompute the cache sizes so they follow the saved values rather than whatever the config holds.
        WatershedsConfigAccess.Instance.RecalculateCacheSizes();

        if (result.HasOverriddenValues)
        {
            ReportOverriddenValues(api, result.OverriddenDetails);
        }

        return true;
    }

    private static void ReportIncompatibleSave(ICoreServerAPI api, string detail)
    {
        api.Logger.Error(IncompatibleSaveHeader);
        api.Logger.Error("[Watersheds] " + detail);
        api.Logger.Error("[Watersheds] Shutting down the server rather than loading the save, so the " +
            "world generation and the watershed generation already in it don't get corrupted.");
    }

    /// <summary>
    /// Drops the static state held for telling joining players. The handler unregisters first so it cannot
    /// fire afterwards.
    /// </summary>
    public static void Reset()
    {
        // The null-conditional covers a Reset before any report, when no API was stored; the flags
        // and details are cleared either way.
        if (joinHandlerRegistered && serverAPI?.Event != null)
        {
            serverAPI.Event.PlayerJoin -= NotifyJoiningPlayer;
        }

        joinHandlerRegistered = false;
        serverAPI = null;
        overriddenDetails = null;
    }

    private static void ReportOverriddenValues(ICoreServerAPI api, List<string> details)
    {
        api.Logger.Warning(OverrideHeader);

        foreach (string detail in details)
        {
            api.Logger.Warning("[Watersheds]   " + detail);
        }

        // Players connect after the world has loaded, so this is told to joining players as well.
        serverAPI = api;
        overriddenDetails = details;

        if (!joinHandlerRegistered)
        {
            api.Event.PlayerJoin += NotifyJoiningPlayer;
            joinHandlerRegistered = true;
        }
    }

    /// <summary>
    /// Runs for every joining player while subscribed, repeating the logged header and each detail,
    /// indented by two spaces, as notifications in the general chat group.
    /// </summary>
    private static void NotifyJoiningPlayer(IServerPlayer player)
    {
        if (overriddenDetails == null)
        {
            return;
        }

        const EnumChatType chatType = EnumChatType.Notification;

        player.SendMessage(GlobalConstants.GeneralChatGroup, OverrideHeader, chatType);

        foreach (string detail in overriddenDetails)
        {
            player.SendMessage(GlobalConstants.GeneralChatGroup, "  " + detail, chatType);
        }
    }
}
