/*
 * Drives all features from one place. Add records features and builds a list of target shader
 * programs for each uniform source, and RegisterAll registers one renderer per render step plus
 * two phase runners. Each frame, OnRenderFrame takes a snapshot of the FrameSync setting: when it
 * is on, the AfterCamera runner runs the uniform chain and the AfterShadows runner runs the
 * after-shadow work; when it is off, OnRenderFrame runs the chain itself. The chain fades each
 * source's envelope toward its toggle state and writes static and per-frame uniforms to every
 * target, switching off only a target that keeps throwing. Shader reloads and config changes mark
 * statics for resending, and features must be added before RegisterAll.
 */
using System;
using System.Collections.Generic;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Core;

/// <summary>
/// One IRenderer hosting every feature. It registers two phase runners of its own:
///   AfterCamera: the per-frame place that does all uniform computation when FrameSync is on.
///   AfterShadows: gives the uniform sources their after-shadow preparation when FrameSync is on.
/// Each <see cref="IRenderPass"/> feature gets one runner per render step at the step's own stage and order.
/// </summary>
public sealed class FeatureHost : IRenderer, IDisposable
{
    /// <summary>
    /// Set in OnRenderFrame and read by both phase runners, so the whole frame follows a single
    /// setting.
    /// </summary>
    private bool _frameSync;   // snapshot of Core.FrameSync for the current frame

    /// <summary>
    /// Toggle ramp, both directions: the 0..1 envelope goes from fully off to fully on (and back) in this many seconds.
    /// </summary>
    private const float FadeSeconds = 0.5f;

    // Consecutive failures before a single target slot is switched off for the session.
    private const int FailureTolerance = 240;

    /// <summary>
    /// Render order of the AfterCamera phase runner.
    /// </summary>
    private const double AfterCameraOrder = 0.005;

    /// <summary>
    /// Render order of the AfterShadows phase runner.
    /// </summary>
    private const double AfterShadowsOrder = -0.5;

    private readonly ModContext _ctx;
    private readonly List<IModFeature> _features = new();
    /// <summary>
    /// One entry per feature that is an IUniformSource, kept in Add order; the chain prepares and
    /// writes sources in this order.
    /// </summary>
    private readonly List<UniformEntry> _uniforms = new();

    /// <summary>
    /// The ReloadShader subscription made here is removed again in Dispose.
    /// </summary>
    public FeatureHost(ModContext ctx)
    {
        _ctx = ctx;
        // Resend the static uniform values after a shader reload.
        _ctx.Api.Event.ReloadShader += OnShadersReloaded;
    }

    public void Add(IModFeature feature)
    {
        _features.Add(feature);
        if (feature is IUniformSource src)
        {
            var slots = new List<TargetSlot>();
            // Engine targets get a null name, and named programs get the default enum value;
            // TryPatch uses the null name to tell the two kinds apart.
            foreach (EnumShaderProgram which in src.Targets) slots.Add(new TargetSlot(which, null));
            foreach (string name in src.ProgramNames) slots.Add(new TargetSlot(default, name));
            // Each uniform source with targets gets its own profiler slot.
            string uniformKey = "";
            // A source without targets gets no profiler slot and keeps an empty key. Measure
            // returns an empty scope for an unknown key, so that source is never timed.
            if (slots.Count > 0)
            {
                uniformKey = feature.Id + "/uniform";
                _ctx.Profiler.DefineSlot(uniformKey, feature.Id, "uniform", gpuTracked: false);
            }
            // The entry is added even when there are no slots, so the source's envelope and
            // PrepareFrame still run.
            _uniforms.Add(new UniformEntry(feature, src, uniformKey, slots.ToArray()));
        }
    }

    /// <summary>Registers every feature's passes plus the shared frame/timeline renderers.</summary>
    public void RegisterAll()
    {
        // Both runners check _frameSync, so when FrameSync is off they do nothing, and
        // OnRenderFrame runs the chain instead.
        _ctx.Api.Event.RegisterRenderer(new PhaseRunner(AfterCameraOrder, dt => { if (_frameSync) RunUniforms(dt); }), EnumRenderStage.Before, "EvvirixFeatureHost.AfterCamera");
        _ctx.Api.Event.RegisterRenderer(new PhaseRunner(AfterShadowsOrder, _ => { if (_frameSync) RunAfterShadows(); }), EnumRenderStage.Opaque, "EvvirixFeatureHost.AfterShadows");

        foreach (IModFeature feature in _features)
        {
            // Register runs before Steps is read, so the render steps are taken as they stand
            // after registration.
            feature.Register(_ctx);
            if (feature is IRenderPass pass)
            {
                var steps = pass.Steps;
                for (int i = 0; i < steps.Count; i++)
                {
                    RenderStep step = steps[i];
                    // Example: a feature with id "demo" whose second step sits at the Opaque stage
                    // gets the key "demo/Opaque#1". The index keeps two steps at the same stage
                    // apart.
                    string key = $"{feature.Id}/{step.Stage}#{i}";
                    _ctx.Profiler.DefineSlot(key, feature.Id, step.Stage.ToString(), gpuTracked: true);
                    _ctx.Api.Event.RegisterRenderer(new RenderStepRunner(this, feature, step, key), step.Stage, $"Evvirix.{feature.Id}.{step.Stage}");
                }
            }
        }
    }

    /// <summary>Every feature's Page (null-skipping).</summary>
    public IEnumerable<GuiInterface> Pages
    {
        get
        {
            foreach (IModFeature f in _features)
                if (f.Page != null) yield return f.Page;
        }
    }

    public void OnConfigChanged(ConfigLoader cfg)
    {
        foreach (IModFeature f in _features) f.OnConfigChanged(cfg);
        // Only marks statics as stale; each slot rewrites them on its next successful TryPatch.
        ResendStatics();   // new values: resend the static ones
    }

    /// <summary>Pushes a feature's uniforms to a program that the FeatureHost does not manage itself.</summary>
    public void PushUniforms(string id, IShaderProgram prog)
    {
        // Writes static and per-frame values together, with the default enum value and the current
        // envelope, for the first entry whose id matches. An unknown id does nothing. Unlike
        // TryPatch, it neither binds nor releases the program.
        foreach (UniformEntry u in _uniforms)
        {
            if (u.Feature.Id != id) continue;
            u.Source.WriteStatic(prog, default, _ctx.Frame);
            u.Source.WritePerFrame(prog, default, _ctx.Frame, u.Envelope);
            return;
        }
    }

    // IRenderer boilerplate
    public double RenderOrder
    {
        get { return 0d; }
    }

    public int RenderRange
    {
        get { return 9999; }
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // The profiler treats repeat calls within the same frame as no-ops, so it does not matter
        // which caller starts the frame first.
        _ctx.Profiler.BeginFrame();
        _frameSync = _ctx.Config.Invoke().Core.FrameSync;
        // Free-running mode (FrameSync off): no timeline anchor, so the per-frame chain computes here.
        if (!_frameSync) RunUniforms(deltaTime);
    }

    /// <summary>
    /// Per-frame uniform chain: advances each source's envelope, then prepares every active source and writes it to its
    /// target programs. Envelopes ramp 0..1 over <see cref="FadeSeconds"/> in both directions, so toggles fade smoothly.
    /// </summary>
    private void RunUniforms(float deltaTime)
    {
        // The config is read once, so every source in this pass sees the same toggles.
        ConfigLoader cfg = _ctx.Config.Invoke();
        bool any = false;
        foreach (UniformEntry u in _uniforms)
        {
            bool enabled = u.Feature.IsEnabled(cfg);
            float prev = u.Envelope;
            u.Envelope = AdvanceEnvelope(prev, enabled, deltaTime);
            // Example: toggled off at envelope 1 with dt 0.1 s, each frame subtracts 0.2. On the
            // frame the envelope reaches 0, prev is still above 0, so that 0 is written; the frame
            // after, the source sleeps.
            u.Active = enabled || u.Envelope > 0 || prev > 0;   // also runs one frame after disabling, so the ramp-down to 0 is written
            if (u.Active) any = true;
        }
        if (!any) return;   // everything sleeps: nothing to compute or write
        // Frame data is refreshed only when at least one source is active, and always before any
        // PrepareFrame reads it.
        _ctx.Frame.EnsureUpdated(deltaTime);
        foreach (UniformEntry u in _uniforms)
        {
            if (!u.Active) continue;
            // The timing covers both preparation and all writes to target programs.
            using (ProfileScope ts = _ctx.Profiler.Measure(u.UniformKey))
            {
                u.Source.PrepareFrame(deltaTime, _ctx.Frame, u.Envelope);
                // TryPatch catches failures per slot, so one throwing program does not stop the
                // other targets.
                foreach (TargetSlot t in u.Slots) TryPatch(u, t);
            }
        }
    }

    /// <summary>
    /// Runs at AfterShadows and lets every active uniform source do its after-shadow preparation.
    /// </summary>
    private void RunAfterShadows()
    {
        foreach (UniformEntry u in _uniforms)
        {
            // Uses the Active flags set by the most recent RunUniforms pass.
            if (u.Active) u.Source.PrepareAfterShadows(_ctx.Frame);
        }
    }

    private void TryPatch(UniformEntry e, TargetSlot slot)
    {
        // Nothing in this code clears Failed, so a slot that was switched off stays skipped.
        if (slot.Failed) return;
        IShaderProgram prog = null;
        try
        {
            // Named programs are looked up again every frame, so a program the engine rebuilds is
            // picked up without any bookkeeping.
            prog = slot.Name == null
                ? _ctx.Api.Render.GetEngineShader(slot.Which)
                : _ctx.Api.Shader.GetProgramByName(slot.Name);
            // A program that is not built costs no strike; the finally block has nothing to stop.
            if (prog == null) return;   // program not built
            if (!ConflictReport.Supports(e.Feature.Id, prog)) return;   // declared uniforms missing: skip before a raw NRE
            // The program is bound before the writes, and the finally block releases it even when
            // a write throws.
            prog.Use();
            // Statics are written once per slot, until ResendStatics or a switch-off clears
            // StaticApplied.
            if (!slot.StaticApplied)
            {
                e.Source.WriteStatic(prog, slot.Which, _ctx.Frame);
                slot.StaticApplied = true;
            }
            e.Source.WritePerFrame(prog, slot.Which, _ctx.Frame, e.Envelope);
            // Because a success resets the count, only an unbroken run counts. A slot that throws
            // every frame goes off after 240 frames, which is four seconds at 60 fps.
            slot.Strikes = 0;   // a success means the slot is not broken
        }
        catch (Exception ex)
        {
            int n = slot.Strikes + 1;
            slot.Strikes = n;

            if (n >= FailureTolerance)
            {
                slot.Failed = true;
                slot.StaticApplied = false; // if the engine recompiles this program, the next frame must rewrite the statics
                _ctx.Api.Logger.Error("[IxviBex] {0}/{1} disabled after {2} consecutive failures: {3}", e.Feature.Id, slot.Label, n, ex.Message);
            }
        }
        finally
        {
            try
            {
                // Any exception from Stop is swallowed so it never escapes the render frame.
                prog?.Stop();
            }
            catch
            {
            }
        }
    }

    private bool OnShadersReloaded()
    {
        ResendStatics();
        return true;
    }

    /// <summary>
    /// Leaves Failed and Strikes untouched, so a slot that was switched off stays off after a
    /// reload.
    /// </summary>
    private void ResendStatics()
    {
        foreach (UniformEntry u in _uniforms)
        {
            foreach (TargetSlot t in u.Slots) t.StaticApplied = false;
        }
    }

    /// <summary>
    /// Linear 0..1 toggle ramp: advances toward 1 (enabled) / 0 (disabled) by <paramref name="deltaTime"/>, clamped.
    /// </summary>
    private static float AdvanceEnvelope(float current, bool enabled, float deltaTime)
    {
        float target = enabled ? 1f : 0f;
        // Example: at dt 0.016 s the step is 0.032, so going from 0 to 1 takes about 31 frames, or
        // 0.5 s.
        float step = deltaTime / FadeSeconds;
        if (current < target) return Math.Min(target, current + step);
        if (current > target) return Math.Max(target, current - step);
        return current;
    }

    public void Dispose()
    {
        _ctx.Api.Event.ReloadShader -= OnShadersReloaded;
        // Features are disposed before the lists are cleared, so each one gets exactly one Dispose
        // from here.
        foreach (IModFeature f in _features) f.Dispose();
        _features.Clear();
        _uniforms.Clear();
    }

    /// <summary>Runs exactly one feature render step at its anchor stage (each step of a multi-stage pass gets its own runner).</summary>
    private sealed class RenderStepRunner: IRenderer, IDisposable
    {
        private FeatureHost _host;
        private IModFeature _feature;
        private RenderStep _step;
        private string _key;

        public RenderStepRunner(FeatureHost host, IModFeature feature, RenderStep step, string profileKey)
        {
            _host = host;
            _feature = feature;
            _step = step;
            _key = profileKey;
        }

        public double RenderOrder
        {
            get { return _step.Order; }
        }

        public int RenderRange
        {
            get { return int.MaxValue; }
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // The toggle is checked every frame against the current config. Render steps have no
            // fade, and a disabled step skips both binding and profiling.
            if (!_feature.IsEnabled(_host._ctx.Config.Invoke())) return;
            // The shared Scope is bound to this step's dt and stage right before Render, so each
            // step sees its own values.
            _host._ctx.Scope.Bind(dt, stage);
            using (ProfileScope _ = _host._ctx.Profiler.Measure(_key))
            {
                _step.Render(dt, _host._ctx.Scope);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Minimal IRenderer used here only for the frame phase runners (owned by the FeatureHost).</summary>
    private sealed class PhaseRunner: IRenderer, IDisposable
    {
        private double _order;
        private Action<float> _run;

        public PhaseRunner(double order, Action<float> run)
        {
            _order = order;
            _run = run;
        }

        public double RenderOrder
        {
            get { return _order; }
        }

        public int RenderRange
        {
            get { return int.MaxValue; }
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // The stage argument is ignored; each runner is registered for exactly one stage.
            _run(dt);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Everything the per-frame chain knows about one uniform source: target slots and envelope state.</summary>
    private sealed class UniformEntry
    {
        public readonly IModFeature Feature;
        public readonly IUniformSource Source;
        public readonly string UniformKey;   // profiler slot of the uniform pushes (empty if the source has no targets)
        public readonly TargetSlot[] Slots;
        /// <summary>
        /// Starts at 0, so a source that is enabled when added fades in over FadeSeconds.
        /// </summary>
        public float Envelope;   // 0..1, ramps toward the toggle state
        /// <summary>
        /// Recomputed for every entry at the start of each RunUniforms pass.
        /// </summary>
        public bool Active;   // false = chain skips this source this frame

        public UniformEntry(IModFeature feature, IUniformSource source, string uniformKey, TargetSlot[] slots)
        {
            Feature = feature;
            Source = source;
            UniformKey = uniformKey;
            Slots = slots;
        }
    }

    /// <summary>One shader program to patch; Name == null means an engine program.</summary>
    private sealed class TargetSlot
    {
        /// <summary>
        /// Meaningful only when Name is null.
        /// </summary>
        public readonly EnumShaderProgram Which;
        public readonly string Name;
        public bool Failed;
        public bool StaticApplied;
        /// <summary>
        /// Counts consecutive throwing writes; TryPatch resets it on success and switches the slot
        /// off at FailureTolerance.
        /// </summary>
        public int Strikes;

        public TargetSlot(EnumShaderProgram which, string name)
        {
            Which = which;
            Name = name;
        }

        public string Label
        {
            get { return Name ?? Which.ToString(); }
        }
    }
}
