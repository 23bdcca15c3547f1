/*
 * Registers the mod's server chat commands under a single root command "watersheds" and wires each
 * subcommand to a handler object built during registration. RegisterCommands has to be called with
 * a server-side API; given any other API it does nothing.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Watersheds.Commands
{
    /// <summary>
    /// Contains all the requirements for the commands this mod provides. Should only need to be changed when you have a new command, not a change of  a 
    /// command's behavior (that should be under a common function somewhere else as the behavior will likely be the same for in game execution and from test suite).
    /// </summary>
    public class WatershedsModCommands
    {
        ICoreAPI api;
        WatershedsMod watershedsModInstance;

        public WatershedsModCommands(ICoreAPI api, WatershedsMod mod)
        {
            this.api = api;
            watershedsModInstance = mod;
        }

        public void RegisterCommands()
        {
            // Only the server creates the commands; with a client API the method returns before
            // anything is registered.
            if (api is not ICoreServerAPI serverAPI)
            {
                return;
            }

            // The handler objects are created once here and their methods are bound as delegates,
            // so any state they hold lasts as long as the registration.
            var configOverrideCommands = new ConfigOverrideCommands();
            var utilityCommands = new UtilityCommands(watershedsModInstance);

            var parsers = api.ChatCommands.Parsers;

            // The root command and each subcommand all require root privilege. testconfigchange
            // gathers every remaining word into the optional "args" argument for its handler.
            api.ChatCommands.Create("watersheds")
                .WithDescription("Watersheds mod commands.")
                .RequiresPrivilege(Privilege.root)

                .BeginSubCommand("testconfigchange")
                    .WithDescription("Change a config value until next restart so you can test it. Usage: testconfigchange [Category] [PropertyPath] [Value]")
                    .RequiresPrivilege(Privilege.root)
                    .WithArgs(parsers.OptionalAll("args"))
                    .HandleWith(configOverrideCommands.CmdTestConfigChange)
                .EndSubCommand()

                .BeginSubCommand("clearstreammaps")
                    .WithDescription("Clear stream map caches to force regeneration of the stream maps.")
                    .RequiresPrivilege(Privilege.root)
                    .HandleWith(utilityCommands.CmdClearStreamMaps)
                .EndSubCommand();
        }
    }
}
