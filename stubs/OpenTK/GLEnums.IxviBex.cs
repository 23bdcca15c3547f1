/*
 * Stand-in for OpenTK's GL enums (not OpenTK): the members the mods use, with OpenGL's real
 * numeric values, since the code casts them to int and adds offsets to them.
 */
namespace OpenTK.Graphics.OpenGL
{
    public enum EnableCap { CullFace = 2884, DepthTest = 2929, Blend = 3042, ScissorTest = 3089, DepthClamp = 34383, TextureCubeMapSeamless = 34895 }
    /// <summary>
    /// Only four factors are named, unlike OpenTK's full list. Values cast into this type from
    /// BlendingFactorSrc, such as DstColor, still carry their number, just without a name.
    /// </summary>
    public enum BlendingFactor { Zero = 0, One = 1, SrcAlpha = 770, OneMinusSrcAlpha = 771 }
    public enum BlendingFactorSrc { One = 1, SrcAlpha = 770, DstColor = 774 }
    public enum BlendingFactorDest { Zero = 0, One = 1, OneMinusSrcAlpha = 771 }
    public enum BlendEquationMode { FuncAdd = 32774, Max = 32776 }
    public enum GetPName
    {
        CullFaceMode = 2885, DepthWritemask = 2930, Viewport = 2978, BlendDst = 3040, BlendSrc = 3041, ColorClearValue = 3106,
        UnpackAlignment = 3317, MaxTextureSize = 3379, TextureBinding2D = 32873, BlendDstRgb = 32968, BlendSrcRgb = 32969,
        BlendDstAlpha = 32970, BlendSrcAlpha = 32971, MajorVersion = 33307, MinorVersion = 33308, NumExtensions = 33309,
        ActiveTexture = 34016, MaxArrayTextureLayers = 35071, UniformBufferOffsetAlignment = 35380, CurrentProgram = 35725,
        FramebufferBinding = 36006
    }
    public enum All { Linear = 9729, ClampToEdge = 33071 }
    public enum ActiveUniformBlockParameter { UniformBlockDataSize = 35392 }
    public enum BufferRangeTarget { UniformBuffer = 35345 }
    public enum BufferTarget { UniformBuffer = 35345, TextureBuffer = 35882 }
    public enum BufferUsageHint { StreamDraw = 35040 }
    public enum ClearBuffer { Color = 6144, Depth = 6145 }
    public enum DepthFunction { Lequal = 515 }
    public enum DrawBufferMode { None = 0, ColorAttachment0 = 36064 }
    public enum DrawBuffersEnum { None = 0, ColorAttachment0 = 36064, ColorAttachment1 = 36065, ColorAttachment2 = 36066, ColorAttachment3 = 36067 }
    public enum FramebufferAttachment { ColorAttachment0 = 36064, ColorAttachment1 = 36065, ColorAttachment2 = 36066, DepthAttachment = 36096 }
    public enum FramebufferErrorCode { FramebufferComplete = 36053 }
    public enum GenerateMipmapTarget { Texture2D = 3553 }
    public enum GetQueryObjectParam { QueryResult = 34918, QueryResultAvailable = 34919 }
    public enum GetTextureParameter { TextureInternalFormat = 4099 }
    public enum PixelFormat { DepthComponent = 6402, Red = 6403, Rgb = 6407, Rgba = 6408, Bgra = 32993, Rg = 33319, RGInteger = 33320 }
    public enum PixelInternalFormat
    {
        Rgba = 6408, Rgba8 = 32856, Rgb10A2 = 32857, DepthComponent16 = 33189, DepthComponent32 = 33191, R8 = 33321,
        Rg8 = 33323, R16f = 33325, R32f = 33326, Rg16f = 33327, Rg32f = 33328, RG32ui = 33340, Rgba16f = 34842,
        Rgb16f = 34843, R11fG11fB10f = 35898, Srgb8Alpha8 = 35907
    }
    public enum PixelStoreParameter { UnpackAlignment = 3317 }
    public enum PixelType { UnsignedByte = 5121, UnsignedShort = 5123, UnsignedInt = 5125, Float = 5126 }
    public enum QueryCounterTarget { Timestamp = 36392 }
    public enum QueryTarget { SamplesPassed = 35092, AnySamplesPassed = 35887 }
    public enum ReadBufferMode { None = 0 }
    public enum SizedInternalFormat { R32ui = 33334, Rgba32f = 34836 }
    public enum StringName { Vendor = 7936, Renderer = 7937, Version = 7938, ShadingLanguageVersion = 35724 }
    public enum StringNameIndexed { Extensions = 7939 }
    public enum TextureBufferTarget { TextureBuffer = 35882 }
    public enum TextureCompareMode { None = 0, CompareRefToTexture = 34894 }
    public enum TextureMagFilter { Nearest = 9728, Linear = 9729 }
    public enum TextureMinFilter { Nearest = 9728, Linear = 9729, NearestMipmapNearest = 9984 }
    public enum TextureParameterName
    {
        TextureBorderColor = 4100, TextureMagFilter = 10240, TextureMinFilter = 10241, TextureWrapS = 10242, TextureWrapT = 10243,
        TextureWrapR = 32882, TextureBaseLevel = 33084, TextureMaxLevel = 33085, TextureCompareMode = 34892, TextureCompareFunc = 34893
    }
    public enum TextureTarget { Texture2D = 3553, Texture3D = 32879, TextureCubeMap = 34067, TextureCubeMapPositiveX = 34069, Texture2DArray = 35866, TextureBuffer = 35882 }
    /// <summary>
    /// Only two units are named, unlike OpenTK, which names Texture0 through Texture31 as
    /// consecutive values. A unit reached by adding an offset to Texture0 is still a valid cast,
    /// only unnamed.
    /// </summary>
    public enum TextureUnit { Texture0 = 33984, Texture3 = 33987 }
    public enum TextureWrapMode { Repeat = 10497, ClampToBorder = 33069, ClampToEdge = 33071 }
    public enum TriangleFace { Back = 1029 }
}
