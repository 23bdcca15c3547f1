/*
 * Keeps named offscreen framebuffers, each with one colour texture, so a pass can ask for a buffer
 * by key every frame and get the same one until its size or format changes. GetOrCreate clamps the
 * size, then either reuses a matching entry or releases it and builds a new one through Create.
 * Create makes the GL objects, checks completeness and restores whatever framebuffer was bound
 * before. _fbos and _formats are kept in step, with keys added to and removed from both together.
 * Release frees one key and Dispose frees all of them through the engine platform.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using IxviBex.Core.Utils;

namespace IxviBex.Core;

// Keyed owner of the mod's plain GL framebuffers, recreated on a size/format change and released
// as one batch on dispose.
public sealed class FrameBufferPool : IDisposable
{
	private readonly ICoreClientAPI _capi;
	private ClientPlatformWindows _platform;
	private readonly Dictionary<string, FrameBufferRef> _fbos = new();
	/// <summary>
	/// Format per key, compared together with the size stored on the buffer itself.
	/// </summary>
	private readonly Dictionary<string, PixelInternalFormat> _formats = new();

	public FrameBufferPool(ICoreClientAPI capi) { _capi = capi; }

	/// <summary>
	/// Looked up on first use and cached once found; while the lookup returns null it is retried on
	/// every access.
	/// </summary>
	private ClientPlatformWindows Platform => _platform ??= PlatformAccess.GetClientPlatformWindows(_capi);

	// Returns the FBO registered under key, allocating (or reallocating) it if the size or format
	// changed. Null if the platform handle isn't available or the buffer failed completeness.
	public FrameBufferRef GetOrCreate(string key, int width, int height, bool linear = true, PixelInternalFormat format = PixelInternalFormat.Rgba16f)
	{
		// Zero or negative sizes are raised to 1, so a request of 0 x 720 gets a 1 x 720 buffer.
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		if (_fbos.TryGetValue(key, out var existing))
		{
			// An exact match on width, height and format returns the same object; linear is not
			// compared, so changing only the filter keeps the old buffer.
			if (existing.Width == width && existing.Height == height && _formats[key] == format) return existing;
			// On a mismatch the old buffer is freed first; if creation then fails, the key is gone
			// and null is returned.
			Release(key);
		}
		var created = Create(width, height, linear, format);
		// Failed creations are not stored, so the next call tries again.
		if (created != null) { _fbos[key] = created; _formats[key] = format; }
		return created;
	}

	// Null if the key was never registered (or got released).
	public FrameBufferRef Get(string key) => _fbos.TryGetValue(key, out var fb) ? fb : null;

	// GL upload format for an internal format: one-channel formats upload as GL_RED, two-channel
	// as GL_RG, three-channel as GL_RGB, everything else as GL_RGBA.
	private static PixelFormat UploadFormat(PixelInternalFormat format) => format switch
	{
		PixelInternalFormat.R8 or PixelInternalFormat.R16f or PixelInternalFormat.R32f => PixelFormat.Red,
		PixelInternalFormat.Rg8 or PixelInternalFormat.Rg16f or PixelInternalFormat.Rg32f => PixelFormat.Rg,
		PixelInternalFormat.Rgb16f or PixelInternalFormat.R11fG11fB10f => PixelFormat.Rgb,
		_ => PixelFormat.Rgba,
	};

	private FrameBufferRef Create(int width, int height, bool linear, PixelInternalFormat format)
	{
		if (Platform == null) return null; // headless client
		int prev = GL.GetInteger(GetPName.FramebufferBinding); // restore VS's bound FBO after
		var fb = new FrameBufferRef
		{
			FboId = GL.GenFramebuffer(),
			Width = width,
			Height = height,
			ColorTextureIds = new[] { GL.GenTexture() },
		};
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, fb.FboId);
		GL.BindTexture(TextureTarget.Texture2D, fb.ColorTextureIds[0]);
		// Allocates storage without data; UploadFormat supplies a channel layout matching the
		// internal format.
		GL.TexImage2D(TextureTarget.Texture2D, 0, format, width, height, 0, UploadFormat(format), PixelType.Float, IntPtr.Zero);
		// One filter serves both minification and magnification; since no mipmaps are made, a
		// non-mipmap min filter keeps the texture complete.
		int filter = linear ? (int)TextureMinFilter.Linear : (int)TextureMinFilter.Nearest;
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
		// Clamping keeps samples taken past an edge from wrapping around to the opposite side.
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
		GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
			TextureTarget.Texture2D, fb.ColorTextureIds[0], 0);
		GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
		var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
		// Bindings are restored before the status is acted on, so the caller's framebuffer is back
		// even when creation fails.
		GL.BindTexture(TextureTarget.Texture2D, 0);
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, prev);
		if (status != FramebufferErrorCode.FramebufferComplete)
		{
			_capi.Logger.Error($"[IxviBex] framebuffer incomplete: {status}");
			// Errors from disposal are swallowed so the failure path still returns null.
			try { Platform.DisposeFrameBuffer(fb); } catch { }
			return null;
		}
		return fb;
	}

	public void Release(string key)
	{
		if (!_fbos.Remove(key, out var fb)) return;
		_formats.Remove(key);
		// With no platform, only the pool entries are dropped.
		try { Platform?.DisposeFrameBuffer(fb); } catch { }
	}

	public void Dispose()
	{
		// Every buffer is disposed before both maps are cleared, so the pool can be reused empty
		// afterwards.
		foreach (var fb in _fbos.Values) { try { Platform?.DisposeFrameBuffer(fb); } catch { } }
		_fbos.Clear();
		_formats.Clear();
	}
}
