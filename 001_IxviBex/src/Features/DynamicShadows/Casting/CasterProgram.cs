/*
 * Creates a shader program under the mod's asset domain, registers it by name with the client
 * shader registry and compiles it, returning the program, or null after logging.
 */
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Casting;

/// <summary>
/// Compiles the mod's shadow-cast shader programs. The programs are registered under the mod's
/// asset domain, so their files and includes are resolved there. Logs and returns null when
/// compilation fails.
/// </summary>
internal static class CasterProgram
{
    internal static ShaderProgram Compile(ICoreClientAPI capi, string name)
    {
        ShaderProgram program = (ShaderProgram)capi.Shader.NewShaderProgram();
        program.AssetDomain = "ixvibex";
        capi.Shader.RegisterFileShaderProgram(name, program);

        // A failed program is disposed before returning, so callers get either a compiled program
        // or null.
        if (program.Compile()) return program;

        capi.Logger.Error($"[IxviBex] Shader '{name}' failed to compile.");
        program.Dispose();
        return null;
    }
}
