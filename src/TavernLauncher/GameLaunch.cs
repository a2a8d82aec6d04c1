/*
 * Hands a logged-in session to the game client. StartWow checks the folder, realm address and
 * credentials, and refuses if any of the three client process names is running. It then writes the
 * realm line to one or two realmlist.wtf files and the credentials to WTF\LauncherLogin.txt, and
 * starts the executable that ClientExe picks. It returns null on success or a message for the
 * user. When the process fails to start, the login file is deleted again; file-write errors are
 * not caught and reach the caller.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TavernLauncher;

/// <summary>
/// 登录后把会话交给客户端：写一份 LauncherLogin.txt（启动器外框会读后删）
/// 和 realmlist，再拉起 冰封岗重铸.exe。
/// </summary>
public static class GameLaunch
{
    /// <summary>null 或一段出错信息；成功返回 null。</summary>
    public static string? StartWow(string gamePath, string realmAddress, string username, string password)
    {
        var exePath = ClientExe(gamePath);
        if (exePath == null)
        {
            return "这个目录里没有冰封岗重铸.exe。";
        }
        // Spaces and line breaks are refused because the address becomes the single argument of a
        // one-line "set realmlist" command.
        if (string.IsNullOrWhiteSpace(realmAddress) || realmAddress.IndexOfAny(new[] { '\r', '\n', ' ' }) >= 0)
        {
            return "服务器地址无效。";
        }
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return "请先在登录器里登录，再进入游戏。";
        }
        // The login file holds one value per line, so an embedded newline would split a value
        // across lines and shift the password.
        if (username.IndexOfAny(new[] { '\r', '\n' }) >= 0 || password.IndexOfAny(new[] { '\r', '\n' }) >= 0)
        {
            return "账号或密码里不能换行。";
        }
        // All three names that ClientExe accepts are checked, whichever of them exists in this
        // folder.
        if (Process.GetProcessesByName("冰封岗重铸").Length > 0
            || Process.GetProcessesByName("HEITAVERN").Length > 0
            || Process.GetProcessesByName("Wow").Length > 0)
        {
            return "魔兽世界已经在运行。先退出游戏，再从这里进入。";
        }

        var realm = "set realmlist " + realmAddress + "\r\n";
        // false leaves out the UTF-8 byte order mark, so each file starts directly with its text.
        var utf8 = new UTF8Encoding(false);

        // The locale copy is written only when Data\zhCN already exists; the copy in the game root
        // is always written.
        var dataDir = Path.Combine(gamePath, "Data", "zhCN");
        if (Directory.Exists(dataDir))
        {
            File.WriteAllText(Path.Combine(dataDir, "realmlist.wtf"), realm, utf8);
        }
        File.WriteAllText(Path.Combine(gamePath, "realmlist.wtf"), realm, utf8);

        var wtf = Path.Combine(gamePath, "WTF");
        Directory.CreateDirectory(wtf);
        var loginPath = Path.Combine(wtf, "LauncherLogin.txt");
        // Layout: username, newline, password, newline.
        File.WriteAllText(loginPath, username + "\n" + password + "\n", utf8);

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = gamePath,
                UseShellExecute = false,
            });
        }
        catch (Exception)
        {
            // Only this failure path removes the credentials; on success the file stays for the
            // reader described in the class summary.
            TryDelete(loginPath);
            return "客户端没有启动。";
        }
        return null;
    }

    /// <summary>
    /// 依次找 冰封岗重铸.exe、HEITAVERN.EXE、Wow.exe；都没有就返回 null。
    /// </summary>
    public static string? ClientExe(string gamePath)
    {
        if (string.IsNullOrWhiteSpace(gamePath))
        {
            return null;
        }
        // First match wins: a folder holding both HEITAVERN.EXE and Wow.exe yields HEITAVERN.EXE.
        var named = Path.Combine(gamePath, "冰封岗重铸.exe");
        if (File.Exists(named))
        {
            return named;
        }
        var shell = Path.Combine(gamePath, "HEITAVERN.EXE");
        if (File.Exists(shell))
        {
            return shell;
        }
        var wow = Path.Combine(gamePath, "Wow.exe");
        return File.Exists(wow) ? wow : null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // 文件被客户端占走删不掉也无所谓。
        }
    }
}
