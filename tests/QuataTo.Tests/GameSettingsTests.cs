using QuataTo.Services;
using Xunit;

namespace QuataTo.Tests;

public class GameSettingsTests
{
    [Fact]
    public void RecommendedSettings_WriteTheirIniSectionsAndKeys()
    {
        // Each test gets its own temporary folder tree, disposed at the end.
        using var env = new TestEnv();
        var game = env.Dir("Conan Exiles");
        var baseEngine = Path.Combine(env.Dir("Conan Exiles", "Engine", "Config"), "BaseEngine.ini");
        // The file starts with a lower speed and an unrelated section, so the test can see the
        // value replaced and the other section kept.
        File.WriteAllText(baseEngine, "[/Script/Engine.Player]\nConfiguredInternetSpeed=10000\n\n[Other]\nKeep=1\n");
        var svc = new GameSettingsService(game);

        Assert.True(svc.ApplyNetworkSettings());
        svc.ApplyLogSettings(ue5: false);
        Assert.True(svc.EnsureModHttpConfig());
        Assert.False(svc.EnsureModHttpConfig()); // уже записано — файл не трогаем

        var net = File.ReadAllText(baseEngine);
        Assert.Contains("ConfiguredInternetSpeed=300000", net);
        Assert.DoesNotContain("10000\n", net);
        Assert.Contains("[/Script/OnlineSubsystemUtils.IpNetDriver]", net);
        Assert.Contains("MaxInternetClientRate=300000", net);
        // Line endings are normalised so the check holds whether the service writes CRLF or LF.
        Assert.Contains("[Other]\nKeep=1", net.Replace("\r\n", "\n"));
        // After writing, the service leaves BaseEngine.ini read-only.
        Assert.True(File.GetAttributes(baseEngine).HasFlag(FileAttributes.ReadOnly));

        var engine = File.ReadAllText(svc.EngineIniPath(false));
        Assert.Contains("[Core.Log]", engine);
        Assert.Contains("LogIris=Error", engine);
        Assert.Contains("NPC=Fatal", engine);
        Assert.Contains("WindowsNoEditor", svc.EngineIniPath(false));

        var modHttp = File.ReadAllText(svc.ModHttpIniPath);
        Assert.Contains("[Puncake]", modHttp);
        Assert.Contains("AllowedOrigin=\"https://launcher-site.example:443\"", modHttp);
    }

    [Fact]
    public void AaPreset_SwitchesFromTheOneAppliedBefore()
    {
        using var env = new TestEnv();
        var svc = new GameSettingsService(env.Dir("Conan Exiles"));

        // Applying one preset after another must replace its values, not add a second set beside
        // them.
        svc.ApplyClearAA();
        svc.ApplyStandardAA();

        var ini = File.ReadAllText(svc.EngineIniPath(false));
        Assert.Contains("TemporalAASamples=8", ini);
        Assert.Contains("TemporalAAFilterSize=1.00", ini);
        Assert.DoesNotContain("TemporalAASamples=2", ini);
        Assert.False(new GameSettingsService(env.Dir("none")).ApplyNetworkSettings()); // нет BaseEngine.ini
    }
}
