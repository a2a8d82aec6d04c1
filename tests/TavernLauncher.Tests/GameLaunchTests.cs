/*
 * Checks that GameLaunch.StartWow refuses bad input with a message and writes nothing into the
 * game folder, using fresh temporary folders and paths read from the test assembly's metadata.
 */
using System.Reflection;

namespace TavernLauncher.Tests;

public class GameLaunchTests
{
    /// <summary>测试工程记下的替身路径（stubs/ 下的门户与客户端）。</summary>
    internal static string Stub(string key) => typeof(GameLaunchTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    /// <summary>
    /// Each call makes a new temporary folder, so cases never share files; with withClient the file
    /// at the WowStub path is copied in as Wow.exe.
    /// </summary>
    internal static string GameFolder(bool withClient)
    {
        var game = Directory.CreateTempSubdirectory("tavern-game").FullName;
        if (withClient)
        {
            File.Copy(Stub("WowStub"), Path.Combine(game, "Wow.exe"));
        }
        return game;
    }

    /// <summary>
    /// In order the cases are: no Wow.exe, a realm address containing a space, an empty password,
    /// and a newline inside the password.
    /// </summary>
    [Theory]
    [InlineData(false, "127.0.0.1", "alice", "secret", "这个目录里没有冰封岗重铸.exe。")]
    [InlineData(true, "127.0.0.1 x", "alice", "secret", "服务器地址无效。")]
    [InlineData(true, "127.0.0.1", "alice", "", "请先在登录器里登录，再进入游戏。")]
    [InlineData(true, "127.0.0.1", "alice", "sec\nret", "账号或密码里不能换行。")]
    public void StartWow_refuses_and_hands_nothing_over(bool withClient, string realm, string user, string password, string refusal)
    {
        var game = GameFolder(withClient);
        Assert.Equal(refusal, GameLaunch.StartWow(game, realm, user, password));
        Assert.False(File.Exists(Path.Combine(game, "realmlist.wtf")));
        Assert.False(Directory.Exists(Path.Combine(game, "WTF")));
    }
}
