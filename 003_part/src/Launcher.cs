/*
 * Checks an embedded ZIP resource against a fixed SHA-256. It then either reads every entry to
 * prove it decompresses, or extracts everything into a new temporary folder and runs the
 * PowerShell script inside it. One stream is hashed, rewound and reused by the ZIP reader, so the
 * hash covers exactly the bytes that get extracted. Returns 0 after a verify pass, the script's
 * exit code after installing, and 1 on any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

internal class Launcher {
    /// <summary>
    /// Must stay uppercase with no separators, because the computed hash is formatted that way and
    /// compared case-sensitively.
    /// </summary>
    const string ExpectedSha256 = "AB74788E3BC7F6C7D3A0B6A5A7B804741B577F8DEB80D8D617D355F0D79949C6";

    static int Main(string[] args) {
        // Only one exact argument turns on verify mode; any other arguments lead to a full
        // install.
        bool verifyOnly = args.Length == 1 && args[0] == "--verify";
        try {
            Console.OutputEncoding = Encoding.UTF8;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pack.zip")) {
                if (stream == null) throw new Exception("Embedded pack is missing.");
                string actual;
                using (var sha = SHA256.Create()) {
                    actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (actual != ExpectedSha256) throw new Exception("Embedded pack verification failed.");
                }
                // Hashing read the stream to its end, so it is rewound before the ZIP reader uses
                // it.
                stream.Position = 0;
                // The "N" GUID format gives 32 hex digits, so each run extracts into a new, empty
                // folder.
                var destination = verifyOnly ? null : Path.Combine(Path.GetTempPath(), "WorldOfMe-1.22.7-" + Guid.NewGuid().ToString("N"));
                if (!verifyOnly) {
                    Console.WriteLine("World of me — моды для Vintage Story 1.22.7");
                    Console.WriteLine("Распаковываю установщик. Игра и сохранения пока не меняются...");
                    Directory.CreateDirectory(destination);
                }
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
                    var buffer = new byte[65536];
                    foreach (var entry in zip.Entries) {
                        var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        if (Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
                            throw new Exception("Unsafe archive path.");
                        // In verify mode the temp folder serves as the root, so the same
                        // containment check still runs; for example "a/../../x.txt" resolves above
                        // the root and is rejected.
                        var target = Path.GetFullPath(Path.Combine(destination ?? Path.GetTempPath(), relative));
                        // The trailing separator stops a sibling such as "...-abcX" from passing
                        // as inside "...-abc".
                        var root = Path.GetFullPath(destination ?? Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Archive path outside destination.");
                        // An empty Name means the entry ends in a slash and is a directory.
                        if (string.IsNullOrEmpty(entry.Name)) {
                            if (!verifyOnly) Directory.CreateDirectory(target);
                            continue;
                        }
                        using (var input = entry.Open()) {
                            if (verifyOnly) {
                                // Reads and discards the data so that corrupt compressed content
                                // fails here with an exception.
                                while (input.Read(buffer, 0, buffer.Length) > 0) { }
                            } else {
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                // CreateNew throws if the file already exists, so duplicate
                                // entries in the archive abort the install.
                                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                                    input.CopyTo(output);
                            }
                        }
                    }
                }
                if (verifyOnly) {
                    Console.WriteLine("PASS: embedded SHA-256, ZIP paths and all entries verified. No installation performed.");
                    return 0;
                }
                var payload = Path.Combine(destination, "World-of-me-1.22.7");
                var script = Path.Combine(payload, "Install.ps1");
                if (!File.Exists(script)) throw new Exception("Installer script is missing.");
                Console.WriteLine("Комплект распакован: " + payload);
                Console.WriteLine("Инструкция на русском: README-RU.txt в этой папке.");
                Console.WriteLine("Установка и откат: Install.cmd и Restore.cmd. Эта папка останется доступна после установки.");
                // UseShellExecute is off, so the script runs in this same console window.
                var start = new ProcessStartInfo {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"",
                    WorkingDirectory = payload,
                    UseShellExecute = false
                };
                using (var process = Process.Start(start)) { process.WaitForExit(); int code = process.ExitCode; Console.WriteLine("\nДля закрытия окна нажмите Enter."); Console.ReadLine(); return code; }
            }
        } catch (Exception ex) {
            Console.Error.WriteLine("Ошибка: " + ex.Message);
            // Verify mode skips the pause so it can run unattended.
            if (!verifyOnly) { Console.WriteLine("Для закрытия окна нажмите Enter."); Console.ReadLine(); }
            return 1;
        }
    }
}
