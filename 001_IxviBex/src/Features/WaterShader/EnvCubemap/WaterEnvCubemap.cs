/*
 * Renders the lit scene into a six-face RGBA16F cubemap centred on the player, for screen-space
 * water reflections to sample. Capture checks for a compiled shader, allocates or reuses the
 * texture and framebuffer at the clamped resolution, and wipes the faces after a large position
 * jump. It then draws one fullscreen triangle per face, passing that face's basis vectors.
 * ReloadShader must succeed before Capture does anything. Release and Dispose free the GL objects
 * and reset the cached size and origin so the next capture rebuilds from scratch. Capture leaves
 * the framebuffer, viewport, depth test and blending changed, so the caller has to restore them.
 */
using System;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.WaterShader.EnvCubemap;

/// <summary>
/// Reflection cubemap for the water shader. Captures the lit scene into a low-res
/// cubemap from the player's position so the SSR can fall back to it.
/// Owns the FBO and the raw GL cubemap and releases them on Dispose.
/// </summary>
public sealed class WaterEnvCubemap : IDisposable
{
    private const string AssetDomain = "ixvibex";

    // Squared distance (64 blocks) past which a position jump counts as a teleport.
    private const double TeleportDistSq = 64 * 64;

    private readonly ICoreClientAPI _capi;

    /// <summary>
    /// Null until ReloadShader succeeds, and while it is null Capture returns at once.
    /// </summary>
    private ShaderProgram _shader;
    /// <summary>
    /// Zero means not allocated, and Release deletes only nonzero ids.
    /// </summary>
    private int _texId;
    private int _fboId;

    // Edge length of each cubemap face, cached so the resources are only rebuilt on change.
    private int _size;

    // Player position at the previous capture, used to detect a teleport.
    private double _originX, _originY, _originZ;
    private bool _hasOrigin;

    /// <summary>
    /// Reused on every capture and filled from the projection matrix before it is sent as a
    /// uniform.
    /// </summary>
    private readonly Vec2f _linDepth = new();
    /// <summary>
    /// Scratch storage for the clear colour that ClearFaces saves and restores.
    /// </summary>
    private readonly float[] _clearSave = new float[4];

    public WaterEnvCubemap(ICoreClientAPI capi) => _capi = capi;

    /// <summary>
    /// Cubemap texture id for the SSR to bind, or zero when nothing is allocated.
    /// </summary>
    public int TextureId => _texId;

    /// <summary>
    /// Compiles the capture shader. Returns false (with an error log) on a compile failure.
    /// </summary>
    public bool ReloadShader()
    {
        // Disposing first means a failed compile leaves no shader, so Capture stays idle until a
        // later reload succeeds.
        _shader?.Dispose();
        _shader = null;

        var program = (ShaderProgram)_capi.Shader.NewShaderProgram();
        program.AssetDomain = AssetDomain;
        _capi.Shader.RegisterFileShaderProgram("ssrenvcapture", program);
        if (!program.Compile())
        {
            _capi.Logger.Error("[IxviBex] Water SSR shader 'ssrenvcapture' failed to compile.");
            return false;
        }

        _shader = program;
        return true;
    }

    /// <summary>
    /// Renders the scene into each cubemap face with the capture shader.
    /// </summary>
    public void Capture(ClientPlatformWindows platform, MeshRef quad, WaterEnvCubemapConfig cfg, float[] viewProj, float[] proj, int sceneColorTex, int sceneDepthTex)
    {
        if (_shader == null)
        {
            return;
        }

        // Face size is clamped to 32..512, so a configured 1000 becomes 512. A change in the
        // clamped size rebuilds the texture, which also clears it.
        if (!EnsureResources(Math.Clamp(cfg.Resolution, 32, 512)))
        {
            return;
        }

        // Runs after EnsureResources so the framebuffer it may clear exists. After a rebuild
        // _hasOrigin is false, so this only records the position.
        DropOnTeleport();

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fboId);
        GL.Viewport(0, 0, _size, _size);
        // Faces are blended over rather than overwritten, so earlier captures persist until a
        // clear. Alpha uses One/OneMinusSrcAlpha, so coverage accumulates.
        GL.Disable(EnableCap.DepthTest);
        GL.Enable(EnableCap.Blend);
        GL.BlendFuncSeparate(
            BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha,
            BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);

        // In a column-major OpenGL projection matrix, entries 14 and 10 are the terms that map
        // view-space z to clip z. They go to the shader as X and Y of env_linDepth.
        _linDepth.X = proj[14];
        _linDepth.Y = proj[10];

        _shader.Use();
        // The finally block stops the program even if a uniform or draw throws, so it is not left
        // bound.
        try
        {
            _shader.BindTexture2D("sceneColor", sceneColorTex, 0);
            _shader.BindTexture2D("sceneDepth", sceneDepthTex, 1);
            _shader.UniformMatrix("env_viewProj", viewProj);
            _shader.Uniform("env_linDepth", _linDepth);
            // Clamped to 0.01..1, so the default 0.15 passes through and 0 becomes 0.01.
            _shader.Uniform("env_rate", Math.Clamp(cfg.UpdateRate, 0.01f, 1f));
            // At least 1, so the default 24 passes unchanged.
            _shader.Uniform("env_nearCut", Math.Max(1f, cfg.MinDistance));

            // Faces follow GL's +X, -X, +Y, -Y, +Z, -Z enum order, which is why
            // TextureCubeMapPositiveX + face is valid. The FaceZ, FaceS and FaceT arrays must use
            // the same order.
            for (int face = 0; face < 6; face++)
            {
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                    TextureTarget.TextureCubeMapPositiveX + face, _texId, 0);
                _shader.Uniform("env_faceZ", FaceZ[face]);
                _shader.Uniform("env_faceS", FaceS[face]);
                _shader.Uniform("env_faceT", FaceT[face]);
                platform.RenderFullscreenTriangle(quad);
            }
        }
        finally
        {
            _shader.Stop();
        }
    }

    /// <summary>Deletes the framebuffer and cubemap texture; safe when nothing was allocated.</summary>
    public void Release()
    {
        if (_fboId != 0)
        {
            GL.DeleteFramebuffer(_fboId);
            _fboId = 0;
        }

        if (_texId != 0)
        {
            GL.DeleteTexture(_texId);
            _texId = 0;
        }

        // Resetting these makes EnsureResources rebuild and DropOnTeleport re-record on the next
        // capture.
        _size = 0;
        _hasOrigin = false;
    }

    /// <summary>
    /// Releases the shader and the FBO/texture resources.
    /// </summary>
    public void Dispose()
    {
        _shader?.Dispose();
        _shader = null;
        Release();
    }

    /// Allocates the cubemap texture and framebuffer for the given face size,
    /// reusing them when the size is unchanged.
    private bool EnsureResources(int size)
    {
        // A live texture of the same size is reused, and any other case tears down and rebuilds.
        if (_texId != 0 && _size == size)
        {
            return true;
        }

        Release();

        // Storage is allocated with no data, so its contents are undefined until ClearFaces runs.
        _texId = GL.GenTexture();
        GL.BindTexture(TextureTarget.TextureCubeMap, _texId);
        for (int face = 0; face < 6; face++)
        {
            GL.TexImage2D(TextureTarget.TextureCubeMapPositiveX + face, 0,
                PixelInternalFormat.Rgba16f, size, size, 0, PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
        }

        // Only level 0 exists, so the min filter must be a non-mipmap mode or the texture is
        // incomplete.
        GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMinFilter, (int)All.Linear);
        GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureMagFilter, (int)All.Linear);
        GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapS, (int)All.ClampToEdge);
        GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapT, (int)All.ClampToEdge);
        GL.TexParameter(TextureTarget.TextureCubeMap, TextureParameterName.TextureWrapR, (int)All.ClampToEdge);
        GL.BindTexture(TextureTarget.TextureCubeMap, 0);

        _fboId = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fboId);
        // Face +X is attached only to test completeness, and Capture and ClearFaces reattach each
        // face in turn.
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.TextureCubeMapPositiveX, _texId, 0);
        GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
        FramebufferErrorCode status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // On failure Release zeroes both ids, so TextureId reads zero and the next Capture retries
        // allocation.
        if (status != FramebufferErrorCode.FramebufferComplete)
        {
            _capi.Logger.Error($"[IxviBex] Water SSR env cubemap FBO incomplete: {status}");
            Release();
            return false;
        }

        // _size is set only on success and before ClearFaces, which needs the framebuffer in
        // place.
        _size = size;
        ClearFaces();
        return true;
    }

    /// <summary>
    /// Clears the cubemap when the player has jumped further than a teleport distance
    /// since the previous capture, then records the current position.
    /// </summary>
    private void DropOnTeleport()
    {
        // With no world, player or entity, nothing is cleared or recorded.
        EntityPos pos = _capi.World?.Player?.Entity?.Pos;
        if (pos == null)
        {
            return;
        }

        if (_hasOrigin)
        {
            double dx = pos.X - _originX, dy = pos.Y - _originY, dz = pos.Z - _originZ;
            // A jump of (50, 0, 50) gives 5000, which exceeds 4096 and clears the faces, while
            // (40, 0, 40) gives 3200 and keeps them.
            if (dx * dx + dy * dy + dz * dz > TeleportDistSq)
            {
                ClearFaces();
            }
        }

        _originX = pos.X;
        _originY = pos.Y;
        _originZ = pos.Z;
        _hasOrigin = true;
    }

    /// <summary>
    /// Clears all six faces to zero, restoring the previous clear colour and scissor state.
    /// </summary>
    private void ClearFaces()
    {
        // Clear colour and scissor test are global GL state and are restored afterwards. Scissor
        // is turned off because it would limit Clear to the scissor box.
        GL.GetFloat(GetPName.ColorClearValue, _clearSave);
        bool prevScissor = GL.IsEnabled(EnableCap.ScissorTest);
        if (prevScissor)
        {
            GL.Disable(EnableCap.ScissorTest);
        }

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fboId);
        GL.ClearColor(0f, 0f, 0f, 0f);
        for (int face = 0; face < 6; face++)
        {
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.TextureCubeMapPositiveX + face, _texId, 0);
            GL.Clear(ClearBufferMask.ColorBufferBit);
        }

        GL.ClearColor(_clearSave[0], _clearSave[1], _clearSave[2], _clearSave[3]);
        if (prevScissor)
        {
            GL.Enable(EnableCap.ScissorTest);
        }

        // Forgetting the origin makes the next DropOnTeleport record the position instead of
        // comparing against a stale one.
        _hasOrigin = false;
    }

    // Per-face basis vectors: face normal (Z) and the two in-face axes (S, T).
    private static readonly Vec3f[] FaceZ =
    {
        new( 1, 0, 0), new(-1, 0, 0),
        new( 0, 1, 0), new( 0,-1, 0),
        new( 0, 0, 1), new( 0, 0,-1),
    };
    /// <summary>
    /// Indexed in step with FaceZ, so reordering one array without the others gives a face the
    /// wrong axes.
    /// </summary>
    private static readonly Vec3f[] FaceS =
    {
        new( 0, 0,-1), new( 0, 0, 1),
        new( 1, 0, 0), new( 1, 0, 0), new( 1, 0, 0),
        new(-1, 0, 0),
    };
    /// <summary>
    /// For example, face 2 (+Y) uses S = +X and T = +Z.
    /// </summary>
    private static readonly Vec3f[] FaceT =
    {
        new(0,-1, 0), new(0,-1, 0),
        new(0, 0, 1), new(0, 0,-1), new(0,-1, 0), new(0,-1, 0),
    };
}
