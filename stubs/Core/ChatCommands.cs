// The game's stand-in (not the game): chat commands: builder, argument parsers, privileges, dispatch, results.
namespace Vintagestory.API.Common;

public static partial class Privilege
{
    public const string root = "root";
    public const string chat = "chat";
    public const string build = "build";
    public const string useblock = "useblock";
    /// <summary>
    /// AllCodes holds only these four codes, while the game's Privilege class defines many more
    /// privilege codes.
    /// </summary>
    public static readonly string[] AllCodes = { root, chat, build, useblock };
}

/// <summary>
/// Only two chat types exist in this stub, while the game's EnumChatType has many more.
/// </summary>
public enum EnumChatType { CommandSuccess, Notification }
public enum EnumCommandStatus { NoSuchCommand, Success, Error, Deferred }
public enum EnumCallerType { Console, Player, Block, Entity }

public partial class TextCommandResult
{
    public EnumCommandStatus Status;
    public string StatusMessage;
    public string ErrorCode;
    public object Data;
    public static TextCommandResult Success(string message = "", object data = null) => new() { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };
    public static TextCommandResult Error(string message, string errorCode = "") => new() { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
    public static TextCommandResult Deferred => new() { Status = EnumCommandStatus.Deferred };
}

public partial class Caller
{
    public EnumCallerType Type = EnumCallerType.Player;
    public IPlayer Player;
    public Entities.Entity Entity => Player?.Entity;
    public bool HasPrivilege(string privilege) => Player?.HasPrivilege(privilege) ?? Type == EnumCallerType.Console;
}

/// <summary>The words of a command line, consumed from the front by the parsers.</summary>
public partial class CmdArgs
{
    readonly List<string> words;
    public CmdArgs(string line) { words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); }
    public int Length => words.Count;
    public string PopWord(string defaultValue = null) { if (words.Count == 0) return defaultValue; var w = words[0]; words.RemoveAt(0); return w; }
    public string PeekWord(string defaultValue = null) => words.Count == 0 ? defaultValue : words[0];
    public string PopAll() { var s = string.Join(" ", words); words.Clear(); return s; }
}

public partial interface ICommandArgumentParser
{
    string ArgName { get; }
    object GetValue();
    void PreProcess(TextCommandCallingArgs args);
    /// <summary>
    /// TryProcess returns nothing in this stub, so a parser cannot report a failed or incomplete
    /// parse, while the game's parsers return a parse result.
    /// </summary>
    void TryProcess(TextCommandCallingArgs args);
}

/// <summary>One optional argument: the next word, or all remaining words; null when the line has none.</summary>
public partial class ArgumentParser : ICommandArgumentParser
{
    readonly bool all;
    object value;
    public string ArgName { get; }
    public ArgumentParser(string name, bool all) { ArgName = name; this.all = all; }
    public object GetValue() => value;
    public void PreProcess(TextCommandCallingArgs args) => value = null;
    public void TryProcess(TextCommandCallingArgs args)
    {
        if (args.RawArgs.Length > 0) value = all ? args.RawArgs.PopAll() : args.RawArgs.PopWord();
    }
}

public partial class CommandArgumentParsers
{
    public ICommandArgumentParser OptionalWord(string argName) => new ArgumentParser(argName, false);
    public ICommandArgumentParser OptionalAll(string argName) => new ArgumentParser(argName, true);
}

public partial class TextCommandCallingArgs
{
    public Caller Caller;
    public CmdArgs RawArgs;
    public List<ICommandArgumentParser> Parsers = new();
    public object this[int index] => Parsers[index].GetValue();
}

public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

public partial interface IChatCommand
{
    IChatCommand WithDescription(string description);
    IChatCommand RequiresPrivilege(string privilege);
    IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
    IChatCommand HandleWith(OnCommandDelegate handler);
    IChatCommand BeginSubCommand(string name);
    IChatCommand EndSubCommand();
}

public partial class ChatCommand : IChatCommand
{
    readonly ChatCommand parent;
    OnCommandDelegate handler;
    ICommandArgumentParser[] parsers = Array.Empty<ICommandArgumentParser>();
    public string Name { get; }
    public string Description { get; private set; }
    string RequiredPrivilege { get; set; }
    readonly Dictionary<string, ChatCommand> subcommands = new(StringComparer.OrdinalIgnoreCase);

    public ChatCommand(string name, ChatCommand parent = null) { Name = name; this.parent = parent; RequiredPrivilege = parent?.RequiredPrivilege; }
    public IChatCommand WithDescription(string description) { Description = description; return this; }
    public IChatCommand RequiresPrivilege(string privilege) { RequiredPrivilege = privilege; return this; }
    public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers = parsers; return this; }
    public IChatCommand HandleWith(OnCommandDelegate handler) { this.handler = handler; return this; }
    public IChatCommand BeginSubCommand(string name) { var sub = new ChatCommand(name, this); subcommands[name] = sub; return sub; }
    public IChatCommand EndSubCommand() => parent ?? throw new InvalidOperationException("EndSubCommand without BeginSubCommand");

    /// <summary>Checks the privilege, hands on to a subcommand named by the next word, parses the arguments and calls the handler.</summary>
    public TextCommandResult Run(TextCommandCallingArgs args)
    {
        if (RequiredPrivilege != null && !args.Caller.HasPrivilege(RequiredPrivilege))
            return TextCommandResult.Error("Sorry, you don't have the privilege to use this command", "noprivilege");
        var next = args.RawArgs.PeekWord();
        if (next != null && subcommands.TryGetValue(next, out var sub))
        {
            args.RawArgs.PopWord();
            return sub.Run(args);
        }
        if (handler == null)
        {
            if (subcommands.Count > 0)
                return TextCommandResult.Error($"Choose a subcommand: {string.Join(", ", subcommands.Keys)}", "missingsubcommand");
            return TextCommandResult.Error("This command has no handler", "nohandler");
        }
        args.Parsers = parsers.ToList();
        foreach (var p in parsers)
        {
            p.PreProcess(args);
            p.TryProcess(args);
        }
        return handler(args);
    }
}

public partial interface IChatCommandApi
{
    CommandArgumentParsers Parsers { get; }
    IChatCommand Create(string commandName);
}

public partial class ChatCommandApi : IChatCommandApi
{
    readonly Dictionary<string, ChatCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    public CommandArgumentParsers Parsers { get; } = new();
    public IChatCommand Create(string commandName) { var c = new ChatCommand(commandName); commands[commandName] = c; return c; }

    /// <summary>Runs a command; an unknown one answers NoSuchCommand.</summary>
    public TextCommandResult Execute(string commandName, TextCommandCallingArgs args)
    {
        if (!commands.TryGetValue(commandName, out var cmd))
            return new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = $"No such command exists: {commandName}" };
        try { return cmd.Run(args); }
        catch (Exception e) { return TextCommandResult.Error("Command threw an exception: " + e.Message, "exception"); }
    }
}
