/*
 * Self-update for the launcher through the portal over HTTPS. CheckAsync reads
 * api/launcher/release and returns an offer only when its version is higher than CurrentVersion;
 * any failure gives null. DownloadAsync fetches the offer's file into the temp folder, but only
 * from the portal's own scheme, host and port. StartInstaller then runs it silently through a
 * delayed cmd so this process can exit first. Both HTTP calls use CreateClient, which checks the
 * server certificate against a certificate file when one exists, and otherwise by normal chain
 * validation.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace TavernLauncher;

/// <summary>
/// Built by CheckAsync with Version and Url trimmed and Notes cut to at most 80 characters; Url may
/// be relative to the portal address.
/// </summary>
public sealed record LauncherOffer(string Version, string Notes, string Url);

/// <summary>
/// 登录器自升级。首页启动后静默问一次门户，有新版就在顶栏打成「有新版」，
/// 点下去才真的下安装程序——和管理端"有更新就通知、你点更新才动"是一回事。
/// </summary>
internal static class LauncherUpdate
{
    /// <summary>取程序集版本的前三段，和门户给的版本比较。</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{(v.Build < 0 ? 0 : v.Build)}";
        }
    }

    public static async Task<LauncherOffer?> CheckAsync(string portalUrl, string certPath)
    {
        try
        {
            using var client = CreateClient(portalUrl, certPath, TimeSpan.FromSeconds(15));
            using var response = await client.GetAsync("api/launcher/release");
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var body = await response.Content.ReadFromJsonAsync<ReleaseBody>();
            if (body == null || string.IsNullOrWhiteSpace(body.Version) || string.IsNullOrWhiteSpace(body.Url))
            {
                return null;
            }
            if (!IsNewer(body.Version, CurrentVersion))
            {
                return null;
            }
            var notes = body.Notes ?? "";
            if (notes.Length > 80)
            {
                notes = notes[..80];
            }
            return new LauncherOffer(body.Version.Trim(), notes, body.Url.Trim());
        }
        catch (Exception)
        {
            // Network, TLS, timeout, status and JSON errors all end here, so the caller simply
            // sees no update.
            return null;
        }
    }

    public static async Task<string> DownloadAsync(string portalUrl, string certPath, LauncherOffer offer)
    {
        // Fixed file name in %TEMP%\IceveilHold; File.Create overwrites an earlier download.
        var dir = Path.Combine(Path.GetTempPath(), "IceveilHold");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "冰封岗登录器.exe");
        using var client = CreateClient(portalUrl, certPath, TimeSpan.FromMinutes(20));
        // 安装包只从门户本身下载（同一协议、主机和端口），走的是同一张钉住的证书。
        var target = new Uri(client.BaseAddress!, offer.Url);
        // An absolute Url replaces the base and a relative one resolves against it; either must
        // keep the base's scheme, host and port, or the call throws.
        if (Uri.Compare(target, client.BaseAddress!, UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new InvalidOperationException("download");
        }
        using var response = await client.GetAsync(target);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("download");
        }
        await using var input = await response.Content.ReadAsStreamAsync();
        await using var output = File.Create(path);
        await input.CopyToAsync(output);
        // A body under 1024 bytes is refused after it is written; the short file stays on disk.
        if (output.Length < 1024)
        {
            throw new InvalidOperationException("short");
        }
        return path;
    }

    /// <summary>
    /// ping -n 3 sends three echoes one second apart, which gives roughly two seconds of delay;
    /// start with an empty title then launches the setup without waiting for it.
    /// </summary>
    public static void StartInstaller(string setupPath)
    {
        // 路径会拼进 cmd 命令行，带引号、百分号或换行的路径不拉起。
        if (setupPath?.IndexOfAny(new[] { '"', '%', '\r', '\n' }) >= 0)
        {
            return;
        }
        // 安装程序得等这边退出、把文件锁放掉才能覆盖；拉起来后稍等两秒开装，自己随即关掉。
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c ping 127.0.0.1 -n 3 >nul & start \"\" \"" + setupPath
                + "\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>
    /// Example: remote "1.5" pads to 1.5.0, which beats local 1.4.9; equal or unparseable versions
    /// give false.
    /// </summary>
    private static bool IsNewer(string remote, string local)
    {
        // 本地版本只有三段；两边都补齐三段再比。
        return Version.TryParse(Pad(remote), out var a)
            && Version.TryParse(Pad(local), out var b)
            && a > b;
    }

    private static string Pad(string version)
    {
        var parts = version.Trim().Split('.');
        if (parts.Length >= 3)
        {
            return $"{parts[0]}.{parts[1]}.{parts[2]}";
        }
        if (parts.Length == 2)
        {
            return $"{version.Trim()}.0";
        }
        // A single part such as "3" becomes 3.0.0; text that still does not parse makes IsNewer
        // return false.
        return $"{version.Trim()}.0.0";
    }

    private static HttpClient CreateClient(string portalUrl, string certPath, TimeSpan timeout)
    {
        X509Certificate2? pinned = null;
        if (File.Exists(certPath))
        {
            pinned = new X509Certificate2(certPath);
        }
        // With a certificate file, chain and name errors are ignored as long as the SHA-1 hash
        // strings match; without one, only error-free validation passes.
        var handler = new HttpClientHandler
        {
            // 登录器钉的是门户 TLS 证书本身（自签）。
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                certificate != null && (pinned != null
                    ? string.Equals(certificate.GetCertHashString(), pinned.GetCertHashString(), StringComparison.OrdinalIgnoreCase)
                    : errors == SslPolicyErrors.None),
        };
        return new HttpClient(handler)
        {
            BaseAddress = new Uri(portalUrl.TrimEnd('/') + "/"),
            Timeout = timeout,
        };
    }

    /// <summary>
    /// Nullable properties let a partial body deserialize, and CheckAsync then rejects it;
    /// ReadFromJsonAsync matches the names case-insensitively.
    /// </summary>
    private sealed class ReleaseBody
    {
        public string? Version { get; set; }
        public string? Notes { get; set; }
        public string? Url { get; set; }
    }
}
