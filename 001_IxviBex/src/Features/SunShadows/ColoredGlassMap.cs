/*
 * Collects the translucent terrain parts that lie in the sun's view, batches them per terrain pool
 * for a far level and an optional near level, and draws their texture colours into one shared RGBA
 * atlas through an offscreen framebuffer. Plan lays out the atlas, and Render runs each frame: it
 * gathers parts from the part index, lets each level pick a texel size and footprint, clears old
 * and new footprints, draws the glass and then publishes the mapping values. The Push methods hand
 * those published values and the atlas texture to terrain and fog shaders, and a level that has
 * not published as valid gets an empty box. A texture reload drops the cached glass rectangles and
 * measurements, and a failure to build the atlas leaves both levels invalid. Per-frame timings are
 * summed and logged at most once a second.
 */
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core.Utils;

#nullable enable
namespace IxviBex.Features.SunShadows;

// The map of the glass in sunlight.  Every translucent part of the terrain is drawn with its texture's
// colour into a low-resolution picture of the area as seen from the sun, at up to two levels that
// share one atlas.

internal sealed class ColoredGlassMap : IDisposable
{
    internal const string ShaderName = "chunksunshadowtint";

    // A part counts as in front of a fragment when it is within this many blocks along the light.
    // The slack keeps a face drawn on a near surface from losing its own tint.
    private const double FrontMarginBlocks = 0.6;

    // A texel spans about 1/32 block at the finest level.
    private const double TexelsPerBlock = 32.0;

    // A level is at most this many texels on a side.
    private const int NearBudget = 1024;

    /// <summary>
    /// Far level budget, which Plan also uses as the atlas height, so the near region uses at most
    /// the lower 1024 rows.
    /// </summary>
    private const int FarBudget = 2048;
    /// <summary>
    /// Coarsest level: a texel then spans 2^4 / 32 = half a block.
    /// </summary>
    private const int MaxLod = 4;

    // A finer level is taken back only once it fits in this share of the budget, so the level does
    // not flip back and forth.
    private const double FinerMargin = 0.75;

    /// <summary>
    /// Gutter in texels: the gap Plan leaves between the near and far regions, and the margin
    /// Finish adds beyond the parts' bounds.
    /// </summary>
    private const int Gutter = 2;
    /// <summary>
    /// Padding counted on each side when TexelsFor estimates a map's size for the level choice.
    /// </summary>
    private const int Pad = 2;
    /// <summary>
    /// Box corners pushed for an unused level: (2, 2, -2, -2) has its minimum above its maximum.
    /// </summary>
    private const float NoBox = 2f;
    /// <summary>
    /// White with zero alpha; under the multiplying blend in DrawGlass, white leaves a colour
    /// unchanged, so a cleared texel means no tint.
    /// </summary>
    private static readonly float[] ClearValue = { 1f, 1f, 1f, 0f };

    private readonly ICoreClientAPI _capi;
    private readonly TransparentPartIndex _parts;
    /// <summary>
    /// Texture rectangles of glass per block atlas, uploaded to the shader and dropped on a texture
    /// reload.
    /// </summary>
    private readonly GlassTextureRects _glassRects = new GlassTextureRects();
    private readonly LevelMap _near = new LevelMap(NearBudget);
    private readonly LevelMap _far = new LevelMap(FarBudget);
    /// <summary>
    /// The levels drawn this frame, in Render's order: the far level always first, the near level
    /// second when it is drawn.
    /// </summary>
    private readonly LevelMap[] _drawn = new LevelMap[2];

    // Both levels share one atlas, the near level at the left and the far level beside it.
    private int _tex;
    /// <summary>
    /// Framebuffer with the atlas as its only colour attachment; it and the texture are created and
    /// released together.
    /// </summary>
    private int _fbo;
    /// <summary>
    /// Atlas size set by Plan; EnsureAtlas builds at this size.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// Set when the atlas has just been created with undefined contents, so the next Draw clears
    /// all of it rather than only the footprints.
    /// </summary>
    private bool _fresh;

    private readonly Profile _profile = new Profile();
    /// <summary>
    /// Reused for each fog push, so pushing allocates nothing.
    /// </summary>
    private readonly Vec4f _fogBox = new Vec4f();
    private readonly Vec4f _fogRegion = new Vec4f();
    private readonly Vec2f _fogDepth = new Vec2f();

    internal ColoredGlassMap(ICoreClientAPI capi)
    {
        _capi = capi;
        _parts = new TransparentPartIndex(capi, _glassRects);
        // Unsubscribed in Dispose.
        capi.Event.BlockTexturesLoaded += OnBlockTexturesLoaded;
    }

    // A texture reload moves the glass textures within the atlas.
    private void OnBlockTexturesLoaded()
    {
        _glassRects.Invalidate();
        _parts.ForgetMeasurements();
    }

    // Turns the part index's tracking of chunks on or off.
    internal void Track(bool on)
    {
        _parts.Tracking = on;
    }

    // Lays out the atlas for the levels in use.  A change of size releases it, so it is rebuilt on
    // next use.
    internal void Plan(bool nearOn)
    {
        // With the near level on, it takes x 0 to 1024, two gutter texels follow and the far level
        // starts at 1026, giving a 3074 by 2048 atlas; with it off the far level starts at 0 and
        // the atlas is 2048 square.
        int nearOrigin = nearOn ? NearBudget + Gutter : 0;
        int need = nearOrigin + FarBudget;
        int needHeight = FarBudget;
        // Place invalidates a level whose origin or on/off state changes.
        _near.Place(0, nearOn);
        _far.Place(nearOrigin, true);
        // Only a size change releases the atlas; EnsureAtlas rebuilds it lazily on the next draw.
        if (need != _width || needHeight != _height)
        {
            ReleaseAtlas();
        }
        _width = need;
        _height = needHeight;
    }

    /// <summary>
    /// Runs one frame: starts the levels, syncs the part index, gathers and batches parts, finishes
    /// each level's footprint, and touches GL only if some footprint needs clearing or some batch
    /// needs drawing. The near level takes part only when a near box is given and Plan turned it
    /// on; it always uses the detailed LOD rule, the far level as farWithDetail says.
    /// </summary>
    internal void Render(ClientMain game, ChunkRenderer chunks, ShaderProgram prog, ShadowLevel far, int farDepthTex, bool farWithDetail, ShadowLevel? near, int nearDepthTex, bool profile)
    {
        // Timestamps are taken only when profiling, splitting the CPU work before t1 from the GL
        // work after it.
        long t0 = profile ? Stopwatch.GetTimestamp() : 0;
        int levels = 0;
        _far.Begin(far, farDepthTex, ChunkLodRule.For(game, farWithDetail));
        _drawn[levels++] = _far;
        if (near != null && _near.On)
        {
            _near.Begin(near, nearDepthTex, ChunkLodRule.For(game, true));
            _drawn[levels++] = _near;
        }
        else
        {
            // Skip keeps the near level's last footprint as its clear area, so a frame without it
            // still wipes what it left.
            _near.Skip();
        }
        // Must run before Gather, which reads the index's arrays and pools.
        _parts.Sync(chunks);
        int candidates = Gather(game, chunks, levels);
        Vec3d cam = game.EntityPlayer.CameraPos;
        bool clear = false;
        bool draw = false;
        for (int level = 0; level < levels; level++)
        {
            LevelMap lv = _drawn[level];
            lv.Finish(cam);
            clear |= !lv.ClearRect.IsEmpty;
            draw |= lv.Groups > 0;
        }
        // The skipped near level is not in the drawn list, so its leftover clear area is counted
        // here.
        if (levels < 2)
        {
            clear |= !_near.ClearRect.IsEmpty;
        }
        long t1 = profile ? Stopwatch.GetTimestamp() : 0;
        int drawn = 0;
        if (clear || draw)
        {
            // The atlas is created only when there is work; if that fails, both levels are
            // invalidated so nothing reads a missing map.
            if (EnsureAtlas())
            {
                drawn = Draw(game, chunks, prog, levels, draw);
            }
            else
            {
                _far.Invalidate();
                _near.Invalidate();
            }
        }
        if (profile)
        {
            // Read and zeroed so each sample holds only this frame's rebuilds.
            int rebuilds = _parts.Rebuilds;
            _parts.Rebuilds = 0;
            _profile.Add(t1 - t0, Stopwatch.GetTimestamp() - t1, _parts.Count, candidates,
                         _near.Groups, _far.Groups, drawn, rebuilds, clear || draw,
                         _near.On ? _near.Lod : -1, _far.Lod);
        }
    }

    /// <summary>
    /// Tests every indexed part against the level boxes and adds those that cast into a box, are
    /// visible and belong to a usable pool to that level's batches. The local named near holds the
    /// first drawn level, which Render always fills with the far level, and far holds the second,
    /// the near level, when there is one. Returns how many parts lay in either box before the
    /// visibility and pool checks.
    /// </summary>
    private int Gather(ClientMain game, ChunkRenderer chunks, int levels)
    {
        TransparentPartIndex index = _parts;
        int count = index.Count;
        // With no parts nothing is added, leaving every level's batches empty from Begin.
        if (count == 0)
        {
            return 0;
        }
        Vec3d cam = game.EntityPlayer.CameraPos;
        double camX = cam.X;
        double camY = cam.Y;
        double camZ = cam.Z;
        int dimension = game.EntityPlayer.Pos.Dimension;
        // Index of the current visibility buffer, used to read each location's visibility flag.
        int visibleBuf = ModelDataPoolLocation.VisibleBufIndex;
        int atlasCount = chunks.textureIds.Length;
        LevelMap near = _drawn[0];
        LevelMap? far = levels > 1 ? _drawn[1] : null;
        ShadowLevel nearBox = near.Box!;
        ShadowLevel? farBox = far?.Box;
        // Part data sits in the index's parallel arrays, one slot per part.
        float[] px = index.X;
        float[] py = index.Y;
        float[] pz = index.Z;
        float[] pr = index.R;
        float[] pry = index.RY;
        float[] prz = index.RZ;
        int candidates = 0;
        for (int i = 0; i < count; i++)
        {
            // Positions are made camera-relative; the projection is done once with the first
            // level's box and the same bounds are tested against both boxes.
            nearBox.Project(px[i] - camX, py[i] - camY, pz[i] - camZ, pr[i], pry[i], prz[i],
                out double uMin, out double vMin, out double uMax, out double vMax, out double low, out double high);
            bool inNear = nearBox.Casts(uMin, vMin, uMax, vMax, low, high);
            bool inFar = farBox != null && farBox.Casts(uMin, vMin, uMax, vMax, low, high);
            if (!(inNear || inFar))
            {
                continue;
            }
            // Counted before culling, so the profile shows parts in a box however many are then
            // drawn.
            candidates++;
            ModelDataPoolLocation location = index.Location[i];
            if (location.Hide || !location.CullVisible[visibleBuf])
            {
                continue;
            }
            ref TransparentPartIndex.PoolInfo pool = ref index.Pools[index.PoolOf[i]];
            // Parts in a pool of dimension 1, in a dimension other than the player's, or in an
            // atlas index past the chunk renderer's textures are skipped.
            if (pool.Dimension == 1 || pool.Dimension != dimension || pool.Atlas >= atlasCount)
            {
                continue;
            }
            // Each level takes a part only if its LOD rule accepts the location's LOD level and
            // cull sphere, so a part may go into one level, both or neither.
            if (inNear && near.Lod0.Draws(location.LodLevel, in location.FrustumCullSphere))
            {
                near.Add(index.PoolOf[i], location, uMin, vMin, uMax, vMax, low, high);
            }
            if (inFar && far!.Lod0.Draws(location.LodLevel, in location.FrustumCullSphere))
            {
                far.Add(index.PoolOf[i], location, uMin, vMin, uMax, vMax, low, high);
            }
        }
        return candidates;
    }

    // Clears what each level covered, then draws the glass and publishes the levels.
    private int Draw(ClientMain game, ChunkRenderer chunks, ShaderProgram prog, int levels, bool draw)
    {
        // Binding first directs both the clears and the glass draws into the atlas.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        if (_fresh)
        {
            // A fresh atlas is cleared whole once; later frames clear only the footprints under a
            // scissor.
            GL.ClearBuffer(ClearBuffer.Color, 0, ClearValue);
            _fresh = false;
        }
        else
        {
            // The scissor confines each clear to one level's rectangle and is switched off again
            // before drawing.
            GL.Enable(EnableCap.ScissorTest);
            ClearRegion(_far);
            ClearRegion(_near);
            GL.Disable(EnableCap.ScissorTest);
        }
        // With nothing to draw the pass only clears.
        int drawn = draw ? DrawGlass(game, chunks, prog, levels) : 0;
        for (int level = 0; level < levels; level++)
        {
            // Each drawn level is published only after its region has been cleared and drawn.
            _drawn[level].Publish(_width, _height);
        }
        if (levels < 2)
        {
            // Publishing the skipped near level marks it invalid and forgets its footprint, since
            // it has no current rect.
            _near.Publish(_width, _height);
        }
        return drawn;
    }

    // Clears the union of the level's old and new footprints in its region of the atlas.
    private static void ClearRegion(LevelMap lv)
    {
        RectI rect = lv.ClearRect;
        if (rect.IsEmpty)
        {
            return;
        }
        // Scissor x is in atlas pixels, so the level's origin is added; y needs no offset as every
        // region starts at row 0.
        GL.Scissor(lv.OriginX + rect.X0, rect.Y0, rect.X1 - rect.X0, rect.Y1 - rect.Y0);
        GL.ClearBuffer(ClearBuffer.Color, 0, ClearValue);
    }

    // Draws each level that drew parts into its box, changing viewport, matrix and box between them.
    // A transparent block texture's colour is drawn as it is, so a stained-glass block shows the hue
    // the block texture holds.
    private int DrawGlass(ClientMain game, ChunkRenderer chunks, ShaderProgram prog, int levels)
    {
        // The caller's program is remembered, stopped, and put back only if drawing failed and no
        // program is current afterwards.
        ShaderProgramBase? previous = ShaderProgramBase.CurrentShaderProgram;
        ClientPlatformAbstract platform = game.Platform;
        Vec3d cam = game.EntityPlayer.CameraPos;
        int[] atlases = chunks.textureIds;
        TransparentPartIndex.PoolInfo[] pools = _parts.Pools;
        int batches = 0;
        bool drawn = false;
        try
        {
            previous?.Stop();
            prog.Use();
            prog.Uniform("subpixelPaddingX", _capi.BlockTextureAtlas.SubPixelPaddingX);
            prog.Uniform("subpixelPaddingY", _capi.BlockTextureAtlas.SubPixelPaddingY);
            // A missing origin uniform leaves location -1, which GL ignores in the Uniform3 call
            // below.
            if (!prog.uniformLocations.TryGetValue("origin", out int originLoc))
            {
                originLoc = -1;
            }

            // Colour becomes source times destination, so each glass layer multiplies into what is
            // there, starting from the white clear; alpha keeps the larger of source and
            // destination.
            GL.Enable(EnableCap.Blend);
            GL.BlendEquationSeparate(BlendEquationMode.FuncAdd, BlendEquationMode.Max);
            GL.BlendFuncSeparate(BlendingFactorSrc.DstColor, BlendingFactorDest.Zero,
                                 BlendingFactorSrc.One, BlendingFactorDest.One);
            // Depth clamp keeps glass beyond the light projection's near and far planes from being
            // clipped away.
            GL.Enable(EnableCap.DepthClamp);

            // The block atlas is rebound only when it changes between pools, with its glass
            // rectangles uploaded at the same time.
            int boundAtlas = -1;
            for (int level = 0; level < levels; level++)
            {
                LevelMap lv = _drawn[level];
                if (lv.Groups == 0)
                {
                    continue;
                }
                // Each level draws into its own viewport inside its atlas region, with its own
                // matrix and depth texture.
                GL.Viewport(lv.OriginX, 0, lv.Width, lv.Height);
                prog.UniformMatrix("mvpMatrix", lv.Mvp);
                // The front margin in blocks becomes a share of the box's depth span: with a
                // 200-block span it is 0.6 / 200 = 0.003. Spans under one block count as one.
                prog.Uniform("ss_tintMargin", (float)(FrontMarginBlocks / Math.Max(1.0, lv.Box!.DepthSpan)));
                prog.Uniform("ss_fragToMap", lv.FragToMapX, lv.FragToMapY, lv.FragToMapOffX, lv.FragToMapOffY);
                prog.Uniform("ss_glassDepth", lv.DepthLo, lv.DepthInvRange);
                prog.BindTexture2D("ss_levelDepth", lv.DepthTex);

                for (int t = 0; t < lv.TouchedCount; t++)
                {
                    int pool = lv.Touched[t];
                    PoolStage stage = lv.Stages[pool];
                    ref TransparentPartIndex.PoolInfo info = ref pools[pool];
                    if (info.Atlas != boundAtlas)
                    {
                        prog.BindTexture2D("tex2d", atlases[info.Atlas]);
                        // The count is sent even when zero, so the shader sees no rectangles for
                        // an atlas without glass.
                        int rectCount = _glassRects.Count(info.Atlas);
                        if (rectCount > 0)
                        {
                            prog.Uniforms4("ss_glassRects", rectCount, _glassRects.Rects(info.Atlas));
                        }
                        prog.Uniform("ss_glassRectCount", rectCount);
                        boundAtlas = info.Atlas;
                    }
                    Vec3i poolOrigin = TerrainPoolAccess.PoolOrigin(info.Pool);
                    // Pool origin relative to the camera, with each dimension step adding 32768
                    // blocks in y.
                    GL.Uniform3(originLoc, (float)(poolOrigin.X - cam.X), (float)(poolOrigin.Y + info.Dimension * 32768 - cam.Y), (float)(poolOrigin.Z - cam.Z));
                    // One multi-draw per touched pool, with starts as byte offsets and sizes as
                    // index counts.
                    _capi.Render.RenderMesh(TerrainPoolAccess.ModelRef(info.Pool), stage.Starts, stage.Sizes, stage.Count);
                    batches++;
                }
            }
            // Reached only when every level drew without throwing; the finally block tests it.
            drawn = true;
        }
        finally
        {
            // State is reset on every exit: depth clamp off, standard blending, texture unit 0
            // active.
            GL.Disable(EnableCap.DepthClamp);
            GL.BlendEquation(BlendEquationMode.FuncAdd);
            platform.GlToggleBlend(true, EnumBlendMode.Standard);
            GL.ActiveTexture(TextureUnit.Texture0);
            if (!drawn && ShaderProgramBase.CurrentShaderProgram is null)
            {
                previous?.Use();
            }
        }
        return batches;
    }

    // Pushes each level's uniforms to a block or liquid program, with what downstream lighting needs.
    internal void PushRelightUniforms(ShaderProgramBase s, bool on, bool debug, SunShadowsConfig cfg)
    {
        // The tint needs the option on and an atlas; otherwise both levels get empty boxes and
        // texture 0 is bound.
        bool active = on && _tex != 0;
        s.BindTexture2D("ss_tintTex", active ? _tex : 0);
        PushLevel(s, active ? _near : null, "ss_tintBoxNear", "ss_tintTopNear", "ss_tintRegionNear");
        PushLevel(s, active ? _far : null, "ss_tintBoxFar", "ss_tintTopFar", "ss_tintRegionFar");
        // Config values are clamped: strength to 0..4, saturation to 1..16.
        s.Uniform("ss_tintStrength", Math.Clamp(cfg.ColoredGlassStrength, 0f, 4f));
        s.Uniform("ss_tintSaturation", Math.Clamp(cfg.ColoredGlassSaturation, 1f, 16f));
        s.Uniform("ss_tintDebug", on && debug ? 1 : 0);
        // Set only when at least one level has published a valid map.
        s.Uniform("ss_tintOn", active && (_near.Valid || _far.Valid) ? 1 : 0);
    }

    // A level that is off or not valid gets an empty box, so the shader reads nothing from it.
    private static void PushLevel(ShaderProgramBase s, LevelMap? lv, string box, string top, string region)
    {
        if (lv == null || !lv.Valid)
        {
            s.Uniform(box, NoBox, NoBox, -NoBox, -NoBox);
            s.Uniform(top, 1f);
            s.Uniform(region, 0f, 0f, 0f, 0f);
            return;
        }
        // Box corners are the centres of the map's first and last texels; region maps box UV to
        // atlas UV.
        s.Uniform(box, lv.BoxU0, lv.BoxV0, lv.BoxU1, lv.BoxV1);
        s.Uniform(top, lv.TopDepth);
        s.Uniform(region, lv.RegionScaleX, lv.RegionScaleY, lv.RegionOffsetX, lv.RegionOffsetY);
    }

    // Pushes the far level's map to a fog shader.  It needs the standard or room fog to be on and the
    // far level to be valid, and reports whether it pushed a map.
    internal bool PushFogUniforms(IShaderProgram s, int unit, bool on, bool standard, bool room, float saturation)
    {
        // Only the far level feeds the fog.
        bool active = on && _tex != 0 && _far.Valid && (standard || room);
        s.BindTexture2D("vf_GlassTex", active ? _tex : 0, unit);
        s.Uniform("vf_GlassStandard", active && standard ? 1f : 0f);
        s.Uniform("vf_GlassRoom", active && room ? 1f : 0f);
        if (!active)
        {
            return false;
        }
        _fogBox.Set(_far.BoxU0, _far.BoxV0, _far.BoxU1, _far.BoxV1);
        _fogRegion.Set(_far.RegionScaleX, _far.RegionScaleY, _far.RegionOffsetX, _far.RegionOffsetY);
        _fogDepth.X = _far.DepthLo;
        // The fog takes the depth range itself, not its inverse: DepthInvRange 50 gives 0.02. The
        // floor keeps it finite when the inverse is zero.
        _fogDepth.Y = 1f / Math.Max(_far.DepthInvRange, 1e-6f);
        s.Uniform("vf_GlassBox", _fogBox);
        s.Uniform("vf_GlassTop", _far.TopDepth);
        s.Uniform("vf_GlassRegion", _fogRegion);
        s.Uniform("vf_GlassDepth", _fogDepth);
        // Fog saturation is clamped to 1..32.
        s.Uniform("vf_GlassSat", Math.Clamp(saturation, 1f, 32f));
        return true;
    }

    /// <summary>
    /// The profile itself decides whether a second has passed.
    /// </summary>
    internal void ReportProfile(ILogger log)
    {
        _profile.Report(log, _width, _height);
    }

    // Creates the combined atlas, linearly filtered, and its FBO.
    private bool EnsureAtlas()
    {
        // An existing atlas is reused as it is.
        if (_tex != 0)
        {
            return true;
        }
        // Plan must have run first; before that the size is zero and nothing is built.
        if (_width <= 0 || _height <= 0)
        {
            return false;
        }
        // The caller's 2D texture binding is restored after setup.
        int previous = GL.GetInteger(GetPName.TextureBinding2D);
        _tex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _tex);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, _width, _height, 0,
                      PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
        // Linear filtering with edges clamped, so reads at the atlas border do not wrap.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.BindTexture(TextureTarget.Texture2D, previous);

        _fbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                                TextureTarget.Texture2D, _tex, 0);
        GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
        // Colour-only target: writes go to the one attachment and nothing is read back.
        GL.ReadBuffer(ReadBufferMode.None);
        // An incomplete framebuffer is logged and both GL objects released, so the next frame with
        // work tries again.
        if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
        {
            _capi.Logger.Error("[IxviBex] Sun shadows: could not build the {0}x{1} colored glass map.", _width, _height);
            ReleaseAtlas();
            return false;
        }
        // New contents are undefined, so the first draw clears everything and neither level is
        // valid until it publishes again.
        _fresh = true;
        _near.Invalidate();
        _far.Invalidate();
        return true;
    }

    /// <summary>
    /// Deletes whichever GL objects exist and invalidates both levels, since what they published
    /// pointed into the old atlas.
    /// </summary>
    private void ReleaseAtlas()
    {
        if (_fbo != 0)
        {
            GL.DeleteFramebuffer(_fbo);
        }
        if (_tex != 0)
        {
            GL.DeleteTexture(_tex);
        }
        _fbo = _tex = 0;
        _fresh = false;
        _near.Invalidate();
        _far.Invalidate();
    }

    // Releases the atlas, so the next use rebuilds it.
    internal void Release()
    {
        ReleaseAtlas();
    }

    /// <summary>
    /// Unsubscribes, releases the GL objects, then disposes the part index.
    /// </summary>
    public void Dispose()
    {
        _capi.Event.BlockTexturesLoaded -= OnBlockTexturesLoaded;
        ReleaseAtlas();
        _parts.Dispose();
    }

    // Ticks tallied over about a second, converted to microseconds at report.
    private sealed class Profile
    {
        /// <summary>
        /// Start of the current reporting window.
        /// </summary>
        private long _sinceTick = Stopwatch.GetTimestamp();
        /// <summary>
        /// Sums and maxima in Stopwatch ticks; the total maximum is the largest single-frame CPU
        /// plus GL time.
        /// </summary>
        private long _cullTicks, _cullMax;
        private long _glTicks, _glMax, _totalMax;
        private int _frames, _glFrames;
        private int _rebuilds;
        /// <summary>
        /// LOD of the last frame; -1 means the near level was off, which drops it from the report.
        /// </summary>
        private int _nearLod = -1;
        private int _farLod;
        private long _parts, _candidates, _near, _far, _draws;

        /// <summary>
        /// Adds one frame: sums the counters, tracks maxima, and keeps only the latest LODs.
        /// </summary>
        public void Add(long cull, long gl, int parts, int candidates, int near, int far, int draws, int rebuilds, bool glWork, int nearLod, int farLod)
        {
            _cullTicks += cull;
            if (cull > _cullMax)
            {
                _cullMax = cull;
            }
            _glTicks += gl;
            if (gl > _glMax)
            {
                _glMax = gl;
            }
            if (cull + gl > _totalMax)
            {
                _totalMax = cull + gl;
            }
            ++_frames;
            if (glWork)
            {
                ++_glFrames;
            }
            _rebuilds += rebuilds;
            _parts += parts;
            _candidates += candidates;
            _near += near;
            _far += far;
            _draws += draws;
            _nearLod = nearLod;
            _farLod = farLod;
        }

        public void Report(ILogger log, int width, int height)
        {
            long now = Stopwatch.GetTimestamp();
            // Called every frame; reports and resets only once a full second of ticks has passed.
            if (now - _sinceTick < Stopwatch.Frequency)
            {
                return;
            }
            if (_frames > 0)
            {
                // Ticks to microseconds: at 10,000,000 ticks per second one tick is 0.1 us.
                double micro = 1e6 / Stopwatch.Frequency;
                int n = _frames;
                // Texels per block is 32 / 2^lod, so 8 at LOD 2.
                string lod = (_nearLod >= 0 ? $"near {TexelsPerBlock / (1 << _nearLod):F0} / " : "")
                    + $"far {TexelsPerBlock / (1 << _farLod):F0} texels per block";
                log.Notification(
                    "[IxviBex] Colored glass (main thread): total mean {0:F1} us (max {1:F1}); cull mean {2:F1} us (max {3:F1}); GL mean {4:F1} us (max {5:F1}) in {6} of {7} frames; glass parts {8}, in a box {9}, drawn near {10} / far {11}, draw calls {12} per frame; part list rebuilds {13}; {16}; atlas {14}x{15}",
                    (_cullTicks + _glTicks) * micro / n, _totalMax * micro,
                    _cullTicks * micro / n, _cullMax * micro,
                    _glTicks * micro / n, _glMax * micro, _glFrames, n,
                    _parts / n, _candidates / n, _near / n, _far / n, _draws / n, _rebuilds, width, height, lod);
            }
            // The window restarts even with no frames; the last LODs are kept.
            _cullTicks = _cullMax = _glTicks = _glMax = _totalMax = 0;
            _parts = _candidates = _near = _far = _draws = 0;
            _frames = _glFrames = _rebuilds = 0;
            _sinceTick = now;
        }
    }

    // One geometry batch of glass to draw, a run of parts bound together.  Each start takes two ints,
    // so the draw reads it as a pointer-sized byte offset.
    private sealed class PoolStage
    {
        /// <summary>
        /// Starts holds two ints per entry, twice the length of Sizes; the second int of each pair
        /// is never written and stays zero.
        /// </summary>
        public int[] Starts = new int[32];
        public int[] Sizes = new int[16];
        public int Count;

        public void Add(int startByte, int size)
        {
            // Both arrays double together when full, from 16 entries and 32 ints to 32 entries and
            // 64 ints.
            if (Count == Sizes.Length)
            {
                Array.Resize(ref Sizes, Count * 2);
                Array.Resize(ref Starts, Count * 4);
            }
            Starts[Count * 2] = startByte;
            Sizes[Count] = size;
            ++Count;
        }
    }

    /// <summary>
    /// Half-open texel rectangle; the default all-zero value is empty.
    /// </summary>
    private struct RectI
    {
        public int X0, Y0, X1, Y1;

        public readonly bool IsEmpty => X0 >= X1 || Y0 >= Y1;

        /// <summary>
        /// Bounding box of two rectangles; an empty side is ignored, so two empties give an empty
        /// result.
        /// </summary>
        public static RectI Union(RectI a, RectI b)
        {
            if (a.IsEmpty)
            {
                return b;
            }
            if (b.IsEmpty)
            {
                return a;
            }
            return new RectI { X0 = Math.Min(a.X0, b.X0), Y0 = Math.Min(a.Y0, b.Y0), X1 = Math.Max(a.X1, b.X1), Y1 = Math.Max(a.Y1, b.Y1) };
        }
    }

    // One level's footprint in its region of the atlas and its place in the passes.
    private sealed class LevelMap
    {
        /// <summary>
        /// Largest side in texels this level's map may take.
        /// </summary>
        public readonly int Budget;
        /// <summary>
        /// Projection for the level's rectangle, filled by Finish.
        /// </summary>
        public readonly float[] Mvp = new float[16];
        public int OriginX;
        public bool On;

        /// <summary>
        /// Per-frame inputs set by Begin: the light box, its depth texture and its LOD rule.
        /// </summary>
        public ShadowLevel? Box;
        public int DepthTex;
        public ChunkLodRule Lod0;
        /// <summary>
        /// Current LOD, kept across frames so Finish can apply hysteresis; 0 is the finest.
        /// </summary>
        public int Lod;
        /// <summary>
        /// Batches indexed by pool number; Touched lists the pools with entries this frame, so
        /// resets and draws visit only those.
        /// </summary>
        public PoolStage[] Stages;
        public int[] Touched;
        public int TouchedCount;
        public int Groups;

        /// <summary>
        /// Bounds of this frame's parts, reset by Begin and grown by Add.
        /// </summary>
        private double _x0, _x1, _y0, _y1, _zTop, _zBottom;

        public double Cell = 1.0 / TexelsPerBlock;
        public int Width;
        public int Height;
        /// <summary>
        /// Maps a fragment's atlas pixel position to the box's normalised UV, filled by Finish.
        /// </summary>
        public float FragToMapX, FragToMapY, FragToMapOffX, FragToMapOffY;
        public float DepthLo, DepthInvRange;
        /// <summary>
        /// Lower-left corner of the map in the box's coordinates, snapped to the texel grid.
        /// </summary>
        private double _rx0, _ry0;
        /// <summary>
        /// This frame's footprint and the last published one; clearing covers both.
        /// </summary>
        private RectI _cur;
        private RectI _prev;
        public RectI ClearRect;

        /// <summary>
        /// Set by Publish when the region holds a map the shaders may read.
        /// </summary>
        public bool Valid;
        public float BoxU0, BoxV0, BoxU1, BoxV1;
        public float TopDepth;
        public float RegionScaleX, RegionScaleY, RegionOffsetX, RegionOffsetY;

        public LevelMap(int budget)
        {
            Budget = budget;
            Stages = new PoolStage[16];
            Touched = new int[16];
        }

        // A change of atlas position or of on/off makes any cleared area and any kept geometry wrong
        // for the new arrangement, so both are dropped.
        public void Place(int originX, bool on)
        {
            // An unchanged place keeps the old footprint, so it can still be cleared.
            if (originX != OriginX || on != On)
            {
                Invalidate();
            }
            OriginX = originX;
            On = on;
        }

        public void Begin(ShadowLevel box, int depthTex, ChunkLodRule lod)
        {
            Box = box;
            DepthTex = depthTex;
            Lod0 = lod;
            ResetStages();
            // Inverted extremes, so the first Add sets every bound.
            _x0 = _y0 = _zBottom = double.MaxValue;
            _x1 = _y1 = _zTop = double.MinValue;
        }

        public void Skip()
        {
            ResetStages();
            _cur = default;
            // The old footprint is still cleared, but with no current rect the level publishes as
            // invalid.
            ClearRect = _prev;
            Valid = false;
        }

        // Rewinds the batches to empty, keeping their storage.
        private void ResetStages()
        {
            // Only touched pools can hold entries, so only those are zeroed.
            for (int t = 0; t < TouchedCount; t++)
            {
                Stages[Touched[t]].Count = 0;
            }
            TouchedCount = 0;
            Groups = 0;
        }

        public void Add(int pool, ModelDataPoolLocation loc, double qx, double qy, double qz, double ex, double ey, double ez)
        {
            // Stages grow to fit any pool number, doubling or jumping straight to it.
            if (pool >= Stages.Length)
            {
                Array.Resize(ref Stages, Math.Max(pool + 1, Stages.Length * 2));
            }
            PoolStage stage = Stages[pool] ??= new PoolStage();
            // A pool's first entry this frame puts it on the touched list.
            if (stage.Count == 0)
            {
                if (TouchedCount == Touched.Length)
                {
                    Array.Resize(ref Touched, TouchedCount * 2);
                }
                Touched[TouchedCount++] = pool;
            }
            // The index start becomes a byte offset at four bytes per index; size stays an index
            // count.
            stage.Add(loc.IndicesStart * 4, loc.IndicesEnd - loc.IndicesStart);
            ++Groups;
            // Also grows the bounds Finish turns into the level's rectangle.
            _x0 = Math.Min(_x0, qx - ex);
            _x1 = Math.Max(_x1, qx + ex);
            _y0 = Math.Min(_y0, qy - ey);
            _y1 = Math.Max(_y1, qy + ey);
            _zTop = Math.Max(_zTop, qz + ez);
            _zBottom = Math.Min(_zBottom, qz - ez);
        }

        /// <summary>
        /// Fits the map to its parts: clips their bounds to the receiving area, picks a LOD, snaps
        /// a rectangle to the texel grid, and derives the matrix and the values mapping fragments
        /// to box UV and depth.
        /// </summary>
        public void Finish(Vec3d cam)
        {
            _cur = default;
            if (Groups > 0)
            {
                ShadowLevel box = Box!;
                double x0 = _x0;
                double x1 = _x1;
                double y0 = _y0;
                double y1 = _y1;
                box.ClipToReceivers(ref x0, ref x1, ref y0, ref y1);
                // Nothing left after clipping leaves the footprint empty and drops the batches.
                if (x1 > x0 && y1 > y0)
                {
                    double extent = Math.Max(x1 - x0, y1 - y0);
                    int lod = 0;
                    // Finds the finest LOD whose map fits the budget: with budget 1024 and a
                    // 40-block extent, LOD 0 needs 1280 + 5 = 1285 texels, too many, and LOD 1
                    // needs 645, which fits.
                    while (lod < MaxLod && TexelsFor(extent, lod) > Budget)
                    {
                        ++lod;
                    }
                    // A coarser LOD is taken at once, a finer one only with room to spare: from
                    // LOD 2 a 40-block extent moves to LOD 1, since 645 is within 0.75 x 1024 =
                    // 768, while a 50-block one, needing 805, stays at LOD 2.
                    if (lod > Lod)
                    {
                        Lod = lod;
                    }
                    else if (lod < Lod && TexelsFor(extent, lod) <= FinerMargin * Budget)
                    {
                        Lod = lod;
                    }
                    double cell = (1 << Lod) / TexelsPerBlock;
                    box.AnchorLight(cam, out double aw, out double ah);
                    // The corner is floored onto a grid anchored at the light anchor, then moved
                    // two texels out: at cell 1/16 an offset of 3.03 blocks floors to texel 48,
                    // less 2 gives 46, a corner 2.875 blocks from the anchor.
                    double rx0 = aw + (Math.Floor((x0 - aw) / cell) - Gutter) * cell;
                    double ry0 = ah + (Math.Floor((y0 - ah) / cell) - Gutter) * cell;
                    // Continuing, an upper edge 10 blocks from the anchor gives (10 - 2.875) x 16
                    // = 114 texels, plus 2 is 116; the epsilon keeps an exact multiple from
                    // rounding up a texel, and the budget caps each side.
                    int width = Math.Min(Budget, (int)Math.Ceiling((x1 - rx0) / cell - 1e-6) + Gutter);
                    int height = Math.Min(Budget, (int)Math.Ceiling((y1 - ry0) / cell - 1e-6) + Gutter);
                    Cell = cell;
                    Width = width;
                    Height = height;
                    _rx0 = rx0;
                    _ry0 = ry0;
                    // The matrix spans exactly width by height cells from the corner, matching the
                    // viewport DrawGlass sets.
                    box.RectMvp(rx0, rx0 + width * cell, ry0, ry0 + height * cell, Mvp);
                    double rangeU = box.Right - box.Left;
                    double rangeV = box.Top - box.Bottom;
                    FragToMapX = (float)(cell / rangeU);
                    FragToMapY = (float)(cell / rangeV);
                    // Fragment x counts from the atlas edge, so the origin is taken off: pixel
                    // OriginX + i maps to (rx0 + i x cell - Left) / rangeU.
                    FragToMapOffX = (float)((rx0 - box.Left) / rangeU - OriginX * cell / rangeU);
                    FragToMapOffY = (float)((ry0 - box.Bottom) / rangeV);
                    // The map's depths normalise over the depth range of its own parts.
                    double lo = box.ToMapDepth(_zTop);
                    // The top bound gives the low map depth and the bottom the high; a range under
                    // 1e-4 is raised to it to keep the inverse finite.
                    double hi = box.ToMapDepth(_zBottom);
                    DepthLo = (float)lo;
                    DepthInvRange = (float)(1.0 / Math.Max(hi - lo, 1e-4));
                    _cur = new RectI { X0 = 0, Y0 = 0, X1 = width, Y1 = height };
                }
                if (_cur.IsEmpty)
                {
                    ResetStages();
                }
            }
            // Clearing covers this frame's rect and the last published one, so glass that moved
            // away is wiped.
            ClearRect = RectI.Union(_cur, _prev);
        }

        // A texel spans 2^lod / TexelsPerBlock blocks, so dividing the extent by that gives the count,
        // plus padding on both sides and one for the texel the origin is rounded down to.
        private static int TexelsFor(double extent, int lod)
        {
            // For 40 blocks at LOD 1: ceil(40 x 32 / 2) = 640, plus 5 is 645.
            return (int)Math.Ceiling(extent * TexelsPerBlock / (1 << lod)) + 2 * Pad + 1;
        }

        // Publishes the level once its atlas region holds this frame's map and clear.
        public void Publish(int atlasWidth, int atlasHeight)
        {
            // This frame's rect becomes the one cleared next frame.
            _prev = _cur;
            Valid = !_cur.IsEmpty && Groups > 0;
            if (!Valid)
            {
                return;
            }
            double rangeU = Box!.Right - Box.Left;
            double rangeV = Box.Top - Box.Bottom;
            // Corners at texel centres, half a cell in from each edge.
            double u0 = _rx0 + 0.5 * Cell;
            double v0 = _ry0 + 0.5 * Cell;
            Box.ToMapUv(u0, v0, out double bu0, out double bv0);
            Box.ToMapUv(_rx0 + (Width - 0.5) * Cell, _ry0 + (Height - 0.5) * Cell, out double bu1, out double bv1);
            BoxU0 = (float)bu0;
            BoxV0 = (float)bv0;
            BoxU1 = (float)bu1;
            BoxV1 = (float)bv1;
            // Map depth of the topmost part, clamped to 0..1.
            TopDepth = (float)Math.Clamp(Box.ToMapDepth(_zTop), 0, 1);
            // Region scale and offset turn box UV into atlas UV: x = (OriginX + (u x rangeU + Left
            // - rx0) / Cell) / atlasWidth.
            RegionScaleX = (float)(rangeU / (Cell * atlasWidth));
            RegionScaleY = (float)(rangeV / (Cell * atlasHeight));
            RegionOffsetX = (float)((OriginX + (Box.Left - _rx0) / Cell) / atlasWidth);
            RegionOffsetY = (float)((Box.Bottom - _ry0) / Cell / atlasHeight);
        }

        public void Invalidate()
        {
            // Forgets both footprints, so nothing is cleared for this level until it draws again;
            // used when the atlas is wiped or rebuilt, or the level is moved.
            _prev = _cur = default;
            ClearRect = default;
            Valid = false;
        }
    }
}
