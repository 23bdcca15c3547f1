// The game's stand-in (not the game): the client's event manager (its events, renderers and ticks run on the host's clock).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf;

public partial class ClientEventManager : EventManager, IClientEventAPI
{
    public ClientEventManager(StandInGame game) : base(game) { }
    public event PlayerEventDelegate PlayerJoin;
    public event Action LevelFinalize;
    public event Action LeaveWorld;
    public event Action BlockTexturesLoaded;
    public event ActionBoolReturn ReloadShader;

    public void TriggerPlayerJoin(IClientPlayer p) => PlayerJoin?.Invoke(p);
    public void TriggerLevelFinalize() => LevelFinalize?.Invoke();
    public void TriggerLeaveWorld() => LeaveWorld?.Invoke();
    public void TriggerBlockTexturesLoaded() => BlockTexturesLoaded?.Invoke();
    /// <summary>Calls every ReloadShader handler; true when all succeeded.</summary>
    public bool TriggerReloadShader()
    {
        bool ok = true;
        if (ReloadShader != null) foreach (ActionBoolReturn h in ReloadShader.GetInvocationList()) ok &= h();
        return ok;
    }
}
