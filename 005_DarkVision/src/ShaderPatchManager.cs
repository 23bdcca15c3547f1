/*
 * The shader patch that lets the game's own passes take DarkVision's values: the fragment shader of
 * every allowed pass gets the uniforms minUnlitBright and desaturationStrength declared, which the
 * ShaderProgramBase.Use postfix then sets each time the pass is bound. LoadAll patches and
 * recompiles the game programs that are already loaded; ShaderPatchHook patches every program the
 * game (re)loads through ShaderRegistry.LoadShaderProgram after that, so a shader reload keeps them.
 */
using System;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace DarkVision
{
    public class ShaderPatchManager
    {
        /// <summary>
        /// The manager made last in Start; AssetsLoaded and the hook reach it through this.
        /// </summary>
        public static ShaderPatchManager Instance { get; private set; }

        private static readonly string[] PatchUniforms = { "minUnlitBright", "desaturationStrength" };

        private readonly ICoreClientAPI capi;

        public ShaderPatchManager(ICoreClientAPI capi)
        {
            this.capi = capi;
            Instance = this;
        }

        /// <summary>
        /// Patches every loaded program of an allowed pass and recompiles the ones it changed.
        /// </summary>
        public void LoadAll()
        {
            int patched = 0;
            foreach (string passName in DarkVisionMod.AllowedShaderPassNames)
            {
                IShaderProgram program = capi.Shader.GetProgramByName(passName);
                if (program == null || program.Disposed) continue;
                if (Apply(program))
                {
                    program.Compile();
                    patched++;
                }
            }
            if (patched > 0) capi.Logger.Notification($"[DarkVision] Shader patch applied to {patched} game shader program(s)");
        }

        /// <summary>
        /// Declares each patch uniform the fragment shader lacks, right after its #version line.
        /// Returns whether the source changed, so an already patched program is left alone.
        /// </summary>
        public bool Apply(IShaderProgram program)
        {
            IShader fragment = program.FragmentShader;
            if (fragment?.Code == null) return false;

            string declarations = "";
            foreach (string uniform in PatchUniforms)
            {
                if (!Regex.IsMatch(fragment.Code, @"\buniform\s+float\s+" + uniform + @"\s*;"))
                {
                    declarations += "uniform float " + uniform + ";\n";
                }
            }
            if (declarations.Length == 0) return false;

            string code = fragment.Code;
            Match version = Regex.Match(code, @"^[ \t]*#version[^\n]*\n", RegexOptions.Multiline);
            int at = version.Success ? version.Index + version.Length : 0;
            fragment.Code = code.Insert(at, declarations);
            return true;
        }
    }

    public static class ShaderPatchHook
    {
        /// <summary>
        /// Postfix on ShaderRegistry.LoadShaderProgram: a program of an allowed pass that loaded is
        /// patched and compiled again with the patch.
        /// </summary>
        public static void OnShaderProgramLoaded(ShaderProgram program, bool __result)
        {
            try
            {
                if (!__result || program == null) return;
                if (!DarkVisionMod.AllowedShaderPassNames.Contains(program.PassName ?? "")) return;
                if (ShaderPatchManager.Instance?.Apply(program) == true)
                {
                    program.Compile();
                }
            }
            catch (Exception e)
            {
                DarkVisionMod.StaticLogger?.Error("[DarkVision] Shader patch failed: " + e.Message);
            }
        }
    }
}
