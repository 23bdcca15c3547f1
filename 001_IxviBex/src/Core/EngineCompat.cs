/*
 * Keeps one availability flag per ModFeature and derives each flag from Harmony patching.
 * ApplyPatches resets every flag, then patches each class of the assembly separately; a class
 * whose patching or static constructor throws is rolled back, and its feature is switched off.
 * Runtime guards later report exceptions through Failed, which turns a feature off only after
 * FailureTolerance reports, while Disable turns it off at once. SetFamilyPatched removes or
 * reapplies a group of feature classes to follow a toggle. Every flag and counter write happens
 * under one lock, and each change raises AvailabilityChanged so listeners can re-read IsAvailable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;

namespace IxviBex.Core;

/// <summary>
/// Marks a Harmony patch class with the feature whose engine binding it is. A patch is "structurally fragile": it
/// grabs a MethodInfo by reflection (AccessTools.Method) and matches engine fields / signatures that VSSurvivalMod
/// can rename between versions. If such a lookup misses, the patch throws. The class carries this attribute,
/// declares up front which <see cref="ModFeature"/> switches off if the class does not patch, and is patched on its
/// own, so a breakage here never aborts the patching of the other classes.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class EngineBindingAttribute : Attribute
{
    /// <summary>
    /// The feature that goes off when this class does not patch; the constructor sets it once.
    /// </summary>
    internal ModFeature Feature
    {
        get;
    }

    internal EngineBindingAttribute(ModFeature feature)
    {
        Feature = feature;
    }
}

/// <summary>
/// Central availability registry. Every <see cref="EngineBindingAttribute"/> patch class marks its feature as
/// unavailable if patching it throws (= its binding is broken on this engine version, e.g. AccessTools.Method
/// could not find the method).
/// </summary>
internal static class EngineCompat
{
    // A feature's binding dies only after this many consecutive runtime failures. Per-feature failure isolation
    // (below) keeps one broken binding from taking down the rest; the tolerance keeps a single transient exception
    // from permanently switching a feature off (fail-once would be sticky for the whole session).
    private const int FailureTolerance = 3;

    // One flag per feature, all starting as available; ApplyPatches re-evaluates each.
    private static readonly bool[] AvailableFeatures = CreateAvailability();

    /// <summary>
    /// Indexed by the feature's enum value, the same way as AvailableFeatures. A count only grows
    /// until ApplyPatches or SetFamilyPatched sets it back to zero.
    /// </summary>
    private static readonly int[] FailureCounts = new int[AvailableFeatures.Length];

    // Cold path only (patching and failure bookkeeping): a plain lock is plenty.
    private static readonly Lock Sync = new();

    /// <summary>
    /// Set by ApplyPatches. Until then it is null, and the null-conditional calls here log nothing.
    /// </summary>
    internal static ILogger Logger;

    /// <summary>Fires whenever the availability of the features may have changed.</summary>
    internal static event Action AvailabilityChanged;

    /// <summary>
    /// Reads the flag without taking Sync. The enum value is used directly as an index, so the
    /// values must run from 0 without gaps, because the arrays are sized by the number of values.
    /// </summary>
    internal static bool IsAvailable(ModFeature feature)
    {
        return AvailableFeatures[(int)feature];
    }

    /// <summary>
    /// Called from the runtime guards of the patches. Tolerates a bounded number of failures before switching the
    /// feature off, and only ever disables that one feature — never the whole mod.
    /// </summary>
    internal static void Failed(ModFeature feature, Exception e)
    {
        // The count is copied out of the locked block so that logging and the event run outside
        // the lock.
        int n;
        using (Sync.EnterScope())
        {
            // A feature that is already off is neither counted nor announced again, so Announce
            // runs once per switch-off.
            if (!AvailableFeatures[(int)feature])
                return;
            // With FailureTolerance 3, the first two reports leave the feature on and log 1/3 and
            // 2/3. The third report sets the flag to false, and the branch below announces it.
            n = ++FailureCounts[(int)feature];
            if (n >= FailureTolerance)
                AvailableFeatures[(int)feature] = false;
        }

        if (n < FailureTolerance)
            Logger?.Warning("[IxviBex] {0} threw ({1}/{2}), keeping it on for now: {3}", feature, n, FailureTolerance, Explain(e));
        else
            Announce(feature, Explain(e));
    }

    /// <summary>Switches a feature off unconditionally.</summary>
    internal static void Disable(ModFeature feature, string reason)
    {
        using (Sync.EnterScope())
        {
            // Same early exit as in Failed, so a feature that is already off produces no second
            // error line.
            if (!AvailableFeatures[(int)feature])
                return;
            AvailableFeatures[(int)feature] = false;
        }

        Announce(feature, reason);
    }

    internal static void ApplyPatches(Harmony harmony, ILogger logger, Func<ModFeature, bool> wanted)
    {
        // The logger is stored first so that Failed and Disable can log while patching is still
        // running.
        Logger = logger;
        int broken;
        int patched;
        // All flags go back to true and all counts to zero, so a repeated call starts fresh
        // instead of keeping switch-offs from an earlier run.
        using (Sync.EnterScope())
        {
            Array.Fill(AvailableFeatures, true);
            Array.Clear(FailureCounts);
        }

        broken = 0;
        // Each class is patched inside its own try block, so a throwing class affects only itself
        // and its own feature.
        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(EngineCompat).Assembly))
        {
            // A class without the attribute gets null here and still goes through patching below.
            ModFeature? feature = type.GetCustomAttribute<EngineBindingAttribute>()?.Feature;
            if (feature is { } ft)
            {
                // A feature the caller does not want is marked off, and its class is skipped
                // without being patched.
                if (!wanted(ft))
                {
                    using (Sync.EnterScope())
                    {
                        AvailableFeatures[(int)ft] = false;
                    }

                    // A log line on every single game start is noise.
                    if (IxviBexSystem.Debug)
                        logger.Notification("[IxviBex] {0}: patches not applied (feature disabled in config).", ft);
                    continue;
                }
            }

            try
            {
                // Patch returns the methods it changed. A class that changes nothing and has no
                // feature is skipped quietly; one with a feature still has its static constructor
                // run.
                if (harmony.CreateClassProcessor(type).Patch().Count == 0 && feature is null)
                    continue;   // nothing to apply and nothing to disable
                // A throwing static initializer, such as a failed reflection lookup, surfaces here
                // as a TypeInitializationException and so lands in the catch below.
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);  // force the static fields so the binding is verified now
                if (feature is null)
                {
                    // Loud: a patch class must say what it stands on, otherwise its breakage is invisible.
                    logger.Error("[IxviBex] Patch class {0} carries no [EngineBinding], so nothing can be switched off if a game update breaks it.", type.Name);
                }
            }
            catch (Exception e)
            {
                // Counts classes, not features, so two failing classes of one feature count twice.
                broken++;
                string reason = Explain(e);
                try
                {
                    harmony.CreateClassProcessor(type).Unpatch();   // roll back whatever part of the class did apply
                }
                catch { /* nothing more to do */ }

                // Disable ignores a feature that is already off, so a second broken class of the
                // same feature adds no extra error.
                if (feature is not null)
                {
                    // A broken binding switches its feature off, visibly, and the rest of the mod keeps running.
                    Disable(feature.Value, type.Name + " — " + reason);
                }
                else
                {
                    logger.Error("[IxviBex] Patch class {0} did not apply and carries no [EngineBinding], so no feature was switched off: {1}", type.Name, reason);
                }
            }
        }

        patched = 0;
        // Counts every method this Harmony instance currently has patched, including ones from
        // classes handled before this call.
        foreach (MethodBase m in harmony.GetPatchedMethods())
        {
            if (IxviBexSystem.Debug)
                logger.Notification("[IxviBex] Harmony patched: " + m.FullDescription());
            patched++;
        }

        if (broken == 0)
        {
            if (IxviBexSystem.Debug)
                logger.Notification("[IxviBex] All engine bindings applied ({0} patched methods).", patched);
        }
        else
        {
            logger.Warning("[IxviBex] {0} engine binding(s) do not fit this game version; the features that stood on them are off (see the warnings above). {1} patched methods active.", broken, patched);
        }

        // Always announce, so listeners see the re-evaluated availability.
        AvailabilityChanged?.Invoke();
    }

    /// <summary>
    /// Applies or removes the patch classes of a feature family in lockstep with its toggle.
    /// </summary>
    internal static void SetFamilyPatched(Harmony harmony, Func<ModFeature, bool> family, bool patched)
    {
        // The family's classes are collected once, so both the remove branch and the apply branch
        // work on the same list.
        var types = new List<(Type Type, ModFeature Feature)>();
        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(EngineCompat).Assembly))
        {
            if (type.GetCustomAttribute<EngineBindingAttribute>()?.Feature is { } feature && family(feature))
            {
                types.Add((type, feature));
            }
        }

        // Removing: each class is unpatched separately, and a failure is only logged. The flags go
        // off regardless.
        if (!patched)
        {
            foreach ((Type type, ModFeature feature) in types)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Unpatch();
                }
                catch (Exception e)
                {
                    Logger?.Warning("[IxviBex] {0}: could not remove the patches of {1}: {2}", feature, type.Name, Explain(e));
                }
            }

            using (Sync.EnterScope())
            {
                // All flags are cleared in one locked pass after every class has been unpatched.
                foreach ((Type _, ModFeature feature) in types)
                    AvailableFeatures[(int)feature] = false;
            }

            if (IxviBexSystem.Debug)
                Logger?.Notification("[IxviBex] Patches removed for {0} binding class(es) (feature switched off).", types.Count);
            AvailabilityChanged?.Invoke();
            return;
        }

        // Reset availability and failure counts first: the family's flags were cleared when its patches were removed.
        using (Sync.EnterScope())
        {
            // Flags are set to true before patching because Disable only acts on a feature that is
            // still on; a class that then fails is switched off and announced through it.
            foreach ((Type _, ModFeature feature) in types)
            {
                AvailableFeatures[(int)feature] = true;
                // Zeroing the count means runtime failures from before the feature was turned off
                // do not count toward the tolerance after it comes back.
                FailureCounts[(int)feature] = 0;
            }
        }

        foreach ((Type type, ModFeature feature) in types)
        {
            try
            {
                // Same check as in ApplyPatches: patch, then force the static constructor so a
                // broken lookup throws inside this try block.
                harmony.CreateClassProcessor(type).Patch();
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
            catch (Exception e)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Unpatch();
                }
                catch { /* nothing more to do */ }

                Disable(feature, type.Name + " — " + Explain(e));
            }
        }

        if (IxviBexSystem.Debug)
            Logger?.Notification("[IxviBex] Patches applied for {0} binding class(es) (feature switched on).", types.Count);
        AvailabilityChanged?.Invoke();
    }

    /// <summary>
    /// Runs outside the lock, after the flag is already false, so listeners see the new state.
    /// </summary>
    private static void Announce(ModFeature feature, string reason)
    {
        Logger?.Error("[IxviBex] {0} switched off — its engine binding does not work on this game version: {1}", feature, reason);
        AvailabilityChanged?.Invoke();
    }

    /// <summary>
    /// Example: a TypeInitializationException wrapping an ArgumentException yields
    /// "ArgumentException: " followed by that exception's message.
    /// </summary>
    private static string Explain(Exception e)
    {
        // Unwrap the "carrier" exceptions that still have an inner exception: TypeInitializationException,
        // TargetInvocationException and Harmony's HarmonyException. The real reason lives at the root.
        Exception cur = e;
        // The loop stops at the first exception that is not one of the three carrier kinds, even
        // if that exception has an inner exception of its own.
        while (cur.InnerException != null && cur is TypeInitializationException or TargetInvocationException or HarmonyException)
            cur = cur.InnerException;  // root cause carries the message
        return cur.GetType().Name + ": " + cur.Message;
    }

    private static bool[] CreateAvailability()
    {
        // Sized by the number of enum values, with every entry true, so each feature counts as
        // available before ApplyPatches has run.
        bool[] avail = new bool[Enum.GetValues<ModFeature>().Length];
        Array.Fill(avail, true);
        return avail;
    }
}
