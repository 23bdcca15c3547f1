/*
 * Finds copies of the engine shader files and includes this mod ships that other mods replace, and
 * reports them with the game's state. Scan reads every mod asset origin directly and sorts each
 * copy by whether its text carries the per-file vendored marker. Report then checks the compiled
 * engine programs for the uniforms each feature needs, logs one warning per conflict, gathers
 * Harmony methods shared with other owners, and writes the log file. Begin, which must come first,
 * hooks the game logger so that later prefixed warnings and errors are stored in capped lists and
 * queue one rewrite of the file. All state is static, End resets it, and the lock on Logged guards
 * the logged lists and the rewrite flag.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OpenTK.Graphics.OpenGL;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using static System.FormattableString;

namespace IxviBex.Core;

/// <summary>
/// Everything we found in the game's own shader files, written to
/// VintagestoryData/IxviBexLogs/conflicts.log.
///
/// We work out who owns a shader from the file rather than from who loaded last. A copy
/// counts as ours when it carries the marker every copy we ship contains; any other copy
/// at the same path is extern.
/// </summary>
internal static class ConflictReport
{
    /// <summary>
    /// Folder under the game's data path. Write creates it on demand through GetOrCreateDataPath.
    /// </summary>
    private const string LogFolder = "IxviBexLogs";
    private const string LogFile = "conflicts.log";

    /// <summary>
    /// Shown to the player in warnings. OnLogEntry also uses it to skip this class's own
    /// per-conflict warnings, which end with this path.
    /// </summary>
    internal const string LogPath = "VintagestoryData/" + LogFolder + "/" + LogFile;
    /// <summary>
    /// Serves as the asset domain of the mod's own files, its Harmony owner id and its key in the
    /// mod loader.
    /// </summary>
    private const string OwnModId  = "ixvibex";

    // Everything this mod logs starts with the mod name, so the Logger.EntryAdded filter
    // takes our lines, and only ours, from whatever shares the game's log.
    private const string LogPrefix = "[IxviBex";

    // The bound stays real because a mod logging every frame must not grow this list for
    // as long as the game runs.
    private const int MaxLogged = 32;

    /// <summary>
    /// The engine shader files scanned one by one. Their count is the "checked" figure on the
    /// report's vendored line, 15 here.
    /// </summary>
    private static readonly string[] VendoredFiles = [
        "chunkliquid.fsh", "chunkopaque.fsh", "chunkopaque.vsh", "chunktopsoil.fsh",
        "chunktopsoil.vsh", "chunktransparent.fsh", "entityanimated.fsh", "entityanimated.vsh",
        "final.fsh", "final.vsh", "fogandlight.fsh", "fogandlight.vsh", "instanced.fsh",
        "standard.fsh", "standard.vsh",
    ];

    /// <summary>
    /// Counted as our includes even when no copy of them sits in our own asset domain.
    /// </summary>
    private static readonly string[] VendoredIncludes = ["fogandlight.fsh", "fogandlight.vsh"];
    /// <summary>
    /// Multiline lets ^ match at every line start. The capture is the rest of the line, so
    /// "#include fogandlight.fsh" yields "fogandlight.fsh", which OwnIncludes then trims and
    /// lowercases.
    /// </summary>
    private static readonly Regex IncludeLine = new("^#include\\s+(.*)", RegexOptions.Multiline);

    /// <summary>
    /// One feature, the uniform whose presence in a compiled program shows the feature survived,
    /// and the engine programs that uniform lives in.
    /// </summary>
    private sealed record Need(string? FeatureId, string? Label, string Uniform,
                        params EnumShaderProgram[] Programs);

    // Label is null for a need several features share: naming one of them would point the
    // report at the wrong section, so that one is reported through the shared Deferred
    // Lighting line instead.
    private static readonly Need[] Needs = [
        new("bloom",           "Bloom",                  "sm_bloomTex",        EnumShaderProgram.Final),
        new("volumetricfog",   "Volumetric Fog",         "vfScatterTex",       EnumShaderProgram.Final),
        new("colorgrading",    "Color Grading",          "cg_enabled",         EnumShaderProgram.Final),
        new("lensflare",       "Lens Flare",             "lf_Intensity",       EnumShaderProgram.Final),
        new("waterripples",    "Water Ripples",          "rp_count",           EnumShaderProgram.Liquid),
        new("cloudshadows",    "Cloud Shadows on water", "cs_on",              EnumShaderProgram.Liquid),
        new("subsurface",      "SubSurface",             "tl_Strength",        EnumShaderProgram.Standard),
        new("overexposure",    "Overexposure",           "ox_Strength",        EnumShaderProgram.Standard, EnumShaderProgram.Instanced),
        new("worldfog",        "World Fog",              "wf_Intensity",       EnumShaderProgram.Standard, EnumShaderProgram.Instanced, EnumShaderProgram.Transparent, EnumShaderProgram.Liquid, EnumShaderProgram.Entityanimated),
        new("specular",        "Specular",               "specularStrength",   EnumShaderProgram.Standard, EnumShaderProgram.Instanced, EnumShaderProgram.Entityanimated, EnumShaderProgram.Chunkliquid),
        new("dynamicshadows",  "Dynamic Shadows on glass","dl_count",           EnumShaderProgram.Transparent),
        new("deferred",        null,                     "sm_debugBakedBlock", EnumShaderProgram.Standard, EnumShaderProgram.Instanced),
    ];
    /// <summary>
    /// Mods holds the distinct owner names joined by commas. Include is set only for include files
    /// that are not also vendored shader files.
    /// </summary>
    private sealed record ShaderConflict(string File, ShaderState State, string Mods, bool Include = false)
    {
        // What was switched off for this shader: the feature names plus the shared Deferred
        // Lighting line, or empty when nothing was switched off.
        public string[] Off { get; set; } = [];
    }
    /// <summary>
    /// Conflict means a foreign copy is the one in effect. Applied means foreign copies exist but
    /// ours is still the one the game uses.
    /// </summary>
    private enum ShaderState { Conflict, Applied }

    /// <summary>
    /// Filled by Scan and read by everything that reports. It is cleared only by End or by a failed
    /// scan.
    /// </summary>
    private static readonly List<ShaderConflict> Conflicts = [];
    /// <summary>
    /// Filled by FindForeignPatches during Report.
    /// </summary>
    private static readonly List<StatusEntry> ForeignPatches = [];
    /// <summary>
    /// Prefixed warnings from the game log, capped at MaxLogged. This list is also the lock object
    /// for Errors and _rewriteQueued.
    /// </summary>
    private static readonly List<StatusEntry> Logged = [];
    /// <summary>
    /// Prefixed errors and fatals from the game log, capped separately at MaxLogged.
    /// </summary>
    private static readonly List<StatusEntry> Errors = [];
    /// <summary>
    /// _includesChecked counts our includes that are not vendored files. _reported holds back log
    /// rewrites until the first full report is written. _rewriteQueued keeps at most one rewrite
    /// pending. _fileConflict is true when any scanned file ended up as Conflict.
    /// </summary>
    private static int  _includesChecked;
    private static bool _reported, _rewriteQueued, _fileConflict;

    /// <summary>
    /// Set by Begin and cleared by End. The log callback and the queued rewrite test it before
    /// doing anything.
    /// </summary>
    internal static ICoreClientAPI? Api { get; private set; }

    /// <summary>
    /// Supplies the ACTIVE FEATURES section; when null, that section reads "none".
    /// </summary>
    internal static IReadOnlyList<GuiInterface>? FeaturePages { get; set; }
    internal static bool HasConflicts
    {
        // Logged warnings alone never make this true; only a shader file conflict or a logged
        // error does.
        get { if (_fileConflict) return true; lock (Logged) return Errors.Count > 0; }
    }

    // Set when a conflicting file is one that deferred lighting needs.
    internal static bool TerrainConflict { get; private set; }
    /// <summary>
    /// The conflicting files that make OffBecauseOf list the Deferred Lighting line and set
    /// TerrainConflict.
    /// </summary>
    private static bool DeferredNeeds(string file) =>
        file is "chunkopaque.fsh" or "chunktopsoil.fsh" or "fogandlight.fsh";

    // Returns the text that identifies our build of the file. Every shader file we
    // ship carries it, so a file that does not contain it is somebody else's.
    internal static string MarkerOf(string file) => VendoredMarker + file;
    /// <summary>
    /// Joined with the file name, so a marker copied from one file never makes another file count
    /// as ours. MarkerOf("final.fsh") is this prefix followed by "final.fsh".
    /// </summary>
    private const string VendoredMarker = "IxviBex: vendored engine ";

    // ---- Detection ----

    internal static void Begin(ICoreClientAPI api)
    {
        // Calling End first means a second Begin never subscribes the handler twice, and no state
        // from an earlier session carries over.
        End();
        Api = api;
        api.Logger.EntryAdded += OnLogEntry;
    }

    internal static void End()
    {
        // Unsubscribes while Api still refers to the logger the handler was attached to.
        if (Api is not null) Api.Logger.EntryAdded -= OnLogEntry;
        Api = null;
        FeaturePages = null;
        Conflicts.Clear();
        ForeignPatches.Clear();
        // Taken under the lock because the log callback may be adding to these lists at the same
        // moment.
        lock (Logged) { Logged.Clear(); Errors.Clear(); _rewriteQueued = false; }
        _reported = false; _includesChecked = 0; _fileConflict = false;
        TerrainConflict = false;
    }

    /// <summary>
    /// Which vendored shader files and includes some other mod replaces.
    /// </summary>
    internal static void Scan(ICoreClientAPI api)
    {
        try
        {
            // Shader files are scanned before includes, because ScanIncludes skips any name
            // ScanFile has already recorded.
            foreach (var file in VendoredFiles) ScanFile(api, file);
            ScanIncludes(api);
        }
        catch (Exception ex)
        {
            // Partial results are dropped, so a failed scan reports no conflicts rather than half
            // of them.
            Conflicts.Clear();
            api.Logger.Warning("[IxviBex] Conflict check failed, nothing checked: {0}", ex.Message);
        }
        // Supports reads this flag; while it is false, every feature counts as supported.
        _fileConflict = Conflicts.Any(c => c.State == ShaderState.Conflict);

        // Only Conflict states count here; a foreign copy that ours still overrides does not.
        TerrainConflict = Conflicts.Any(c => c.State == ShaderState.Conflict && DeferredNeeds(c.File));
    }

    internal static void Report(ICoreClientAPI api)
    {
        try
        {
            foreach (var conflict in Conflicts)
            {
                // Applied entries are skipped: ours is in effect, so nothing was switched off.
                if (conflict.State != ShaderState.Conflict) continue;
                // Worked out here rather than in Scan, because it queries the compiled engine
                // programs through api.Render.
                conflict.Off = OffBecauseOf(api, conflict.File);
                api.Logger.Warning(
                    "[IxviBex] {0} comes from {1}. {2} Details: {3}",
                    conflict.File, conflict.Mods, OffSentence(conflict), LogPath);
            }
            // Appends to ForeignPatches. End is the only place that clears it.
            FindForeignPatches();
            Write(api);
            // Set only after the first successful write. Lines logged before that are picked up by
            // this write instead of queueing a rewrite.
            _reported = true;
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[IxviBex] Conflict report failed: {0}", ex.Message);
        }
    }

    // ---- The game's log, seen as it happens ----

    private static void OnLogEntry(EnumLogType type, string message, object[]? args)
    {
        // Notifications, debug lines and other lower levels are ignored; Fatal is kept and counted
        // as an error.
        if (message is null || type is not (EnumLogType.Warning or EnumLogType.Error or EnumLogType.Fatal)) return;

        var line = Expand(message, args);
        // Ordinal match on the prefix. Lines citing LogPath are the per-conflict warnings from
        // Report, which already appear in the conflict section.
        if (!line.StartsWith(LogPrefix, StringComparison.Ordinal) || line.Contains(LogPath)) return;

        // The detail is the text after the first ']'. "[IxviBex] Conflict report failed: x" gives
        // the title "Warning" and the detail "Conflict report failed: x".
        var entry   = new StatusEntry(type == EnumLogType.Warning ? "Warning" : "Error",
                                      line[(line.IndexOf(']') + 1)..].Trim());
        var store   = type == EnumLogType.Warning ? Logged : Errors;
        bool reopen;
        lock (Logged)
        {
            // Once a list holds MaxLogged entries, new ones are dropped and nothing older is
            // removed. An entry already present, by StatusEntry's equality, is not added again.
            if (store.Count >= MaxLogged || store.Contains(entry)) return;
            store.Add(entry);

            // A rewrite is queued only after the first report exists and while none is pending.
            // The flag is set inside the same lock, so two racing lines cannot both queue one.
            reopen = _reported && !_rewriteQueued;
            if (reopen) _rewriteQueued = true;
        }
        if (!reopen) return;
        // The write runs on the main thread. It does nothing if End has cleared Api by then.
        Api?.Event.EnqueueMainThreadTask(RewriteLog, "ixvibex-conflicts");
    }

    private static string Expand(string message, object[]? args)
    {
        // A template whose placeholders don't fit its arguments makes string.Format throw, and the
        // raw template is kept instead.
        try { return args is null || args.Length == 0 ? message : string.Format(message, args); }
        catch (Exception) { return message; }
    }

    // The game can log faster than it gets around to running queued work, and each rewrite
    // lists everything logged so far, so keeping it to one in flight caps the work per batch
    // instead of multiplying it, without losing whatever a later line adds.
    private static void RewriteLog()
    {
        // The flag is cleared before writing, so a line logged during Write queues a fresh rewrite
        // instead of being left out.
        lock (Logged) _rewriteQueued = false;
        // End may have run between queueing and running; with no Api there is nothing left to
        // write.
        if (Api is not ICoreClientAPI api) return;
        try { Write(api); }
        catch (Exception ex) { api.Logger.Warning("[IxviBex] Conflict report failed: {0}", ex.Message); }
    }

    /// <summary>
    /// Whether this shader program still carries the uniform that drives one feature.
    /// With no conflicting file every program keeps them all.
    /// </summary>
    internal static bool Supports(string featureId, IShaderProgram prog)
    {
        // Without a file conflict, the uniform lookup is skipped altogether.
        if (!_fileConflict) return true;
        foreach (var need in Needs)
            if (need.FeatureId == featureId) return prog.HasUniform(need.Uniform);
        return true;
    }

    /// <summary>Whether the game's own files carry our copy of a shader.</summary>
    internal static bool IsOurs(ICoreClientAPI api, string file) =>
        api.Assets.TryGet(new AssetLocation("game", "shaders/" + file), true)?.ToText().Contains(MarkerOf(file)) is true;

    /// <summary>The text of ours among the shipped copies of a shader, or null when none is ours.</summary>
    internal static string? OwnSource(ICoreClientAPI api, string file)
    {
        // Only mod origins are searched, through Copies, and the first copy carrying the marker
        // wins. Null means no mod origin ships our copy.
        var marker = MarkerOf(file);
        foreach (var (_, text) in Copies(api, "shaders/" + file))
            if (text.Contains(marker)) return text;
        return null;
    }

    // ---- The report ----

    /// <summary>
    /// The complete report, which is also the clipboard content. The same text goes to the
    /// log file, so what is shown on screen cannot drift from what is written there.
    /// </summary>
    internal static string LogText() => Api is { } api ? Compose(api) : "";

    internal static List<StatusEntry> ConflictEntries()
    {
        // One entry per Conflict-state file, followed by the logged errors; Applied files are left
        // out.
        var entries = Conflicts
            .Where(c => c.State == ShaderState.Conflict)
            .Select(c => new StatusEntry(c.File, "Replaced by " + c.Mods + ". " + OffSentence(c)))
            .ToList();
        lock (Logged) entries.AddRange(Errors);
        return entries;
    }

    internal static List<StatusEntry> WarningEntries()
    {
        // Returns a copy taken under the lock, so the caller can iterate it while new entries
        // arrive.
        lock (Logged) return [.. Logged];
    }

    private static void ScanFile(ICoreClientAPI api, string file)
    {
        // Copies are judged by content alone, whatever domain or path they were addressed by.
        var marker = MarkerOf(file);

        // Only copies that do not carry our marker count.
        var foreign = new List<IAssetOrigin>();
        // For fogandlight files this covers both the shaders and the shaderincludes path.
        foreach (var path in PathsOf(file))
            foreach (var (origin, text) in Copies(api, path))
                if (!text.Contains(marker)) foreign.Add(origin);
        // A file with no foreign copy gets no entry at all, not even an Applied one.
        if (foreign.Count == 0) return;

        // With terrain vertex shaders available, a chunk .vsh also counts as applied when
        // its .fsh partner is ours.
        var terrainComplete = file is "chunkopaque.vsh" or "chunktopsoil.vsh"
                              && EngineCompat.IsAvailable(ModFeature.TerrainVertexShaders);
        // True when the merged lookup still resolves to our copy. For a chunk .vsh it is also true
        // when terrain vertex shaders are available and the matching .fsh is ours. So a foreign
        // chunkopaque.vsh next to our chunkopaque.fsh is recorded as Applied.
        var mixed   = IsOurs(api, file) || terrainComplete && IsOurs(api, file.Replace(".vsh", ".fsh"));
        // One mod that holds the same file twice is named once.
        var mods    = string.Join(", ", foreign.Select(o => NameOf(api, o)).Distinct());
        Conflicts.Add(new ShaderConflict(file, mixed ? ShaderState.Applied : ShaderState.Conflict, mods));
    }

    private static void ScanIncludes(ICoreClientAPI api)
    {
        // Lowercased names of our includes that our shipped sources actually include.
        var names = OwnIncludes(api);
        // Includes that are also vendored files, the fogandlight pair, are left out here because
        // the vendored line already counts them.
        _includesChecked = names.Count(n => !VendoredFiles.Contains(n));
        var foreign = new Dictionary<string, List<IAssetOrigin>>();
        // Whether the last copy found of each include is ours.
        var replaced = new Dictionary<string, bool>();
        // Visits shaderincludes and then shaders across every mod origin, in origin order.
        foreach (var category in new[] { AssetCategory.shaderincludes, AssetCategory.shaders })
            foreach (var origin in api.Assets.Origins.Where(o => o is not GameOrigin))
                foreach (var asset in origin.GetAssets(category, false))
                {
                    if (!names.Contains(asset.Name)) continue;

                    // Loads the asset's text only when its domain is not ours.
                    var ours = IsOwnInclude(origin, asset);

                    // Overwritten on every visit, so the value left over reflects the last copy
                    // visited for that name.
                    replaced[asset.Name] = ours;
                    if (!ours)
                    {
                        // Only foreign origins are collected, one list per include name.
                        if (!foreign.TryGetValue(asset.Name, out var origins))
                            foreign[asset.Name] = origins = [];
                        origins.Add(origin);
                    }
                }

        foreach (var (name, origins) in foreign)
        {
            // Names ScanFile already recorded, the fogandlight pair, are skipped so no file shows
            // up twice.
            if (Conflicts.Any(c => c.File == name)) continue;
            var mods = string.Join(", ", origins.Select(o => NameOf(api, o)).Distinct());
            // Applied when the last copy visited was ours, even though foreign copies exist.
            Conflicts.Add(new ShaderConflict(name, replaced[name] ? ShaderState.Applied : ShaderState.Conflict,
                                             mods, !VendoredFiles.Contains(name)));
        }
    }

    /// <summary>
    /// The includes our shaders ask for that we ship ourselves.
    /// </summary>
    private static HashSet<string> OwnIncludes(ICoreClientAPI api)
    {
        // Every shader asset in our own domain, plus the fixed includes.
        var mine = new HashSet<string>(VendoredIncludes);
        var sources = new List<string>();
        // The same loop collects each of those files' text for include scanning.
        foreach (var shipped in api.Assets.GetMany("shaders/", OwnModId))
        {
            mine.Add(shipped.Name);
            sources.Add(shipped.ToText());
        }
        // The game-domain copy found by the merged lookup is also scanned, whoever supplied it.
        foreach (var file in VendoredFiles)
            if (api.Assets.TryGet(new AssetLocation("game", "shaders/" + file), true) is { } shipped)
                sources.Add(shipped.ToText());

        // The includes the shaders we ship ask for, taken from sources we ship.
        var names = new HashSet<string>();
        foreach (var source in sources)
            foreach (Match match in IncludeLine.Matches(source))
                names.Add(match.Groups[1].Value.Trim().ToLowerInvariant());
        // An include name counts only when one of the sources asks for it and it is also in the
        // ours set. An include we ship but never include is dropped.
        names.IntersectWith(mine);
        return names;
    }

    /// <summary>
    /// An include is ours when it lives in our domain or carries our marker; anything else
    /// that lands on that path is somebody else's.
    /// </summary>
    private static bool IsOwnInclude(IAssetOrigin origin, IAsset asset) =>
        asset.Location.Domain == OwnModId
        || (origin.TryLoadAsset(asset) && asset.ToText().Contains(MarkerOf(asset.Name)));

    /// <summary>
    /// The asset paths a vendored file can be replaced at: fogandlight also lives among
    /// the shader includes.
    /// </summary>
    private static IEnumerable<string> PathsOf(string file)
    {
        yield return "shaders/" + file;
        // Ordinal prefix test, so "fogandlight.fsh" and "fogandlight.vsh" both get a second path.
        if (file.StartsWith("fogandlight", StringComparison.Ordinal))
            yield return "shaderincludes/" + file;
    }

    /// <summary>
    /// Every copy of one shader path among the mod origins. The merged asset lookup keeps
    /// only the copy that won the load, so each origin is read directly instead.
    /// </summary>
    private static IEnumerable<(IAssetOrigin Origin, string Text)> Copies(ICoreClientAPI api, string path)
    {
        // Always the game domain, because a replacement has to sit at the engine's own path to
        // take effect.
        var location = new AssetLocation("game", path);
        // Game origins are skipped, so only mod-supplied copies are yielded.
        foreach (var origin in api.Assets.Origins.Where(o => o is not GameOrigin))
        {
            // TryLoadAsset rather than a stored FilePath match: FilePath is how a file is
            // addressed, not what is in it.
            var copy = new Vintagestory.Common.Asset(null!, location, origin) { FilePath = location.Path };
            // An origin with no file at this path fails to load and yields nothing.
            if (origin.TryLoadAsset(copy))
                yield return (origin, copy.ToText());
        }
    }

    // OriginPath is a file on disk, so the conflict report names the mod that owns it,
    // taken from the loader's own archive lists.
    private static Mod? ModOf(ICoreClientAPI api, IAssetOrigin origin)
    {
        // Only the concrete loader exposes archive lists. With any other loader this returns null,
        // and NameOf falls back to the origin's path.
        if (api.ModLoader is not ModLoader loader) return null;
        // Content archives are searched before theme archives.
        var name = FileNameOf(loader.GetContentArchives(), origin)
                   ?? FileNameOf(loader.GetThemeArchives(), origin);
        // Matched by mod file name. When no mod matches, the result is null.
        return name is null ? null : api.ModLoader.Mods.FirstOrDefault(m => m.FileName == name);
    }

    // Origins are matched by reference rather than by path.
    private static string? FileNameOf(OrderedDictionary<string, IAssetOrigin> archives, IAssetOrigin origin)
    {
        foreach (var archive in archives)
            if (ReferenceEquals(archive.Value, origin)) return archive.Key;
        return null;
    }

    private static string NameOf(ICoreClientAPI api, IAssetOrigin origin)
    {
        var mod = ModOf(api, origin);
        // With no owning mod, the origin path is used with the username removed, through
        // GamePaths.RemoveUsername.
        return mod is null ? GamePaths.RemoveUsername(origin.OriginPath) : mod.Info.Name + " " + mod.Info.Version;
    }

    private static string[] OffBecauseOf(ICoreClientAPI api, string file)
    {
        var reasons = new List<string>();
        // Added first, so the shared Deferred Lighting line leads the list.
        if (DeferredNeeds(file)) reasons.Add(DeferredOff);

        // "chunkliquid.fsh" gives "chunkliquid". This is compared, ignoring case, with program
        // names such as EnumShaderProgram.Chunkliquid. A stem no Need lists, like "chunkopaque",
        // yields only the deferred line.
        var stem = file[..file.IndexOf('.')];
        // fogandlight goes into every program, so it is checked against all of them.
        var fog  = stem == "fogandlight";
        foreach (var need in Needs)
        {
            // Needs with a null Label, the shared deferred one, are never listed here.
            if (need.Label is not { } label) continue;
            foreach (var program in need.Programs)
                if ((fog || program.ToString().Equals(stem, StringComparison.OrdinalIgnoreCase))
                    && api.Render.GetEngineShader(program)?.HasUniform(need.Uniform) is false)
                {
                    reasons.Add(label);
                    // One hit is enough: a feature missing from several programs is listed once.
                    break;
                }
        }
        return [.. reasons];
    }

    /// <summary>
    /// Methods patched by both us and at least one other mod.
    /// </summary>
    private static void FindForeignPatches()
    {
        // Walks every method patched by any Harmony instance, not only ours.
        foreach (var method in Harmony.GetAllPatchedMethods())
        {
            var owners = Harmony.GetPatchInfo(method)?.Owners;
            // Methods we do not patch ourselves are ignored.
            if (owners is null || !owners.Contains(OwnModId)) continue;
            var others = owners.Where(o => o != OwnModId).ToArray();
            if (others.Length > 0)
                ForeignPatches.Add(new StatusEntry(
                    method.DeclaringType?.Name + "." + method.Name,
                    "Also patched by " + string.Join(", ", others) + "."));
        }
        // Ordinal order by title keeps the section stable from one run to the next.
        ForeignPatches.Sort((a, b) => string.CompareOrdinal(a.Title, b.Title));
    }

    // ---- Writing ----

    // GetOrCreateDataPath creates the folder when it is missing.
    private static void Write(ICoreClientAPI api) =>
        File.WriteAllText(Path.Combine(api.GetOrCreateDataPath(LogFolder), LogFile), Compose(api));

    private static string Compose(ICoreClientAPI api)
    {
        // Non-include conflicts feed the vendored line and include conflicts feed the include
        // line. With final.fsh replaced, the vendored line reads "15 checked, 14 from mod, 1
        // extern".
        var replaced = Conflicts.Count(c => c.State == ShaderState.Conflict && !c.Include);
        var includes = Conflicts.Count(c => c.State == ShaderState.Conflict && c.Include);

        var text = new StringBuilder();
        // The mod version is blank if the loader can't find our mod. The time is local.
        text.AppendLine($"IxviBex {api.ModLoader.GetMod(OwnModId)?.Info.Version} | Game {GameVersion.ShortGameVersion} | {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        text.AppendLine();
        text.AppendLine($"Vendored shaders: {VendoredFiles.Length} checked, {VendoredFiles.Length - replaced} from mod, {replaced} extern");
        text.AppendLine($"Shader includes: {_includesChecked} checked, {_includesChecked - includes} from mod, {includes} extern");

        // CONFLICT comes before APPLIED, and logged errors are listed under CONFLICT.
        AppendConflicts(text, ShaderState.Conflict, "CONFLICT");
        AppendConflicts(text, ShaderState.Applied,  "APPLIED");

        List<string> warnings;
        // The lines are built under the lock, so a concurrent log entry cannot change the list
        // mid-read.
        lock (Logged) warnings = [.. Logged.Select(Line)];
        AppendSection(text, "LOGGED WARNINGS", warnings);

        AppendSection(text, "FOREIGN PATCHES on engine methods IxviBex patches",
                      ForeignPatches.Select(Line).ToList());

        List<string> adjusted = [];
        // TerrainVertexShaderPatch.NoEdgeFade alone decides this entry.
        if (TerrainVertexShaderPatch.NoEdgeFade) adjusted.Add("Terrain edge fade off for Distant Vistas");

        AppendSection(text, "ADJUSTED", adjusted);
        AppendSection(text, "MODS", SortedNames(api.ModLoader.Mods.Select(m => m.Info.Name + " " + m.Info.Version)));
        AppendSection(text, "ACTIVE FEATURES",
                      SortedNames((FeaturePages ?? []).Where(p => p.Enabled).Select(p => p.EffectName)));

        AppendSection(text, "GRAPHICS SETTINGS", GraphicsSettings());
        AppendSection(text, "GRAPHICS CARD", GraphicsCard());
        return text.ToString();
    }

    // Alphabetical, so the same set of mods reads the same from one log to the next.
    private static List<string> SortedNames(IEnumerable<string> names) =>
        names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    // Written culture-independent, so logs from different machines compare directly.
    private static List<string> GraphicsSettings()
    {
        // Invariant formatting, so a decimal prints with a dot whatever the machine's culture.
        return
        [
            Invariant($"Resolution: {ClientSettings.ScreenWidth}x{ClientSettings.ScreenHeight}"),
            Invariant($"SSAA: {ClientSettings.SSAA}"),
            Invariant($"View distance: {ClientSettings.ViewDistance}"),
            Invariant($"Field of view: {ClientSettings.FieldOfView}"),
            Invariant($"Max FPS: {ClientSettings.MaxFPS}"),
            Invariant($"VSync: {ClientSettings.VsyncMode}"),
            Invariant($"SSAO: {ClientSettings.SSAOQuality}"),
            Invariant($"Shadows: {ClientSettings.ShadowMapQuality}"),
            Invariant($"God rays: {ClientSettings.GodRayQuality}"),
            Invariant($"Bloom: {ClientSettings.Bloom}"),
            Invariant($"FXAA: {ClientSettings.FXAA}"),
            Invariant($"Waving foliage: {ClientSettings.WavingFoliage}"),
            Invariant($"Liquid foam and shine: {ClientSettings.LiquidFoamAndShinyEffect}"),
            Invariant($"Dynamic lights: {ClientSettings.MaxDynamicLights}"),
            Invariant($"Clouds: {ClientSettings.CloudRenderMode}"),
            Invariant($"LOD bias: {ClientSettings.LodBias}"),
            Invariant($"LOD bias far: {ClientSettings.LodBiasFar}"),
            Invariant($"Occlusion culling: {ClientSettings.Occlusionculling}"),
            Invariant($"SSBOs allowed: {ClientSettings.AllowSSBOs}"),
            Invariant($"Gamma: {ClientSettings.GammaLevel}"),
            Invariant($"Brightness: {ClientSettings.BrightnessLevel}"),
            Invariant($"Contrast: {ClientSettings.ExtraContrastLevel}"),
        ];
    }

    // Anyone trying to reproduce something this mod reports needs these to match.
    private static List<string> GraphicsCard() =>
    [
        "Renderer: " + GL.GetString(StringName.Renderer),
        "Vendor: " + GL.GetString(StringName.Vendor),
        "OpenGL: " + GL.GetString(StringName.Version),
        "GLSL: " + GL.GetString(StringName.ShadingLanguageVersion),
    ];

    private static void AppendConflicts(StringBuilder text, ShaderState state, string title)
    {
        var lines = new List<string>();
        foreach (var conflict in Conflicts.Where(c => c.State == state))
        {
            // The file name is left-aligned in a 22-character column: "final.fsh" is followed by
            // 13 spaces, then the mod names.
            lines.Add($"{conflict.File,-22}{conflict.Mods}");
            // Only conflicts get a second line: the compile risk for includes, otherwise what was
            // switched off, or "nothing".
            if (state == ShaderState.Conflict)
                lines.Add(conflict.Include
                    ? "  " + IncludeRisk
                    : "  off: " + (conflict.Off.Length > 0 ? string.Join(", ", conflict.Off) : "nothing"));
        }
        // Errors are read under the lock, like every other read of the logged lists.
        if (state == ShaderState.Conflict) lock (Logged) lines.AddRange(Errors.Select(Line));
        AppendSection(text, title, lines);
    }

    private static void AppendSection(StringBuilder text, string title, List<string> lines)
    {
        text.AppendLine();
        text.AppendLine(title);
        // An empty section still appears, with "none", so every report has the same headings.
        if (lines.Count == 0) text.AppendLine("  none");
        foreach (var line in lines) text.AppendLine("  " + line);
    }

    private static string Line(StatusEntry entry) => entry.Title + ": " + entry.Detail;

    /// <summary>
    /// An include gets the compile-risk sentence whatever its Off list holds.
    /// </summary>
    private static string OffSentence(ShaderConflict c) =>
        c.Include ? IncludeRisk
        : c.Off.Length > 0 ? "Off: " + string.Join(", ", c.Off) + "."
        : "Nothing was switched off.";

    private const string IncludeRisk =
        "Shaders including it may fail to compile or look wrong.";

    private const string DeferredOff =
        "Deferred Lighting, and with it Dynamic Shadows, Sun Shadows, Cloud Shadows and Shadow Color";
}
