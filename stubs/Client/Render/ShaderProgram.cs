/*
 * Stand-in for the game client's shader program classes (Vintagestory.Client.NoObf). Use, Stop and
 * BindTexture2D are real methods that the render frame calls, so Harmony patches on them run; they
 * are kept from being inlined for that reason. Compiling parses the declared attributes, uniforms
 * and samplers out of the sources; a GL program id is handed out, nothing is sent to a GPU. The
 * programs used in a frame are kept with the uniforms and samplers set on them, for the frame's report.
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

        /// <summary>The programs used in the frame being drawn, by pass name, each with the uniforms and samplers set on it.</summary>
        public static readonly SortedDictionary<string, SortedSet<string>> UsedThisFrame = new();

        /// <summary>Keeps a declared uniform's value (a sampler's texture id goes to BoundTextures) and notes it for the frame.</summary>
        protected void Record(string uniformName, object value, bool texture = false)
        {
            if (!HasUniform(uniformName)) return;
            if (texture) BoundTextures[uniformName] = (int)value;
            else UniformValues[uniformName] = value;
            lock (UsedThisFrame)
            {
                if (!UsedThisFrame.TryGetValue(PassName ?? "", out var set)) UsedThisFrame[PassName ?? ""] = set = new SortedSet<string>();
                set.Add(uniformName);
            }
        }

        /// <summary>A value set through GL at a uniform's location (its place among the declared uniforms).</summary>
        public void UniformAt(int location, object value)
        {
            if (location >= 0 && location < Uniforms.Count) Record(Uniforms.Keys.ElementAt(location), value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            if (Disposed) return;
            GL.UseProgram(ProgramId);
            CurrentShaderProgram = this;
            lock (UsedThisFrame) UsedThisFrame.TryAdd(PassName ?? "", new SortedSet<string>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            GL.UseProgram(0);
            if (CurrentShaderProgram == this) CurrentShaderProgram = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindTexture2D(string samplerName, int textureId, int textureNumber) => Record(samplerName, textureId, texture: true);

        public void Uniform(string uniformName, float value) => Record(uniformName, value);

        public void Uniform(string uniformName, int value) => Record(uniformName, value);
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
            uniformLocations = Uniforms.Keys.Select((name, location) => (name, location)).ToDictionary(u => u.name, u => u.location);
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
