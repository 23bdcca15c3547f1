/*
 * The game's stand-in (not the game): the client API members the render add-on (IxviBex) calls —
 * render and shader API extras, engine programs by enum, shader uniforms, texture atlases, the
 * ambient and calendar, settings and the client events — as plain state the callers read back.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Vintagestory.API.Client
{
    public enum EnumShaderProgram
    {
        Standard, Instanced, Chunkopaque, Chunktopsoil, Chunkliquid, Entityanimated, Final, Clouds, Liquid, Transparent, SimpleRaymarching, SunlightSetup
    }

    public enum EnumFrameBuffer { Primary = 0, Transparent = 1, GodRays = 7, ShadowmapFar = 11, ShadowmapNear = 12, SSAO = 13 }

    public enum EnumChunkRenderPass { Opaque, OpaqueNoCull, BlendNoCull, Transparent, Liquid, TopSoil, Meta }

    public delegate void ChunkDirtyDelegate(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason);
    public delegate void BlockChangedDelegate(BlockPos pos, Block oldBlock);

    public partial class DefaultShaderUniforms
    {
        public int FogSphereQuantity;
        public float DropShadowIntensity, Dusk = 0, ShadowRangeFar = 64, ShadowRangeNear = 16, SunSpecularIntensity = 1;
        public float[] FogSpheres = new float[8 * 8];
        public Vec3f SunPosition3D = new(0, 1, 0);
        public Vec3f SunPositionScreen = new();
        public Vec3f PlayerViewVector = new(0, 0, -1);
        public float[] ToShadowMapSpaceMatrixFar = Mat4f.Create(), ToShadowMapSpaceMatrixNear = Mat4f.Create();
        public float[] PointLights3 = new float[3 * 100], PointLightColors3 = new float[3 * 100];
        public int PointLightsCount;
        public Vec3f PlayerPos = new(), PlayerPosForFoam = new();
        public Vec3d playerReferencePos = new();
        public float FlagFogDensity, FlatFogStartYPos, WaterWaveCounter, WaterFlowCounter, WindWaveCounter, WindWaveCounterHighFreq, WindSpeed, WindWaveIntensity = 1;
    }

    public partial class MultiTextureMeshRef
    {
        public MeshRef[] meshrefs = Array.Empty<MeshRef>();
        public bool Disposed;
    }

    public partial class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
        public ModelTransform Transform = new();
        public int TextureId;
    }

    public partial class TextureAtlasPosition
    {
        public byte atlasNumber;
    }


    public partial interface ITextureAtlasAPI
    {
        TextureAtlasPosition[] Positions { get; }
        List<LoadedTexture> AtlasTextures { get; }
        Size2i Size { get; }
        float SubPixelPaddingX { get; }
        float SubPixelPaddingY { get; }
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
    }

    public partial class BitmapExternal : IDisposable
    {
        public int Width, Height;
        public int[] Pixels = Array.Empty<int>();
        /// <summary>
        /// Does nothing here, unlike the game's bitmap, which frees its decoded image on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public partial interface IAmbientManager
    {
        float BlendedFogDensity { get; }
        float BlendedFlatFogDensity { get; }
        float BlendedCloudDensity { get; }
        float BlendedFogMin { get; }
        Vec4f BlendedFogColor { get; }
        Vec3f BlendedAmbientColor { get; }
    }

    public partial interface IClientGameCalendar : IGameCalendar
    {
        Vec3f SunColor { get; }
        Vec3f SunPosition { get; }
        Vec3f SunPositionNormalized { get; }
        Vec3f MoonPosition { get; }
        float SunsetMod { get; }
    }

    public partial interface ISettingsValue<T> { T Get(string key, T defaultValue = default); void Set(string key, T value); }

    public partial interface ISettings
    {
        ISettingsValue<int> Int { get; }
        ISettingsValue<bool> Bool { get; }
        ISettingsValue<float> Float { get; }
    }

    public partial interface IShaderProgram
    {
        bool HasUniform(string uniformName);
        void Uniform(string uniformName, Vec2f value);
        void Uniform(string uniformName, Vec3f value);
        void Uniform(string uniformName, Vec4f value);
        void UniformMatrix(string uniformName, float[] matrix);
        void Uniforms4(string uniformName, int count, float[] values);
        void Uniform(string uniformName, float x, float y);
        void Uniform(string uniformName, float x, float y, float z);
        void Uniform(string uniformName, float x, float y, float z, float w);
        void Uniform(string uniformName, int count, float[] values);
        void BindTexture2D(string samplerName, int textureId);
    }

    public partial interface IShaderAPI
    {
        int RegisterFileShaderProgram(string name, IShaderProgram program);
    }

    public partial interface IRenderAPI
    {
        DefaultShaderUniforms ShaderUniforms { get; }
        float[] CurrentProjectionMatrix { get; }
        float[] CurrentModelviewMatrix { get; }
        float[] CurrentShadowProjectionMatrix { get; }
        double[] CameraMatrixOrigin { get; }
        double[] PerspectiveProjectionMat { get; }
        Vec3f AmbientColor { get; }
        Vec4f FogColor { get; }
        FrustumCulling DefaultFrustumCuller { get; }
        MatrixStack MvMatrix { get; }
        MatrixStack PMatrix { get; }
        IShaderProgram GetEngineShader(EnumShaderProgram program);
        BitmapExternal BitmapCreateFromPng(byte[] pngdata);
        ItemRenderInfo GetItemStackRenderInfo(ItemSlot inSlot, EnumItemRenderTarget ground, float dt);
        void Render2DTexturePremultipliedAlpha(int textureid, ElementBounds bounds, float z = 50, Vec4f color = null);
        void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null);
        void RenderMesh(MeshRef meshRef, int[] indicesStarts, int[] indicesSizes, int groupCount);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        void GlDisableCullFace();
        void GlEnableCullFace();
    }

    /// <summary>The game's matrix stack (doubles); Top is the matrix in effect.</summary>
    public partial class MatrixStack
    {
        public double[] Top = Mat4d.Create();
    }

    public partial interface IClientEventAPI
    {
        event ChunkDirtyDelegate ChunkDirty;
        event BlockChangedDelegate BlockChanged;
    }

    public partial interface IClientPlayer
    {
        EnumCameraMode CameraMode => EnumCameraMode.FirstPerson;
    }

    public partial interface IClientWorldAccessor
    {
        new IClientGameCalendar Calendar { get; }
        Dictionary<long, Entity> LoadedEntities { get; }
    }

    public partial interface ICoreClientAPI
    {
        IAmbientManager Ambient { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ITextureAtlasAPI EntityTextureAtlas { get; }
        ISettings Settings { get; }
        long InWorldEllapsedMilliseconds { get; }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;

    public partial class ShaderProgramBase
    {
        public static int shadowmapQuality = ClientSettings.ShadowMapQuality;
        public Dictionary<string, int> uniformLocations = new();
        public Dictionary<string, int> textureLocations = new();
        public Dictionary<string, UBORef> UBOs = new();

        void Set(string name, object value) => Record(name, value);
        public void Uniform(string uniformName, Vec2f value) => Set(uniformName, value);
        public void Uniform(string uniformName, Vec3f value) => Set(uniformName, value);
        public void Uniform(string uniformName, Vec4f value) => Set(uniformName, value);
        public void UniformMatrix(string uniformName, float[] matrix) => Set(uniformName, matrix);
        /// <summary>
        /// Records the whole array and ignores count, unlike the game, which uploads count vec4
        /// values.
        /// </summary>
        public void Uniforms4(string uniformName, int count, float[] values) => Set(uniformName, values);
        public void Uniform(string uniformName, float x, float y) => Set(uniformName, new Vec2f(x, y));
        public void Uniform(string uniformName, float x, float y, float z) => Set(uniformName, new Vec3f(x, y, z));
        public void Uniform(string uniformName, float x, float y, float z, float w) => Set(uniformName, new Vec4f(x, y, z, w));
        /// <summary>
        /// Records the whole array and ignores count, unlike the game, which passes count to the
        /// uniform upload.
        /// </summary>
        public void Uniform(string uniformName, int count, float[] values) => Set(uniformName, values);
        /// <summary>Binds to the sampler's own unit: its place among the samplers bound so far.</summary>
        public void BindTexture2D(string samplerName, int textureId)
        {
            if (!textureLocations.TryGetValue(samplerName, out int unit)) textureLocations[samplerName] = unit = textureLocations.Count;
            BindTexture2D(samplerName, textureId, unit);
        }
        /// <summary>
        /// Only records the texture and ignores textureNumber, unlike the game, which binds the
        /// cube map to that texture unit.
        /// </summary>
        public void BindTextureCube(string samplerName, int textureId, int textureNumber) => Record(samplerName, textureId, texture: true);
    }

    public partial class ClientShaderAPI
    {
        /// <summary>Registers a program whose sources are the asset files shaders/&lt;name&gt;.vsh and .fsh of its domain, and reads them.</summary>
        public int RegisterFileShaderProgram(string name, IShaderProgram program)
        {
            var prog = (ShaderProgram)program;
            prog.AssetDomain ??= "game";
            client.EnsureShadersLoaded();
            int passId = ShaderRegistry.RegisterShaderProgram(name, prog);
            ShaderRegistry.LoadShader(prog, EnumShaderType.VertexShader);
            ShaderRegistry.LoadShader(prog, EnumShaderType.FragmentShader);
            return passId;
        }
    }

    public partial class ClientRenderAPI
    {
        public DefaultShaderUniforms ShaderUniforms { get; } = new();
        public float[] CurrentProjectionMatrix => Array.ConvertAll(PMatrix.Top, v => (float)v);
        public float[] CurrentModelviewMatrix => Array.ConvertAll(MvMatrix.Top, v => (float)v);
        public float[] CurrentShadowProjectionMatrix { get; set; } = Mat4f.Create();
        public double[] CameraMatrixOrigin => Array.ConvertAll(CameraMatrixOriginf, v => (double)v);
        /// <summary>
        /// Uses a fixed 70 degree field of view, unlike the game, whose projection follows the
        /// field-of-view setting.
        /// </summary>
        public double[] PerspectiveProjectionMat => Mat4d.Perspective(new double[16], 70 * GameMath.DEG2RAD, FrameWidth / (double)FrameHeight, 0.1, 3000);
        /// <summary>
        /// The ambient colour here and the fog colour below are fixed, unlike the game, where both
        /// follow the ambient manager's blended values.
        /// </summary>
        public Vec3f AmbientColor { get; } = new(1, 1, 1);
        public Vec4f FogColor { get; } = new(0.7f, 0.8f, 0.9f, 1);
        public FrustumCulling DefaultFrustumCuller { get; } = new();
        public MatrixStack MvMatrix { get; } = new();
        public MatrixStack PMatrix { get; } = new();
        public long TexturesDrawn2D { get; private set; }

        public IShaderProgram GetEngineShader(EnumShaderProgram program) => ShaderRegistry.GetProgramByName(program.ToString().ToLowerInvariant());

        /// <summary>Reads the PNG header for the size; the pixels stay blank, as nothing is drawn.</summary>
        public BitmapExternal BitmapCreateFromPng(byte[] pngdata)
        {
            if (pngdata == null || pngdata.Length < 24 || pngdata[1] != 'P' || pngdata[2] != 'N' || pngdata[3] != 'G') return null;
            int w = pngdata[16] << 24 | pngdata[17] << 16 | pngdata[18] << 8 | pngdata[19];
            int h = pngdata[20] << 24 | pngdata[21] << 16 | pngdata[22] << 8 | pngdata[23];
            return new BitmapExternal { Width = w, Height = h, Pixels = new int[w * h] };
        }

        /// <summary>
        /// Ignores the slot, target and dt and returns an empty mesh ref, unlike the game, which
        /// builds the item stack's model, transform and texture.
        /// </summary>
        public ItemRenderInfo GetItemStackRenderInfo(ItemSlot inSlot, EnumItemRenderTarget ground, float dt) => new ItemRenderInfo { ModelRef = new MultiTextureMeshRef() };
        /// <summary>
        /// Only counts the call in TexturesDrawn2D, unlike the game, which draws the texture as a
        /// screen quad; the overload below does the same.
        /// </summary>
        public void Render2DTexturePremultipliedAlpha(int textureid, ElementBounds bounds, float z = 50, Vec4f color = null) => TexturesDrawn2D++;
        public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null) => TexturesDrawn2D++;
        /// <summary>
        /// Draws the whole mesh and ignores the index ranges, unlike the game, which draws only the
        /// groupCount ranges given by indicesStarts and indicesSizes.
        /// </summary>
        public void RenderMesh(MeshRef meshRef, int[] indicesStarts, int[] indicesSizes, int groupCount) => RenderMesh(meshRef);
        /// <summary>
        /// Ignores textureSampleName and textureNumber, unlike the game, which binds each part's
        /// texture to that sampler before drawing it.
        /// </summary>
        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            foreach (var m in mmr?.meshrefs ?? Array.Empty<MeshRef>()) RenderMesh(m);
        }
        public void GlDisableCullFace() => GL.Disable(EnableCap.CullFace);
        public void GlEnableCullFace() => GL.Enable(EnableCap.CullFace);
    }

    /// <summary>The client's settings of one type by name: a key that names a ClientSettings field of that
    /// type ("viewDistance" is ClientSettings.ViewDistance) reads and writes that field; others are kept here.</summary>
    public partial class SettingsValue<T> : ISettingsValue<T>
    {
        readonly Dictionary<string, T> values = new();
        static System.Reflection.FieldInfo Field(string key) =>
            typeof(ClientSettings).GetField(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase) is { } f && f.FieldType == typeof(T) ? f : null;
        public T Get(string key, T defaultValue = default) => Field(key) is { } f ? (T)f.GetValue(null) : values.TryGetValue(key, out var v) ? v : defaultValue;
        public void Set(string key, T value)
        {
            if (Field(key) is { } f) f.SetValue(null, value); else values[key] = value;
        }
    }

    public partial class ClientSettingsStore : ISettings
    {
        public ISettingsValue<int> Int { get; } = new SettingsValue<int>();
        public ISettingsValue<bool> Bool { get; } = new SettingsValue<bool>();
        public ISettingsValue<float> Float { get; } = new SettingsValue<float>();
    }

    public partial class AmbientManager : IAmbientManager
    {
        public float BlendedFogDensity { get; set; } = 0.001f;
        public float BlendedFlatFogDensity { get; set; }
        public float BlendedCloudDensity { get; set; } = 0.3f;
        public float BlendedFogMin { get; set; }
        public Vec4f BlendedFogColor { get; set; } = new(0.7f, 0.8f, 0.9f, 1);
        public Vec3f BlendedAmbientColor { get; set; } = new(1, 1, 1);
    }

    /// <summary>The client's calendar from the host clock: a day of 24 hours lasting 48 real minutes; the sun turns once a day.</summary>
    public partial class GameCalendarStandIn : IClientGameCalendar
    {
        readonly ClientMain client;
        public GameCalendarStandIn(ClientMain client) { this.client = client; }
        public float HoursPerDay => 24;
        public double TotalDays => 0.5 + client.ElapsedMilliseconds / (48 * 60 * 1000.0);
        public double TotalHours => TotalDays * HoursPerDay;
        double DayAngle => (TotalDays % 1) * Math.PI * 2;
        public float DayLightStrength => Math.Clamp((float)-Math.Cos(DayAngle), 0, 1);
        public float SunLightStrength => DayLightStrength;
        public float MoonLightStrength => 1 - DayLightStrength;
        public Vec3f SunColor { get; } = new(1, 0.95f, 0.85f);
        public Vec3f SunPosition => GetSunPosition(null, TotalDays);
        public Vec3f SunPositionNormalized => SunPosition.Clone().Normalize();
        public Vec3f MoonPosition { get { var s = SunPosition; return new Vec3f(-s.X, -s.Y, -s.Z); } }
        public float SunsetMod => 1;
        /// <summary>
        /// Ignores pos, unlike the game, where the sun's position also depends on the latitude at
        /// pos.
        /// </summary>
        public Vec3f GetSunPosition(Vec3d pos, double totalDays)
        {
            double a = (totalDays % 1) * Math.PI * 2;
            return new Vec3f((float)Math.Sin(a), (float)-Math.Cos(a), 0.2f);
        }
    }

    public partial class TextureAtlasManager : ITextureAtlasAPI
    {
        public TextureAtlasPosition[] Positions { get; set; } = Array.Empty<TextureAtlasPosition>();
        /// <summary>The atlas's pages: one blank page, as the stand-in ships no art.</summary>
        public List<LoadedTexture> AtlasTextures { get; } = new() { BlankPage() };
        static LoadedTexture BlankPage() { var page = new LoadedTexture(null); page.Upload(4096, 4096); return page; }
        public Size2i Size { get; } = new(4096, 4096);
        public float SubPixelPaddingX => 0;
        public float SubPixelPaddingY => 0;
        public int Count => Positions.Length;
        public Size2i AtlasSize => Size;
        public TextureAtlasPosition this[string textureCode] => null;
        readonly Dictionary<AssetLocation, TextureAtlasPosition> byLocation = new();
        public TextureAtlasPosition this[AssetLocation textureLocation] => byLocation.GetValueOrDefault(textureLocation);

        /// <summary>The blocks' textures, each a 32 by 32 tile of one page (the texture textureId, in place of the blank one), by its base path.</summary>
        public void InsertBlockTextures(IEnumerable<Block> blocks, int textureId)
        {
            if (AtlasTextures[0].TextureId != textureId) AtlasTextures[0] = new LoadedTexture(null, textureId, Size.Width, Size.Height);
            const int tile = 32;
            foreach (var location in blocks.SelectMany(b => b?.Textures.Values ?? Enumerable.Empty<AssetLocation>()).Distinct())
            {
                if (byLocation.ContainsKey(location)) continue;
                int n = byLocation.Count, perRow = Size.Width / tile;
                float x = n % perRow * tile, y = n / perRow * tile;
                byLocation[location] = new TextureAtlasPosition
                {
                    atlasNumber = 0, atlasTextureId = textureId,
                    x1 = x / Size.Width, y1 = y / Size.Height, x2 = (x + tile) / Size.Width, y2 = (y + tile) / Size.Height
                };
            }
            Positions = byLocation.Values.ToArray();
        }
    }


    public partial class ClientCoreAPI
    {
        public IAmbientManager Ambient => client.AmbientManager;
        public ITextureAtlasAPI ItemTextureAtlas => client.ItemAtlasManager;
        public ITextureAtlasAPI EntityTextureAtlas => client.EntityAtlasManager;
        public ISettings Settings => client.Settings;
        public long InWorldEllapsedMilliseconds => client.ElapsedMilliseconds;
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;

    public partial class ClientEventManager
    {
        public event ChunkDirtyDelegate ChunkDirty;
        public event BlockChangedDelegate BlockChanged;
        public void TriggerChunkDirty(Vec3i coord, IWorldChunk chunk, EnumChunkDirtyReason reason) => ChunkDirty?.Invoke(coord, chunk, reason);
        public void TriggerBlockChanged(BlockPos pos, Block oldBlock) => BlockChanged?.Invoke(pos, oldBlock);
    }
}

namespace Vintagestory.API.Client
{
    public partial class MeshData
    {
        public float[] Uv = Array.Empty<float>();
        public byte[] Rgba = Array.Empty<byte>();
    }

    public partial class FrameBufferRef
    {
        public bool Disposed;
    }
}
