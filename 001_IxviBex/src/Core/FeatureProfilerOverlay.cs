/*
 * Draws a text table of per-feature timings in the top-right corner while the profiler is active.
 * Each frame, OnRenderFrame checks the profiler. When it is inactive, the texture is freed.
 * Otherwise the table is rebuilt at most every 200 ms: Rebuild takes a snapshot, formats it in
 * BuildReport and renders it into a new texture that replaces the old one. Between rebuilds the
 * same texture is drawn again, so the text updates at most five times a second whatever the frame
 * rate.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace IxviBex.Core;

// Per-feature GPU + CPU cost overlay. Renders a table of this mod's draw slots via Cairo into a
// cached texture drawn at the top-right of the screen while the profiler is active. The mod's
// total GPU time is printed as a footer.
public sealed class FeatureProfilerOverlay : IRenderer, IDisposable
{
	/// <summary>
	/// Minimum gap between rebuilds; 200 ms means the texture is regenerated at most five times per
	/// second.
	/// </summary>
	private const long RebuildMs = 200;
	private readonly ICoreClientAPI _capi;
	private readonly FeatureProfiler _profiler;
	private readonly TextTextureUtil _text;
	private readonly CairoFont _font;
	private LoadedTexture _tex;
	/// <summary>
	/// -1 before the first build; a null _tex forces a rebuild whatever this holds.
	/// </summary>
	private long _lastBuild = -1;

	public FeatureProfilerOverlay(ICoreClientAPI capi, FeatureProfiler profiler)
	{
		_capi = capi;
		_profiler = profiler;
		_text = new TextTextureUtil(capi);
		// A black outline 1.5 wide around white text keeps the table readable over bright and dark
		// scenes alike.
		_font = CairoFont.WhiteSmallText().WithStroke(new double[] { 0, 0, 0, 1 }, 1.5);
	}

	public double RenderOrder => 1.0;
	public int RenderRange => int.MaxValue;

	public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
	{
		// Freeing here leaves _tex null, so the next activation rebuilds on its first frame
		// instead of waiting out the interval.
		if (!_profiler.Active) { DisposeTex(); return; }
		long now = _capi.ElapsedMilliseconds;
		// Example: built at 1000 ms, frames at 1100 reuse the texture, and the first frame at or
		// after 1200 rebuilds.
		if (_tex == null || now - _lastBuild >= RebuildMs) { Rebuild(); _lastBuild = now; }
		// Guards the case where Rebuild left no texture to draw.
		if (_tex == null) return;
		// Right-aligned with a 12 px margin: on a 1920-wide frame, a 300-wide texture starts at x
		// 1608.
		int x = _capi.Render.FrameWidth - _tex.Width - 12;
		int y = 12;
		_capi.Render.GlToggleBlend(true);
		_capi.Render.Render2DTexturePremultipliedAlpha(
			_tex.TextureId, x, y, _tex.Width, _tex.Height, 50f,
			(Vec4f)null);
	}

	private void Rebuild()
	{
		string text = BuildReport(_profiler.Snapshot());
		// The previous texture is freed before the new one is made, so only one copy is held.
		DisposeTex();
		_tex = _text.GenTextTexture(text, _font, 520, null);
	}

	// One row per feature: GPU ms (summed across that feature's slots) and CPU-recording ms.
	// Sorted by GPU desc, with un-timed features last sorted by CPU desc.
	private static string BuildReport(List<SlotView> rows)
	{
		var agg = new Dictionary<string, Agg>();
		foreach (var s in rows)
		{
			// A missing key yields a zeroed Agg, so a feature's first slot starts from zero; Agg
			// is a struct, so the modified copy must be written back below.
			agg.TryGetValue(s.FeatureId, out Agg a);
			a.Gpu += s.GpuMs;
			a.Cpu += s.CpuMs;
			// One GPU-tracked slot is enough to mark the whole feature as timed.
			a.HasGpu |= s.GpuTracked;
			agg[s.FeatureId] = a;
		}
		var list = new List<KeyValuePair<string, Agg>>(agg);
		list.Sort((x, y) =>
		{
			// Timed features come before untimed ones; within each group rows sort by descending
			// GPU or CPU time respectively.
			if (x.Value.HasGpu != y.Value.HasGpu) return x.Value.HasGpu ? -1 : 1;
			return x.Value.HasGpu ? y.Value.Gpu.CompareTo(x.Value.Gpu) : y.Value.Cpu.CompareTo(x.Value.Cpu);
		});
		double gpuTotal = 0;
		// Only timed features count, so GPU rows of 1.20 and 0.35 give a footer of 1.55 while
		// untimed rows add nothing.
		foreach (var kv in list) if (kv.Value.HasGpu) gpuTotal += kv.Value.Gpu;
		var sb = new System.Text.StringBuilder();
		sb.AppendLine("IxviBex  (PO)          GPU      CPU");
		sb.AppendLine("--------------------------------------");
		foreach (var kv in list)
		{
			string g = kv.Value.HasGpu ? kv.Value.Gpu.ToString("F2") : "n/a";
			// Name left-aligned in 16 characters, then GPU and CPU right-aligned in 7-character
			// columns, CPU with three decimals.
			sb.AppendLine($"{Pretty(kv.Key),-16}{g,7}  {kv.Value.Cpu,7:F3}");
		}
		sb.AppendLine("--------------------------------------");
		sb.AppendLine($"{"Mod GPU total",-16}{gpuTotal,7:F2}   ms");
		// TrimEnd drops the final line break so the texture gets no empty bottom line.
		return sb.ToString().TrimEnd();
	}

	/// <summary>
	/// Only the first character is capitalised; null or empty ids pass through unchanged.
	/// </summary>
	private static string Pretty(string id) => string.IsNullOrEmpty(id) ? id : char.ToUpperInvariant(id[0]) + id[1..];

	private struct Agg { public double Gpu, Cpu; public bool HasGpu; }

	private void DisposeTex()
	{
		_tex?.Dispose();
		_tex = null;
	}

	public void Dispose() => DisposeTex();
}
