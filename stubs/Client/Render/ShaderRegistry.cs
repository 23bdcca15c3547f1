/*
 * Stand-in for the game client's shader registry (Vintagestory.Client.NoObf): the programs by pass
 * id and name, loaded from "<domain>:shaders/<pass>.vsh|.fsh" assets with #include lines resolved
 * from "shaderincludes/", then "shaders/". The game's own shader files are not part of the stand-in,
 * so a game pass with no such asset gets a blank placeholder source that declares the texture its
 * pass binds and the uniforms the mods set on it.
 * LoadShaderProgram and LoadShader are real methods, so Harmony patches on them run.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public static partial class ShaderRegistry
    {
        /// <summary>The game's own passes, with the sampler each one binds when the frame draws it.</summary>
        public static readonly (string Pass, string Sampler)[] GamePasses =
        {
            ("standard", "tex"), ("instanced", "tex"), ("chunkopaque", "terrainTex"), ("chunktopsoil", "terrainTex"),
            ("chunkliquid", "terrainTex"), ("chunktransparent", "terrainTex"), ("entityanimated", "entityTex"),
            ("particlescube", "tex"), ("particlesquad", "particleTex"), ("particlesquad2d", "particleTex"),
            ("findbright", "glowTex"), ("final", "primaryScene"), ("simpleraymarching", "tex")
        };

        /// <summary>The uniforms a game pass's placeholder declares besides its sampler: those the mods set on it.</summary>
        static readonly Dictionary<string, string[]> PlaceholderUniforms = new()
        {
            ["simpleraymarching"] = new[]
            {
                "vec3 sunPosScreenIn", "vec3 sunPos3dIn", "vec3 playerViewVector", "float lf_Intensity", "float lf_SunOcclusion", "float lf_CloudFade",
                "float lf_Brightness", "float lf_StreakBrightness", "float lf_PointBrightness", "float lf_StreakLen", "float lf_ColorMid1", "float lf_ColorMid2",
                "vec3 lf_TintCenter", "vec3 lf_TintMid", "vec3 lf_TintEdge"
            },
        };

        private static string[] shaderNames = new string[100];
        private static ShaderProgram[] shaderPrograms = new ShaderProgram[100];
        private static int nextPassId;
        private static IAssetManager assets;
        private static ILogger logger;

        /// <summary>Registers and loads the game's passes, each in the slot of its name; run by the client before its first frame.</summary>
        public static void Load(IAssetManager assetManager, ILogger log)
        {
            assets = assetManager;
            logger = log;
            foreach (var (pass, _) in GamePasses)
            {
                var program = new ShaderProgram { PassName = pass, AssetDomain = "game" };
                RegisterShaderProgram(pass, program);
                LoadShaderProgram(program);
            }
        }

        /// <summary>Puts a program in the slot of its name, or in the next free slot.</summary>
        public static int RegisterShaderProgram(string name, ShaderProgram program)
        {
            int passId = Array.IndexOf(shaderNames, name, 0, nextPassId);
            if (passId < 0) passId = nextPassId++;
            shaderNames[passId] = name;
            shaderPrograms[passId] = program;
            program.PassId = passId;
            program.PassName = name;
            return passId;
        }

        public static ShaderProgram GetProgramByName(string name)
        {
            int passId = Array.IndexOf(shaderNames, name, 0, nextPassId);
            return passId < 0 ? null : shaderPrograms[passId];
        }

        public static IEnumerable<ShaderProgram> Programs => shaderPrograms.Take(nextPassId).Where(p => p != null);

        /// <summary>Reads both sources of a program from its asset domain and compiles it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LoadShaderProgram(ShaderProgram program)
        {
            bool ok = LoadShader(program, EnumShaderType.VertexShader) & LoadShader(program, EnumShaderType.FragmentShader);
            ok = ok && program.Compile();
            if (!ok) logger?.Error("Shader program {0} failed to load or compile", program.PassName);
            return ok;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LoadShader(ShaderProgram program, EnumShaderType shaderType)
        {
            string ext = shaderType == EnumShaderType.VertexShader ? "vsh" : "fsh";
            IAsset asset = assets?.TryGet(new AssetLocation($"{program.AssetDomain ?? "game"}:shaders/{program.PassName}.{ext}"));
            string code = asset?.ToText() ?? PlaceholderSource(program.PassName, shaderType);
            if (code == null) return false;

            var shader = new Shader(shaderType) { Code = HandleIncludes(program, code, null) };
            if (shaderType == EnumShaderType.VertexShader) program.VertexShader = shader;
            else program.FragmentShader = shader;
            return true;
        }

        /// <summary>Replaces each "#include name" line with the include file, each file once.</summary>
        private static string HandleIncludes(ShaderProgram program, string code, HashSet<string> includes)
        {
            includes ??= new HashSet<string>();
            return Regex.Replace(code, @"^[ \t]*#include\s+([\w.\-]+)[ \t]*\r?$", m =>
            {
                string file = m.Groups[1].Value;
                if (!includes.Add(file)) return "";
                IAsset include = assets?.TryGet(new AssetLocation($"{program.AssetDomain ?? "game"}:shaderincludes/{file}"))
                    ?? assets?.TryGet(new AssetLocation($"game:shaderincludes/{file}"))
                    ?? assets?.TryGet(new AssetLocation($"game:shaders/{file}"));
                return include == null ? "" : HandleIncludes(program, include.ToText(), includes);
            }, RegexOptions.Multiline);
        }

        /// <summary>Reloads every program that has an asset domain from its sources.</summary>
        public static bool ReloadShaders()
        {
            bool ok = true;
            foreach (ShaderProgram program in Programs.Where(p => p.AssetDomain != null && !p.Disposed).ToList())
            {
                ok &= LoadShaderProgram(program);
            }
            return ok;
        }

        private static string PlaceholderSource(string pass, EnumShaderType type)
        {
            string sampler = GamePasses.FirstOrDefault(p => p.Pass == pass).Sampler;
            if (sampler == null) return null;
            return type == EnumShaderType.VertexShader
                ? "#version 330 core\nlayout(location = 0) in vec3 vertexPositionIn;\nvoid main() { gl_Position = vec4(vertexPositionIn, 1.0); }\n"
                : $"#version 330 core\nuniform sampler2D {sampler};\n"
                    + string.Concat(PlaceholderUniforms.GetValueOrDefault(pass, Array.Empty<string>()).Select(u => $"uniform {u};\n"))
                    + $"out vec4 outColor;\nvoid main() {{ outColor = texture({sampler}, vec2(0.5)); }}\n";
        }
    }
}
