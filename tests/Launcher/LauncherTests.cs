// Runs the built launcher through its start, 003_part/run-launcher.sh, where the PowerShell dotnet tool stands in
// for Windows PowerShell. Each test gets its own HOME, so the game's data folder is <HOME>/.config/VintagestoryData,
// and the launcher extracts into that HOME too (TMPDIR), so deleting it leaves nothing behind.
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace Tests.Launcher;

public class LauncherTests {
    static readonly string Root = FindRoot();
    static readonly string Built = Path.Combine(AppContext.BaseDirectory, "Launcher");

    static string FindRoot() {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "WorldOfMe.slnx"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    static (int Code, string Output) Run(string home, string launcher, string program, params string[] args) {
        var start = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = start.Environment["TMPDIR"] = home;
        start.Environment.Remove("XDG_CONFIG_HOME");
        start.Environment["LAUNCHER"] = launcher;
        using var process = Process.Start(start);
        process.StandardInput.WriteLine(); // the launcher waits for Enter after installing
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    static (int Code, string Output) Launch(string home, string launcher, params string[] args) =>
        Run(home, launcher, Path.Combine(Root, "003_part", "run-launcher.sh"), args);

    static string NewHome() => Directory.CreateTempSubdirectory("launcher-home-").FullName;

    static string ModsOf(string home) => Path.Combine(home, ".config", "VintagestoryData", "Mods");

    [Fact]
    public void VerifyPasses() {
        var home = NewHome();
        var (code, output) = Launch(home, Built, "--verify");
        Assert.Equal(0, code);
        Assert.Contains("PASS:", output);
        Directory.Delete(home, true);
    }

    [Fact]
    public void InstallTwiceThenRestoreTwiceLeavesModsAsBefore() {
        using var pack = ZipFile.OpenRead(Path.Combine(Root, "003_part", "Pack.zip"));
        var packMods = pack.Entries.Where(e => e.FullName.StartsWith("World-of-me-1.22.7/Mods/") && e.Name != "").ToList();
        Assert.True(packMods.Count >= 2);
        var home = NewHome();
        var mods = Directory.CreateDirectory(ModsOf(home)).FullName;
        // The user's own files stand under half of the pack's names; the other names are free.
        var own = packMods.Take(packMods.Count / 2).ToList();
        foreach (var mod in own) File.WriteAllText(Path.Combine(mods, mod.Name), "before");

        // A second install (an update) must neither back up the first install's copies nor replace the user's backup.
        Launch(home, Built);
        var (code, output) = Launch(home, Built);
        Assert.Equal(0, code);
        foreach (var mod in packMods) {
            using var installed = ZipFile.OpenRead(Path.Combine(mods, mod.Name));
            Assert.NotNull(installed.GetEntry("modinfo.json"));
        }

        // Restore puts the folder back as it was; a second Restore removes only the pack's copies, so the user's files stay.
        var payload = output.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith("Комплект распакован: "))["Комплект распакован: ".Length..];
        for (var i = 0; i < 2; i++) {
            Assert.Equal(0, Run(home, Built, Path.Combine(Root, ".tools", "pwsh"), "-NoProfile", "-File", Path.Combine(payload, "Install.ps1"), "-Restore").Code);
            Assert.Equal(own.Select(m => m.Name).Order(), Directory.GetFiles(mods).Select(Path.GetFileName).Order());
            foreach (var mod in own) Assert.Equal("before", File.ReadAllText(Path.Combine(mods, mod.Name)));
        }
        Directory.Delete(home, true);
    }

    [Fact]
    public void AlteredPackIsRefused() {
        var home = NewHome();
        var copy = Directory.CreateDirectory(Path.Combine(home, "altered")).FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Launcher*")) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        var dll = File.ReadAllBytes(Path.Combine(copy, "Launcher.dll"));
        var packBytes = File.ReadAllBytes(Path.Combine(Root, "003_part", "Pack.zip"));
        var at = dll.AsSpan().IndexOf(packBytes);
        Assert.True(at >= 0);
        dll[at + packBytes.Length / 2] ^= 1;
        File.WriteAllBytes(Path.Combine(copy, "Launcher.dll"), dll);

        var (code, output) = Launch(home, Path.Combine(copy, "Launcher"));
        Assert.Equal(1, code);
        Assert.Contains("Embedded pack verification failed.", output);
        Assert.False(Directory.Exists(ModsOf(home)));
        Directory.Delete(home, true);
    }
}
