// The game's stand-in (not the game): game ticks, callbacks and the side events, against the host's clock.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.Common;

public partial class EventManager : IEventAPI
{
    class Listener { public long Id; public Action<float> Handler; public int Interval; public long Next; public long Last; public bool Once; }
    protected readonly StandInGame game;
    readonly List<Listener> listeners = new();
    readonly List<(EventBusListenerDelegate handler, double priority, string filter)> bus = new();
    long nextId = 1;

    public EventManager(StandInGame game) { this.game = game; }

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        var l = new Listener { Id = nextId++, Handler = onGameTick, Interval = Math.Max(1, millisecondInterval), Last = game.ElapsedMilliseconds };
        l.Next = game.ElapsedMilliseconds + l.Interval + initialDelayOffsetMs;
        listeners.Add(l);
        return l.Id;
    }
    public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
    {
        var l = new Listener { Id = nextId++, Handler = onDelayedCallback, Interval = millisecondDelay, Last = game.ElapsedMilliseconds, Next = game.ElapsedMilliseconds + millisecondDelay, Once = true };
        listeners.Add(l);
        return l.Id;
    }
    public void EnqueueMainThreadTask(Action action, string code) => game.Enqueue(action);
    public void RegisterEventBusListener(EventBusListenerDelegate onEvent, double priority = 0.5, string filterByEventName = null)
    {
        bus.Add((onEvent, priority, filterByEventName));
        bus.Sort((a, b) => b.priority.CompareTo(a.priority));
    }
    public void PushEvent(string eventName, IAttribute data = null)
    {
        var handling = EnumHandling.PassThrough;
        foreach (var (handler, _, filter) in bus.ToList())
        {
            if (filter != null && filter != eventName) continue;
            handler(eventName, ref handling, data);
            if (handling == EnumHandling.PreventSubsequent) break;
        }
    }

    /// <summary>The earliest time a listener is due, or long.MaxValue.</summary>
    public long NextDue => listeners.Count == 0 ? long.MaxValue : listeners.Min(l => l.Next);

    /// <summary>Runs every listener due at the current time.</summary>
    public void RunDue(long now)
    {
        foreach (var l in listeners.Where(l => l.Next <= now).ToList())
        {
            if (!listeners.Contains(l)) continue;
            float dt = (now - l.Last) / 1000f;
            l.Last = now;
            if (l.Once) listeners.Remove(l); else l.Next += l.Interval;
            try { l.Handler(dt); }
            catch (Exception e) { game.LogError(e); }
        }
    }
}

public partial class ServerEventManager : EventManager, IServerEventAPI
{
    public ServerEventManager(StandInGame game) : base(game) { }
    public event PlayerDelegate PlayerJoin;
    public event PlayerDelegate PlayerNowPlaying;
    readonly List<(EnumServerRunPhase phase, Action handler)> runPhaseHandlers = new();
    public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler) => runPhaseHandlers.Add((runPhase, handler));

    public void TriggerRunPhase(EnumServerRunPhase phase) { foreach (var (p, h) in runPhaseHandlers.ToList()) if (p == phase) h(); }
    public void TriggerPlayerJoin(IServerPlayer p) => PlayerJoin?.Invoke(p);
    public void TriggerPlayerNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
}
