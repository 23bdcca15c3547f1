/*
 * Stand-in for the game's shader API: programs made of a vertex and a fragment shader source. A
 * program compiles when both sources hold a main function; its uniforms and samplers are the ones
 * its sources declare, and only those keep the values set on them, as GL ignores the others.
 */
namespace Vintagestory.API.Client
{
    public partial interface IShader
    {
        EnumShaderType Type { get; }
        /// <summary>Code put between the #version line and the source when the program compiles.</summary>
        string PrefixCode { get; set; }
        string Code { get; set; }
    }

    public partial interface IShaderProgram : IDisposable
    {
        int PassId { get; }
        string PassName { get; }
        bool Disposed { get; }
        IShader VertexShader { get; set; }
        IShader FragmentShader { get; set; }
        void Use();
        void Stop();
        bool Compile();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, int value);
        void BindTexture2D(string samplerName, int textureId, int textureNumber);
    }

    public partial interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        /// <summary>Registers a program made in code under a pass name; returns its pass id.</summary>
        int RegisterMemoryShaderProgram(string name, IShaderProgram program);
        IShaderProgram GetProgramByName(string name);
        /// <summary>Reloads the game's programs from their sources, then lets the mods reload theirs.</summary>
        bool ReloadShaders();
    }
}
