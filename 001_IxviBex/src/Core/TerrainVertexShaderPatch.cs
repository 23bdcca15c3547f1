/*
 * Harmony postfix on ShaderRegistry.LoadShader that runs for every loaded shader but acts only on
 * the vertex shaders of the chunkopaque and chunktopsoil passes. For those, it first swaps another
 * mod's vertex source back to IxviBex's own copy when the fragment shader is IxviBex's, then
 * appends a define to the prefix code if NoEdgeFade is set. NoEdgeFade stays false until Configure
 * runs. Any exception is reported through EngineCompat for this feature and does not break the
 * shader load.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core;

/// <summary>
/// Patches terrain vertex shader loading: restores IxviBex's own vertex shader
/// source when another mod's copy was loaded instead, and adds the define that
/// turns off the edge fade when Distant Vistas is enabled.
/// </summary>
[EngineBinding(ModFeature.TerrainVertexShaders)]
[HarmonyPatch(typeof(ShaderRegistry), "LoadShader")]
internal static class TerrainVertexShaderPatch
{
    /// <summary>
    /// True when Distant Vistas is enabled; terrain vertex shaders then get
    /// <see cref="NoEdgeFadeDefine"/>.
    /// </summary>
    internal static bool NoEdgeFade { get; private set; }

    /// <summary>
    /// Evaluated once per call, so shaders loaded before this call get no define.
    /// </summary>
    internal static void Configure(ICoreClientAPI api) =>
        NoEdgeFade = api.ModLoader.IsModEnabled(DistantVistasModId);

    /// <summary>
    /// Appends the define to the existing prefix code rather than prepending it.
    /// </summary>
    [HarmonyPostfix]
    internal static void Postfix(ShaderProgram program, EnumShaderType shaderType)
    {
        // Does nothing for non-vertex shaders, when ConflictReport.Api is not set, or when the
        // program has no vertex shader.
        if (shaderType != EnumShaderType.VertexShader || ConflictReport.Api is not { } api ||
            program?.VertexShader is null) return;

        // Only terrain programs.
        string pass = program.PassName;
        if (pass != "chunkopaque" && pass != "chunktopsoil") return;

        try
        {
            // The source is restored before the define is appended; the define goes into
            // PrefixCode, which the replacement of Code leaves in place.
            RestoreOwnSource(program, api);
            if (NoEdgeFade) program.VertexShader.PrefixCode += NoEdgeFadeDefine;
        }
        catch (Exception ex) { EngineCompat.Failed(ModFeature.TerrainVertexShaders, ex); }
    }

    /// <summary>
    /// Replaces the vertex shader source with IxviBex's own copy when the loaded one
    /// lacks IxviBex's marker while the matching fragment shader is IxviBex's.
    /// </summary>
    private static void RestoreOwnSource(ShaderProgram program, ICoreClientAPI api)
    {
        string pass = program.PassName;
        string vertex = pass + ".vsh";

        // Ours already in place?
        if (program.VertexShader.Code.Contains(ConflictReport.MarkerOf(vertex))) return;
        // The loaded vertex shader is kept when the fragment shader isn't IxviBex's either, so
        // another mod's matching pair stays together.
        if (!ConflictReport.IsOurs(api, pass + ".fsh")) return;

        string? ours = ConflictReport.OwnSource(api, vertex);
        if (ours is null)
        {
            api.Logger.Warning("[IxviBex] {0} comes from another mod and IxviBex's own copy was not found; foliage in GTAO, SubSurface and the sun shadows will be wrong.", vertex);
            return;
        }

        // Passed through the registry's own include handling, so include lines in IxviBex's copy
        // are processed as they are for a normally loaded shader.
        program.VertexShader.Code = HandleIncludes(program, ours, null);
        if (IxviBexSystem.Debug)
            api.Logger.Notification("[IxviBex] {0}: another mod's copy replaced by IxviBex's.", vertex);
    }

    /// <summary>Mod id of Distant Vistas.</summary>
    private const string DistantVistasModId = "distantvistas";

    /// <summary>Define that turns off the terrain edge fade.</summary>
    private const string NoEdgeFadeDefine = "#define SM_NO_EDGE_FADE 1\r\n";

    /// <summary>
    /// Bound once to the private ShaderRegistry.HandleIncludes; the null argument above fills its
    /// HashSet parameter.
    /// </summary>
    private static readonly Func<ShaderProgram, string, HashSet<string>?, string> HandleIncludes =
        AccessTools.MethodDelegate<Func<ShaderProgram, string, HashSet<string>?, string>>(
            AccessTools.Method(typeof(ShaderRegistry), "HandleIncludes"));
}
