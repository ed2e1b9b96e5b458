/*
 * Writes game configuration tweaks into ini files under the install path given to the constructor.
 * Network limits go into BaseEngine.ini through IniFileService, and the file's read-only attribute
 * is cleared before the write and set again after it. Log verbosity, the mod HTTP origin and the
 * temporal anti-aliasing presets go through IniSectionWriter.EnsureSection with overwrite on, so
 * values already in those sections are replaced. The config directory is chosen on each call:
 * Windows for the UE5 build, WindowsNoEditor otherwise.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using QuataTo.Utilities;

namespace QuataTo.Services;

/// <summary>Управляет игровыми настройками: Engine.ini и BaseEngine.ini.</summary>
public class GameSettingsService
{
    /// <summary>
    /// Game install path; every ini path here is built from GameDetectionService.GetInternalRoot of
    /// this value.
    /// </summary>
    private readonly string _gamePath;

    // Log categories and the verbosity each is lowered to.
    private const string LogVerbosityRaw =
        "Gamecode_AI=Error\n" +
        "Gamecode_NPC=Error\n" +
        "Gamecode_Effects=Error\n" +
        "Network=Error\n" +
        "SmokeTest=Error\n" +
        "AI=Error\n" +
        "LogAnimation=Error\n" +
        "LogDataTable=Error\n" +
        "LogStreamableManager=Error\n" +
        "ConanSandbox=Warning\n" +
        "NPC=Fatal\n" +
        "Modding=Error\n" +
        "LogScriptCore=Error\n" +
        "LogRep=Error\n" +
        "ConanBattlePass=Error\n" +
        "ItemInventory=Fatal\n" +
        "LogTextLocalizationManager=Error\n" +
        "Combat=Error\n" +
        "building=Error\n" +
        "LogModController=Error\n" +
        "GlobalServerChannel=Warning\n" +
        "LogPhysics=Error\n" +
        "PIE=Error\n" +
        "LogCharacterMovement=Fatal\n" +
        "LogNetPackageMap=Warning\n" +
        "LogDreamworld=Warning\n" +
        "LogHttp=Warning\n" +
        "LogMobilePatchingUtils=Fatal\n" +
        "LogBlueprintUserMessage=Fatal\n" +
        "Persistence=Warning\n" +
        "LogSkinnedMeshComp=Warning\n" +
        "LogGameTweakSystem=Warning\n" +
        "LogLevelStreaming=Error\n" +
        "thrall=Error\n" +
        "LogScript=Error\n" +
        "LogNet=Error\n" +
        "LogIrisReferences=Error\n" +
        "LogRcon=Error\n" +
        "LogIris=Error";

    /// <summary>
    /// Splits the raw block into one pair per line, cutting each line at its first '=' only, so
    /// "NPC=Fatal" becomes key "NPC" and value "Fatal"; every line in the block has an '=', which
    /// p[1] depends on.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] LogVerbosity =
        LogVerbosityRaw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('=', 2))
            .Select(p => new KeyValuePair<string, string>(p[0], p[1]))
            .ToArray();

    public GameSettingsService(string gamePath)
    {
        _gamePath = gamePath;
    }

    /// <summary>Записывает сетевые лимиты (300000) в BaseEngine.ini.</summary>
    public bool ApplyNetworkSettings()
    {
        // Returns false only when BaseEngine.ini is absent, so no file is ever created here.
        string root = GameDetectionService.GetInternalRoot(_gamePath);
        var iniPath = Path.Combine(root, "Engine", "Config", "BaseEngine.ini");
        if (!File.Exists(iniPath))
            return false;

        // This method leaves the file read-only at the end, so a second call would meet that flag;
        // it is cleared first so the writer can save.
        SetWritable(iniPath);

        var writer = new IniFileService(iniPath);
        // All four limits get the same value, 300000, spread over two sections.
        writer.WriteInt32("/Script/Engine.Player", "ConfiguredInternetSpeed", 300000);
        writer.WriteInt32("/Script/Engine.Player", "ConfiguredLanSpeed", 300000);
        writer.WriteInt32("/Script/OnlineSubsystemUtils.IpNetDriver", "MaxClientRate", 300000);
        writer.WriteInt32("/Script/OnlineSubsystemUtils.IpNetDriver", "MaxInternetClientRate", 300000);
        writer.Save();

        // Sets read-only again after the save; the next call depends on SetWritable to undo it.
        SetReadOnly(iniPath);
        return true;
    }

    // Enhanced (UE5) uses the Windows config dir, Legacy uses
    // WindowsNoEditor.
    private string ConfigDir(bool ue5) => Path.Combine(
        GameDetectionService.GetInternalRoot(_gamePath), "ConanSandbox", "Saved",
        "Config", ue5 ? "Windows" : "WindowsNoEditor");

    public string EngineIniPath(bool ue5) => Path.Combine(ConfigDir(ue5), "Engine.ini");
    /// <summary>
    /// Always built from the UE5 (Windows) config directory, whichever build is in use.
    /// </summary>
    public string ModHttpIniPath => Path.Combine(ConfigDir(true), "ModHttp.ini");

    /// <summary>Lowers the verbosity of noisy log categories in
    /// Engine.ini.</summary>
    public void ApplyLogSettings(bool ue5)
    {
        // overwrite: true replaces an existing verbosity for any listed category instead of
        // keeping it.
        IniSectionWriter.EnsureSection(EngineIniPath(ue5), "Core.Log", LogVerbosity,
            overwrite: true);
    }

    /// <summary>Writes the allowed origin for mod HTTP requests into
    /// ModHttp.ini.</summary>
    public bool EnsureModHttpConfig()
    {
        // The result is whatever EnsureSection reports for the write.
        return IniSectionWriter.EnsureSection(ModHttpIniPath, "Puncake", ModHttpEntries,
            overwrite: true);
    }

    /// <summary>
    /// One entry; the double quotes are part of the stored value, so they are written into the
    /// file.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] ModHttpEntries =
    {
        new("AllowedOrigin", "\"https://launcher-site.example:443\"")
    };

    // Anti-aliasing presets — TemporalAA settings.
    public void ApplyClearAA() => ApplyAAPreset(2, 0.25, 0.25, 0);
    /// <summary>
    /// Each preset passes samples, current-frame weight, filter size and the CatmullRom flag, in
    /// that order.
    /// </summary>
    public void ApplySmoothAA() => ApplyAAPreset(4, 0.125, 0.25, 0);
    public void ApplyStandardAA() => ApplyAAPreset(8, 0.04, 1.0, 1);

    private void ApplyAAPreset(int samples, double frameWeight,
        double filterSize, int catmullRom)
    {
        // Invariant culture keeps '.' as the decimal separator whatever the system locale, so 0.25
        // is never written as "0,25".
        CultureInfo c = CultureInfo.InvariantCulture;
        // Writes to EngineIniPath(false), the WindowsNoEditor directory. "0.00#" gives 0.25 →
        // "0.25", 0.125 → "0.125", 0.04 → "0.04"; "0.00" gives 1.0 → "1.00".
        IniSectionWriter.EnsureSection(EngineIniPath(false), "SystemSettings",
            new[]
            {
                new KeyValuePair<string, string>("TemporalAASamples",
                    samples.ToString(c)),
                new KeyValuePair<string, string>("TemporalAACurrentFrameWeight",
                    frameWeight.ToString("0.00#", c)),
                new KeyValuePair<string, string>("TemporalAAFilterSize",
                    filterSize.ToString("0.00", c)),
                new KeyValuePair<string, string>("TemporalAACatmullRom",
                    catmullRom.ToString(c)),
            },
            overwrite: true);
    }

    private static void SetWritable(string path)
    {
        var attrs = File.GetAttributes(path);
        // Clears only the ReadOnly bit and keeps the file's other attributes.
        File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
    }

    private static void SetReadOnly(string path)
    {
        // Adds the ReadOnly bit to the attributes already present.
        File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
    }
}
