/*
 * Bundles the mod context's services for effect steps and carries the current frame's delta and
 * render stage. Bind stores those two values and refreshes the frame provider and matrix cache
 * before the steps run, so steps read current state through the pass-through properties.
 */
using Vintagestory.API.Client;

namespace IxviBex.Core;

public sealed class RenderScope
{
    private readonly ModContext _ctx;
    public RenderScope(ModContext ctx) => _ctx = ctx;

    /// <summary>Frame delta passed to <see cref="Bind"/>, seconds.</summary>
    public float Dt { get; private set; }
    /// <summary>Stage currently rendering.</summary>
    public EnumRenderStage Stage { get; private set; }

    public ICoreClientAPI Api => _ctx.Api;
    /// <summary>
    /// Config is fetched through the context on every access rather than stored.
    /// </summary>
    public ConfigLoader Config => _ctx.Config();
    public Provider Frame => _ctx.Frame;
    public MatrixCache Matrices => _ctx.Matrices;
    public ShaderCache Shaders => _ctx.Shaders;
    public FrameBufferPool Buffers => _ctx.Buffers;
    public Vintagestory.Client.NoObf.ClientPlatformWindows Platform => _ctx.Platform;
    public MeshRef ScreenQuad => _ctx.ScreenQuad;

    /// <summary>Captures the current pipeline state for a fullscreen pass; dispose after the draw restores it.</summary>
    public GlStateGuard GuardGlState()
    {
        // Capture runs before the guard is returned, so the state it later restores is the state
        // at this call.
        GlStateGuard g = new GlStateGuard();
        g.Capture();
        return g;
    }

    //Called before the steps run; the Provider's frame-token guard keeps its refresh to one per frame.
    internal void Bind(float dt, EnumRenderStage stage)
    {
        Dt = dt;
        Stage = stage;
        _ctx.Frame.EnsureUpdated(dt);
        _ctx.Matrices.EnsureUpdated();
    }
}
