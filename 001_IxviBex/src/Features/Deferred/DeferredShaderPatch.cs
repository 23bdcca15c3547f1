/*
 * A Harmony postfix on the engine's shader loader prepends preprocessor defines to selected shader
 * stages while InjectDefine is set. Each loaded program is sorted by its pass name. The
 * transparent chunk pass can receive only the forward define, and only in its fragment stage. The
 * five opaque-style passes get the deferred define in both their vertex and fragment stages. Every
 * other pass, and every other stage type, is returned unchanged.
 */
using HarmonyLib;
using IxviBex.Core;
using IxviBex.Core.Utils;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.Deferred;

/// <summary>
/// Defines EVVIRIX_DEFERRED ahead of the body of the lit chunk, entity, standard and instanced shaders while the deferred
/// defines are injected, so their deferred path compiles in. The transparent chunk fragment shader gets EVVIRIX_DL_FORWARD
/// instead when transparent shadow receivers are available. Runs after each LoadShader.
/// </summary>
[EngineBinding(ModFeature.Deferred)]
[HarmonyPatch(typeof(ShaderRegistry), nameof(ShaderRegistry.LoadShader))]
internal static class DeferredShaderPatch
{
    /// <summary>
    /// Each define ends with a line break, so anything appended to the prefix after it starts on a
    /// line of its own.
    /// </summary>
    private const string Define = "#define EVVIRIX_DEFERRED 1\r\n";
    private const string DlForwardDefine = "#define EVVIRIX_DL_FORWARD 1\r\n";

    /// <summary>Set while the deferred defines are to be injected into loaded shaders.</summary>
    internal static bool InjectDefine;

    [HarmonyPostfix]
    internal static void Postfix(ShaderProgram program, EnumShaderType shaderType)
    {
        // Nothing is injected unless the flag is set before the shader loads, so flipping the flag
        // only affects shaders loaded after that.
        if (!InjectDefine || program == null) return;

        var pass = ((ShaderProgramBase)program).PassName;
        if (pass == "chunktransparent")
        {
            if (shaderType == EnumShaderType.FragmentShader
                && EngineCompat.IsAvailable(ModFeature.ShadowTransparentReceivers))
                ((ShaderProgramBase)program).FragmentShader?.PrefixCode += DlForwardDefine;
            return;
        }
        // Any pass outside this list, such as sky or GUI shaders, is left untouched.
        if (pass != "chunkopaque" && pass != "chunktopsoil" && pass != "entityanimated" && pass != "standard" && pass != "instanced") return;

        // Only vertex and fragment stages receive the define; any other stage type maps to null
        // and is skipped.
        var shader = shaderType switch
        {
            EnumShaderType.FragmentShader => ((ShaderProgramBase)program).FragmentShader,
            EnumShaderType.VertexShader => ((ShaderProgramBase)program).VertexShader,
            _ => null,
        };
        if (shader == null) return;

        shader.PrefixCode += Define;
    }
}
