/*
 * Owns up to three depth texture arrays, each divided into equal slots of 6, 12 or 18 layers, plus
 * a framebuffer for each array. EnsureTiers receives the wanted sizes and slot counts and rebuilds
 * every tier only when one of them differs. BindTier then selects a tier's framebuffer and
 * viewport, and the AttachAndClear methods point its depth attachment at one face layer of one
 * slot and clear it before drawing. BuildTier sets the per-tier arrays together and DisposeTier
 * zeroes them together, so a zero slot count means the tier is absent.
 */
using System;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;

namespace IxviBex.Features.DynamicShadows.Casting;

/// <summary>
/// Shadow cube targets: one texture array per tier with a pack of layers per slot, a framebuffer
/// per tier. Tier 0 always has at least one slot; further tiers exist only while they have slots.
/// </summary>
internal sealed class CubeTextures : IDisposable
{
    internal const int TierCount = 3;
    // Layout within a slot's layer pack, by tier. Tiers 0 and 1 cast terrain + foliage, and
    // entities when requested; the backstop tier 2 keeps the solid-only layout.
    private const int StaticOnlyTier = 2;
    /// <summary>
    /// Each store has one layer per cube face, so every layout is a multiple of six.
    /// </summary>
    private const int SolidLayers = 6;
    private const int SolidFoliageLayers = 12;
    private const int SolidFoliageEntityLayers = 18;

    private readonly ILogger _logger;
    private readonly int[] _layersPerSlot = new int[TierCount];
    private readonly int[] _tex = new int[TierCount];
    private readonly int[] _fbo = new int[TierCount];
    private readonly int[] _size = new int[TierCount];
    private readonly int[] _slots = new int[TierCount];
    /// <summary>
    /// Queried from the driver on first use and cached.
    /// </summary>
    private int _maxArrayLayers;

    /// <summary>Layer layout of a tier's slots, fixed when the tier is built: 6 solid, 12 with
    /// foliage, 18 with entities.</summary>
    internal int LayersPerSlot(int tier) => _layersPerSlot[tier];
    internal bool HasFoliageLayers(int tier) => _layersPerSlot[tier] >= SolidFoliageLayers;
    internal bool HasEntityLayers(int tier) => _layersPerSlot[tier] >= SolidFoliageEntityLayers;

    /// <summary>Some tier with slots reserved entity layers.</summary>
    internal bool AnyEntityLayers
    {
        get
        {
            for (int t = 0; t < TierCount; t++)
                if (_slots[t] > 0 && HasEntityLayers(t)) return true;
            return false;
        }
    }

    internal CubeTextures(ILogger logger)
    {
        _logger = logger;
    }

    internal int FaceSize(int tier) => _size[tier];

    internal int SlotCount(int tier) => _slots[tier];

    internal int ArrayTexture(int tier) => _tex[tier];

    internal bool Allocated => _tex[0] != 0;

    /// <summary>Ensure tiers match the requested sizes/slot counts and layer layout: when
    /// <paramref name="entityLayers"/> is true the non-backstop tiers reserve entity layers;
    /// otherwise they reserve the terrain+foliage layout. Tier 0 build failure returns false;
    /// a higher tier that fails to build is dropped.</summary>
    internal bool EnsureTiers(int[] sizes, int[] slots, bool entityLayers, out bool rebuilt)
    {
        rebuilt = false;
        // Nothing is reused before tier 0 exists. Otherwise the check stays true only while every
        // tier's clamped slot count, normalised face size and layer layout all match.
        bool needed = _tex[0] != 0;
        for (int t = 0; t < TierCount && needed; t++)
        {
            int want = WantLayers(t, entityLayers);
            int wantSlots = TierSlots(t, slots[t], want);
            // A tier that wants no slots is matched on slot count alone; its size and layout are
            // not compared.
            if (_slots[t] != wantSlots) needed = false;
            else if (wantSlots > 0 && (_size[t] != NormaliseSize(sizes[t]) || _layersPerSlot[t] != want)) needed = false;
        }
        if (needed) return true;

        // Any mismatch drops all tiers and builds them all again, so rebuilt is reported even when
        // only one tier changed.
        Dispose();
        rebuilt = true;
        for (int t = 0; t < TierCount; t++)
        {
            int want = WantLayers(t, entityLayers);
            int s = TierSlots(t, slots[t], want);
            if (s == 0) continue;
            if (!BuildTier(t, NormaliseSize(sizes[t]), s, want))
            {
                // If tier 0 fails, every tier is disposed and the call returns false with rebuilt
                // still true. If a higher tier fails, only that tier is left empty and the others
                // stay in place.
                if (t == 0) { Dispose(); return false; }
                _logger.Warning($"[IxviBex] Dynamic shadow tier {t} unavailable; its lights fall to a finer tier.");
                _slots[t] = 0;
            }
        }
        return true;
    }

    private static int WantLayers(int tier, bool entityLayers)
    {
        if (tier == StaticOnlyTier) return SolidLayers;
        return entityLayers ? SolidFoliageEntityLayers : SolidFoliageLayers;
    }

    /// <summary>
    /// Tier 0 gets at least one slot and other tiers zero or more, all capped by what the array
    /// layer limit allows.
    /// </summary>
    private int TierSlots(int tier, int requested, int layersPerSlot)
        => Math.Min(tier == 0 ? Math.Max(1, requested) : Math.Max(0, requested), MaxSlotsPerTier(layersPerSlot));

    private int MaxSlotsPerTier(int layersPerSlot)
    {
        if (_maxArrayLayers == 0) _maxArrayLayers = GL.GetInteger(GetPName.MaxArrayTextureLayers);
        // One layer is held back from the limit; for example, a 2048-layer limit with 18-layer
        // slots gives 2047 / 18 = 113 slots. A slot larger than the limit still yields 1.
        return Math.Max(1, (_maxArrayLayers - 1) / layersPerSlot);
    }

    private bool BuildTier(int tier, int size, int slots, int layersPerSlot)
    {
        _size[tier] = size;
        _slots[tier] = slots;
        _layersPerSlot[tier] = layersPerSlot;
        // The array holds slots × layers per slot; for example, 4 slots of 18 layers gives 72
        // layers.
        _tex[tier] = CreateArray(size, slots * layersPerSlot);
        _fbo[tier] = CreateFramebuffer(_tex[tier], out FramebufferErrorCode status);
        if (status != FramebufferErrorCode.FramebufferComplete)
        {
            _logger.Warning($"[IxviBex] Dynamic shadow tier {tier} FBO incomplete: {status}");
            // DisposeTier zeroes the tier's slot count, so the failed tier reads as absent.
            DisposeTier(tier);
            return false;
        }
        return true;
    }

    /// <summary>GPU memory this instance's tiers hold; 0 while no tier is allocated.</summary>
    internal double MegabytesHeld
    {
        get
        {
            long bytes = 0;
            for (int t = 0; t < TierCount; t++)
                bytes += (long)_slots[t] * _layersPerSlot[t] * _size[t] * _size[t] * 2;
            return bytes / (1024.0 * 1024.0);
        }
    }

    /// <summary>Attach and clear a face's solid store (layers 0-5 of the slot).</summary>
    internal void AttachAndClearSolid(int tier, int localLayer, int face)
        => AttachAndClear(_tex[tier], FirstLayer(tier, localLayer) + face);

    /// <summary>Attach and clear a face's foliage store (layers 6-11 of the slot); throws when the
    /// tier has none.</summary>
    internal void AttachAndClearFoliage(int tier, int localLayer, int face)
    {
        if (!HasFoliageLayers(tier)) throw new InvalidOperationException($"Dynamic shadow tier {tier} has no foliage store.");
        AttachAndClear(_tex[tier], FirstLayer(tier, localLayer) + SolidLayers + face);
    }

    /// <summary>Attach and clear a face's entity store (layers 12-17 of the slot); throws when the
    /// tier has none.</summary>
    internal void AttachAndClearEntity(int tier, int localLayer, int face)
    {
        if (!HasEntityLayers(tier)) throw new InvalidOperationException($"Dynamic shadow tier {tier} has no entity store.");
        // The entity store starts after the solid and foliage stores; for example, slot 2 of an
        // 18-layer tier, face 3, gives 36 + 12 + 3 = layer 51.
        AttachAndClear(_tex[tier], FirstLayer(tier, localLayer) + SolidFoliageLayers + face);
    }

    private int FirstLayer(int tier, int localLayer)
    {
        // The unsigned compare rejects negative slots as well as slots past the count.
        if ((uint)localLayer >= (uint)_slots[tier])
            throw new InvalidOperationException($"Dynamic shadow slot {localLayer} outside tier {tier} ({_slots[tier]} slots).");
        return localLayer * _layersPerSlot[tier];
    }

    /// <summary>Attach one array layer as the depth target and clear it to far depth.</summary>
    private static void AttachAndClear(int texture, int layer)
    {
        GL.FramebufferTextureLayer(FramebufferTarget.Framebuffer,
            FramebufferAttachment.DepthAttachment,
            texture, 0, layer);
        // Depth clears obey the depth write mask, so it is enabled first; a mask left off would
        // keep the old depths.
        GL.DepthMask(true);
        float one = 1f;
        GL.ClearBuffer(ClearBuffer.Depth, 0, ref one);
    }

    internal void BindTier(int tier)
    {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo[tier]);
        // The viewport covers the full face, since a tier's faces are square at its face size.
        GL.Viewport(0, 0, _size[tier], _size[tier]);
    }

    private static int NormaliseSize(int size)
    {
        size = System.Math.Clamp(size, 128, 1024);
        // Clamps to 128-1024, then rounds to the nearest power of two in log space: 300 → log2
        // 8.23 → 256, and 400 → 8.64 → 512.
        return 1 << (int)System.Math.Round(System.Math.Log2(size));
    }

    // 16-bit depth array, nearest filtering, no hardware comparison.
    private static int CreateArray(int size, int layers)
    {
        int tex = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2DArray, tex);
        GL.TexImage3D(TextureTarget.Texture2DArray, 0, PixelInternalFormat.DepthComponent16, size, size, layers,
            0, PixelFormat.DepthComponent, PixelType.UnsignedShort, System.IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2DArray, TextureParameterName.TextureCompareMode, (int)TextureCompareMode.None);
        GL.BindTexture(TextureTarget.Texture2DArray, 0);
        return tex;
    }

    private static int CreateFramebuffer(int texture, out FramebufferErrorCode status)
    {
        // The previous binding is restored afterwards, so building a tier does not change the
        // caller's framebuffer.
        int prior = GL.GetInteger(GetPName.FramebufferBinding);
        int fbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        // Layer 0 is attached only so completeness can be checked; AttachAndClear chooses the real
        // layer for each draw.
        GL.FramebufferTextureLayer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, texture, 0, 0);
        // No colour buffers are drawn or read, since the framebuffer has only a depth attachment.
        GL.DrawBuffer(DrawBufferMode.None);
        GL.ReadBuffer(ReadBufferMode.None);
        status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, prior);
        return fbo;
    }

    private void DisposeTier(int tier)
    {
        if (_fbo[tier] != 0) { GL.DeleteFramebuffer(_fbo[tier]); _fbo[tier] = 0; }
        if (_tex[tier] != 0) { GL.DeleteTexture(_tex[tier]); _tex[tier] = 0; }
        _size[tier] = 0;
        _slots[tier] = 0;
        _layersPerSlot[tier] = 0;
    }

    public void Dispose()
    {
        // Also used by EnsureTiers to clear all tiers before a rebuild; afterwards Allocated reads
        // false.
        for (int t = 0; t < TierCount; t++) DisposeTier(t);
    }
}
