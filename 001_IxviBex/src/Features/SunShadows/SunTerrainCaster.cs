/*
 * Draws the game's terrain chunk meshes into one sun shadow level. Draw brackets the work between
 * Begin and End, which save and rebind the active shader program and switch depth, blend and cull
 * state. DrawSolid and DrawCutoutPasses each bind a program, set the level's matrix and uniforms,
 * and pack the per-pass values into a PassDraw before calling DrawPass for each render pass.
 * DrawPass walks every pool and keeps the locations that pass visibility, LOD and the level's
 * caster test. It optionally sorts them nearest to the light first, then issues one multi-range
 * draw per pool from shared scratch arrays.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.SunShadows;

/// <summary>The caster pass: vanilla terrain meshes drawn into a sun-view shadow layer. The solid
/// passes use the chunksunshadowdepth shader (or chunksunshadow when depth-only solids are off);
/// the cutout passes always draw through chunksunshadow with the block atlas bound.</summary>
internal sealed class SunTerrainCaster
{
    internal const string CutoutShaderName = "chunksunshadow";
    internal const string DepthShaderName = "chunksunshadowdepth";

    private static readonly int[] SolidPasses = { (int)EnumChunkRenderPass.Opaque, (int)EnumChunkRenderPass.Liquid };
    // Passes drawn with the atlas bound for the alpha test.
    private static readonly int[] CutoutPasses = { (int)EnumChunkRenderPass.OpaqueNoCull, (int)EnumChunkRenderPass.BlendNoCull, (int)EnumChunkRenderPass.TopSoil };

    // Descending key: nearest the light first.
    private static readonly IComparer<Part> NearestToLightFirst = Comparer<Part>.Create((a, b) => b.Key.CompareTo(a.Key));

    /// <summary>
    /// Holds the per-pass values, read once, so that DrawPass's inner loops read fields instead of
    /// querying the game per chunk. It is passed with in, so the readonly struct is read by
    /// reference.
    /// </summary>
    private readonly struct PassDraw
    {
        public readonly Vec3d Cam;
        public readonly int PlayerDim;
        public readonly ChunkLodRule Lod;
        public readonly ShadowLevel Level;
        public readonly ShaderProgram Prog;
        public readonly int OriginLoc;
        public readonly bool BindAtlas;
        public readonly bool Sort;

        public PassDraw(ClientMain game, ShadowLevel level, bool withDetail,
            ShaderProgram prog, int originLoc, bool bindAtlas, bool sort)
        {
            Cam = game.EntityPlayer.CameraPos;
            PlayerDim = game.EntityPlayer.Pos.Dimension;
            Lod = ChunkLodRule.For(game, withDetail);
            Level = level;
            Prog = prog;
            OriginLoc = originLoc;
            BindAtlas = bindAtlas;
            Sort = sort;
        }
    }

    /// <summary>
    /// One kept chunk location: a larger Key sorts earlier, and StartByte and Size give its index
    /// range.
    /// </summary>
    private struct Part
    {
        public double Key;
        public int StartByte;
        public int Size;
    }

    private readonly ICoreClientAPI _capi;
    /// <summary>
    /// The program that was active before Begin. When it is null, End leaves no program bound.
    /// </summary>
    private ShaderProgramBase _prev;
    private const double FrontFacePushBlocks = 0.5;

    // Per-draw scratch, grown on demand.
    private Part[] _parts = new Part[256];
    /// <summary>
    /// _starts is twice the length of _sizes because each start is written at index k*2, and both
    /// arrays are regrown together.
    /// </summary>
    private int[] _starts = new int[512];
    private int[] _sizes = new int[256];

    internal SunTerrainCaster(ICoreClientAPI capi) => _capi = capi;

    internal void Draw(ClientMain game, ChunkRenderer chunks, ShadowLevel level,
        bool withDetail, ShaderProgram depthProg, ShaderProgram cutoutProg, SunShadowsConfig cfg)
    {
        // The finally makes End run even if a pass throws, so the earlier program is rebound and
        // blending is switched back on.
        Begin(game);
        try
        {
            DrawSolid(game, chunks, level, withDetail, depthProg, cutoutProg, cfg);
            DrawCutoutPasses(game, chunks, level, withDetail, cutoutProg, cfg);
        }
        finally
        {
            End(game);
        }
    }

    /// <summary>Stops the previously bound program and sets the caster state. End restores
    /// that program.</summary>
    private void Begin(ClientMain game)
    {
        _prev = ShaderProgramBase.CurrentShaderProgram;
        _prev?.Stop();
        var p = game.Platform;
        p.GlDepthMask(true);
        p.GlEnableDepthTest();
        p.GlToggleBlend(false);
        p.GlDisableCullFace();
    }

    /// <summary>Stops whatever program is still active, restores cull and blend state and rebinds
    /// the program that was active before Begin.</summary>
    private void End(ClientMain game)
    {
        var active = ShaderProgramBase.CurrentShaderProgram;
        // The program from before Begin is not stopped here because it is reactivated just below.
        if (active != null && active != _prev) active.Stop();
        var p = game.Platform;
        p.GlDisableCullFace();
        p.GlToggleBlend(true);
        _prev?.Use();
        _prev = null;
    }

    private void DrawSolid(ClientMain game, ChunkRenderer chunks, ShadowLevel level,
        bool withDetail, ShaderProgram depthProg, ShaderProgram cutoutProg, SunShadowsConfig cfg)
    {
        // Depth-only solids use the depth shader; otherwise the cutout shader with atlas padding
        // and the atlas bound.
        var prog = cfg.DepthOnlySolids ? depthProg : cutoutProg;
        prog.Use();
        prog.UniformMatrix("mvpMatrix", level.Mvp);
        // Solid casters get a front push of 1/DepthSpan, with the span held to at least 1: a span
        // of 400 gives 0.0025, and a span of 0.5 is treated as 1 and gives 1.
        prog.Uniform("ss_frontPush", (float)(1.0 / Math.Max(1.0, level.DepthSpan)));
        if (!cfg.DepthOnlySolids) SetPadding(prog);
        var originLoc = OriginLocation(prog);
        // The atlas is bound only when the cutout shader is drawing solids; the depth shader draws
        // without it.
        var pass = new PassDraw(game, level, withDetail, prog, originLoc, !cfg.DepthOnlySolids, cfg.SortFrontToBack);
        for (int i = 0; i < SolidPasses.Length; i++) DrawPass(chunks, SolidPasses[i], in pass);
        prog.Stop();
    }

    private void DrawCutoutPasses(ClientMain game, ChunkRenderer chunks, ShadowLevel level,
        bool withDetail, ShaderProgram cutoutProg, SunShadowsConfig cfg)
    {
        cutoutProg.Use();
        cutoutProg.UniformMatrix("mvpMatrix", level.Mvp);
        // Cutout passes get no front push.
        cutoutProg.Uniform("ss_frontPush", 0f);
        SetPadding(cutoutProg);
        var originLoc = OriginLocation(cutoutProg);
        // Because the atlas is always bound here, DrawPass skips any render-pass pool index that
        // has no texture id.
        var pass = new PassDraw(game, level, withDetail, cutoutProg, originLoc, true, cfg.SortFrontToBack);
        for (int i = 0; i < CutoutPasses.Length; i++) DrawPass(chunks, CutoutPasses[i], in pass);
        cutoutProg.Stop();
    }

    private void DrawPass(ChunkRenderer chunks, int pass, in PassDraw d)
    {
        // Render passes beyond the chunk renderer's pool array are skipped.
        if (pass >= chunks.poolsByRenderPass.Length) return;
        var mdps = chunks.poolsByRenderPass[pass];
        var textureIds = chunks.textureIds;
        double camX = d.Cam.X, camY = d.Cam.Y, camZ = d.Cam.Z;
        int visIdx = ModelDataPoolLocation.VisibleBufIndex;
        for (int i = 0; i < mdps.Length; i++)
        {
            var mdp = mdps[i];
            if (mdp == null || (d.BindAtlas && i >= textureIds.Length)) continue;
            var pools = TerrainPoolAccess.Pools(mdp);
            bool bound = false;
            for (int pi = 0; pi < pools.Count; pi++)
            {
                var pool = pools[pi];
                int dim = TerrainPoolAccess.DimensionId(pool);
                // Only pools in the player's dimension are drawn, and dimension 1 is never drawn.
                if (dim == 1 || dim != d.PlayerDim) continue;
                var locs = TerrainPoolAccess.Locations(pool);
                int count = locs.Count;
                if (count == 0) continue;
                // The array grows to at least count by doubling, for example from 256 to 512 for
                // 300 locations. Old contents are not kept because the array is refilled for each
                // pool.
                if (_parts.Length < count) _parts = new Part[Math.Max(count, _parts.Length * 2)];
                int n = 0;
                for (int li = 0; li < count; li++)
                {
                    var loc = locs[li];
                    // A location is dropped when it is hidden, culled in the current visibility
                    // buffer, or not drawn at its LOD level.
                    if (loc.Hide || !loc.CullVisible[visIdx]
                        || !d.Lod.Draws(loc.LodLevel, in loc.FrustumCullSphere)) continue;
                    // Casts decides whether this level treats the sphere as a shadow caster and
                    // returns its sort key.
                    if (!d.Level.Casts(in loc.FrustumCullSphere, camX, camY, camZ, out double key)) continue;
                    ref var part = ref _parts[n++];
                    part.Key = key;
                    // The start is stored as a byte offset: IndicesStart 1000 becomes 4000.
                    part.StartByte = loc.IndicesStart * 4;
                    part.Size = loc.IndicesEnd - loc.IndicesStart;
                }
                if (n == 0) continue;
                // Only the first n entries are sorted; stale entries beyond n from earlier pools
                // are ignored.
                if (d.Sort && n > 1)
                    Array.Sort(_parts, 0, n, NearestToLightFirst);
                if (_sizes.Length < n)
                {
                    int cap = Math.Max(n, _sizes.Length * 2);
                    _sizes = new int[cap];
                    _starts = new int[cap * 2];
                }
                var starts = _starts;
                var sizes = _sizes;
                for (int k = 0; k < n; k++)
                {
                    starts[k * 2] = _parts[k].StartByte;
                    sizes[k] = _parts[k].Size;
                }
                // The atlas is bound at most once per render-pass pool index, and only once one of
                // its pools has something to draw.
                if (d.BindAtlas && !bound)
                {
                    d.Prog.BindTexture2D("tex2d", textureIds[i]);
                    bound = true;
                }
                var org = TerrainPoolAccess.PoolOrigin(pool);
                // The origin is made relative to the camera, and the dimension adds 32768 blocks
                // per id to Y. A pool at Y 64 in dimension 0 with the camera at Y 70 gives -6; in
                // dimension 2 it gives 65530.
                GL.Uniform3(d.OriginLoc, (float)(org.X - camX),
                    (float)(org.Y + dim * 32768 - camY), (float)(org.Z - camZ));
                _capi.Render.RenderMesh(TerrainPoolAccess.ModelRef(pool), starts, sizes, n);
            }
        }
    }

    private void SetPadding(ShaderProgram prog)
    {
        prog.Uniform("subpixelPaddingX", _capi.BlockTextureAtlas.SubPixelPaddingX);
        prog.Uniform("subpixelPaddingY", _capi.BlockTextureAtlas.SubPixelPaddingY);
    }

    /// <summary>
    /// Returns -1 when the shader has no origin uniform, and OpenGL ignores uniform writes to
    /// location -1.
    /// </summary>
    private static int OriginLocation(ShaderProgram prog)
        => prog.uniformLocations.TryGetValue("origin", out int loc) ? loc : -1;
}
