/*
 * Snapshots a fixed set of GL state at Capture and writes it back at Release, so a pass run
 * between the two leaves the caller's pipeline as it was. Held makes both calls idempotent: a
 * second Capture keeps the first snapshot, and Release without a snapshot does nothing. Dispose
 * calls Release, so a using block restores state when it ends. Bound textures, the shader program
 * and other state outside these fields are not saved.
 */
using System;
using OpenTK.Graphics.OpenGL;

namespace IxviBex.Core;

// GL state saved on Capture and restored on Release/Dispose, so a pass doesn't leak pipeline
// state (framebuffer, viewport, clear colour, depth mask, blend/depth/cull/scissor, active
// texture unit) to its caller.
public sealed class GlStateGuard : IDisposable
{
	private readonly int[] _viewport = new int[4];
	private readonly float[] _clearColour = new float[4];
	private int _framebuffer;
	private int _activeTexture;
	private TriangleFace _cullMode;
	private bool _blend, _depthTest, _cullFace, _scissor, _depthMask;

	internal bool Held { get; private set; }

	internal void Capture()
	{
		if (Held) { return; }
		Held = true;
		_framebuffer = GL.GetInteger(GetPName.FramebufferBinding);
		GL.GetInteger(GetPName.Viewport, _viewport);
		GL.GetFloat(GetPName.ColorClearValue, _clearColour);
		_blend = GL.IsEnabled(EnableCap.Blend);
		_depthTest = GL.IsEnabled(EnableCap.DepthTest);
		_cullFace = GL.IsEnabled(EnableCap.CullFace);
		// The face mode is saved even when culling is disabled, so it survives a pass that changes
		// it.
		_cullMode = (TriangleFace)GL.GetInteger(GetPName.CullFaceMode);
		_scissor = GL.IsEnabled(EnableCap.ScissorTest);
		GL.GetBoolean(GetPName.DepthWritemask, out _depthMask);
		_activeTexture = GL.GetInteger(GetPName.ActiveTexture);
	}

	internal void Release()
	{
		if (!Held) { return; }
		Held = false;
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
		GL.Viewport(_viewport[0], _viewport[1], _viewport[2], _viewport[3]);
		GL.ClearColor(_clearColour[0], _clearColour[1], _clearColour[2], _clearColour[3]);
		GL.DepthMask(_depthMask);
		Toggle(EnableCap.Blend, _blend);
		Toggle(EnableCap.DepthTest, _depthTest);
		GL.CullFace(_cullMode);
		Toggle(EnableCap.CullFace, _cullFace);
		Toggle(EnableCap.ScissorTest, _scissor);
		// GL reports the active unit as the enum value itself, such as Texture0 plus the unit
		// index, so it casts straight back.
		GL.ActiveTexture((TextureUnit)_activeTexture);
	}

	public void Dispose() => Release();

	private static void Toggle(EnableCap cap, bool on)
	{
		if (on) { GL.Enable(cap); } else { GL.Disable(cap); }
	}
}
