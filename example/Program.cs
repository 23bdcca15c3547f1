// The start: does the game's part. Loads the mod folders given on the command line (default: the build's
// out/mods/*), starts the server and one client with one player, then reads typed lines from standard input.
using Vintagestory.API.Client;
using Vintagestory.Common;

// Options: --data=DIR keeps the game's data (ModConfig/...) in DIR; --server-without=MODID leaves that mod off the server.
string Option(string name) => args.FirstOrDefault(a => a.StartsWith($"--{name}="))?[(name.Length + 3)..];
// Option returns null when no argument starts with "--NAME=", and otherwise the text after the
// equals sign. The slice starts at name.Length + 3 to skip the two dashes and the '='. For
// "--data=saves" with name "data" that is index 7, giving "saves".
var serverWithout = Option("server-without");
// Every argument without a leading "--" counts as a mod folder. The property pattern takes that
// array when it holds at least one folder, and only an empty one falls back to DefaultModFolders.
var folders = args.Where(a => !a.StartsWith("--")).ToArray() is { Length: > 0 } named ? named : StandInGame.DefaultModFolders();
// With --server-without, the last argument is a predicate that is false only for that mod id;
// without it, null is passed. The using declaration disposes the game when the top-level
// statements end, after the input loop below exits.
using var game = StandInGame.Start(folders, Console.WriteLine, Option("data"), serverWithout == null ? null : id => id != serverWithout);

// Host verbs: what the game itself would do. Each maps the words after the verb to the stand-in.
var verbs = new Dictionary<string, (string help, Action<string[]> run)>();
// Each run action gets only the words after the verb, so a[0] is its first argument. A missing
// word throws IndexOutOfRangeException and a bad number throws FormatException; both reach the
// input loop's catch. The lambdas read verbs only when called, and by then this loop has copied
// every entry in.
foreach (var (name, verb) in new Dictionary<string, (string help, Action<string[]> run)>
{
    // In key, every word after the key name other than ctrl, alt and shift is taken as the player
    // name. In click, two leading numbers mean a screen point and anything else an element index,
    // so "click 3 Bob" clicks element 3 on Bob's client. In use, the first number after the
    // coordinates that is not ctrl is MS, and it is 0 when absent. look turns degrees into
    // radians, so yaw 90 becomes π/2.
    ["tick"] = ("tick MS: advance the clock, running tick listeners and callbacks", a => game.Tick(int.Parse(a[0]))),
    ["join"] = ("join NAME: another player joins with a client", a => game.JoinPlayer(a[0])),
    ["as"] = ("as NAME LINE: type a /command or .command as that player", a => Typed(string.Join(' ', a[1..]), game.Clients.First(c => c.Player.PlayerName == a[0]))),
    ["key"] = ("key KEY [ctrl] [alt] [shift] [NAME]: press a key (GlKeys name, e.g. V or F8) on that player's client", a =>
        Console.WriteLine(ClientOf(a[1..].Where(w => w is not ("ctrl" or "alt" or "shift")).ToArray()).KeyDown(Enum.Parse<GlKeys>(a[0], true), a.Contains("ctrl"), a.Contains("alt"), a.Contains("shift")) ? "(handled)" : "(no hotkey)")),
    ["dialogs"] = ("dialogs [NAME]: list the open dialogs' elements, numbered", a => Print(ClientOf(a).ListDialogs())),
    ["click"] = ("click N [NAME] | click X Y [NAME]: left-click element N of the list, or a screen point", a =>
        Console.WriteLine((a.Length > 1 && int.TryParse(a[1], out var y) ? ClientOf(a[2..]).ClickAt(int.Parse(a[0]), y) : ClientOf(a[1..]).ClickElement(int.Parse(a[0]))) ? "(handled)" : "(nothing there)")),
    ["wheel"] = ("wheel X Y DELTA [NAME]: turn the mouse wheel at a screen point (negative scrolls down)", a =>
        Console.WriteLine(ClientOf(a[3..]).MouseWheel(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2])) ? "(handled)" : "(nothing there)")),
    ["shape"] = ("shape PLAYER [NAME]: how that player's client NAME builds PLAYER's shape and skin", a => Print(ClientOf(a[1..]).DescribePlayer(a[0]))),
    ["charsel"] = ("charsel [NAME]: open the character dialog", a => ClientOf(a).OpenCharacterDialog()),
    ["place"] = ("place CODE X Y Z: the first player places a block (with its block entity)", a => game.PlaceBlock(a[0], new Vintagestory.API.MathTools.BlockPos(int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3])))),
    ["hold"] = ("hold CODE|nothing: put a stack of the block or item in the first player's hand", a => game.SetHeld(game.Client.Player.PlayerName, a[0] == "nothing" ? null : game.StackOf(a[0]))),
    ["use"] = ("use X Y Z [ctrl] [MS]: the first player uses the block there, holding the button MS of game time", a => Console.WriteLine(game.UseBlock(game.Client.Player.PlayerName, new Vintagestory.API.MathTools.BlockPos(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2])), a.Contains("ctrl"), a.Skip(3).Where(w => w != "ctrl").Select(int.Parse).FirstOrDefault()) ? "(handled)" : "(not handled)")),
    ["block"] = ("block X Y Z: the block there and its block entity's state on each side", a => Print(game.DescribeBlock(new Vintagestory.API.MathTools.BlockPos(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]))))),
    ["move"] = ("move X Y Z: the first player moves there (feet position)", a => game.MovePlayer(game.Client.Player.PlayerName, D(a[0]), D(a[1]), D(a[2]))),
    ["hand"] = ("hand: what the first player holds", a => Console.WriteLine(game.DescribeHeld(game.Client.Player.PlayerName))),
    ["break"] = ("break X Y Z: the first player breaks the block there", a => game.BreakBlock(game.Client.Player.PlayerName, new Vintagestory.API.MathTools.BlockPos(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2])))),
    ["suspend"] = ("suspend on [MS] | suspend off: suspend the server (waiting at most MS for its handlers) or resume it", a => Console.WriteLine(game.Server.Suspend(a[0] == "on", a.Length > 1 ? int.Parse(a[1]) : 60000) ? "(done)" : "(a handler kept waiting; resumed)")),
    ["gen"] = ("gen CHUNKX CHUNKZ: generate a chunk column through the world generators (once) and print its top view", a => { game.GenerateChunkColumn(int.Parse(a[0]), int.Parse(a[1])); Console.WriteLine(game.ChunkColumnTopView(int.Parse(a[0]), int.Parse(a[1]))); }),
    ["frames"] = ("frames N: render N frames; prints what the last one ran", a => game.RenderFrames(int.Parse(a[0])).ForEach(Console.WriteLine)),
    ["light"] = ("light LEVEL DX DY DZ: a block giving off that light (0 removes it) at that offset from the player", a => game.PlaceLight(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]))),
    ["room"] = ("room R: wall the player into a closed, dark room of inner radius R", a => game.EncloseInRoom(int.Parse(a[0]))),
    ["look"] = ("look YAW PITCH: the player looks that way (degrees; yaw 0 is +X, 90 is +Z)", a => { var pos = game.Client.EntityPlayer.Pos; pos.Yaw = float.Parse(a[0]) * MathF.PI / 180; pos.Pitch = float.Parse(a[1]) * MathF.PI / 180; }),
    ["stat"] = ("stat CATEGORY VALUE: the game sets a stat value on the player (e.g. stat dv-maxBrightness 0.5)", a => game.Client.EntityPlayer.Stats.Set(a[0], "host", float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture))),
    ["reloadshaders"] = ("reloadshaders: the game reloads its shaders and the mods theirs", a => Console.WriteLine(game.Client.ReloadShaders() ? "(reloaded)" : "(failed)")),
    ["spawn"] = ("spawn CODE X Y Z: the server's spawn check tries an entity of that type in the block there", a => Console.WriteLine(game.TrySpawnEntity(a[0], new Vintagestory.API.MathTools.BlockPos(int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]))) ? "(allowed)" : "(refused)")),
    ["chunk"] = ("chunk CHUNKX CHUNKZ: the server sends its chunk column (generated when it has none there) to the client", a => { game.Server.SendChunkColumn(game.Client, int.Parse(a[0]), int.Parse(a[1])); game.Pump(); }),
}) verbs[name] = verb;

Console.WriteLine("Ready. Type /command, .command, help, or quit.");
string line;
// ReadLine gives null once standard input ends, for example at the end of a piped file, which ends
// the session just as quit does.
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    // Skipping blank lines also keeps Typed from reading the first word of an empty split.
    if (line.Length == 0) continue;
    if (line is "quit" or "exit") break;
    // help prints only the host verbs; slash and dot commands are not in this table.
    if (line == "help") { foreach (var (_, v) in verbs) Console.WriteLine("  " + v.help); continue; }
    // Any exception from a command or verb, including parse errors and unknown player names, is
    // printed and the loop goes on reading.
    try { Typed(line, game.Client); } catch (Exception e) { Console.WriteLine("Error: " + e.Message); }
}

// Invariant culture makes "1.5" parse as one and a half whatever the machine's locale.
double D(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
// An empty name list means the first client. Otherwise First takes the client whose player has
// exactly that name and throws when there is none.
Vintagestory.Client.NoObf.ClientMain ClientOf(string[] name) => name.Length == 0 ? game.Client : game.Clients.First(c => c.Player.PlayerName == name[0]);
void Print(IEnumerable<string> lines) { foreach (var l in lines) Console.WriteLine(l); }

// A host verb typed through "as" runs just as it would when typed directly, since run is not given
// the client. The client only reaches slash and dot commands.
void Typed(string text, Vintagestory.Client.NoObf.ClientMain client)
{
    if (text.StartsWith('/')) game.ServerCommand(text, client);
    else if (text.StartsWith('.')) game.ClientCommand(text, client);
    else
    {
        // RemoveEmptyEntries drops repeated spaces, so "tick   50" gives two words. An empty text,
        // as from "as NAME" with nothing after, gives no words, and words[0] throws.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The dictionary uses the default comparer, so verb names match case-sensitively and
        // "Tick" is unknown.
        if (verbs.TryGetValue(words[0], out var verb)) verb.run(words[1..]);
        else Console.WriteLine($"Unknown verb '{words[0]}'. Type help.");
    }
}
