/*
 * Runs a single step in the final composition slot that binds the lookup-table texture for the
 * Final shader, loading it and writing the shader's uniforms on first use. The enabled flag is
 * read from the live config every frame. Turning the flag off writes cg_enabled 0 and deletes the
 * texture. A load failure or a missing include sets a failed latch that blocks retries until the
 * flag is toggled off. A shader reload only clears the uniforms-set marker, so the next bind
 * writes the uniforms again.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Core.Utils;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Features.ColorGrading;

/// <summary>
/// Grades the final image through a colour lookup table stored as an N*N x N strip (N tiles of N x N, e.g. 1024x32), which the
/// Final shader's colour-grading include samples. The shipped table is neutral; replacing that file changes the grade.
/// </summary>
public sealed class ColorGradingFeature(ICoreClientAPI api, Func<ConfigLoader> getConfig) : IModFeature, IDisposable, IPostEffect
{
    private static readonly AssetLocation LutAsset = new("ixvibex", "textures/colorgrading/lut.png");
    /// <summary>Texture unit the lookup table is bound to.</summary>
    private const int LutUnit = 9;
    /// <summary>Order of the bind step within the final composition slot.</summary>
    private const int PostOrder = 1000;
    private const int MinLutSize = 2;
    private const int MaxLutSize = 64;

    private readonly ICoreClientAPI _capi = api;
    private readonly Func<ConfigLoader> _getConfig = getConfig;
    private PostStep[] _steps;

    private int _lutTex;
    private int _lutSize;
    private bool _uniformsSet;
    private bool _failed;

    public string Id => "colorgrading";
    public bool IsEnabled(ConfigLoader c) => c.ColorGrading.Enabled;
    public GuiInterface Page => null;

    /// <summary>
    /// The step array is built lazily on first access and then reused for every later access.
    /// </summary>
    public IReadOnlyList<PostStep> Steps => _steps ??=
    [
        new PostStep(PostSlot.FinalComposition, PostOrder, BindLut),
    ];

    public void Register(ModContext ctx)
    {
        ctx.Post.Register(this, Id);
        _capi.Event.ReloadShader += OnShadersReloaded;
    }

    /// <summary>A shader reload resets the uniforms; they are pushed again at the next bind.</summary>
    private bool OnShadersReloaded()
    {
        _uniformsSet = false;
        return true;
    }

    private void BindLut(RenderScope scope)
    {
        // The config is re-read each frame, so switching the feature off undoes its effect on the
        // next composition pass.
        if (!_getConfig().ColorGrading.Enabled)
        {
            // Back to vanilla: turn the grade off in the shader and release the texture.
            if (_lutTex != 0 || _uniformsSet) Shutdown();
            _failed = false; // a config toggle retries the load
            return;
        }
        // After a failure nothing is attempted again until the feature is switched off and back
        // on.
        if (_failed) return;

        // The texture is loaded once and kept; a reload is needed only after Shutdown has deleted
        // it.
        if (_lutTex == 0 && !TryLoadLut())
        {
            _failed = true;
            return;
        }

        if (!_uniformsSet)
        {
            var prog = _capi.Render.GetEngineShader(EnumShaderProgram.Final);
            // The texture stays loaded but is not bound this frame, and _uniformsSet stays false
            // so the next frame tries again.
            if (prog == null) return; // Not available yet; retried next frame.
            if (!prog.HasUniform("cg_enabled"))
            {
                _capi.Logger.Warning("[IxviBex] Color grading: the Final shader has no colour-grading include (replaced by another mod?), staying off.");
                _failed = true;
                return;
            }
            WriteUniforms(prog, on: true);
            _uniformsSet = true;
        }

        // Bind the table on its unit, then make unit 0 active again.
        GL.ActiveTexture(TextureUnit.Texture0 + LutUnit);
        GL.BindTexture(TextureTarget.Texture2D, _lutTex);
        GL.ActiveTexture(TextureUnit.Texture0);
    }

    private void WriteUniforms(IShaderProgram prog, bool on)
    {
        prog.Use();
        try
        {
            if (on)
            {
                var nf = (float)_lutSize;
                prog.Uniform("cg_lut", LutUnit);
                // For N = 32 the parameters are (31, 1/1024, 1/32, 32): the highest tile index,
                // one texel across the whole strip width, one texel across a tile's height, and N
                // itself.
                prog.Uniform("cg_lutParams", nf - 1f, 1f / (nf * nf), 1f / nf, nf);
            }
            prog.Uniform("cg_enabled", on ? 1f : 0f);
        }
        finally { prog.Stop(); }
    }

    private bool TryLoadLut()
    {
        BitmapExternal bmp = null;
        try
        {
            var asset = _capi.Assets.TryGet(LutAsset, true);
            if (asset == null)
            {
                _capi.Logger.Error($"[IxviBex] Color grading: {LutAsset} not found, staying off.");
                return false;
            }
            bmp = _capi.Render.BitmapCreateFromPng(asset.Data);
            var n = bmp.Height;
            // A 1024x32 image passes (1024 = 32*32), a 512x32 image fails the width check, and a
            // 1x1 image fails the minimum; the largest accepted size is 4096x64.
            if (bmp.Width != n * n || n < MinLutSize || n > MaxLutSize)
            {
                _capi.Logger.Error($"[IxviBex] Color grading: {LutAsset} is {bmp.Width}x{bmp.Height}; expected a strip of " +
                                   $"N tiles of N x N (N*N x N, N {MinLutSize}-{MaxLutSize}, e.g. 1024x32), staying off.");
                return false;
            }

            var pixels = bmp.Pixels; // ARGB ints, uploaded as BGRA bytes.
            GL.ActiveTexture(TextureUnit.Texture0 + LutUnit);
            var tex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, tex);
            // The texture is N*N texels wide and N high, so each of the N tiles is an N x N slice
            // laid side by side along x.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, n * n, n, 0,
                          PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            // Only level 0 is uploaded; capping the level at 0 with non-mipmapped filters keeps
            // the texture complete without any mipmaps.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, 0);
            GL.ActiveTexture(TextureUnit.Texture0);

            _lutTex = tex;
            _lutSize = n;
            // A freshly loaded table may have a different N, so the size parameters must be
            // written again before the next use.
            _uniformsSet = false; // next bind pushes the table uniforms
            return true;
        }
        catch (Exception e)
        {
            _capi.Logger.Error($"[IxviBex] Color grading: could not load {LutAsset} ({e.Message}), staying off.");
            return false;
        }
        finally { bmp?.Dispose(); }
    }

    /// <summary>Turns the grade off in the Final shader, then deletes the table texture.</summary>
    private void Shutdown()
    {
        try
        {
            if (_uniformsSet)
            {
                // The flag is cleared before the write, so it stays cleared even if writing the
                // off uniforms throws.
                _uniformsSet = false;
                var prog = _capi.Render.GetEngineShader(EnumShaderProgram.Final);
                if (prog != null) WriteUniforms(prog, on: false);
            }
        }
        finally
        {
            // The texture is deleted in the finally block, so it is freed even when the uniform
            // write fails.
            if (_lutTex != 0)
            {
                GL.DeleteTexture(_lutTex);
                _lutTex = 0;
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops a late shader reload from touching a disposed instance.
        _capi.Event.ReloadShader -= OnShadersReloaded;
        try { Shutdown(); }
        catch { /* game teardown: shutdown ordering varies; a final GL delete is irrelevant then */ }
    }
}
