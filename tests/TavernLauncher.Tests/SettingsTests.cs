/*
 * Checks how LauncherSettings.Load combines the bundled portal.json with the saved settings file,
 * with ApplicationData sent through XDG_CONFIG_HOME to a new temporary folder for each test.
 */
namespace TavernLauncher.Tests;

/// <summary>ApplicationData 指到临时目录；出厂的 portal.json 和证书放在测试程序旁边。</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _bundle = Path.Combine(AppContext.BaseDirectory, "portal.json");
    private readonly string _bundledCert = Path.Combine(AppContext.BaseDirectory, "tavern-portal.cer");

    public SettingsTests()
    {
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME; xUnit constructs this class
        // for each test, so every test starts with no saved settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("tavern-appdata").FullName);
        // Load is expected to return this URL without the spaces around it.
        File.WriteAllText(_bundle, "{ \"PortalUrl\": \" https://portal.test:9000 \" }");
        File.WriteAllText(_bundledCert, "");
    }

    public void Dispose()
    {
        File.Delete(_bundle);
        File.Delete(_bundledCert);
    }

    [Fact]
    public void Bundle_applies_until_settings_are_saved_then_saved_ones_come_back()
    {
        var first = LauncherSettings.Load();
        Assert.Equal("https://portal.test:9000", first.PortalUrl);
        Assert.Equal(_bundledCert, first.CertPath);

        first.PortalUrl = "https://127.0.0.1:9443";
        first.Username = "alice";
        first.RememberPassword = first.AutoLogin = true;
        first.Save();
        Assert.Equivalent(first, LauncherSettings.Load(), strict: true);
    }

    [Fact]
    public void Broken_file_falls_back_to_defaults()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TavernLauncher", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ broken");

        var loaded = LauncherSettings.Load();
        // Unreadable JSON gives the default game path, an empty username and no auto-login, while
        // the portal URL still comes from the bundle.
        Assert.Equal((new LauncherSettings().GamePath, "", false), (loaded.GamePath, loaded.Username, loaded.AutoLogin));
        Assert.Equal("https://portal.test:9000", loaded.PortalUrl);
    }
}
