/*
 * Stand-in for the game's client render types: renderers and their stages, meshes, textures and
 * framebuffers as plain data. Nothing is drawn; ids come from the GL stand-in.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    /// <summary>The stages of one frame, in the order the frame runs them.</summary>
    public enum EnumRenderStage
    {
        Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone,
        AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done
    }

    public partial interface IRenderer : IDisposable
    {
        /// <summary>Renderers of one stage run in ascending RenderOrder.</summary>
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }


    public enum EnumShaderType { FragmentShader, VertexShader }
    public enum EnumBlendMode { Standard, Glow }
    public enum EnumTexturePixelFormat { Rgba }
    public enum EnumTextureInternalFormat { Rgba16f }
    public enum EnumTextureFilter { Nearest, Linear }
    public enum EnumTextureWrap { Repeat, ClampToEdge }
    public enum EnumFramebufferAttachment { ColorAttachment0, DepthAttachment }

    public partial class MeshData
    {
        public int[] Indices = Array.Empty<int>();
        public int IndicesCount;

        public MeshData(int capacityVertices, int capacityIndices, bool withNormals, bool withUv, bool withRgba, bool withFlags) : this(capacityVertices)
        {
            Indices = new int[capacityIndices];
        }
    }

    /// <summary>An uploaded mesh: the stand-in keeps its counts and whether it was deleted.</summary>
    public partial class MeshRef
    {
        public int VerticesCount;
        public int IndicesCount;
        public bool Disposed;
    }

    public partial class RawTexture
    {
        public int Width;
        public int Height;
        public EnumTexturePixelFormat PixelFormat;
        public EnumTextureInternalFormat PixelInternalFormat;
        public EnumTextureFilter MinFilter;
        public EnumTextureFilter MagFilter;
        public EnumTextureWrap WrapS;
        public EnumTextureWrap WrapT;
        /// <summary>Set by IRenderAPI.GenTexture.</summary>
        public int TextureId;
    }

    public partial class FramebufferAttrsAttachment
    {
        public EnumFramebufferAttachment AttachmentType;
        public RawTexture Texture;
    }

    public partial class FramebufferAttrs
    {
        public string Name;
        public int Width;
        public int Height;
        public FramebufferAttrsAttachment[] Attachments;

        public FramebufferAttrs(string name, int width, int height)
        {
            Name = name;
            Width = width;
            Height = height;
        }
    }

    public partial class FrameBufferRef
    {
        public string Name;
        public int FboId;
        public int Width;
        public int Height;
        public int[] ColorTextureIds = Array.Empty<int>();
        public int DepthTextureId;
    }
}
