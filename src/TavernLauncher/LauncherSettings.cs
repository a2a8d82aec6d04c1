/*
 * Launcher settings stored as indented JSON in TavernLauncher\settings.json under the roaming
 * AppData folder. Load reads that file, or uses defaults when it is missing or unreadable, then
 * ApplyBundle lays factory values shipped next to the executable over the result. A bundled
 * certificate replaces a CertPath that points to no file, and portal.json supplies PortalUrl only
 * when no saved file was read successfully. Save writes every public property back.
 */
using System.IO;
using System.Text.Json;

namespace TavernLauncher;

public sealed class LauncherSettings
{
    public string PortalUrl { get; set; } = "https://127.0.0.1:8787";
    public string GamePath { get; set; } = @"D:\TavernClient\wowdecomp\bin\Win";
    public string Username { get; set; } = "";
    public bool RememberPassword { get; set; }
    public bool AutoLogin { get; set; }
    public string CertPath { get; set; } = @"D:\TavernServer\configs\tavern-portal.cer";

    /// <summary>
    /// Computed again on each access; the AppData path is not cached.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TavernLauncher",
        "settings.json");

    public static LauncherSettings Load()
    {
        var saved = File.Exists(FilePath);
        LauncherSettings loaded;
        try
        {
            loaded = saved
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath)) ?? new LauncherSettings()
                : new LauncherSettings();
        }
        catch (Exception)
        {
            // 设置文件坏了就退回默认，登录器照样能开。
            loaded = new LauncherSettings();
            // Counted as unsaved so that a corrupt file still lets portal.json supply the portal
            // address.
            saved = false;
        }
        ApplyBundle(loaded, saved);
        return loaded;
    }

    /// <summary>
    /// 客户端镜像带着的出厂设定。原来 CertPath 默认指向存放区（本机盘符路径），
    /// 换一台装就只能额外配一个 .cer——证书随包走才是装完能用。
    /// </summary>
    private static void ApplyBundle(LauncherSettings loaded, bool savedExists)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "tavern-portal.cer");
        // Runs even for saved settings: a stored CertPath whose file is gone is swapped for the
        // bundled copy.
        if (File.Exists(bundled) && !File.Exists(loaded.CertPath))
        {
            loaded.CertPath = bundled;
        }
        // 设置文件已经存过地址就不动——
        // 那是用户手改的，比包里的出厂设定更新。
        if (savedExists)
        {
            return;
        }
        var bundle = Path.Combine(AppContext.BaseDirectory, "portal.json");
        if (!File.Exists(bundle))
        {
            return;
        }
        try
        {
            var fromBundle = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(bundle));
            // Only PortalUrl is taken from portal.json; a blank or missing value keeps the
            // built-in default.
            if (!string.IsNullOrWhiteSpace(fromBundle?.PortalUrl))
            {
                loaded.PortalUrl = fromBundle.PortalUrl.Trim();
            }
        }
        catch (Exception)
        {
            // 出厂文件读不出来就退回写死的本机地址，登录器照样能开。
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The instance is serialized as it stands after Load, so a CertPath swapped in by
        // ApplyBundle is persisted on the next Save.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
