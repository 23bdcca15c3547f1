/*
 * Builds the shared services once and hands them to every feature. Construction order matters:
 * RenderScope receives this context, and PostProcessHook takes the scope and the profiler, so both
 * are created after their inputs. Dispose clears the post hook first, then disposes the profiler,
 * shaders and buffers.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using IxviBex.Core.Utils;

namespace IxviBex.Core;

// Shared services the features are built on: frame state, shader cache, framebuffer pool,
// matrix cache, render scope, post hook and profiler, plus the platform lookups.
public sealed class ModContext : IDisposable
{
	private ClientPlatformWindows _platform;

	public ModContext(ICoreClientAPI api, Func<ConfigLoader> config)
	{
		Api = api;
		// Kept as a function so every read sees the current config instead of one captured at
		// construction.
		Config = config;
		Frame = new Provider(api);
		Shaders = new ShaderCache(api);
		Buffers = new FrameBufferPool(api);
		Matrices = new MatrixCache(api);
		Scope = new RenderScope(this);
		Profiler = new FeatureProfiler(api, config);
		Post = new PostProcessHook(Scope, api.Logger, Profiler);
	}

	public ICoreClientAPI Api { get; }

	// The live config; features call this at use time.
	public Func<ConfigLoader> Config { get; }

	public Provider Frame { get; }

	public ShaderCache Shaders { get; }

	public FrameBufferPool Buffers { get; }

	public MatrixCache Matrices { get; }

	public RenderScope Scope { get; }

	public PostProcessHook Post { get; }

	// Per-feature timing for the profiler.
	public FeatureProfiler Profiler { get; }

	// The engine's ClientPlatformWindows, or null when it isn't available.
	public ClientPlatformWindows Platform => _platform ??= PlatformAccess.GetClientPlatformWindows(Api);

	public MeshRef ScreenQuad
	{
		get
		{
			var platform = Platform;
			// Null when the platform is unavailable; otherwise the engine's screen quad, fetched
			// through PlatformAccess.
			return platform == null ? null : PlatformAccess.GetScreenQuad(platform);
		}
	}

	// A fresh GL state guard for passes that run without going through a scope.
	public GlStateGuard NewGuard() => new();

	public void Dispose()
	{
		// Hooks are cleared before the resources they render with are disposed.
		Post.Clear();
		Profiler.Dispose();
		Shaders.Dispose();
		Buffers.Dispose();
	}
}
