// The game's stand-in (see README): whose data folder (ModConfig, GetOrCreateDataPath) a client's mods
// use. The first client's player hosts the game, so it shares the server's data folder; a player who
// joins later plays on another machine, with its own data folder (Clients/<player name> under the host's).
using Vintagestory.API.Config;

namespace Vintagestory.Client.NoObf
{
    public partial class ClientCoreAPI
    {
        public new T LoadModConfig<T>(string filename) => InOwnDataPath(() => base.LoadModConfig<T>(filename));

        public new void StoreModConfig<T>(T jsonSerializeableData, string filename) =>
            InOwnDataPath(() => { base.StoreModConfig(jsonSerializeableData, filename); return true; });

        public new string GetOrCreateDataPath(string foldername) => InOwnDataPath(() => base.GetOrCreateDataPath(foldername));

        T InOwnDataPath<T>(Func<T> use)
        {
            if (client.Game.Clients.FirstOrDefault() == client) return use();
            string hostDataPath = GamePaths.DataPath;
            GamePaths.DataPath = Path.Combine(hostDataPath, "Clients", client.player.PlayerName);
            try { return use(); }
            finally { GamePaths.DataPath = hostDataPath; }
        }
    }
}
