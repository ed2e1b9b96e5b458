/*
 * Tests for starting a locally installed game, watching its process and reading game folders on
 * disk, each inside a temporary TestEnv folder. Fake games are executable shell scripts named like
 * the exes the launcher looks for. When started, a script writes its own name, its arguments and
 * its working folder to a log file. WaitFile polls for that log, so a log that never appears shows
 * that nothing was launched. Pak writes zero-filled files of a chosen size, used as mod paks and
 * as bare exes for edition detection. StandIn relies on /bin/sh and Unix file modes, so these
 * tests need a Unix host.
 */
using System.Diagnostics;
using QuataTo.Models;
using QuataTo.Services;
using Xunit;

namespace QuataTo.Tests;

/// Запуск игры, слежение за её процессом, настройки на диске (J4, J12).
/// Игру заменяет shell-скрипт с именем нужного exe: он пишет в started.txt своё имя, аргументы и рабочую папку.
public class LocalGameTests
{
    // Тот же подпуть, что в GameDetectionService (на Linux это одна папка с '\' в имени).
    const string Bin = @"ConanSandbox\Binaries\Win64";
    /// <summary>
    /// The exe name Enhanced launches and detection expect; Legacy cases use other names passed
    /// inline.
    /// </summary>
    const string EnhancedExe = "ConanSandbox-Win64-Shipping.exe";

    /// <summary>
    /// Writes a script with a shebang and the given body into dir, creating the folder first, and
    /// returns its full path.
    /// </summary>
    static string StandIn(string dir, string name, string body)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // The user-execute bit is what lets Process.Start and the launcher run the script
        // directly; without it every launch-based test would fail to start anything.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// Стенд-ин, который отмечает свой запуск в <paramref name="log"/>.
    static string Game(string dir, string name, string log) =>
        StandIn(dir, name, $"echo \"$(basename \"$0\")|$*|$(pwd)\" > '{log}.tmp' && mv '{log}.tmp' '{log}'");

    /// <summary>
    /// Returns the file's trimmed text as soon as it exists, or null once ms milliseconds pass.
    /// Game writes the log to a .tmp file and renames it, so the file never exists half-written
    /// when this reads it.
    /// </summary>
    static string? WaitFile(string path, int ms = 5000)
    {
        // Elapsed time is checked before each attempt and there is a 50 ms sleep after it, so a
        // 500 ms wait makes about ten checks.
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(50))
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
        return null;
    }

    /// <summary>
    /// Writes size zero bytes and returns the path; size only matters where mods are ordered by
    /// size, e.g. 30, 20 and 10 bytes.
    /// </summary>
    static string Pak(string dir, string name, int size = 1)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    /// <summary>
    /// Builds a Conan server record: null mods become an empty list, and trailing strings become
    /// local mod paths, so Conan(edition) has no mods of either kind.
    /// </summary>
    static ServerData Conan(GameEdition edition, long[]? mods = null, params string[] local) =>
        new() { Kind = "conan", Edition = edition, Mods = (mods ?? Array.Empty<long>()).ToList(), LocalMods = local.ToList() };

    [Fact]
    public void Play_Enhanced_WritesModListAndModHttp_ThenStartsTheShippingExeWithLaunchArgs()
    {
        using var env = new TestEnv();
        var game = env.Dir("Conan Exiles");
        var log = Path.Combine(env.Root, "started.txt");
        // Bin becomes one folder with backslashes in its name on Linux, matching the path the
        // service builds.
        var exe = Game(Path.Combine(game, Bin), EnhancedExe, log);
        var mods = Path.Combine(game, "ConanSandbox", "Mods");
        // The paks are created as 222 then 111, matching the server's Mods order, and the local
        // pak lives outside the game folder.
        var pak222 = Pak(mods, "222.pak");
        var pak111 = Pak(mods, "111.pak");
        var local = Pak(env.Dir("my mods"), "local.pak");

        var error = GameLaunchService.Launch(Conan(GameEdition.Enhanced, new long[] { 222, 111 }, local),
            new LauncherConfig { EnhancedPath = game, LaunchArgs = "-log -NoSteam" });

        Assert.Null(error);
        // modlist.txt holds full paths, with workshop paks in the server's Mods order followed by
        // local paks.
        Assert.Equal(new[] { pak222, pak111, local }, File.ReadAllLines(Path.Combine(mods, "modlist.txt")));
        var modHttp = File.ReadAllText(Path.Combine(game, "ConanSandbox", "Saved", "Config", "Windows", "ModHttp.ini"));
        // Line endings are normalised before the check, so it passes whether the service writes
        // CRLF or LF.
        Assert.Contains("[Puncake]\nAllowedOrigin=\"https://launcher-site.example:443\"", modHttp.Replace("\r\n", "\n"));
        // Expected log: script name, the LaunchArgs string unchanged, and the exe's own folder as
        // working directory.
        Assert.Equal($"{EnhancedExe}|-log -NoSteam|{Path.GetDirectoryName(exe)}", WaitFile(log));
    }

    [Theory]
    [InlineData(false, true, true, "ConanSandbox_BE.exe")]
    [InlineData(false, true, false, "ConanSandbox.exe")]
    [InlineData(false, false, true, "ConanSandbox.exe")] // BattlEye включён, но его exe нет
    [InlineData(true, false, false, "ConanSandboxEgs.exe")]
    public void Play_Legacy_StartsTheExeForSourceAndBattlEye(bool epic, bool hasBe, bool useBe, string expected)
    {
        using var env = new TestEnv();
        var game = env.Dir("Conan Exiles");
        var root = epic ? Path.Combine(game, "WindowsNoEditor") : game; // Epic: моды и exe на уровень глубже
        var log = Path.Combine(env.Root, "started.txt");
        var bin = Path.Combine(root, Bin);
        // Epic installs get only the Egs exe; Steam installs get the BattlEye exe only when hasBe
        // is true.
        foreach (var name in epic ? new[] { "ConanSandboxEgs.exe" } : hasBe ? new[] { "ConanSandbox.exe", "ConanSandbox_BE.exe" } : new[] { "ConanSandbox.exe" })
            Game(bin, name, log);
        var pak = Pak(Path.Combine(root, "ConanSandbox", "Mods"), "5.pak");

        var error = GameLaunchService.Launch(Conan(GameEdition.Legacy, new long[] { 5 }),
            new LauncherConfig { LegacyPath = game, UseBattlEye = useBe });

        Assert.Null(error);
        // The empty middle field means no arguments were passed, since LaunchArgs is not set. Case
        // three shows UseBattlEye falling back to ConanSandbox.exe when the BattlEye exe is
        // absent.
        Assert.Equal($"{expected}||{bin}", WaitFile(log));
        Assert.Equal(new[] { pak }, File.ReadAllLines(Path.Combine(root, "ConanSandbox", "Mods", "modlist.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "ConanSandbox", "Saved"))); // ModHttp.ini — только Enhanced
    }

    [Fact]
    public void Play_Refuses_WithTheCodesMessage_AndStartsNothing()
    {
        using var env = new TestEnv();
        var log = Path.Combine(env.Root, "started.txt");
        var enhanced = env.Dir("Enhanced");
        Game(Path.Combine(enhanced, Bin), EnhancedExe, log);
        Pak(Path.Combine(enhanced, "ConanSandbox", "Mods"), "1.pak");
        var legacy = env.Dir("Legacy");
        Game(Path.Combine(legacy, Bin), "ConanSandbox.exe", log);
        File.WriteAllText(Path.Combine(env.Dir("Legacy", "ConanSandbox"), "Mods"), ""); // файл на месте папки Mods
        var cfg = new LauncherConfig { EnhancedPath = enhanced, LegacyPath = legacy };
        var missingA = Path.Combine(env.Root, "a.pak");

        // Each call must return its message and launch nothing; a non-Conan kind is refused before
        // anything else is checked.
        Assert.Equal("Запуск этой игры через лаунчер не поддерживается",
            GameLaunchService.Launch(new ServerData { Kind = "rust" }, cfg));
        Assert.Equal("Для этого сервера не указана версия игры", GameLaunchService.Launch(Conan(GameEdition.Unknown), cfg));
        Assert.Equal("Укажите путь к версии Enhanced Edition в настройках",
            GameLaunchService.Launch(Conan(GameEdition.Enhanced), new LauncherConfig()));
        Assert.Equal("Укажите путь к версии Legacy в настройках",
            GameLaunchService.Launch(Conan(GameEdition.Legacy), new LauncherConfig { LegacyPath = env.Dir("empty") }));
        Assert.Equal("В папке, указанной для Legacy, установлена версия Enhanced. Укажите в настройках папку с версией Legacy",
            GameLaunchService.Launch(Conan(GameEdition.Legacy), new LauncherConfig { LegacyPath = enhanced }));
        Assert.Equal("Не все моды установлены, зайти на сервер не получится. Нажмите «Обновить моды», чтобы докачать.",
            GameLaunchService.Launch(Conan(GameEdition.Enhanced, new long[] { 1, 2 }), cfg));
        Assert.Equal($"Локальный мод не найден: {missingA} (и ещё 1)",
            GameLaunchService.Launch(Conan(GameEdition.Enhanced, null, missingA, missingA + "2"), cfg));
        Assert.StartsWith("Ошибка модов: Не удалось создать папку Mods: ",
            GameLaunchService.Launch(Conan(GameEdition.Legacy, new long[] { 1 }), cfg));

        // A half-second poll finds no log, so none of the refused calls started a game.
        Assert.Null(WaitFile(log, 500));
    }

    [Fact]
    public void Play_Dune_StartsDuneSandboxExe_OrAsksForThePath()
    {
        using var env = new TestEnv();
        var dune = env.Dir("DuneAwakening");
        var log = Path.Combine(env.Root, "started.txt");
        var server = new ServerData { Kind = "dune" };
        const string askPath = "Укажите путь к Dune Awakening в настройках";

        // Both no path and a path without DuneSandbox.exe give the same prompt.
        Assert.Equal(askPath, GameLaunchService.Launch(server, new LauncherConfig()));
        Assert.Equal(askPath, GameLaunchService.Launch(server, new LauncherConfig { DunePath = dune }));

        Game(dune, "DuneSandbox.exe", log);
        // The log at 142 has an empty argument field, so LaunchArgs is not passed to Dune.
        Assert.Null(GameLaunchService.Launch(server, new LauncherConfig { DunePath = dune, LaunchArgs = "-ignored" }));
        Assert.Equal($"DuneSandbox.exe||{dune}", WaitFile(log));
    }

    [Fact]
    public void Monitor_ReportsTheGameStartingAndEnding()
    {
        using var env = new TestEnv();
        // Имя процесса на Linux — имя исполняемого файла (comm): называем стенд-ин как процесс из списка монитора.
        var exe = StandIn(env.Dir("bin"), "ConanSandbox", "while :; do sleep 0.1; done");
        // A blocking collection lets the test thread wait with a timeout for state events raised
        // off the test thread.
        var states = new System.Collections.Concurrent.BlockingCollection<bool>();
        using var monitor = new GameProcessMonitor(100);
        monitor.OnGameStateChanged += states.Add;
        monitor.Start();
        // The static check must report false before the fake process exists.
        Assert.False(GameProcessMonitor.IsGameRunningNow());

        using var game = Process.Start(exe)!;
        try
        {
            // TryTake waits up to 5 s, and the first event must be true (started).
            Assert.True(states.TryTake(out var started, 5000) && started);
            Assert.True(monitor.IsGameRunning);
            Assert.True(GameProcessMonitor.IsGameRunningNow());
        }
        finally { game.Kill(entireProcessTree: true); }

        // After the kill the next event, within 5 s, must be false (stopped).
        Assert.True(states.TryTake(out var stopped, 5000));
        Assert.False(stopped);
        Assert.False(monitor.IsGameRunning);
        Assert.False(states.TryTake(out _, 300)); // одно событие на смену состояния
    }

    [Fact]
    public void Detection_EditionSourceMismatchAndRoot_FollowTheExesOnDisk()
    {
        using var env = new TestEnv();
        var enhanced = env.Dir("Enhanced");
        Pak(Path.Combine(enhanced, Bin), EnhancedExe);
        var steam = env.Dir("Legacy");
        Pak(Path.Combine(steam, Bin), "ConanSandbox.exe");
        var epic = env.Dir("Epic");
        Pak(Path.Combine(epic, "WindowsNoEditor", Bin), "ConanSandboxEgs.exe");
        var both = env.Dir("Both");
        Pak(Path.Combine(both, Bin), EnhancedExe);
        Pak(Path.Combine(both, Bin), "ConanSandbox.exe");
        var empty = env.Dir("Empty");

        // A folder with both exes counts as Enhanced, the Epic layout counts as Legacy, and an
        // empty folder or a whitespace path gives Unknown.
        Assert.Equal(
            new[] { GameEdition.Enhanced, GameEdition.Legacy, GameEdition.Legacy, GameEdition.Enhanced, GameEdition.Unknown, GameEdition.Unknown },
            new[] { enhanced, steam, epic, both, empty, " " }.Select(GameDetectionService.DetectEdition));
        // The source comes from which Legacy exe exists, so an Enhanced folder and an empty path
        // both give Unknown.
        Assert.Equal(
            new[] { LegacySource.Steam, LegacySource.Epic, LegacySource.Unknown, LegacySource.Unknown },
            new[] { steam, epic, enhanced, "" }.Select(GameDetectionService.DetectLegacySource));

        // The Epic folder holds only a Legacy exe, so asking for Enhanced there yields the
        // mismatch text.
        Assert.Equal("В папке, указанной для Enhanced, установлена версия Legacy. Укажите в настройках папку с версией Enhanced",
            GameDetectionService.GetEditionMismatchMessage(epic, GameEdition.Enhanced));
        // No mismatch is reported when the folder also has the requested edition's exe, or when no
        // exe or no path is given.
        Assert.Null(GameDetectionService.GetEditionMismatchMessage(both, GameEdition.Legacy));
        Assert.Null(GameDetectionService.GetEditionMismatchMessage(empty, GameEdition.Enhanced));
        Assert.Null(GameDetectionService.GetEditionMismatchMessage("", GameEdition.Enhanced));

        // Выбранная папка внутри игры → корень игры; у Epic — папка над WindowsNoEditor.
        Assert.Equal(enhanced, GameDetectionService.ResolveGameRoot(env.Dir("Enhanced", "ConanSandbox", "Content", "Paks", "x")));
        // A folder inside the Epic layout resolves to the folder above WindowsNoEditor.
        Assert.Equal(epic, GameDetectionService.ResolveGameRoot(env.Dir("Epic", "WindowsNoEditor", "ConanSandbox")));
        // Without a game exe found above the chosen folder, or with an empty path, there is no
        // root.
        Assert.Null(GameDetectionService.ResolveGameRoot(env.Dir("Empty", "sub")));
        Assert.Null(GameDetectionService.ResolveGameRoot(""));
    }

    [Fact]
    public void ModList_NoModsEmptiesTheFile_LocalOnlyKeepsOrderAndReportsMissing()
    {
        using var env = new TestEnv();
        var game = env.Dir("Conan Exiles");
        var modlist = Path.Combine(game, "ConanSandbox", "Mods", "modlist.txt");
        var l1 = Pak(env.Dir("a"), "one.pak");
        var l2 = Pak(env.Dir("b"), "two.pak");
        var gone = Path.Combine(env.Root, "gone.pak");

        // Local paths only: the missing one is dropped from the file but reported, and the others
        // keep their given order, two before one.
        var r = ModListService.WriteModList(game, Array.Empty<long>(), new[] { l2, gone, l1 });
        Assert.True(r.Success);
        Assert.Equal(new[] { l2, l1 }, r.WrittenPaths);
        Assert.Equal(new[] { gone }, r.MissingLocal);
        Assert.Equal(new[] { l2, l1 }, File.ReadAllLines(modlist));

        // With no mods at all the file is rewritten as empty rather than left holding the previous
        // list.
        r = ModListService.WriteModList(game, Array.Empty<long>());
        Assert.True(r.Success);
        Assert.Empty(r.WrittenPaths);
        Assert.Equal("", File.ReadAllText(modlist));

        // A whitespace game path fails before anything is written.
        r = ModListService.WriteModList(" ", new long[] { 1 });
        Assert.False(r.Success);
        Assert.Equal("Путь к игре не задан", r.Error);
    }

    [Fact]
    public void ModSources_ExtraFoldersListPaksLargestFirstOnce_LocalWorkshopNeedsSteam()
    {
        using var env = new TestEnv();
        var a = env.Dir("extra");
        Pak(a, "small.pak", 10);
        Pak(Path.Combine(a, "sub"), "big.pak", 30);
        // A non-.pak file in the folder must not appear in the results.
        File.WriteAllText(Path.Combine(a, "readme.txt"), "not a mod");
        var b = env.Dir("other");
        Pak(b, "mid.pak", 20);

        // The list includes a and its own subfolder, so big.pak can be reached twice, along with a
        // missing folder and an empty entry that must be skipped.
        var mods = ExtraFoldersService.EnumerateAll(new[] { a, Path.Combine(a, "sub"), b, Path.Combine(env.Root, "missing"), "" });

        // Each pak appears once, ordered by size from largest, and its name has no .pak extension.
        Assert.Equal(new[] { "big", "mid", "small" }, mods.Select(m => m.Name));
        Assert.Equal(new[] { 30L, 20, 10 }, mods.Select(m => m.SizeBytes));
        Assert.Equal(new[] { Path.Combine(a, "sub", "big.pak"), Path.Combine(b, "mid.pak"), Path.Combine(a, "small.pak") }, mods.Select(m => m.Path));
        // big.pak is attributed to a, not to a/sub, so a pak reached through two listed folders
        // keeps the first one.
        Assert.Equal(new[] { a, b, a }, mods.Select(m => m.Folder));

        // Steam ищется через реестр Windows; без установки Steam списка мастерской нет, ошибки тоже.
        Assert.Null(GameDetectionService.GetSteamWorkshopPath());
        // With no Steam install, the workshop list is empty and auto-detection gives three nulls,
        // with no exception.
        Assert.Empty(LocalWorkshopService.Enumerate(440900));
        Assert.Equal((null, null, null), GameDetectionService.AutoDetectGamePaths());
    }
}
