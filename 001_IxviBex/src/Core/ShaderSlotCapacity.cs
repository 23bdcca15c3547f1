/*
 * Enlarges the engine's static shader name and program arrays through reflection so that more
 * shader programs can be registered, and later reports how many slots are in use. Raise decides
 * once whether this mod owns the limit, depending on whether shaderlimitfix is enabled. Report
 * uses that latched decision to detect when another mod has shrunk the arrays afterwards. If the
 * private fields are not found, a single warning is logged and the engine's arrays are left
 * untouched.
 */
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core;

/// <summary>
/// Grows ShaderRegistry's shader slot capacity by resizing its private arrays through reflection. Left alone when shaderlimitfix is enabled.
/// </summary>
internal static class ShaderSlotCapacity
{
    internal const int Capacity = 1024;
    private const string ShaderLimitFixModId = "shaderlimitfix";
    //Share of capacity taken at which the exhaustion warning fires.
    private const float WarnShare = 0.9f;
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Static;
    private static readonly FieldInfo? NamesField = typeof(ShaderRegistry).GetField("shaderNames", Flags);
    private static readonly FieldInfo? ProgramsField = typeof(ShaderRegistry).GetField("shaderPrograms", Flags);
    private static readonly FieldInfo? NextIdField = typeof(ShaderRegistry).GetField("nextPassId", Flags);
    private static bool _bindingWarned;
    //Latched by Raise: whether this mod handles the resize. False means shaderlimitfix owns the limit.
    private static bool _owned;

    /// <summary>Raises the slot capacity to at least <see cref="Capacity"/>, keeping the existing entries.</summary>
    internal static void Raise(ICoreAPI api)
    {
        ILogger logger = api.Logger;
        // The result is stored even when Raise returns early, so Report knows whether to check the
        // size. If Report runs without Raise having run first, _owned stays false and the size
        // check is skipped.
        _owned = !api.ModLoader.IsModEnabled(ShaderLimitFixModId);
        if (!_owned)
        {
            if (IxviBexSystem.Debug) logger.Notification("[IxviBex] Shader program slots: left to {0}.", ShaderLimitFixModId);
            return;
        }
        string[]? names = NamesField?.GetValue(null) as string[];
        ShaderProgram[]? programs = ProgramsField?.GetValue(null) as ShaderProgram[];
        if (names is null || programs is null) { WarnBinding(logger); return; }
        int oldLength = programs.Length;
        //Keep both arrays the same length, in case a future client grows one and not the other.
        int target = System.Math.Max(Capacity, System.Math.Max(names.Length, programs.Length));
        if (names.Length == target && programs.Length == target) return;
        // Array.Resize copies the old entries into new arrays and leaves the added slots null. The
        // fields therefore have to be set again to point at the new copies.
        System.Array.Resize(ref names, target);
        System.Array.Resize(ref programs, target);
        NamesField!.SetValue(null, names);
        ProgramsField!.SetValue(null, programs);
        if (IxviBexSystem.Debug) logger.Notification("[IxviBex] Shader program slots raised: {0} -> {1}.", oldLength, target);
    }

    /// <summary>
    /// Logs how close the registered programs came to the limit, and warns when the registry has fewer slots than this mod raised it to.
    /// </summary>
    internal static void Report(ILogger logger)
    {
        object? next = NextIdField?.GetValue(null);
        ShaderProgram[]? programs = ProgramsField?.GetValue(null) as ShaderProgram[];
        if (next is not int taken || programs is null) { WarnBinding(logger); return; }
        if (_owned && programs.Length < Capacity)
            logger.Warning("[IxviBex] The shader registry holds {0} program slots, fewer than the {1} IxviBex raised it to: another mod replaced it after StartPre.",
                programs.Length, Capacity);
        // With 1024 slots, the warning fires once 922 or more are taken, since 0.9 × 1024 = 921.6.
        if (taken >= programs.Length * WarnShare)
            logger.Warning("[IxviBex] Shader program slots nearly exhausted: {0} of {1} taken. A registration past the last slot fails with IndexOutOfRange.",
                taken, programs.Length);
        else if (IxviBexSystem.Debug)
            logger.Notification("[IxviBex] Shader program slots: {0} of {1} taken.", taken, programs.Length);
    }

    private static void WarnBinding(ILogger logger)
    {
        // Both Raise and Report call this method, so the flag limits the warning to the first time
        // either of them fails to find the fields.
        if (_bindingWarned) return;
        _bindingWarned = true;
        logger.Warning("[IxviBex] ShaderRegistry fields not found (game version changed?); the shader program limit stays as the engine set it.");
    }
}
