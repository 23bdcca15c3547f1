/*
 * Takes the engine's far and near terrain shadow renderers out of the client's per-stage renderer
 * lists, finding each by its profiling name, and puts them back in render order on Restore.
 * Suppress remembers which event manager it took them from: a second call against the same manager
 * does nothing, and a different manager starts over. Suppression counts only when both handlers
 * are found; if just one is, it is put back at once.
 */
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.SunShadows.Engine;

/// <summary>
/// Pulls the engine's terrain shadow passes off the per-frame list, re-adding them on
/// detach: the engine's own passes, running between ours, would clear the depth our
/// passes render into.
/// </summary>
internal sealed class EngineTerrainShadowPass
{
    private const string FarName = "ShadowFar-ret-sf";
    private const string NearName = "ShadowNear-ret-sn";

    private RenderHandler? _far;
    private RenderHandler? _near;
    private ClientEventManager? _owner;

    internal bool Suppress(ClientMain game)
    {
        var events = game.eventManager;
        if (events?.renderersByStage == null) return false;
        // Already taken from this same manager, so nothing needs to change.
        if (_far != null && ReferenceEquals(_owner, events)) return true;

        // Handlers held from an earlier manager are dropped here without being put back.
        _far = _near = null;
        _owner = events;
        _far = Take(events, EnumRenderStage.ShadowFar, FarName);
        _near = Take(events, EnumRenderStage.ShadowNear, NearName);
        if (_far != null && _near != null) return true;

        // With one handler missing, the other is reinserted so the engine is never left with only
        // half its terrain shadow passes.
        Restore();
        return false;
    }

    internal void Restore()
    {
        var events = _owner?.renderersByStage;
        if (events != null)
        {
            if (_far != null) Put(_owner!, EnumRenderStage.ShadowFar, _far);
            if (_near != null) Put(_owner!, EnumRenderStage.ShadowNear, _near);
        }

        _far = _near = null;
        _owner = null;
    }

    private static RenderHandler? Take(ClientEventManager events, EnumRenderStage stage, string name)
    {
        var handlers = events.renderersByStage[(int)stage];
        for (int i = 0; i < handlers.Count; i++)
        {
            // Only the first handler with a matching name is taken.
            if (handlers[i]?.ProfilingName != name) continue;
            var handler = handlers[i];
            handlers.RemoveAt(i);
            return handler;
        }
        return null;
    }

    private static void Put(ClientEventManager events, EnumRenderStage stage, RenderHandler handler)
    {
        var handlers = events.renderersByStage[(int)stage];
        // A handler already present is not added twice.
        if (handlers.Contains(handler)) return;
        double order = handler.Renderer.RenderOrder;
        int index = 0;
        while (index < handlers.Count && order > handlers[index].Renderer.RenderOrder) index++;
        handlers.Insert(index, handler);
    }
}
