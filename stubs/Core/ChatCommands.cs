// The game's stand-in (not the game): chat commands: builder, argument parsers, privileges, dispatch, results.
namespace Vintagestory.API.Common;

public static partial class Privilege
{
    public const string root = "root";
    public const string controlserver = "controlserver";
    public const string chat = "chat";
    public const string build = "build";
    public const string useblock = "useblock";
    public const string gamemode = "gamemode";
    public const string worldedit = "worldedit";
    public const string tp = "tp";
    public const string give = "give";
    public static readonly string[] AllCodes = { root, controlserver, chat, build, useblock, gamemode, worldedit, tp, give };
}

public enum EnumChatType { CommandSuccess, CommandError, OwnMessage, OthersMessage, Notification, AllGroups, JoinLeave, GroupInvite }
public enum EnumCommandStatus { NoSuchCommand, Success, Error, UnknownReason, Deferred }
public enum EnumCallerType { Console, Player, Block, Entity }

public partial class TextCommandResult
{
    public EnumCommandStatus Status;
    public string StatusMessage;
    public string ErrorCode;
    public object Data;
    public object[] MessageParams;
    public static TextCommandResult Success(string message = "", object data = null) => new() { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };
    public static TextCommandResult Error(string message, string errorCode = "") => new() { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
    public static TextCommandResult Deferred => new() { Status = EnumCommandStatus.Deferred };
}

public partial class Caller
{
    public EnumCallerType Type = EnumCallerType.Player;
    public IPlayer Player;
    public int FromChatGroupId;
    public string[] CallerPrivileges;
    public Entities.Entity Entity => Player?.Entity;
    public bool HasPrivilege(string privilege) => Player?.HasPrivilege(privilege) ?? CallerPrivileges?.Contains(privilege) ?? Type == EnumCallerType.Console;
}

/// <summary>The words of a command line, consumed from the front by the parsers.</summary>
public partial class CmdArgs
{
    readonly List<string> words;
    public CmdArgs(string line) { words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); }
    public int Length => words.Count;
    public string this[int i] => words[i];
    public string PopWord(string defaultValue = null) { if (words.Count == 0) return defaultValue; var w = words[0]; words.RemoveAt(0); return w; }
    public string PeekWord(string defaultValue = null) => words.Count == 0 ? defaultValue : words[0];
    public string PopAll() { var s = string.Join(" ", words); words.Clear(); return s; }
}

public enum EnumParseResult { Good, Bad }

public partial interface ICommandArgumentParser
{
    string ArgName { get; }
    bool IsMandatoryArg { get; }
    object GetValue();
    void PreProcess(TextCommandCallingArgs args);
    EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null);
    string LastErrorMessage { get; }
}

public partial class AsyncParseResults { public EnumParseResult Status; }

/// <summary>One parser for one argument: a word, all remaining words, a number or a bool.</summary>
public partial class ArgumentParser : ICommandArgumentParser
{
    public enum Kind { Word, All, Int, Long, Double, Float, Bool, WordRange }
    readonly Kind kind;
    readonly string[] range;
    object value;
    public string ArgName { get; }
    public bool IsMandatoryArg { get; }
    public string LastErrorMessage { get; private set; }
    public ArgumentParser(string name, Kind kind, bool mandatory, string[] range = null) { ArgName = name; this.kind = kind; IsMandatoryArg = mandatory; this.range = range; }
    public object GetValue() => value;
    public void PreProcess(TextCommandCallingArgs args) { value = null; LastErrorMessage = null; }
    public EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
    {
        var raw = args.RawArgs;
        if (raw.Length == 0)
        {
            if (!IsMandatoryArg) return EnumParseResult.Good;
            LastErrorMessage = "Missing argument " + ArgName;
            return EnumParseResult.Bad;
        }
        string word = kind == Kind.All ? raw.PopAll() : raw.PopWord();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        bool ok = true;
        switch (kind)
        {
            case Kind.Word: case Kind.All: value = word; break;
            case Kind.WordRange: ok = range.Contains(word); value = word; break;
            case Kind.Int: ok = int.TryParse(word, System.Globalization.NumberStyles.Integer, inv, out var i); value = i; break;
            case Kind.Long: ok = long.TryParse(word, System.Globalization.NumberStyles.Integer, inv, out var l); value = l; break;
            case Kind.Double: ok = double.TryParse(word, System.Globalization.NumberStyles.Float, inv, out var d); value = d; break;
            case Kind.Float: ok = float.TryParse(word, System.Globalization.NumberStyles.Float, inv, out var f); value = f; break;
            case Kind.Bool:
                var w = word.ToLowerInvariant();
                ok = w is "true" or "false" or "on" or "off" or "1" or "0" or "yes" or "no";
                value = w is "true" or "on" or "1" or "yes";
                break;
        }
        if (!ok) { LastErrorMessage = $"Invalid value '{word}' for argument {ArgName}"; value = null; return EnumParseResult.Bad; }
        return EnumParseResult.Good;
    }
}

public partial class CommandArgumentParsers
{
    public ICommandArgumentParser Word(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.Word, true);
    public ICommandArgumentParser OptionalWord(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.Word, false);
    public ICommandArgumentParser WordRange(string argName, params string[] words) => new ArgumentParser(argName, ArgumentParser.Kind.WordRange, true, words);
    public ICommandArgumentParser OptionalWordRange(string argName, params string[] words) => new ArgumentParser(argName, ArgumentParser.Kind.WordRange, false, words);
    public ICommandArgumentParser All(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.All, true);
    public ICommandArgumentParser OptionalAll(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.All, false);
    public ICommandArgumentParser Int(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.Int, true);
    public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new ArgumentParser(argName, ArgumentParser.Kind.Int, false);
    public ICommandArgumentParser Long(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.Long, true);
    public ICommandArgumentParser Double(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.Double, true);
    public ICommandArgumentParser OptionalDouble(string argName, double defaultValue = 0) => new ArgumentParser(argName, ArgumentParser.Kind.Double, false);
    public ICommandArgumentParser Float(string argName) => new ArgumentParser(argName, ArgumentParser.Kind.Float, true);
    public ICommandArgumentParser OptionalFloat(string argName, float defaultValue = 0) => new ArgumentParser(argName, ArgumentParser.Kind.Float, false);
    public ICommandArgumentParser Bool(string argName, string trueAlias = "on") => new ArgumentParser(argName, ArgumentParser.Kind.Bool, true);
    public ICommandArgumentParser OptionalBool(string argName, string trueAlias = "on") => new ArgumentParser(argName, ArgumentParser.Kind.Bool, false);
}

public partial class TextCommandCallingArgs
{
    public Caller Caller;
    public CmdArgs RawArgs;
    public IChatCommand Command;
    public string SubCmdCode;
    public List<ICommandArgumentParser> Parsers = new();
    public int ArgCount => Parsers.Count;
    public object this[int index] => Parsers[index].GetValue();
    public object LastArg => Parsers.Count == 0 ? null : Parsers[^1].GetValue();
}

public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

public partial interface IChatCommand
{
    string Name { get; }
    string Description { get; }
    string RequiredPrivilege { get; }
    IChatCommand WithDescription(string description);
    IChatCommand WithAdditionalInformation(string text);
    IChatCommand WithExamples(params string[] examples);
    IChatCommand RequiresPrivilege(string privilege);
    IChatCommand RequiresPlayer();
    IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
    IChatCommand HandleWith(OnCommandDelegate handler);
    IChatCommand WithAlias(params string[] aliases);
    IChatCommand BeginSubCommand(string name);
    IChatCommand BeginSub(string name);
    IChatCommand EndSubCommand();
    IChatCommand EndSub();
    IChatCommand IgnoreAdditionalArgs();
    Dictionary<string, IChatCommand> Subcommands { get; }
    void Execute(TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null);
}

public partial class ChatCommand : IChatCommand
{
    readonly ChatCommand parent;
    readonly ChatCommandApi owner;
    OnCommandDelegate handler;
    ICommandArgumentParser[] parsers = Array.Empty<ICommandArgumentParser>();
    bool requiresPlayer, ignoreAdditionalArgs;
    public string Name { get; }
    public string Description { get; private set; }
    public string RequiredPrivilege { get; private set; }
    public Dictionary<string, IChatCommand> Subcommands { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ChatCommand(ChatCommandApi owner, string name, ChatCommand parent = null) { this.owner = owner; Name = name; this.parent = parent; RequiredPrivilege = parent?.RequiredPrivilege; }
    public IChatCommand WithDescription(string description) { Description = description; return this; }
    public IChatCommand WithAdditionalInformation(string text) => this;
    public IChatCommand WithExamples(params string[] examples) => this;
    public IChatCommand RequiresPrivilege(string privilege) { RequiredPrivilege = privilege; return this; }
    public IChatCommand RequiresPlayer() { requiresPlayer = true; return this; }
    public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers = parsers; return this; }
    public IChatCommand HandleWith(OnCommandDelegate handler) { this.handler = handler; return this; }
    public IChatCommand WithAlias(params string[] aliases) { foreach (var a in aliases) { if (parent != null) parent.Subcommands[a] = this; else owner.Register(a, this); } return this; }
    public IChatCommand BeginSubCommand(string name) { var sub = new ChatCommand(owner, name, this); Subcommands[name] = sub; return sub; }
    public IChatCommand BeginSub(string name) => BeginSubCommand(name);
    public IChatCommand EndSubCommand() => parent ?? throw new InvalidOperationException("EndSubCommand without BeginSubCommand");
    public IChatCommand EndSub() => EndSubCommand();
    public IChatCommand IgnoreAdditionalArgs() { ignoreAdditionalArgs = true; return this; }

    public void Execute(TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null) => onCommandComplete?.Invoke(Run(args));

    /// <summary>Checks the privilege, hands on to a subcommand named by the next word, parses the arguments and calls the handler.</summary>
    public TextCommandResult Run(TextCommandCallingArgs args)
    {
        args.Command = this;
        if (RequiredPrivilege != null && !args.Caller.HasPrivilege(RequiredPrivilege))
            return TextCommandResult.Error("Sorry, you don't have the privilege to use this command", "noprivilege");
        if (requiresPlayer && args.Caller.Player == null) return TextCommandResult.Error("This command requires a player", "requiresplayer");
        var next = args.RawArgs.PeekWord();
        if (next != null && Subcommands.TryGetValue(next, out var sub))
        {
            args.RawArgs.PopWord();
            args.SubCmdCode = next;
            return ((ChatCommand)sub).Run(args);
        }
        if (handler == null)
        {
            if (Subcommands.Count > 0)
                return TextCommandResult.Error($"Choose a subcommand: {string.Join(", ", Subcommands.Keys.Distinct())}", "missingsubcommand");
            return TextCommandResult.Error("This command has no handler", "nohandler");
        }
        args.Parsers = parsers.ToList();
        foreach (var p in parsers)
        {
            p.PreProcess(args);
            if (p.TryProcess(args) == EnumParseResult.Bad) return TextCommandResult.Error(p.LastErrorMessage, "invalidargs");
        }
        if (args.RawArgs.Length > 0 && !ignoreAdditionalArgs && parsers.Length > 0 && next != null && !Subcommands.ContainsKey(next))
        { /* extra words are ignored, as a plain stand-in */ }
        return handler(args);
    }
}

public partial interface IChatCommandApi
{
    CommandArgumentParsers Parsers { get; }
    IChatCommand Create(string commandName);
    IChatCommand Create();
    IChatCommand Get(string name);
    IChatCommand GetOrCreate(string name);
    void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null);
}

public partial class ChatCommandApi : IChatCommandApi
{
    readonly Dictionary<string, ChatCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    public CommandArgumentParsers Parsers { get; } = new();
    public IEnumerable<string> Names => commands.Keys;
    internal void Register(string name, ChatCommand cmd) => commands[name] = cmd;
    public IChatCommand Create(string commandName) { var c = new ChatCommand(this, commandName); commands[commandName] = c; return c; }
    public IChatCommand Create() => throw new NotSupportedException("A command needs a name");
    public IChatCommand Get(string name) => commands.TryGetValue(name, out var c) ? c : null;
    public IChatCommand GetOrCreate(string name) => Get(name) ?? Create(name);
    public void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null) => onCommandComplete?.Invoke(Execute(commandName, args));

    /// <summary>Runs a command; an unknown one answers NoSuchCommand.</summary>
    public TextCommandResult Execute(string commandName, TextCommandCallingArgs args)
    {
        if (!commands.TryGetValue(commandName, out var cmd))
            return new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = $"No such command exists: {commandName}" };
        try { return cmd.Run(args); }
        catch (Exception e) { return TextCommandResult.Error("Command threw an exception: " + e.Message, "exception"); }
    }
}
