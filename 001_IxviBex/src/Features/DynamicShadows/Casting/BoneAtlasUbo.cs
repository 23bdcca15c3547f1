/*
 * Serves every skeleton upload of the cast shader from one GL uniform buffer, giving each source
 * object its own stride-aligned range for the frame. The caller runs BeginFrame before the frame's
 * draws. Update then finds or assigns the object's range, uploads only on first sight, and binds
 * that range at the binding point where the constructor attached the shader's block. _rangeOf,
 * _used and Uploads hold that per-frame state, and BeginFrame resets all three.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;

namespace IxviBex.Features.DynamicShadows.Casting;

/// <summary>
/// UBORef for the cast shader's bone matrices: one GL buffer holding one block-sized range per
/// source object per frame, selected per Update by glBindBufferRange.
///
/// Ranges are never reused within a frame, so a later draw cannot overwrite the skeleton of an
/// earlier one; the buffer grows at frame start when more casters are expected. Once it is full,
/// further objects share a last scratch range.
///
/// The block size is read from the shader program, falling back to the given size when the block
/// is not found; the range stride is that size rounded up to the GPU's offset alignment.
/// </summary>
internal sealed class BoneAtlasUbo : UBORef
{
    internal const int BindingPoint = 12;

    private readonly int _blockSize; // declared GLSL block size (shader program UBO size)
    private readonly int _stride;    // _blockSize rounded up to the GPU's ubo offset alignment
    private int _capacity;           // in ranges
    private int _used;

    /// <summary>GPU uploads issued this frame.</summary>
    internal int Uploads { get; private set; }

    // Per-frame working state: source object -> range, identity compared. A range is written once,
    // when its object is first seen, and keeps its block for the whole frame.
    private readonly Dictionary<object, int> _rangeOf = new(ReferenceEqualityComparer.Instance);

    internal BoneAtlasUbo(int programId, string blockName, int fallbackBlockSize)
    {
        // GL reports a missing block as the all-ones invalid index, which reads as -1 here; the
        // fallback size is then kept and no binding is set.
        int index = GL.GetUniformBlockIndex(programId, blockName);
        int blockSize = fallbackBlockSize;
        if (index >= 0)
        {
            GL.GetActiveUniformBlock(programId, index, ActiveUniformBlockParameter.UniformBlockDataSize, out int size);
            if (size > 0) blockSize = size;
            GL.UniformBlockBinding(programId, index, BindingPoint);
        }

        // Stride example: a 1000-byte block with 256-byte alignment gives (1000+255)/256*256 =
        // 1024, so range n starts at n*1024, an offset glBindBufferRange accepts. Max(1, …) keeps
        // the division defined.
        int align = Math.Max(1, GL.GetInteger(GetPName.UniformBufferOffsetAlignment));
        _blockSize = blockSize;
        _stride = (blockSize + align - 1) / align * align;
        Size = blockSize;
        Handle = GL.GenBuffer();
        // Allocates 17 ranges (16 plus scratch) so the buffer has storage before the first frame.
        BeginFrame(16);
    }

    /// <summary>Reset the per-frame range table. <paramref name="expectedCasters"/> is the number of
    /// source objects expected this frame; the buffer is grown and reallocated here.</summary>
    internal void BeginFrame(int expectedCasters)
    {
        _rangeOf.Clear();
        _used = 0;
        Uploads = 0;
        // Capacity at least doubles when it grows and never shrinks; for example, 17 ranges with
        // 20 expected gives needed 21, so capacity becomes 34.
        int needed = Math.Max(expectedCasters, 1) + 1; // +1 scratch range
        if (needed > _capacity)
            _capacity = Math.Max(needed, _capacity * 2);

        GL.BindBuffer(BufferTarget.UniformBuffer, Handle);
        // Storage is reallocated every frame with no data, so nothing from the previous frame is
        // kept.
        GL.BufferData(BufferTarget.UniformBuffer, _capacity * _stride, IntPtr.Zero, BufferUsageHint.StreamDraw);
        GL.BindBuffer(BufferTarget.UniformBuffer, 0);
    }

    public override void Update(object data, int offset, int size)
    {
        // Clamps the write to the block: offset 0 with a larger size uploads only _blockSize
        // bytes, and an offset at or past the block end uploads nothing and leaves the binding
        // unchanged.
        size = Math.Min(size, _blockSize - offset);
        if (size <= 0) return;

        // A known object skips the upload and only rebinds its range, so a skeleton is sent once
        // per frame however many draws use it.
        if (!_rangeOf.TryGetValue(data, out int range))
        {
            int limit = _capacity - 1;
            if (_used < limit)
            {
                range = _used++;
                _rangeOf[data] = range;
            }
            else
            {
                // Objects placed in scratch are not recorded, so each of their Updates uploads
                // again into the shared last range and replaces the previous object's bones.
                range = limit; // scratch range once the buffer is full
            }
            Upload(data, range * _stride + offset, size);
        }
        // Binds exactly the block size, not the stride, so the shader sees one skeleton.
        GL.BindBufferRange(BufferRangeTarget.UniformBuffer, BindingPoint, Handle, range * _stride, _blockSize);
    }

    private void Upload(object data, int byteOffset, int size)
    {
        Uploads++;
        GL.BindBuffer(BufferTarget.UniformBuffer, Handle);
        if (data is float[] floats)
        {
            GL.BufferSubData(BufferTarget.UniformBuffer, byteOffset, size, floats);
        }
        else
        {
            // Non-float data is pinned so its address stays fixed during the copy; GCHandle.Alloc
            // with Pinned throws for objects that are not blittable.
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                GL.BufferSubData(BufferTarget.UniformBuffer, byteOffset, size, pinned.AddrOfPinnedObject());
            }
            finally
            {
                pinned.Free();
            }
        }
        GL.BindBuffer(BufferTarget.UniformBuffer, 0);
    }

    public override void Update<T>(T data) => Update(data, 0, Size);

    public override void Update<T>(T data, int offset, int size) => Update((object)data, offset, size);

    /// <summary>
    /// Binds the whole buffer, so the block reads from the start of range 0 until an Update binds a
    /// range.
    /// </summary>
    public override void Bind() => GL.BindBufferBase(BufferRangeTarget.UniformBuffer, BindingPoint, Handle);

    public override void Unbind() => GL.BindBuffer(BufferTarget.UniformBuffer, 0);

    public override void Dispose()
    {
        if (Disposed) return;
        base.Dispose();
        if (Handle != 0)
        {
            GL.DeleteBuffer(Handle);
            Handle = 0;
        }
    }
}
