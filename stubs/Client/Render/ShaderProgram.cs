/*
 * Stand-in for the game client's shader program classes (Vintagestory.Client.NoObf). Use, Stop and
 * BindTexture2D are real methods that the render frame calls, so Harmony patches on them run; they
 * are kept from being inlined for that reason. Compiling parses the declared attributes, uniforms
 * and samplers out of the sources; a GL program id is handed out, nothing is sent to a GPU.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public partial class Shader : IShader
    {
        public EnumShaderType Type { get; }
        public string PrefixCode { get; set; } = "";
        public string Code { get; set; }

        public Shader(EnumShaderType type) { Type = type; }

        /// <summary>The source as compiled: the #version line, then PrefixCode, then the rest.</summary>
        public string FullSource
        {
            get
            {
                string code = Code ?? "";
                Match version = Regex.Match(code, @"^[ \t]*#version[^\n]*\n", RegexOptions.Multiline);
                int at = version.Success ? version.Index + version.Length : 0;
                return code.Insert(at, PrefixCode ?? "");
            }
        }
    }

    public abstract partial class ShaderProgramBase
    {
        /// <summary>The program in use, null after Stop.</summary>
        public static ShaderProgramBase CurrentShaderProgram;

        public int PassId { get; set; }
        public string PassName { get; set; }
        public bool Disposed { get; protected set; }
        public IShader VertexShader { get; set; }
        public IShader FragmentShader { get; set; }

        /// <summary>Declared uniforms and samplers by name, with their GLSL type; filled by Compile.</summary>
        public Dictionary<string, string> Uniforms = new();
        public HashSet<string> Attributes = new();
        /// <summary>Values set on declared uniforms, and the texture ids bound to declared samplers.</summary>
        public Dictionary<string, object> UniformValues = new();
        public Dictionary<string, int> BoundTextures = new();
        public int ProgramId;

        public bool HasUniform(string uniformName) => Uniforms.ContainsKey(uniformName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            if (Disposed) return;
            GL.UseProgram(ProgramId);
            CurrentShaderProgram = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            GL.UseProgram(0);
            if (CurrentShaderProgram == this) CurrentShaderProgram = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindTexture2D(string samplerName, int textureId, int textureNumber)
        {
            if (HasUniform(samplerName)) BoundTextures[samplerName] = textureId;
        }

        public void Uniform(string uniformName, float value)
        {
            if (HasUniform(uniformName)) UniformValues[uniformName] = value;
        }

        public void Uniform(string uniformName, int value)
        {
            if (HasUniform(uniformName)) UniformValues[uniformName] = value;
        }
    }

    public partial class ShaderProgram : ShaderProgramBase, IShaderProgram
    {
        private static readonly Regex UniformDecl = new(@"\buniform\s+(\w+)\s+(\w+)\s*(\[[^\]]*\])?\s*;");
        private static readonly Regex AttributeDecl = new(@"\bin\s+\w+\s+(\w+)\s*;");

        /// <summary>The asset domain the sources are read from; null for a program made in code.</summary>
        public string AssetDomain;

        public bool Compile()
        {
            string vertex = (VertexShader as Shader)?.FullSource ?? VertexShader?.Code;
            string fragment = (FragmentShader as Shader)?.FullSource ?? FragmentShader?.Code;
            if (Disposed || vertex == null || fragment == null || !vertex.Contains("void main") || !fragment.Contains("void main"))
            {
                return false;
            }

            if (ProgramId != 0) GL.DeleteProgram(ProgramId);
            ProgramId = GL.CreateProgram();

            Uniforms.Clear();
            foreach (Match m in UniformDecl.Matches(vertex + "\n" + fragment)) Uniforms[m.Groups[2].Value] = m.Groups[1].Value;
            Attributes.Clear();
            foreach (Match m in AttributeDecl.Matches(vertex)) Attributes.Add(m.Groups[1].Value);
            foreach (string name in UniformValues.Keys.Where(k => !Uniforms.ContainsKey(k)).ToList()) UniformValues.Remove(name);
            return true;
        }

        public void Dispose()
        {
            if (Disposed) return;
            GL.DeleteProgram(ProgramId);
            Disposed = true;
            if (CurrentShaderProgram == this) CurrentShaderProgram = null;
        }
    }
}
