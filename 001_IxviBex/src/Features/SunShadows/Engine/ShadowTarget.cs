/*
 * Swaps one entry of the engine's framebuffer list for a depth texture and framebuffer built here,
 * at the size and precision the caller asks for, and hands the entry back on Restore. Ensure
 * records the entry's original size and whether it had a depth texture, notices when the engine
 * replaced the entry or its handles, and rebuilds only when size or format changes. GL objects
 * that may still be bound this frame are not deleted at once: they are parked until FlushDeletes
 * runs. Bindings are saved and restored around every creation.
 */
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.SunShadows.Engine;

/// <summary>One engine shadow target, owned while entries are ours.</summary>
internal sealed class ShadowTarget
{
    /// <summary>
    /// The enum value, used as the index into the engine's buffer list.
    /// </summary>
    private readonly int _index;
    private readonly string _name;
    /// <summary>
    /// Non-null only while the entry is ours; TextureId reads 0 otherwise.
    /// </summary>
    private FrameBufferRef? _entry;
    private int _fbo;
    private int _tex;
    private int _size;
    /// <summary>
    /// Chooses 16-bit unsigned depth over 32-bit float depth in CreateTarget.
    /// </summary>
    private bool _d16;
    // What the target was before we replaced it — see Restore.
    private int _origW, _origH;
    private bool _origEmpty;
    private int _origFbo;   // the entry's texture-less FBO, kept until restore
    /// <summary>
    /// Parked handles that FlushDeletes deletes and clears.
    /// </summary>
    private readonly List<int> _deadFbos = new(), _deadTextures = new();

    internal ShadowTarget(EnumFrameBuffer which)
    { _index = (int)which; _name = which.ToString(); }

    internal int Size => _size;
    internal int TextureId => _entry == null ? 0 : _tex;

    /// <summary>
    /// Make the entry ours at the given size and format. false when a target could not be
    /// made, so the caller can decline to draw.
    /// When the entry came without a depth texture, its FBO is remembered and given back
    /// at restore; otherwise the engine's objects are parked for deletion.
    /// </summary>
    internal bool Ensure(List<FrameBufferRef> buffers, int size, bool d16, ILogger log,
                         bool takeEmpty = false)
    {
        // An index beyond the list gives null, which the check below refuses.
        var entry = _index < buffers.Count ? buffers[_index] : null;
        if (_entry != null && !ReferenceEquals(_entry, entry))
        {
            // The engine replaced the entry while it was ours: forget the loan and
            // start over on the new entry.
            ForgetOrigFbo();
            _entry = null;
            _fbo = _tex = 0;
        }
        if (_entry != null && (_entry.FboId != _fbo || _entry.DepthTextureId != _tex))
        {
            // The entry's handles were changed by someone else: leave its contents alone
            // and give up our own.
            log.Warning("[IxviBex] Sun shadows: the engine's {0} target was replaced by someone else; leaving it alone.", _name);
            RetireOurs();
            ForgetOrigFbo();
            _entry = null;
            return false;
        }
        // Already ours at this size and format, so no GL work is done.
        if (_entry != null && _size == size && _d16 == d16) return true;
        // A missing or disposed entry, or one with no FBO, is refused.
        if (entry == null || entry.Disposed || entry.FboId == 0) return false;
        // An entry without a depth texture is taken only with takeEmpty, and only on the first
        // take; once it is ours, a resize goes ahead regardless.
        if (entry.DepthTextureId == 0 && _entry == null && !takeEmpty) return false;

        // The bindings in effect, saved whatever follows.
        int prevFbo = GL.GetInteger(GetPName.FramebufferBinding);
        int prevTex = GL.GetInteger(GetPName.TextureBinding2D);
        try
        {
            // On failure nothing changes: the entry keeps its handles and any pair we already had
            // stays in place.
            if (!CreateTarget(size, d16, out int fbo, out int tex))
            {
                log.Warning("[IxviBex] Sun shadows: could not build a {0}-texel {1} target.", size, _name);
                return false;
            }

            // Only the first take records the original size and handles; a resize keeps them.
            if (_entry == null)
            {
                _origW = entry.Width; _origH = entry.Height;
                _origEmpty = entry.DepthTextureId == 0;
                if (_origEmpty)
                    _origFbo = entry.FboId;    // kept until restore gives it back
                else
                {
                    // The engine's objects are parked, not deleted: a pass already in
                    // flight this frame may still bind them.
                    _deadFbos.Add(entry.FboId);
                    _deadTextures.Add(entry.DepthTextureId);
                }
                _entry = entry;
            }
            else
                RetireOurs();

            // Recorded so the handle check in the next Ensure can tell whether the entry still
            // holds our objects.
            _fbo = fbo; _tex = tex; _size = size; _d16 = d16;

            // Width and height are both set to size, so the target is always square.
            entry.FboId = fbo;
            entry.DepthTextureId = tex;
            entry.Width = size;
            entry.Height = size;
            return true;
        }
        finally
        {
            // The two bindings are restored regardless of outcome.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
            GL.BindTexture(TextureTarget.Texture2D, prevTex);
        }
    }

    /// <summary>
    /// Give the entry back if it is still ours: its original FBO when it came empty,
    /// otherwise a new target at its original size and format. When the entry is no
    /// longer ours, only our bookkeeping is dropped.
    /// </summary>
    internal void Restore(List<FrameBufferRef> buffers)
    {
        if (_entry == null) return;

        var entry = _entry;
        // Ours only if the same object still sits at our index with our FBO and texture.
        bool owned = buffers != null && _index < buffers.Count
            && ReferenceEquals(buffers[_index], entry)
            && entry.FboId == _fbo && entry.DepthTextureId == _tex;
        _entry = null;
        // Not ours: a remembered original FBO is parked, and our own handles are forgotten without
        // being parked.
        if (!owned) { ForgetOrigFbo(); _fbo = _tex = 0; return; }

        if (_origEmpty)
        {
            entry.FboId = _origFbo;        // the original texture-less FBO returns
            entry.DepthTextureId = 0;
            entry.Width = _origW;
            entry.Height = _origH;
            _origFbo = 0;
            _origEmpty = false;
            // Our pair is parked only after the entry points back at its original FBO.
            RetireOurs();
            return;
        }

        int prevFbo = GL.GetInteger(GetPName.FramebufferBinding);
        int prevTex = GL.GetInteger(GetPName.TextureBinding2D);
        try
        {
            // Rebuilt at the recorded width and height, always with 32-bit float depth since d16
            // is passed as false.
            if (CreateTarget(_origW, false, out int fbo, out int tex, _origH))
            {
                entry.FboId = fbo;
                entry.DepthTextureId = tex;
                entry.Width = _origW;
                entry.Height = _origH;
                // Our pair is parked only once the entry holds the new target.
                RetireOurs();
            }
            else
                _fbo = _tex = 0;   // forgotten; the entry keeps whatever the last write said
        }
        finally
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
            GL.BindTexture(TextureTarget.Texture2D, prevTex);
        }
    }

    /// <summary>
    /// Delete what was parked, once no pass may still bind it.
    /// </summary>
    internal void FlushDeletes()
    {
        // Each parked handle is deleted once; both lists are then emptied.
        for (int i = 0; i < _deadFbos.Count; i++) GL.DeleteFramebuffer(_deadFbos[i]);
        for (int i = 0; i < _deadTextures.Count; i++) GL.DeleteTexture(_deadTextures[i]);
        _deadFbos.Clear();
        _deadTextures.Clear();
    }

    private void RetireOurs()
    {
        // Zero handles are skipped, so a second call parks nothing.
        if (_fbo != 0) _deadFbos.Add(_fbo);
        if (_tex != 0) _deadTextures.Add(_tex);
        _fbo = _tex = 0;
    }

    /// <summary>The remembered texture-less FBO is parked for deletion and forgotten.</summary>
    private void ForgetOrigFbo()
    {
        // The original FBO is parked only when the entry came empty; otherwise the engine's FBO
        // was already parked in Ensure.
        if (_origEmpty && _origFbo != 0) _deadFbos.Add(_origFbo);
        _origFbo = 0; _origEmpty = false;
    }

    /// <summary>
    /// Build a depth target: linear filtering, depth compare (less-or-equal), clamped to a
    /// white border, pure-depth attachment, no draw or read buffer. width is x, height is
    /// y (default square). The caller saves and restores the bindings around its own work.
    /// </summary>
    private static bool CreateTarget(int width, bool d16, out int fbo, out int tex, int height = -1)
    {
        // Any height of zero or below means a square target.
        if (height <= 0) height = width;
        tex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, tex);
        GL.TexImage2D(TextureTarget.Texture2D, 0,
            d16 ? PixelInternalFormat.DepthComponent16 : PixelInternalFormat.DepthComponent32,
            width, height, 0, PixelFormat.DepthComponent,
            d16 ? PixelType.UnsignedShort : PixelType.Float, System.IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareMode, (int)TextureCompareMode.CompareRefToTexture);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureCompareFunc, (int)DepthFunction.Lequal);
        // With the compare function above, a lookup outside the map reads border depth 1, so any
        // reference depth passes and the sample counts as lit.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureBorderColor, new float[] { 1f, 1f, 1f, 1f });
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToBorder);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToBorder);

        fbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            TextureTarget.Texture2D, tex, 0);
        // With only a depth attachment, draw and read buffers are set to none so the framebuffer
        // can be complete.
        GL.DrawBuffer(DrawBufferMode.None);
        GL.ReadBuffer(ReadBufferMode.None);

        if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == FramebufferErrorCode.FramebufferComplete)
            return true;

        // An incomplete framebuffer was never handed out, so both objects are deleted at once and
        // the outputs are zeroed.
        GL.DeleteFramebuffer(fbo);
        GL.DeleteTexture(tex);
        fbo = tex = 0;
        return false;
    }
}
