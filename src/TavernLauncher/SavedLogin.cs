/*
 * Stores a single password in the user's application data folder, encrypted with Windows DPAPI for
 * the current user, and reads or deletes it on request. Store overwrites any earlier copy, while
 * Load and Clear swallow failures.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TavernLauncher;

static class SavedLogin
{
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TavernLauncher", "login.bin");

    public static void Store(string password)
    {
        // The folder must exist first, or WriteAllBytes throws.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, cipher);
    }

    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            var text = Encoding.UTF8.GetString(clear);
            // An empty stored password reads back as null, the same as no file.
            return text.Length == 0 ? null : text;
        }
        catch // 坏文件、解密失败等任何失败都只当没存，别让启动闪退
        {
            return null;
        }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}
