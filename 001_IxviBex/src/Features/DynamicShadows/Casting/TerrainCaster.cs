/*
 * Renders terrain into the faces of cube-shaped light depth maps. Begin resolves the game's chunk
 * pool managers, refreshes the spatial index and glass rects, saves GL state and binds the cast
 * shader. DrawCube is then called once per light: it stages the pools within range into per-atlas
 * lists, draws them into each selected face, and may redraw foliage under a GPU query. End
 * restores GL state and drops the frame's renderer and camera references. A separate
 * TryReadWindQuery call reads a query result later, and Reload must succeed before Ready reports
 * true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Features.DynamicShadows.Engine;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Casting;

// Casts every terrain mesh pool — solid blocks, foliage and transparent blocks — into a cube
// face. Pool lists come from a spatial index that is kept current through pool edits
// (ApplyIndexEdit) or rebuilt when edits are unavailable. Per face there is a static pass
// (solid, foliage, transparent) and an optional wind pass that redraws foliage with the
// game's wind wave counters.
// Transparent pools are cast only where the cast shader's dl_castRects list has rects for
// their atlas.
internal sealed class TerrainCaster : IDisposable
{
    private const string ShaderName = "chunkdynshadow";

    // Which EnumChunkRenderPass values are collected per engine pool location: the regular
    // opaque pass plus the top-soil pass count as solid.
    private static readonly EnumChunkRenderPass[] SolidPasses = { EnumChunkRenderPass.Opaque, EnumChunkRenderPass.TopSoil };
    /// <summary>
    /// The no-cull passes count as foliage; with array lengths 2, 2 and 1, manager indices run 0–1
    /// solid, 2–3 foliage and 4 transparent.
    /// </summary>
    private static readonly EnumChunkRenderPass[] FoliagePasses = { EnumChunkRenderPass.BlendNoCull, EnumChunkRenderPass.OpaqueNoCull };
    private static readonly EnumChunkRenderPass[] TransparentPasses = { EnumChunkRenderPass.Transparent };

    // Manager address space = SolidPasses ++ FoliagePasses ++ TransparentPasses.
    // Liquid (index 4) lives in none of them.
    private static readonly CasterKind[] ManagerKinds = BuildManagerKinds();

    /// <summary>
    /// Classifies each manager index by where it falls in the concatenated pass arrays; for
    /// example, i = 3 fails 3 &lt; 2 but passes 3 &lt; 4, so it is Foliage.
    /// </summary>
    private static CasterKind[] BuildManagerKinds()
    {
        var kinds = new CasterKind[SolidPasses.Length + FoliagePasses.Length + TransparentPasses.Length];
        for (int i = 0; i < kinds.Length; i++)
        {
            kinds[i] = i < SolidPasses.Length ? CasterKind.Solid :
                i < SolidPasses.Length + FoliagePasses.Length ? CasterKind.Foliage : CasterKind.Transparent;
        }
        return kinds;
    }

    /// <summary>
    /// Inverse of the concatenation: for p = 4, subtracting 2 gives 2, which is not under the
    /// foliage length of 2, so it returns TransparentPasses[0].
    /// </summary>
    private static EnumChunkRenderPass PassOfManager(int p)
    {
        if (p < SolidPasses.Length) return SolidPasses[p];
        p -= SolidPasses.Length;
        return p < FoliagePasses.Length ? FoliagePasses[p] : TransparentPasses[p - FoliagePasses.Length];
    }

    private readonly ICoreClientAPI _capi;
    private readonly CubeGeometry _faces = new();
    private readonly GlStateGuard _guard = new();
    private readonly double[] _proj = Mat4d.Create();
    private readonly double[] _viewRel = Mat4d.Create();
    private readonly double[] _mvp = Mat4d.Create();
    /// <summary>
    /// One float MVP per face, rebuilt in every DrawCube and reused, so drawing a cube allocates no
    /// matrices.
    /// </summary>
    private readonly float[][] _faceMvp = CreateFaceMvps();
    /// <summary>
    /// GL query ids per wind slot, created lazily; 0 means not yet generated, and slot numbers must
    /// stay below the array length.
    /// </summary>
    private readonly int[] _windQueries = new int[384];

    // manager index → pool manager. Kept current via ResolveManagers() at the start of each
    // cube's capture.
    private readonly MeshDataPoolManager[][] _managers = new MeshDataPoolManager[ManagerKinds.Length][];
    private readonly TerrainSpatialIndex _index = new();
    /// <summary>
    /// Per-atlas buckets indexed by atlas number; they are cleared and refilled by
    /// BuildInRangeGroups on every DrawCube.
    /// </summary>
    private List<TerrainSpatialIndex.PoolEntry>[] _solidByAtlas, _foliageByAtlas, _transparentByAtlas;
    private readonly GlassCastRects _glassRects = new();

    private ShaderProgram _shader;
    /// <summary>
    /// -1 when the compiled shader has no such uniform, as set in Reload.
    /// </summary>
    private int _originLoc = -1;

    // Pool-local minus light-cube-world, set per pool while dl_ownBlock is on (placed lights).
    private int _poolToLightLoc = -1;
    /// <summary>
    /// Copied from `placed` in DrawCube and read by DrawPool to decide whether to upload
    /// dl_poolToLight.
    /// </summary>
    private bool _ownBlockTest;
    private double _lightX, _lightY, _lightZ;

    private ChunkRenderer _chunks;
    private Vec3d _camPos;
    private int _atlasCount;
    private LodSelection _lod;

    /// <summary>
    /// Profiling counters that accumulate across DrawCube calls until ClearProfile; IndexLocations
    /// is instead overwritten on each Begin.
    /// </summary>
    internal int MeshDraws;
    internal int MeshDrawsFoliage;
    internal int FoliageFacesSkipped;
    internal int SolidFacesSkipped;
    internal double IndexMs;
    internal bool IndexRebuilt;
    internal int IndexLocations;
    internal double CaptureMs;
    internal void ClearProfile()
    {
        MeshDraws = MeshDrawsFoliage = FoliageFacesSkipped = SolidFacesSkipped = 0;
        IndexMs = CaptureMs = 0;
        IndexRebuilt = false;
    }

    /// <summary>
    /// Hands invalidation to the spatial index; whether a rebuild happened is reported later
    /// through IndexRebuilt in Begin.
    /// </summary>
    internal void InvalidateIndex()
    {
        _index.Invalidate();
    }

    /// <summary>
    /// True only after Reload has compiled the shader and the engine's terrain access check has
    /// passed.
    /// </summary>
    internal bool Ready => _shader != null && EngineAccess.TerrainOk;

    internal TerrainCaster(ICoreClientAPI capi)
    {
        _capi = capi;
        // Glass rects are marked stale when block textures reload and rebuilt lazily by
        // EnsureBuilt in Begin; Dispose removes this handler.
        _capi.Event.BlockTexturesLoaded += _glassRects.Invalidate;
    }

    // Resolve `_managers` against this frame's `chunks` — pool managers are not stable across
    // renderer rebuilds. Also records the chunk atlas count.
    internal void ResolveManagers(ChunkRenderer chunks)
    {
        // The atlas count sizes the per-atlas bucket lists and bounds every atlas loop.
        _atlasCount = chunks.textureIds.Length;
        for (int i = 0; i < _managers.Length; i++)
        {
            int pass = (int)PassOfManager(i);
            // A pass beyond the renderer's pool array leaves a null manager slot instead of
            // throwing.
            _managers[i] = pass < chunks.poolsByRenderPass.Length ? chunks.poolsByRenderPass[pass] : null;
        }
    }

    internal bool ApplyIndexEdit(MeshDataPool pool, ModelDataPoolLocation loc, bool added)
    {
        // Relies on the managers and atlas count from the most recent ResolveManagers call.
        return _index.ApplyEdit(pool, loc, added, _managers, ManagerKinds, _atlasCount);
    }

    // Recompile the cast shader so shader edits land without a game restart.
    internal bool Reload()
    {
        // The old program is disposed first, so a failed compile leaves _shader null and Ready
        // false.
        _shader?.Dispose();
        _shader = CasterProgram.Compile(_capi, ShaderName);
        if (_shader == null) return false;
        _originLoc = _shader.uniformLocations.TryGetValue("origin", out int loc) ? loc : -1;
        _poolToLightLoc = _shader.uniformLocations.TryGetValue("dl_poolToLight", out int pl) ? pl : -1;
        // The result depends on terrain engine access, not only on the compile succeeding.
        return EngineAccess.EnsureTerrain(_capi.Logger);
    }

    // Set up GL state and the shader once per capture, before the DrawCube calls.
    internal void Begin(ClientMain game, ChunkRenderer chunks, Vec3d camPos)
    {
        _chunks = chunks;
        _camPos = camPos;
        // Managers and the atlas count must be resolved before the bucket lists are sized and
        // before the index frame begins.
        ResolveManagers(chunks);
        EnsureAtlasLists();
        _glassRects.EnsureBuilt(_capi);
        _lod = LodSelection.For(game);
        long t0 = Stopwatch.GetTimestamp();
        // The last argument decides whether the index can rely on incremental pool edits; the
        // return value records whether it rebuilt this frame.
        IndexRebuilt = _index.BeginFrame(_managers, ManagerKinds, _atlasCount, EngineCompat.IsAvailable(ModFeature.ShadowPoolEdits));
        IndexMs += Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        IndexLocations = _index.LocationCount;
        t0 = Stopwatch.GetTimestamp();
        // Saves GL state so End can restore it once all cubes are drawn.
        _guard.Capture();
        CaptureMs += Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

        // Blend and scissor off; depth test and depth writes on for the depth-only cast.
        GL.Disable(EnableCap.Blend);
        GL.Enable(EnableCap.DepthTest);
        GL.DepthMask(true);
        GL.Disable(EnableCap.ScissorTest);

        _shader.Use();
        _shader.Uniform("subpixelPaddingX", _capi.BlockTextureAtlas.SubPixelPaddingX);
        _shader.Uniform("subpixelPaddingY", _capi.BlockTextureAtlas.SubPixelPaddingY);
    }

    // Draw the world's terrain casters into the given cube's faces. The static pass draws
    // solid, foliage and glass pools when geometry is not reused; the wind pass redraws
    // foliage into the foliage layers with the game's wave counters when live wind is on.
    internal bool DrawCube(CubeTextures targets, int tier, int localLayer,
        bool reuseGeometry,
        double x, double y, double z, float range, bool placed, bool liveWind,
        int solidFaceMask, int foliageFaceMask, int windQuerySlot, bool windQueryOnPartial,
        ref bool foliageStoreClear, out bool windQueried)
    {
        var shader = _shader;
        var camPos = _camPos;
        // Light position relative to the camera; the view matrices are built camera-relative to
        // keep float precision.
        double distX = x - camPos.X;
        double distY = y - camPos.Y;
        double distZ = z - camPos.Z;

        // A 90° field of view with aspect 1 makes each face cover exactly one cube side, and the
        // far plane equals the light's range.
        Mat4d.Perspective(_proj, Math.PI / 2, 1f, CubeGeometry.NearPlaneFor(placed), range);
        shader.Uniform("dl_windEnabled", liveWind ? 1f : 0f);
        // Own-block snap test (see poolToLight uniform above): pool-local → light-cube-world.
        _ownBlockTest = placed;
        _lightX = x;
        _lightY = y;
        _lightZ = z;
        shader.Uniform("dl_ownBlock", placed ? 1f : 0f);
        var su = _capi.Render.ShaderUniforms;
        shader.Uniform("windWaveCounter", liveWind ? su.WindWaveCounter : 0f);
        shader.Uniform("windWaveCounterHighFreq", liveWind ? su.WindWaveCounterHighFreq : 0f);
        shader.Uniform("waterWaveCounter", liveWind ? su.WaterWaveCounter : 0f);

        // Foliage work needs the tier's foliage layers; without them neither the wind pass nor a
        // true return value is possible.
        bool wasReady = targets.HasFoliageLayers(tier);
        bool fullGeometry = !reuseGeometry;
        bool wind = wasReady && (liveWind || !reuseGeometry);
        bool stageKinds = BuildInRangeGroups(x, y, z, range, fullGeometry);
        // When nothing is staged and the foliage layers were already cleared with nothing in them,
        // a wind pass would only clear them again, so it is skipped.
        if (!stageKinds && foliageStoreClear) wind = false;
        targets.BindTier(tier);

        // Per-face light-view MVP matrices.
        for (int f = 0; f < 6; f++)
        {
            _faces.BuildView(f, distX, distY, distZ, _viewRel);
            Mat4d.Mul(_mvp, _proj, _viewRel);
            float[] m = _faceMvp[f];
            // The shader takes float matrices, so each double product is narrowed into the face's
            // cached array.
            for (int i = 0; i < 16; i++) m[i] = (float)_mvp[i];
        }

        // Static pass: solid terrain with back-face culling, then foliage and glass without,
        // on each face in the solid mask.
        if (fullGeometry)
        {
            // Checked once per cube so faces with no glass in range skip the per-atlas rect
            // uploads.
            bool casters = HasGlassCasters();
            shader.Uniform("dl_windPass", 0f);
            GL.CullFace(TriangleFace.Back);
            for (int f = 0; f < 6; f++)
            {
                // Bit f of the mask selects face f; 63 means all six faces.
                if ((solidFaceMask & (1 << f)) == 0)
                {
                    SolidFacesSkipped++;
                    continue;
                }
                shader.UniformMatrix("mvpMatrix", _faceMvp[f]);
                targets.AttachAndClearSolid(tier, localLayer, f);
                // Back-face culling is enabled only for solid pools; foliage and glass are drawn
                // double-sided.
                GL.Enable(EnableCap.CullFace);
                DrawPoolLists(shader, camPos, _solidByAtlas, foliage: false);
                GL.Disable(EnableCap.CullFace);
                DrawPoolLists(shader, camPos, _foliageByAtlas, foliage: false);
                if (casters) DrawGlassLists(shader, camPos);
            }
        }

        // A query is issued only on a full geometry draw with staged pools and a valid slot; for
        // example, foliageFaceMask 7 covers three faces and queries only when windQueryOnPartial
        // is set.
        windQueried = wind && stageKinds && !reuseGeometry && windQuerySlot >= 0 && (foliageFaceMask == 63 || windQueryOnPartial);

        // Wind pass: foliage pools redrawn into the foliage layer of each face in the foliage
        // mask, optionally wrapped in an any-samples-passed query.
        if (wind)
        {
            shader.Uniform("dl_windPass", 1f);
            GL.Disable(EnableCap.CullFace);
            // Cleared before drawing, so an exception mid-pass leaves the store marked as not
            // clear.
            foliageStoreClear = false;
            // One query spans all foliage faces, answering whether any foliage sample passed on
            // any face; the finally block always closes it.
            if (windQueried) GL.BeginQuery(QueryTarget.AnySamplesPassed, WindQuery(windQuerySlot));
            try
            {
                for (int f = 0; f < 6; f++)
                {
                    if ((foliageFaceMask & (1 << f)) == 0)
                    {
                        FoliageFacesSkipped++;
                        continue;
                    }
                    shader.UniformMatrix("mvpMatrix", _faceMvp[f]);
                    targets.AttachAndClearFoliage(tier, localLayer, f);
                    DrawPoolLists(shader, camPos, _foliageByAtlas, foliage: true);
                }
                // Marks the store clear only when every face was cleared and no pools were staged,
                // which is what allows the skip at the start of the next call.
                foliageStoreClear = !stageKinds && foliageFaceMask == 63;
            }
            finally
            {
                if (windQueried) GL.EndQuery(QueryTarget.AnySamplesPassed);
            }
        }
        // True only when foliage layers existed and pools were staged in range.
        return wasReady && stageKinds;
    }

    private int WindQuery(int slot)
    {
        int query = _windQueries[slot];
        if (query == 0) _windQueries[slot] = query = GL.GenQuery();
        return query;
    }

    /// <summary>
    /// Returns false while the query does not exist or its result is not ready; present then stays
    /// true, so an unknown result counts as foliage present.
    /// </summary>
    internal bool TryReadWindQuery(int slot, out bool present)
    {
        present = true;
        int query = _windQueries[slot];
        if (query == 0) return false;
        GL.GetQueryObject(query, GetQueryObjectParam.QueryResultAvailable, out int available);
        if (available == 0) return false;
        GL.GetQueryObject(query, GetQueryObjectParam.QueryResult, out int result);
        present = result != 0;
        return true;
    }

    internal void End()
    {
        // Stops the shader only if it is still current, leaving any other bound program untouched.
        if (_shader != null && ShaderProgramBase.CurrentShaderProgram == _shader)
            _shader.Stop();
        if (_guard.Held)
        {
            _guard.Release();
            // Unbinds the atlas texture left bound by the draw loops once GL state has been
            // restored.
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }

        // Drops the frame's references so stale renderer state does not outlive the capture.
        _chunks = null;
        _camPos = null;
    }


    // (Re)create the per-atlas bucket lists when the game's chunk-atlas count changed.
    private void EnsureAtlasLists()
    {
        // The lists are reallocated only when the atlas count changes; otherwise they are reused
        // and just cleared.
        if (_solidByAtlas != null && _solidByAtlas.Length == _atlasCount) return;
        _solidByAtlas = new List<TerrainSpatialIndex.PoolEntry>[_atlasCount];
        _foliageByAtlas = new List<TerrainSpatialIndex.PoolEntry>[_atlasCount];
        _transparentByAtlas = new List<TerrainSpatialIndex.PoolEntry>[_atlasCount];
        for (int i = 0; i < _atlasCount; i++)
        {
            _solidByAtlas[i] = new List<TerrainSpatialIndex.PoolEntry>();
            _foliageByAtlas[i] = new List<TerrainSpatialIndex.PoolEntry>();
            _transparentByAtlas[i] = new List<TerrainSpatialIndex.PoolEntry>();
        }
    }

    // Stage the in-range terrain pools needed by this draw from the spatial index.
    private bool BuildInRangeGroups(double lx, double ly, double lz, float range, bool solidNeeded)
    {
        for (int i = 0; i < _atlasCount; i++)
        {
            _solidByAtlas[i].Clear();
            _foliageByAtlas[i].Clear();
            _transparentByAtlas[i].Clear();
        }
        // Solid pools are staged only for full geometry draws; the return value reports whether
        // anything was staged.
        return _index.StageInRange(lx, ly, lz, range, solidNeeded, in _lod,
            _solidByAtlas, _foliageByAtlas, _transparentByAtlas);
    }

    // Does the frame's candidate set contain a transparent pool in an atlas with glass rects?
    private bool HasGlassCasters()
    {
        for (int a = 0; a < _atlasCount; a++)
            if (_transparentByAtlas[a].Count > 0 && _glassRects.Count(a) > 0) return true;
        return false;
    }

    // Cast transparent pools per atlas, with that atlas's glass rects handed to the cast
    // shader as dl_castRects.
    private void DrawGlassLists(ShaderProgram s, Vec3d camPos)
    {
        var chunks = _chunks;
        for (int a = 0; a < _atlasCount; a++)
        {
            var list = _transparentByAtlas[a];
            int n = _glassRects.Count(a);
            if (list.Count == 0 || n == 0) continue;
            // Uploads only this atlas's rects, so the shader restricts glass casting to them.
            s.Uniforms4("dl_castRects", n, _glassRects.Rects(a));
            s.Uniform("dl_castRectCount", n);
            s.BindTexture2D("tex2d", chunks.textureIds[a], 0);
            for (int i = 0; i < list.Count; i++) DrawPool(camPos, list[i]);
        }

        // Resetting the count keeps later draws from inheriting glass rect filtering.
        s.Uniform("dl_castRectCount", 0);
    }

    // Draw every in-range pool of each atlas. `origin` is the pool's origin (dimension
    // included) minus the camera, so coordinates far from the world origin keep float precision.
    private void DrawPoolLists(ShaderProgram s, Vec3d camPos, List<TerrainSpatialIndex.PoolEntry>[] byAtlas, bool foliage)
    {
        var chunks = _chunks;
        for (int a = 0; a < _atlasCount; a++)
        {
            var list = byAtlas[a];
            if (list.Count == 0) continue;
            // Each atlas is bound once to unit 0, and then all of its pools are drawn.
            s.BindTexture2D("tex2d", chunks.textureIds[a], 0);
            for (int i = 0; i < list.Count; i++) DrawPool(camPos, list[i]);
            if (foliage) MeshDrawsFoliage += list.Count;
        }
    }

    private void DrawPool(Vec3d camPos, TerrainSpatialIndex.PoolEntry entry)
    {
        var p = entry.Pool;
        Vec3i origin = EngineAccess.PoolOrigin(p);
        int dimension = EngineAccess.DimensionId(p);
        // The dimension is folded into Y as dimension × 32768; for example, origin (100, 64, 200)
        // in dimension 1 with the camera at (90, 70, 190) gives (10, 32762, 10).
        GL.Uniform3(_originLoc, (float)(origin.X - camPos.X), (float)(origin.Y + dimension * 32768 - camPos.Y), (float)(origin.Z - camPos.Z));
        if (_ownBlockTest)
            GL.Uniform3(_poolToLightLoc, (float)(origin.X - _lightX), (float)(origin.Y + dimension * 32768 - _lightY), (float)(origin.Z - _lightZ));
        // Draws the pool's staged sub-ranges with one call, using parallel start and size arrays
        // of length Count.
        _capi.Render.RenderMesh(EngineAccess.ModelRef(p), entry.Starts, entry.Sizes, entry.Count);
        MeshDraws++;
    }

    private static float[][] CreateFaceMvps()
    {
        var m = new float[6][];
        for (int i = 0; i < m.Length; i++) m[i] = new float[16];
        return m;
    }

    public void Dispose()
    {
        // Unhooks the texture event, frees the shader and deletes only the query ids that were
        // actually generated, resetting them to 0.
        _capi.Event.BlockTexturesLoaded -= _glassRects.Invalidate;
        _shader?.Dispose();
        _shader = null;
        for (int i = 0; i < _windQueries.Length; i++)
        {
            if (_windQueries[i] == 0) continue;
            GL.DeleteQuery(_windQueries[i]);
            _windQueries[i] = 0;
        }
    }
}
