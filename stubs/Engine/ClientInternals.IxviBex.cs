/*
 * The game's stand-in (not the game): the client internals the render add-on (IxviBex) reaches by
 * casts, reflection and Harmony — the world map and its chunks, the platform's post-processing
 * and final composition, the chunk renderer's mesh pools, the tesselator and its per-block light,
 * the relight system and the sun illuminator. Method names and parameter names are the ones the
 * add-on's patches bind to. Nothing is drawn: the frame calls these methods so the patches run.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Common
{
    /// <summary>One mod's (or the game's) asset folder as an origin: assets/&lt;domain&gt;/&lt;category&gt;/...</summary>
    public partial class FolderOrigin : IAssetOrigin
    {
        public string OriginPath { get; }
        public FolderOrigin(string assetsFolder) { OriginPath = assetsFolder; }

        /// <summary>Reads the asset's file from this origin into its data; false when this origin has no such file.</summary>
        public bool TryLoadAsset(IAsset asset)
        {
            string file = Path.Combine(OriginPath, asset.Location.Domain, asset.Location.Path);
            if (!File.Exists(file)) return false;
            asset.Data = File.ReadAllBytes(file);
            return true;
        }

        public List<IAsset> GetAssets(AssetCategory category, bool shouldLoad = true)
        {
            var list = new List<IAsset>();
            if (!Directory.Exists(OriginPath)) return list;
            foreach (var domainDir in Directory.GetDirectories(OriginPath))
            {
                string dir = Path.Combine(domainDir, category.Code);
                if (!Directory.Exists(dir)) continue;
                string domain = Path.GetFileName(domainDir);
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var loc = new AssetLocation(domain, Path.GetRelativePath(domainDir, file).Replace('\\', '/'));
                    list.Add(new Asset(shouldLoad ? File.ReadAllBytes(file) : null, loc, this) { FilePath = file });
                }
            }
            return list;
        }
    }

    /// <summary>The game's own asset folder (the stand-in ships none of the game's assets).</summary>
    public partial class GameOrigin : FolderOrigin
    {
        public GameOrigin(string assetsFolder) : base(assetsFolder) { }
    }

    /// <summary>An asset read from an origin.</summary>
    public partial class Asset : IAsset
    {
        public AssetLocation Location { get; }
        public string Name => Path.GetFileName(Location.Path);
        public byte[] Data { get; set; }
        public IAssetOrigin AssetOrigin { get; }
        public string Origin => AssetOrigin?.OriginPath;
        public string FilePath { get; set; }
        public Asset(byte[] data, AssetLocation location, IAssetOrigin origin) { Data = data; Location = location; AssetOrigin = origin; }
        public string ToText()
        {
            if (Data == null && AssetOrigin != null) AssetOrigin.TryLoadAsset(this);
            return Data == null ? null : System.Text.Encoding.UTF8.GetString(Data).TrimStart('\uFEFF');
        }
        public T ToObject<T>(Newtonsoft.Json.JsonSerializerSettings settings = null) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(ToText(), settings);
    }

    public partial class ModLoader
    {
        OrderedDictionary<string, IAssetOrigin> Archives(bool themes)
        {
            var result = new OrderedDictionary<string, IAssetOrigin>();
            if (themes) return result;
            foreach (var mod in mods.Where(m => m.SourcePath != null))
            {
                string assets = Path.Combine(mod.SourcePath, "assets");
                var origin = api.Assets.Origins.FirstOrDefault(o => Path.GetFullPath(o.OriginPath) == Path.GetFullPath(assets));
                if (origin != null) result[mod.FileName] = origin;
            }
            return result;
        }
        /// <summary>Each mod's asset origin by its file (folder) name.</summary>
        public OrderedDictionary<string, IAssetOrigin> GetContentArchives() => Archives(false);
        /// <summary>
        /// Always empty here, unlike the game, which returns the theme packs' origins.
        /// </summary>
        public OrderedDictionary<string, IAssetOrigin> GetThemeArchives() => Archives(true);
    }

    public abstract partial class GameMain
    {
        public IList<Block> Blocks => BlockList();
        protected abstract IList<Block> BlockList();
    }

    public partial class ChunkDataLayer
    {
        public int[] palette = { 0 };
        public int paletteCount = 1;
        readonly int[] ids = new int[32 * 32 * 32];
        public int GetUnsafe_PaletteCheck(int index3d) => ids[index3d];
        /// <summary>Sets a block id; a block new to this layer joins its palette.</summary>
        public void Set(int index3d, int value)
        {
            // Ids are stored whole in a plain array, unlike the game's layer, which stores
            // bit-packed palette indices.
            ids[index3d] = value;
            if (Array.IndexOf(palette, value, 0, paletteCount) >= 0) return;
            if (paletteCount == palette.Length) Array.Resize(ref palette, palette.Length * 2);
            palette[paletteCount++] = value;
        }
    }

    /// <summary>A chunk's blocks (one layer, plus fluids) and its light.</summary>
    public partial class ChunkData : IChunkBlocks, IChunkLight
    {
        public ChunkDataLayer blocksLayer = new();
        readonly int[] fluids = new int[32 * 32 * 32];
        readonly int[] sunlight = new int[32 * 32 * 32];
        readonly int[] blocklight = new int[32 * 32 * 32];
        public int this[int index3d] { get => blocksLayer.GetUnsafe_PaletteCheck(index3d); set => blocksLayer.Set(index3d, value); }
        public int Length => 32 * 32 * 32;
        public int GetBlockId(int index3d, int layer) => layer == 2 ? fluids[index3d] : this[index3d];
        public int GetBlockIdUnsafe(int index3d) => this[index3d];
        public int GetFluid(int index3d) => fluids[index3d];
        public void SetFluid(int index3d, int value) => fluids[index3d] = value;
        public void SetBlockUnsafe(int index3d, int value) => this[index3d] = value;
        public void SetBlockBulk(int index3d, int lenX, int lenZ, int value)
        {
            for (int z = 0; z < lenZ; z++)
                for (int x = 0; x < lenX; x++) this[index3d + z * 32 + x] = value;
        }
        public int GetSunlight(int index3d) => sunlight[index3d];
        public int GetBlocklight(int index3d) => blocklight[index3d];
        public void SetSunlight(int index3d, int value) => sunlight[index3d] = value;
        public void SetBlocklight(int index3d, int value) => blocklight[index3d] = value;
    }

    public partial class WorldChunk : Vintagestory.Server.ModdataHolder, IWorldChunk
    {
        public IMapChunk MapChunk { get; set; }
        public ChunkData Data = new();
        IChunkBlocks IWorldChunk.Data => Data;
        public IChunkBlocks Blocks => Data;
        public IChunkLight Lighting => Data;
        public bool Empty { get; set; }
        public bool Disposed { get; set; }
        public HashSet<int> LightPositions { get; set; } = new();
        /// <summary>
        /// Chunks here are never packed, so these do nothing, unlike the game, where unpacking
        /// decompresses the chunk's data.
        /// </summary>
        public void Unpack_ReadOnly() { }
        public bool Unpack() => true;
        public void MarkModified() { }
    }

    public partial class MapChunk : Vintagestory.Server.ModdataHolder, IMapChunk
    {
        public IMapRegion MapRegion { get; set; }
        public int[] TopRockIdMap { get; } = new int[32 * 32];
        public ushort YMax { get; set; }
        public void MarkDirty() { }
        public ushort[] RainHeightMap { get; } = new ushort[32 * 32];
        public ushort[] WorldGenTerrainHeightMap { get; } = new ushort[32 * 32];
    }

    /// <summary>The world's chunks by 3D chunk index; sizes in blocks.</summary>
    public abstract partial class WorldMap
    {
        public int MapSizeX { get; set; } = 32 * 1024;
        public int MapSizeY { get; set; } = 256;
        public int MapSizeZ { get; set; } = 32 * 1024;
        public int ChunkMapSizeX => MapSizeX / 32;
        public int ChunkMapSizeY => MapSizeY / 32;
        public int ChunkMapSizeZ => MapSizeZ / 32;
        public int index3dMulX => ChunkMapSizeX;
        public int index3dMulZ => ChunkMapSizeZ;
        public readonly ConcurrentDictionary<long, WorldChunk> chunks = new();
        public readonly ConcurrentDictionary<long, MapChunk> mapchunks = new();

        public long ChunkIndex3D(int chunkX, int chunkY, int chunkZ) => ((long)chunkY * ChunkMapSizeZ + chunkZ) * ChunkMapSizeX + chunkX;
        public bool IsValidChunkPos(int chunkX, int chunkY, int chunkZ) => chunkX >= 0 && chunkY >= 0 && chunkZ >= 0 && chunkX < ChunkMapSizeX && chunkY < ChunkMapSizeY && chunkZ < ChunkMapSizeZ;
        public virtual WorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => chunks.GetValueOrDefault(ChunkIndex3D(chunkX, chunkY, chunkZ));
        public WorldChunk GetChunk(long index3d) => chunks.GetValueOrDefault(index3d);
        public IMapChunk GetMapChunk(int chunkX, int chunkZ) => mapchunks.GetValueOrDefault(MapUtil.Index2dL(chunkX, chunkZ, ChunkMapSizeX));

        /// <summary>Block light and sun light at a position as 0..1 values (rgb block, a sun).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Vec4f GetLightRGBSVec4f(int posX, int posY, int posZ)
        {
            // Block light comes out grey and both levels scale linearly by 24, unlike the game,
            // which maps levels through its light tables and gives block light its hue and
            // saturation.
            var chunk = GetChunk(posX / 32, posY / 32, posZ / 32);
            if (chunk == null) return new Vec4f(0, 0, 0, 1);
            int index = ((posY % 32) * 32 + posZ % 32) * 32 + posX % 32;
            float sun = chunk.Data.GetSunlight(index) / 24f, block = chunk.Data.GetBlocklight(index) / 24f;
            return new Vec4f(block, block, block, sun);
        }
    }

    /// <summary>Recomputes sun light when a block's absorption changes.</summary>
    public partial class ChunkIlluminator
    {
        IChunkProvider chunkProvider;
        public ChunkIlluminator(IChunkProvider chunkProvider) { this.chunkProvider = chunkProvider; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSunLight(int posX, int posY, int posZ, int oldAbsorb, int newAbsorb)
        {
            // Adjusts only this cell's sun light, unlike the game, which spreads the change
            // through neighbouring blocks and chunks.
            var chunk = chunkProvider.GetUnpackedChunkFast(posX / 32, posY / 32, posZ / 32) as WorldChunk;
            if (chunk == null) return;
            int index = ((posY % 32) * 32 + posZ % 32) * 32 + posX % 32;
            chunk.Data.SetSunlight(index, Math.Max(0, chunk.Data.GetSunlight(index) - newAbsorb + oldAbsorb));
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    public partial class ClientChunk : WorldChunk
    {
        public bool LoadedFromServer = true;
    }

    public partial class Packet_ServerChunk
    {
        public int X, Y, Z;
    }

    /// <summary>The client's world map: light tables, chunk lookup, dirty marks and the chunk overload from the server.</summary>
    public partial class ClientWorldMap : WorldMap, IChunkProvider
    {
        readonly ClientMain game;
        public float[] BlockLightLevels = Enumerable.Range(0, 33).Select(i => Math.Min(1f, i / 24f)).ToArray();
        public float[] SunLightLevels = Enumerable.Range(0, 33).Select(i => Math.Min(1f, i / 24f)).ToArray();
        public byte[] hueLevels = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        public byte[] satLevels = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        public int SunBrightness = 24;
        public object LightingTasksLock = new();
        public Queue<UpdateLightingTask> LightingTasks = new();
        public List<long> DirtyChunks { get; } = new();

        public ClientWorldMap(ClientMain game) { this.game = game; }

        public IBlockAccessor RelaxedBlockAccess => game.ChunkBlockAccessor;
        public new ClientChunk GetChunk(int chunkX, int chunkY, int chunkZ) => base.GetChunk(chunkX, chunkY, chunkZ) as ClientChunk;
        public IWorldChunk GetUnpackedChunkFast(int chunkX, int chunkY, int chunkZ, bool notRecentlyAccessed = false) => GetChunk(chunkX, chunkY, chunkZ);
        IWorldChunk IChunkProvider.GetChunk(int chunkX, int chunkY, int chunkZ) => GetChunk(chunkX, chunkY, chunkZ);

        public void SetChunkDirty(long index3d, bool priority = false, bool relight = false, bool edgeOnly = false, bool withHeightmap = false, bool sync = false, bool delayed = false)
        {
            // Ignores every flag, so each chunk is queued the same way, unlike the game, where the
            // flags change how and when the chunk is relit and retesselated.
            lock (DirtyChunks) { DirtyChunks.Add(index3d); toTesselate.Add(index3d); }
        }

        readonly HashSet<long> toTesselate = new();
        /// <summary>The chunks marked dirty since the last call: the tesselator's work.</summary>
        public long[] TakeDirtyChunks()
        {
            lock (DirtyChunks) { var due = toTesselate.ToArray(); toTesselate.Clear(); return due; }
        }

        /// <summary>A chunk arrives from the server: it replaces the one held, and the client marks it dirty.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverloadChunkMT(Packet_ServerChunk p, ClientChunk newchunk)
        {
            long index = ChunkIndex3D(p.X, p.Y, p.Z);
            chunks[index] = newchunk;
            SetChunkDirty(index);
        }
    }

    public partial class UpdateLightingTask { public BlockPos pos; public int oldBlockId, newBlockId; }

    public partial class ClientPlayerProperties
    {
        public float EyesInWaterDepth;
        public int sunSlight = 24;
    }

    public abstract partial class ClientSystem
    {
        protected ClientMain game;
        protected ClientSystem(ClientMain game) { this.game = game; }
        public abstract string Name { get; }
    }

    /// <summary>Applies queued lighting tasks on its own tick (spelled as the game spells it).</summary>
    public partial class ClientSystemRelight : ClientSystem
    {
        public ClientSystemRelight(ClientMain game) : base(game) { }
        public override string Name => "relight";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSeperateThreadGameTick(float dt)
        {
            var map = game.WorldMap;
            lock (map.LightingTasksLock)
            {
                while (map.LightingTasks.Count > 0)
                {
                    var task = map.LightingTasks.Dequeue();
                    // Only marks the task's chunk dirty and ignores the block ids, unlike the
                    // game's relight system, which first recomputes the light around the changed
                    // block.
                    map.SetChunkDirty(map.ChunkIndex3D(task.pos.X / 32, task.pos.Y / 32, task.pos.Z / 32));
                }
            }
        }
    }

    /// <summary>The platform's frame end: post-processing (SSAO, bloom, god rays) and the final composition.</summary>
    public partial class ClientPlatformAbstract
    {
        public List<FrameBufferRef> FrameBuffers = new();
        public virtual void GlToggleBlend(bool on, EnumBlendMode blendMode = EnumBlendMode.Standard) { if (on) GL.Enable(EnableCap.Blend); else GL.Disable(EnableCap.Blend); }
    }

    public partial class ClientPlatformWindows : ClientPlatformAbstract
    {
        bool RenderSSAO = true, RenderBloom = true, RenderGodRays = true;
        MeshRef screenQuad = new();
        public int PostprocessingRuns, FinalCompositionRuns, SSAORuns;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderPostprocessingEffects(float[] projectMatrix)
        {
            // Only counts runs (SSAO by its flag; bloom and god rays not at all), unlike the game,
            // which renders these passes into its frame buffers.
            PostprocessingRuns++;
            if (RenderSSAO) SSAORuns++;
        }

        /// <summary>
        /// Only counts runs, unlike the game, which composes its frame buffers into the screen
        /// image here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderFinalComposition() => FinalCompositionRuns++;

        public void RenderFullscreenTriangle(MeshRef quad = null) => GL.Drawn();

        /// <summary>(Re)binds one of the game's frame buffers as the target.</summary>
        public void LoadFrameBuffer(EnumFrameBuffer which)
        {
            int index = (int)which;
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, index < FrameBuffers.Count ? FrameBuffers[index]?.FboId ?? 0 : 0);
        }
        public void GlDisableCullFace() => GL.Disable(EnableCap.CullFace);
        public void GlEnableCullFace() => GL.Enable(EnableCap.CullFace);
        public void GlEnableDepthTest() => GL.Enable(EnableCap.DepthTest);
        public void GlDepthMask(bool flag) => GL.DepthMask(flag);
        public FrameBufferRef LoadFrameBuffer(FramebufferAttrs attrs)
        {
            var fb = new FrameBufferRef { Name = attrs.Name, FboId = GL.GenFramebuffer(), Width = attrs.Width, Height = attrs.Height };
            fb.ColorTextureIds = (attrs.Attachments ?? Array.Empty<FramebufferAttrsAttachment>()).Where(a => a.AttachmentType != EnumFramebufferAttachment.DepthAttachment).Select(_ => GL.GenTexture()).ToArray();
            return fb;
        }
        public void DisposeFrameBuffer(FrameBufferRef fb, bool disposeTextures = true)
        {
            GL.DeleteFramebuffer(fb.FboId);
            if (disposeTextures) foreach (int t in fb.ColorTextureIds) GL.DeleteTexture(t);
        }
    }

    public static partial class ClientSettings
    {
        public static bool AllowSSBOs = true, Bloom = true, FXAA = true, Occlusionculling = true, WavingFoliage = true, LiquidFoamAndShinyEffect = true;
        public static float BrightnessLevel = 1, ExtraContrastLevel = 0, GammaLevel = 2.2f, Minbrightness = 0, LodBias = 0.5f, LodBiasFar = 0.5f, SSAA = 1;
        public static int CloudRenderMode = 1, FieldOfView = 70, GodRayQuality = 1, MaxDynamicLights = 10, MaxFPS = 60, ScreenWidth = 1280, ScreenHeight = 720, ShadowMapQuality = 1, SSAOQuality = 1, ViewDistance = 256, VsyncMode = 1;
    }

    /// <summary>The game's terrain pass into a shadow map: it counts its runs, as nothing is drawn.</summary>
    public partial class TerrainShadowPass : IRenderer
    {
        public int Runs;
        public double RenderOrder => 0.5;
        public int RenderRange => 0;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => Runs++;
        public void Dispose() { }
    }

    public partial class RenderHandler
    {
        public IRenderer Renderer;
        public string ProfilingName;
    }






    public partial class ChunkRenderer
    {
        public MeshDataPoolManager[][] poolsByRenderPass;
        public int[] textureIds = Array.Empty<int>();
        public ChunkRenderer()
        {
            int passes = Enum.GetValues<EnumChunkRenderPass>().Length;
            poolsByRenderPass = Enumerable.Range(0, passes).Select(_ => new[] { new MeshDataPoolManager() }).ToArray();
        }
    }

    public partial interface IMeshPoolSupplier
    {
        MeshData GetMeshPoolForPass(int textureid, EnumChunkRenderPass forRenderPass, int lodLevel);
    }

    public partial interface IJsonTesselatorHooks { }

    /// <summary>The tesselator's per-block state while a chunk is meshed.</summary>
    public partial class TCTCache
    {
        public Block block;
        public int extIndex3d;
        public float finalX, finalY, finalZ;
        public bool aoAndSmoothShadows = true;
        public int[] CurrentLightRGBByCorner = new int[4];
        public ChunkTesselator tct;

        public TCTCache(ChunkTesselator tess) { tct = tess; }

        /// <summary>The light a block face receives: the neighbour cell's packed light, the same at the face's four corners.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long CalcBlockFaceLight(int tileSide, int extNeibIndex3d)
        {
            // tileSide and aoAndSmoothShadows are ignored, unlike the game, which computes each
            // corner's light separately for smooth shadows and ambient occlusion.
            int[] rgbs = tct.LightExt;
            int light = extNeibIndex3d >= 0 && extNeibIndex3d < rgbs.Length ? rgbs[extNeibIndex3d] : 0;
            Array.Fill(CurrentLightRGBByCorner, light);
            return (uint)light;
        }
    }

    /// <summary>Plants: two diagonal quads through the block, lit with the block's own cell.</summary>
    public static partial class CrossTesselator
    {
        static readonly float[] Corners = { 0, 0, 0, 1, 0, 1, 1, 1, 1, 0, 1, 0, 1, 0, 0, 0, 0, 1, 0, 1, 1, 1, 1, 0 };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawCross(TCTCache vars, float vOffset)
        {
            // Adds only positions and light, with no texture coordinates or indices, unlike the
            // game's cross tesselator.
            MeshData pool = vars.tct.GetPoolForPass(vars.block.RenderPass, 1)[0];
            int light = vars.tct.LightExt[vars.extIndex3d];
            for (int i = 0; i < Corners.Length; i += 3)
                ChunkTesselator.AddVertex(pool, vars.finalX + Corners[i], vars.finalY + Corners[i + 1] + vOffset, vars.finalZ + Corners[i + 2], light);
        }
    }

    /// <summary>Blocks with a shape: the shape's vertices moved to the block, lit with the block's own cell.</summary>
    public static partial class JsonTesselator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddJsonModelDataToMesh(MeshData sourceMesh, int lodlevel, TCTCache vars, IMeshPoolSupplier poolSupplier, float[] matrix, IJsonTesselatorHooks hooks, int drawFaceFlags)
        {
            // Ignores the matrix, hooks and drawFaceFlags and always takes the pool for texture 0,
            // unlike the game, which transforms the shape by the matrix and culls faces by the
            // flags.
            MeshData pool = poolSupplier.GetMeshPoolForPass(0, vars.block.RenderPass, lodlevel);
            int light = vars.tct.LightExt[vars.extIndex3d];
            for (int i = 0; i < sourceMesh.VerticesCount; i++)
                ChunkTesselator.AddVertex(pool, vars.finalX + sourceMesh.xyz[i * 3], vars.finalY + sourceMesh.xyz[i * 3 + 1], vars.finalZ + sourceMesh.xyz[i * 3 + 2], light);
        }
    }

    /// <summary>
    /// Meshes one chunk: reads the chunk and its one-block border into the extended arrays, then each block by its
    /// draw type (a face per side not hidden by a solid neighbour, a cross, or its shape) into one mesh per render pass.
    /// </summary>
    public partial class ChunkTesselator : IMeshPoolSupplier
    {
        readonly ClientMain game;
        int[] currentChunkRgbsExt = new int[34 * 34 * 34];
        Block[] currentChunkBlocksExt = new Block[34 * 34 * 34];
        MeshData[][] pools = NewPools();
        readonly Dictionary<Block, MeshData> shapes = new();
        public int[] LightExt => currentChunkRgbsExt;
        public int ChunksTesselated;
        /// <summary>Block faces meshed with some light on them, over all runs.</summary>
        public int LitFaces;

        public ChunkTesselator(ClientMain game) { this.game = game; }

        static MeshData[][] NewPools() => Enum.GetValues<EnumChunkRenderPass>().Select(_ => new[] { new MeshData(4, 6, false, true, true, true) }).ToArray();
        /// <summary>
        /// One mesh per render pass: textureid and lodLevel are ignored, unlike the game, which
        /// keeps pools per atlas texture and level of detail.
        /// </summary>
        public MeshData GetMeshPoolForPass(int textureid, EnumChunkRenderPass forRenderPass, int lodLevel) => pools[(int)forRenderPass][0];
        public MeshData[] GetPoolForPass(EnumChunkRenderPass pass, int lodLevel) => pools[(int)pass];
        /// <summary>The last meshed chunk's mesh of each render pass.</summary>
        public MeshData[] Meshes => pools.Select(p => p[0]).ToArray();

        /// <summary>Adds a vertex with its packed light (A sun, then R, G, B block light; low byte first).</summary>
        public static void AddVertex(MeshData mesh, float x, float y, float z, int light)
        {
            mesh.AddVertex(x, y, z);
            if (mesh.Rgba.Length < mesh.VerticesCount * 4) Array.Resize(ref mesh.Rgba, Math.Max(16, mesh.Rgba.Length * 2));
            BitConverter.TryWriteBytes(mesh.Rgba.AsSpan((mesh.VerticesCount - 1) * 4), light);
        }

        /// <summary>Fills the extended arrays of a chunk and its border from the neighbouring chunks; false when the chunk is missing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool BeginProcessChunk(int chunkX, int chunkY, int chunkZ, bool skipChunkCenter)
        {
            var map = game.WorldMap;
            if (map.GetChunk(chunkX, chunkY, chunkZ) == null) return false;
            // The chunk and its 26 neighbours, by offset (-1, 0, 1 on each axis).
            var around = new ClientChunk[27];
            for (int i = 0; i < 27; i++)
            {
                int cx = chunkX + i % 3 - 1, cy = chunkY + i / 9 - 1, cz = chunkZ + i / 3 % 3 - 1;
                around[i] = map.IsValidChunkPos(cx, cy, cz) ? map.GetChunk(cx, cy, cz) : null;
            }
            static int Side(int e) => e == 0 ? 0 : e == 33 ? 2 : 1;
            for (int ey = 0; ey < 34; ey++)
                for (int ez = 0; ez < 34; ez++)
                    for (int ex = 0; ex < 34; ex++)
                    {
                        int x = chunkX * 32 + ex - 1, y = chunkY * 32 + ey - 1, z = chunkZ * 32 + ez - 1;
                        var chunk = around[Side(ey) * 9 + Side(ez) * 3 + Side(ex)];
                        int ext = (ey * 34 + ez) * 34 + ex;
                        if (chunk == null) { currentChunkBlocksExt[ext] = null; currentChunkRgbsExt[ext] = y >= map.MapSizeY ? map.SunBrightness << 24 : 0; continue; }
                        int index = ((y % 32) * 32 + z % 32) * 32 + x % 32, block = chunk.Data.GetBlocklight(index);
                        currentChunkBlocksExt[ext] = game.Blocks[Math.Clamp(chunk.Data[index], 0, game.Blocks.Count - 1)];
                        currentChunkRgbsExt[ext] = chunk.Data.GetSunlight(index) << 24 | block << 16 | block << 8 | block;
                    }
            return true;
        }

        /// <summary>Meshes a chunk into fresh per-pass meshes; returns the number of faces and shapes drawn.</summary>
        public int TesselateChunk(int chunkX, int chunkY, int chunkZ)
        {
            pools = NewPools();
            if (!BeginProcessChunk(chunkX, chunkY, chunkZ, false)) return 0;
            var vars = new TCTCache(this);
            int drawn = 0;
            for (int y = 0; y < 32; y++)
                for (int z = 0; z < 32; z++)
                    for (int x = 0; x < 32; x++)
                    {
                        int ext = ((y + 1) * 34 + z + 1) * 34 + x + 1;
                        var block = currentChunkBlocksExt[ext];
                        if (block == null || block.BlockId == 0) continue;
                        vars.block = block;
                        vars.extIndex3d = ext;
                        (vars.finalX, vars.finalY, vars.finalZ) = (x, y, z);
                        switch (block.DrawType)
                        {
                            case EnumDrawType.Cross: CrossTesselator.DrawCross(vars, 0); drawn++; break;
                            case EnumDrawType.JSON: JsonTesselator.AddJsonModelDataToMesh(ShapeOf(block), 1, vars, this, null, null, 0); drawn++; break;
                            default: drawn += DrawFaces(vars); break;
                        }
                    }
            ChunksTesselated++;
            return drawn;
        }

        int DrawFaces(TCTCache vars)
        {
            int drawn = 0;
            MeshData pool = pools[(int)vars.block.RenderPass][0];
            for (int side = 0; side < 6; side++)
            {
                var n = BlockFacing.ALLNORMALI[side];
                int neighbour = vars.extIndex3d + (n.Y * 34 + n.Z) * 34 + n.X;
                var nb = currentChunkBlocksExt[neighbour];
                if (nb != null && nb.BlockId != 0 && !nb.IsLiquid() && nb.SideSolid[BlockFacing.ALLFACES[side].Opposite.Index]) continue;
                vars.CalcBlockFaceLight(side, neighbour);
                // The face's corners: on the side's plane, spanned by the two other axes.
                int[] normal = { n.X, n.Y, n.Z };
                int axis = Array.FindIndex(normal, v => v != 0), u = (axis + 1) % 3, w = (axis + 2) % 3;
                var corner = new float[3];
                for (int c = 0; c < 4; c++)
                {
                    corner[axis] = normal[axis] > 0 ? 1 : 0;
                    corner[u] = c >> 1;
                    corner[w] = c & 1;
                    AddVertex(pool, vars.finalX + corner[0], vars.finalY + corner[1], vars.finalZ + corner[2], vars.CurrentLightRGBByCorner[c]);
                }
                if (vars.CurrentLightRGBByCorner.Any(l => l != 0)) LitFaces++;
                drawn++;
            }
            return drawn;
        }

        /// <summary>A block's shape as a mesh: the corners of its collision boxes.</summary>
        MeshData ShapeOf(Block block)
        {
            if (shapes.TryGetValue(block, out var mesh)) return mesh;
            mesh = new MeshData(8);
            foreach (var box in block.CollisionBoxes ?? Array.Empty<Cuboidf>())
                for (int c = 0; c < 8; c++) mesh.AddVertex((c & 1) == 0 ? box.X1 : box.X2, (c & 2) == 0 ? box.Y1 : box.Y2, (c & 4) == 0 ? box.Z1 : box.Z2);
            return shapes[block] = mesh;
        }
    }

    public partial class ShaderProgramChunktransparent : ShaderProgram { }

    public static partial class ShaderPrograms
    {
        public static ShaderProgram Chunkopaque => ShaderRegistry.GetProgramByName("chunkopaque");
        public static ShaderProgram Entityanimated => ShaderRegistry.GetProgramByName("entityanimated");
    }


    /// <summary>The client world: the stand-in's world map, platform, renderers and camera matrices.</summary>
    public partial class ClientMain : GameMain
    {
        ClientWorldMap worldMap;
        public ClientWorldMap WorldMap => worldMap ??= new ClientWorldMap(this);
        public ClientPlatformWindows Platform = new();
        ChunkRenderer chunkRenderer = new();
        Dictionary<long, EntityRenderer> EntityRenderers = new();
        public FrustumCulling frustumCuller = new();
        public ClientPlayerProperties playerProperties = new();
        public double[] CurrentModelViewMatrixd = Mat4d.Create();
        public double[] PerspectiveProjectionMat = Mat4d.Perspective(new double[16], 70 * GameMath.DEG2RAD, 16 / 9.0, 0.1, 3000);
        public double[] PerspectiveViewMat = Mat4d.Create();
        readonly Stack<double[]> modelViewStack = new();
        public TextureAtlasManager BlockAtlasManager { get; } = new();
        public TextureAtlasManager ItemAtlasManager { get; } = new();
        public TextureAtlasManager EntityAtlasManager { get; } = new();
        public AmbientManager AmbientManager { get; } = new();
        public ClientSettingsStore Settings { get; } = new();
        GameCalendarStandIn calendar;
        public IClientGameCalendar Calendar => calendar ??= new GameCalendarStandIn(this);
        IGameCalendar IWorldAccessor.Calendar => Calendar;
        public Dictionary<long, Entity> LoadedEntities { get; } = new();
        ChunkTesselator tesselator;
        public ChunkTesselator TerrainChunkTesselator => tesselator ??= new ChunkTesselator(this);
        public ChunkIlluminator Illuminator => illuminator ??= new ChunkIlluminator(WorldMap);
        ChunkIlluminator illuminator;
        ClientSystemRelight relight;
        public ClientSystemRelight RelightSystem => relight ??= new ClientSystemRelight(this);

        protected override IList<Block> BlockList() => Game.Blocks;
        public IBlockAccessor GetLockFreeBlockAccessor() => ChunkBlockAccessor;
        public void GlMatrixModeModelView() { }
        public void GlPushMatrix() => modelViewStack.Push((double[])CurrentModelViewMatrixd.Clone());
        public void GlPopMatrix() { if (modelViewStack.Count > 0) CurrentModelViewMatrixd = modelViewStack.Pop(); }
        public void GlLoadMatrix(double[] matrix) => Array.Copy(matrix, CurrentModelViewMatrixd, 16);
        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => LoadedEntities.Values.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e)))
                .OrderBy(e => (e.Pos.X - position.X) * (e.Pos.X - position.X) + (e.Pos.Z - position.Z) * (e.Pos.Z - position.Z)).FirstOrDefault();

        /// <summary>Runs one render stage's registered renderers, as the frame does.</summary>
        public void TriggerRenderStage(EnumRenderStage stage, float dt)
        {
            foreach (var (renderer, _) in (eventManager.Renderers.GetValueOrDefault(stage) ?? new()).OrderBy(r => r.Renderer.RenderOrder).ToList()) renderer.OnRenderFrame(dt, stage);
        }
    }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.Client.NoObf;

    /// <summary>A mesh pool: models added to it get a location of index ranges.</summary>
    public partial class ModelDataPoolLocation
    {
        public int IndicesStart, IndicesEnd;
        public bool[] CullVisible = { true, true };
        public Sphere FrustumCullSphere = new();
        public bool Hide;
        public int LodLevel;
        public static int VisibleBufIndex;
    }

    public partial class MeshDataPool
    {
        List<ModelDataPoolLocation> poolLocations = new();
        MeshRef modelRef = new();
        Vec3i poolOrigin = new();
        int dimensionId;
        public int indicesPosition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModelDataPoolLocation TryAdd(IShaderProgram program, MeshData modeldata, Vec3i modelOrigin, int dimension, Sphere frustumCullSphere)
        {
            // Always succeeds and ignores program, origin and dimension, unlike the game's pool,
            // which returns null when it has no room for the model.
            var loc = new ModelDataPoolLocation { IndicesStart = indicesPosition, IndicesEnd = indicesPosition + (modeldata?.IndicesCount ?? 0), FrustumCullSphere = frustumCullSphere ?? new Sphere() };
            indicesPosition = loc.IndicesEnd;
            poolLocations.Add(loc);
            return loc;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveLocation(ModelDataPoolLocation location) => poolLocations.Remove(location);
    }

    public partial class MeshDataPoolManager
    {
        List<MeshDataPool> pools = new();
        public MeshDataPoolManager() { }
        public MeshDataPoolManager(MeshDataPool masterPool, FrustumCulling frustumCuller, ICoreClientAPI capi) { }
        /// <summary>
        /// Draws nothing here, unlike the game, which renders the visible models of its pools.
        /// </summary>
        public void Render(Vec3d playerpos, string originUniformName, EnumFrustumCullMode frustumCullMode = EnumFrustumCullMode.CullNormal) { }
        public ModelDataPoolLocation AddModel(MeshData modeldata, Vec3i modelOrigin, int dimension, Sphere frustumCullSphere)
        {
            // Every model goes into the first pool, unlike the game, which opens a new pool when
            // the others are full.
            if (pools.Count == 0) pools.Add(new MeshDataPool());
            return pools[0].TryAdd(null, modeldata, modelOrigin, dimension, frustumCullSphere);
        }
    }

    public enum EnumFrustumCullMode { CullNormal }

    public partial class UBORef : IDisposable
    {
        public int Handle;
        public int Size;
        public bool Disposed;
        /// <summary>
        /// The buffer methods do nothing here, unlike the game, where they upload the data to the
        /// uniform buffer and bind it.
        /// </summary>
        public virtual void Update(object data, int offset, int size) { }
        public virtual void Update<T>(T data) where T : struct { }
        public virtual void Update<T>(T data, int offset, int size) where T : struct { }
        public virtual void Bind() { }
        public virtual void Unbind() { }
        public virtual void Dispose() => Disposed = true;
    }

    public abstract partial class EntityRenderer : IDisposable
    {
        public Entity entity;
        public ICoreClientAPI capi;
        protected EntityRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }
        public virtual void BeforeRender(float dt) { }
        public virtual void Dispose() { }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;
    using Vintagestory.Client.NoObf;

    public partial class ClientEventManager
    {
        public event Action<Vec3i> OnChunkLoaded;
        /// <summary>
        /// The registered renderers of each stage, indexed by stage. The game's own terrain shadow passes are there from
        /// the start, in the two shadow stages.
        /// </summary>
        public List<RenderHandler>[] renderersByStage = Enum.GetValues<EnumRenderStage>().Select(stage => stage switch
        {
            EnumRenderStage.ShadowFar => new List<RenderHandler> { new() { Renderer = new TerrainShadowPass(), ProfilingName = "ShadowFar-ret-sf" } },
            EnumRenderStage.ShadowNear => new List<RenderHandler> { new() { Renderer = new TerrainShadowPass(), ProfilingName = "ShadowNear-ret-sn" } },
            _ => new List<RenderHandler>(),
        }).ToArray();
        public void TriggerChunkLoaded(Vec3i chunkCoord) => OnChunkLoaded?.Invoke(chunkCoord);
    }
}


namespace Vintagestory.Client.NoObf
{
    /// <summary>
    /// The region map as the render add-on reads it (by this name through its own imports): a view on the
    /// world's region map sharing its data; any region map converts to it.
    /// </summary>
    public partial class IntDataMap2D
    {
        public int[] Data = Array.Empty<int>();
        public int Size, TopLeftPadding, BottomRightPadding;
        public int InnerSize => Size - TopLeftPadding - BottomRightPadding;
        public static implicit operator IntDataMap2D(Vintagestory.ServerMods.IntDataMap2D map)
            => map == null ? null : new IntDataMap2D { Data = map.Data, Size = map.Size, TopLeftPadding = map.TopLeftPadding, BottomRightPadding = map.BottomRightPadding };
    }
}

namespace Vintagestory.Client.NoObf
{
    public partial class ClientMain
    {
        /// <summary>
        /// The platform's part of a frame: on the first frame, the mods' shader load; the drop-shadow intensity, set from
        /// the daylight before the Before stage; the post-processing effects (SSAO, bloom, god rays) run before the
        /// AfterPostProcessing stage, and the final composition before AfterBlit.
        /// </summary>
        partial void BeforeStage(EnumRenderStage stage, List<string> ran)
        {
            // The game's shaders are in place by the first frame; the mods then load theirs (the shader reload event).
            if (!modShadersLoaded)
            {
                modShadersLoaded = true;
                eventManager.TriggerReloadShader();
            }
            if (stage == EnumRenderStage.Before)
            {
                // The sun's shadows are as strong as the daylight.
                RenderApi.ShaderUniforms.DropShadowIntensity = Calendar.DayLightStrength;
                BeforeEntities(1 / 60f);
            }
            else if (stage == EnumRenderStage.AfterPostProcessing)
            {
                Platform.RenderPostprocessingEffects(RenderApi.CurrentProjectionMatrix);
            }
            else if (stage == EnumRenderStage.AfterBlit)
            {
                Platform.RenderFinalComposition();
            }
        }

        partial void BeforeStage(EnumRenderStage stage, List<string> ran);
        bool modShadersLoaded;
    }
}

namespace Vintagestory.Client.NoObf
{
    /// <summary>Reads and writes the client's own chunks (the chunks the server sent), as the client's relaxed and lock-free accessors do.</summary>
    public partial class ClientChunkBlockAccessor : IBlockAccessor
    {
        readonly ClientMain game;
        public ClientChunkBlockAccessor(ClientMain game) { this.game = game; }
        ClientWorldMap Map => game.WorldMap;

        public int ChunkSize => 32;
        public int MapSizeX => Map.MapSizeX;
        public int MapSizeY => Map.MapSizeY;
        public int MapSizeZ => Map.MapSizeZ;

        (ClientChunk Chunk, int Index) Locate(int x, int y, int z)
            => (x < 0 || y < 0 || z < 0 ? null : Map.GetChunk(x / 32, y / 32, z / 32), ((y % 32) * 32 + z % 32) * 32 + x % 32);

        public int GetBlockId(BlockPos pos) { var (c, i) = Locate(pos.X, pos.Y, pos.Z); return c == null ? 0 : c.Data[i]; }
        public Block GetBlock(int x, int y, int z) { var (c, i) = Locate(x, y, z); return game.Game.BlockById(c == null ? 0 : c.Data[i]); }
        public Block GetBlock(BlockPos pos) => GetBlock(pos.X, pos.Y, pos.Z);
        public Block GetBlock(BlockPos pos, int layer)
        {
            var (c, i) = Locate(pos.X, pos.Y, pos.Z);
            return game.Game.BlockById(c == null ? 0 : c.Data.GetBlockId(i, layer));
        }
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, BlockLayersAccess.Default);
        public void SetBlock(int blockId, BlockPos pos, int layer)
        {
            var (c, i) = Locate(pos.X, pos.Y, pos.Z);
            if (c == null) return;
            if (layer == BlockLayersAccess.Fluid) c.Data.SetFluid(i, blockId); else c.Data[i] = blockId;
        }
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type)
        {
            var (c, i) = Locate(pos.X, pos.Y, pos.Z);
            if (c == null) return type == EnumLightLevelType.OnlyBlockLight ? 0 : Map.SunBrightness;
            int sun = c.Data.GetSunlight(i), block = c.Data.GetBlocklight(i);
            return type switch { EnumLightLevelType.OnlyBlockLight => block, EnumLightLevelType.OnlySunLight => sun, _ => Math.Max(block, sun) };
        }
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => Map.GetChunk(chunkX, chunkY, chunkZ);
        public IMapChunk GetMapChunk(int chunkX, int chunkZ) => Map.GetMapChunk(chunkX, chunkZ);
        /// <summary>
        /// Map regions and block entities are always null here, unlike the game's accessor, which
        /// returns the loaded ones.
        /// </summary>
        public IMapRegion GetMapRegion(int regionX, int regionZ) => null;
        public BlockEntity GetBlockEntity(BlockPos position) => null;
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => null;
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) => game.Game.BlockAccessor.GetClimateAt(pos, mode, totalDays);
        /// <summary>
        /// Does nothing here, unlike the game's accessor, which creates the block entity.
        /// </summary>
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null) { }
        public void RemoveBlockEntity(BlockPos position) { }
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) => Map.SetChunkDirty(Map.ChunkIndex3D(pos.X / 32, pos.Y / 32, pos.Z / 32));
        public void MarkBlockEntityDirty(BlockPos pos) { }
        public void TriggerNeighbourBlockUpdate(BlockPos pos) { }
        public void BeginColumn() { }
    }

    public partial class ClientMain
    {
        ClientChunkBlockAccessor chunkAccessor;
        public ClientChunkBlockAccessor ChunkBlockAccessor => chunkAccessor ??= new ClientChunkBlockAccessor(this);
    }
}
