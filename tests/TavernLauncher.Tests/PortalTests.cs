/*
 * Runs the launcher's portal client against a live portal process, covering certificate pinning,
 * accounts, the game card and launch, launcher updates, profiles, friends, chat and the forum.
 * PortalFixture writes a shell script where the launcher looks for the portal program, lets
 * PortalHost.EnsureAsync start it, registers the GM account and later kills the process through
 * the PID the script records. Every test in PortalTests shares that one fixture and portal, so
 * each creates its own accounts with random names and checks only what it created.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TavernLauncher.Tests;

/// <summary>
/// 像发行版那样把门户放在登录器旁边的 portal/ 里（这里是拉起 stubs/TavernPortal 的脚本），
/// 再由 PortalHost.EnsureAsync 拉起它；第一个注册的账号是 GM。
/// </summary>
public sealed class PortalFixture : IAsyncLifetime
{
    /// <summary>
    /// A new temporary folder per fixture instance, holding the pid file, the certificate and the
    /// setup file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tavern-portal").FullName;

    /// <summary>
    /// Picked once when the fixture is created; the script passes it to the portal as --urls and
    /// every client here uses it.
    /// </summary>
    public string Url { get; } = "https://127.0.0.1:" + FreePort();
    public string Cert => Path.Combine(_dir, "tavern-portal.cer");
    public PortalClient Client { get; private set; } = null!;
    public SessionInfo Gm { get; private set; } = null!;

    /// <summary>
    /// Binding to port 0 lets the system choose an unused loopback port; the listener is disposed
    /// on return, which frees the port for the portal to use.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        // Published as the release file; the update test checks that the download is exactly these
        // 4096 bytes long.
        var setup = Path.Combine(_dir, "setup.exe");
        File.WriteAllBytes(setup, new byte[4096]);
        // Resolves to the portal folder next to the test output folder; the folder is created
        // because it may not exist yet.
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "portal", "TavernPortal.exe"));
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // The script writes its own PID and then uses exec, so dotnet takes over that same process
        // and the recorded PID belongs to the portal that DisposeAsync kills.
        File.WriteAllText(exe, $"#!/bin/sh\necho $$ > '{_dir}/pid'\nexec dotnet '{GameLaunchTests.Stub("PortalDll")}' --urls {Url}"
            + $" --cert '{Cert}' --release-version 9.0.0 --release-notes 新版 --release-file '{setup}'\n");
        // Without execute permission for the user, the script could not be started as a program.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Client and Gm stay null until this returns; registering right after startup, before any
        // test runs, is what makes gm the first account.
        await PortalHost.EnsureAsync(Url, Cert);
        Client = new PortalClient(Url, Cert);
        Gm = await Client.RegisterAsync("gm", "gm-pass", "");
    }

    public Task DisposeAsync()
    {
        Client.Dispose();
        // Reads the PID the script wrote; because of the exec in the script, this ends the portal
        // process itself.
        Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(_dir, "pid")))).Kill();
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit builds one PortalFixture for the whole class and passes that same instance to each test.
/// </summary>
public sealed class PortalTests(PortalFixture portal) : IClassFixture<PortalFixture>
{
    private PortalClient Client => portal.Client;

    /// <summary>
    /// Appends the first eight hex digits of a new GUID, e.g. alice1a2b3c4d, so names do not clash
    /// on the shared portal; every such account has the password pw.
    /// </summary>
    private Task<SessionInfo> NewUserAsync(string prefix)
        => Client.RegisterAsync(prefix + Guid.NewGuid().ToString("N")[..8], "pw", "");

    /// <summary>
    /// Returns two fresh accounts that are friends: a sends the request and b accepts it.
    /// </summary>
    private async Task<(SessionInfo A, SessionInfo B)> FriendsAsync()
    {
        var (a, b) = (await NewUserAsync("a"), await NewUserAsync("b"));
        await Client.RequestFriendAsync(a.Token, b.AccountId);
        await Client.AcceptFriendAsync(b.Token, a.AccountId);
        return (a, b);
    }

    [Fact]
    public async Task Launcher_started_the_portal_and_it_answers()
    {
        Assert.True(await Client.CheckHealthAsync());
    }

    [Fact]
    public async Task Only_the_pinned_certificate_is_trusted()
    {
        using var key = ECDsa.Create();
        using var other = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var otherPath = Path.GetTempFileName();
        File.WriteAllBytes(otherPath, other.Export(X509ContentType.Cert));

        // A wrong certificate and a certificate path with no file must both make the health check
        // report false and the update check return null, not throw.
        foreach (var certPath in new[] { otherPath, "missing.cer" })
        {
            using var client = new PortalClient(portal.Url, certPath);
            Assert.False(await client.CheckHealthAsync());
            Assert.Null(await LauncherUpdate.CheckAsync(portal.Url, certPath));
        }
    }

    [Fact]
    public void Plain_http_only_to_this_machine()
    {
        // The constructor itself refuses http to a remote host, while http to the IPv6 loopback
        // address is accepted with an empty certificate path.
        Assert.Equal("远程登录服务器必须使用 https。",
            Assert.Throws<PortalException>(() => new PortalClient("http://portal.example.com", "")).Message);
        new PortalClient("http://[::1]:8787", "").Dispose();
    }

    [Fact]
    public async Task Register_and_sign_in_with_the_portals_own_refusals()
    {
        var made = await NewUserAsync("alice");
        // Signing in with the name and password from registration must return the same account id
        // and name.
        var back = await Client.LoginAsync(made.Username, "pw");
        Assert.Equal((made.AccountId, made.Username), (back.AccountId, back.Username));

        // Each refusal arrives as a PortalException whose message is exactly the text checked
        // here.
        Assert.Equal("账号或密码不对。", (await Assert.ThrowsAsync<PortalException>(() => Client.LoginAsync(made.Username, "bad"))).Message);
        Assert.Equal("这个账号名已经有人用了。", (await Assert.ThrowsAsync<PortalException>(() => Client.RegisterAsync(made.Username, "pw", ""))).Message);
        Assert.Equal("请先登录。", (await Assert.ThrowsAsync<PortalException>(() => Client.GetProfileAsync("bad-token"))).Message);
    }

    [Fact]
    public async Task Game_card_leads_into_the_game()
    {
        var me = await NewUserAsync("player");
        // The card supplies the realm address that is handed to StartWow below.
        var card = await Client.GetWowAsync(me.Token);
        Assert.Equal(("魔兽世界", "冰封岗"), (card.Name, card.RealmName));

        var game = GameLaunchTests.GameFolder(withClient: true);
        // On success StartWow writes realmlist.wtf into Data/zhCN, so that folder must exist
        // first; the refusal cases only check the folder root and WTF.
        Directory.CreateDirectory(Path.Combine(game, "Data", "zhCN"));
        // A null return means the launch went ahead; refusals return a message instead.
        Assert.Null(GameLaunch.StartWow(game, card.RealmAddress, me.Username, "pw"));
        // Expected file content: the set realmlist line for the card's address, ending in CRLF.
        var realm = $"set realmlist {card.RealmAddress}\r\n";
        Assert.Equal(realm, File.ReadAllText(Path.Combine(game, "Data", "zhCN", "realmlist.wtf")));

        // 客户端替身读走交接文件后，把读到的和游戏目录里的 realmlist 留在 launched.txt。
        var launched = Path.Combine(game, "launched.txt");
        // Polls up to 100 times at 50 ms, about 5 seconds, because the client runs in its own
        // process and writes launched.txt later.
        for (var i = 0; i < 100 && !File.Exists(launched); i++) await Task.Delay(50);
        // Expected: the username, pw and the realm line, joined by LF.
        Assert.Equal($"{me.Username}\npw\n{realm}", File.ReadAllText(launched));
        // Once the client has run, LauncherLogin.txt must no longer exist under WTF.
        Assert.False(File.Exists(Path.Combine(game, "WTF", "LauncherLogin.txt")));
    }

    [Fact]
    public async Task Update_is_offered_and_downloaded_only_from_the_portal()
    {
        // The offer carries the version and notes given to the portal on its command line, plus a
        // path relative to the portal URL.
        var offer = await LauncherUpdate.CheckAsync(portal.Url, portal.Cert);
        Assert.Equal(new LauncherOffer("9.0.0", "新版", "/api/launcher/setup"), offer);
        // The downloaded file is as long as the 4096-byte setup file the fixture wrote.
        Assert.Equal(4096, new FileInfo(await LauncherUpdate.DownloadAsync(portal.Url, portal.Cert, offer!)).Length);

        // An absolute URL on another host fails with the message download, and the relative path
        // api/health fails with the message short.
        var elsewhere = offer! with { Url = "https://downloads.example.com/setup.exe" };
        Assert.Equal("download", (await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherUpdate.DownloadAsync(portal.Url, portal.Cert, elsewhere))).Message);
        var tooShort = offer with { Url = "api/health" };
        Assert.Equal("short", (await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherUpdate.DownloadAsync(portal.Url, portal.Cert, tooShort))).Message);
    }

    [Fact]
    public async Task Update_is_not_offered_for_the_running_version()
    {
        // A second portal over plain http on its own free port, released as version 1.0 and with
        // no certificate.
        var url = "http://127.0.0.1:" + PortalFixture.FreePort();
        using var old = Process.Start("dotnet", [GameLaunchTests.Stub("PortalDll"), "--urls", url, "--release-version", "1.0", "--release-file", "setup.exe"]);
        try
        {
            using var client = new PortalClient(url, "");
            var up = false;
            // Polls health up to 100 times at 100 ms, about 10 seconds, since this process is
            // started directly and not through PortalHost.
            for (var i = 0; i < 100 && !(up = await client.CheckHealthAsync()); i++) await Task.Delay(100);
            Assert.True(up);
            // Unlike the fixture's 9.0.0 release, a 1.0 release produces no offer.
            Assert.Null(await LauncherUpdate.CheckAsync(url, ""));
        }
        finally
        {
            // Kills the extra portal even when an assertion above fails.
            old.Kill();
        }
    }

    [Fact]
    public async Task Profile_name_and_avatar()
    {
        var me = await NewUserAsync("profile");
        Assert.Equal("名字已保存。", await Client.SaveDisplayNameAsync(me.Token, "霜语者"));
        // A new account has no avatar yet, so GetAvatarAsync returns null.
        Assert.Null(await Client.GetAvatarAsync(me.Token, me.AccountId));

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        await Client.UploadAvatarAsync(me.Token, png);
        var card = await Client.GetProfileAsync(me.Token);
        // Relation is self when an account views its own profile.
        Assert.Equal(("霜语者", true, "self"), (card.DisplayName, card.HasAvatar, card.Relation));
        // The stored avatar comes back byte for byte, and after ClearAvatarAsync it is null again.
        Assert.Equal(png, await Client.GetAvatarAsync(me.Token, me.AccountId));

        await Client.ClearAvatarAsync(me.Token);
        Assert.Null(await Client.GetAvatarAsync(me.Token, me.AccountId));
    }

    [Fact]
    public async Task Friends_search_request_accept_remove()
    {
        var (a, b) = (await NewUserAsync("a"), await NewUserAsync("b"));
        // Search returns either an error text or a list; before any request the found account's
        // relation is none.
        var (error, people) = await Client.SearchFriendsAsync(a.Token, b.Username);
        Assert.Null(error);
        Assert.Equal((b.AccountId, "none"), (Assert.Single(people).AccountId, people[0].Relation));
        (error, people) = await Client.SearchFriendsAsync(a.Token, " ");
        Assert.Equal("至少输入两个字。", error);
        Assert.Empty(people);

        await Client.RequestFriendAsync(a.Token, b.AccountId);
        // A pending request shows as Outgoing for the sender and Incoming for the receiver; after
        // acceptance the friend is in Ungrouped with relation friend.
        Assert.Equal(b.AccountId, Assert.Single((await Client.GetFriendsAsync(a.Token)).Outgoing).AccountId);
        Assert.Equal(a.AccountId, Assert.Single((await Client.GetFriendsAsync(b.Token)).Incoming).AccountId);
        await Client.AcceptFriendAsync(b.Token, a.AccountId);
        Assert.Equal("friend", Assert.Single((await Client.GetFriendsAsync(a.Token)).Ungrouped).Relation);

        // When one side removes the friend, the other side's list loses them too.
        await Client.RemoveFriendAsync(a.Token, b.AccountId);
        Assert.Empty((await Client.GetFriendsAsync(b.Token)).Ungrouped);
    }

    [Fact]
    public async Task Friend_groups_create_move_delete()
    {
        var (a, b) = await FriendsAsync();
        await Client.CreateGroupAsync(a.Token, "公会");
        var group = Assert.Single((await Client.GetFriendsAsync(a.Token)).Groups);
        // Moving a friend into a group takes them out of Ungrouped.
        await Client.MoveFriendAsync(a.Token, b.AccountId, group.Id);
        var lists = await Client.GetFriendsAsync(a.Token);
        Assert.Equal(b.AccountId, Assert.Single(Assert.Single(lists.Groups).Friends).AccountId);
        Assert.Empty(lists.Ungrouped);

        // Deleting the group puts its friend back in Ungrouped and keeps the friendship.
        await Client.DeleteGroupAsync(a.Token, group.Id);
        lists = await Client.GetFriendsAsync(a.Token);
        Assert.Empty(lists.Groups);
        Assert.Equal(b.AccountId, Assert.Single(lists.Ungrouped).AccountId);
    }

    [Fact]
    public async Task Chat_reads_new_lines_and_tells_own_apart()
    {
        var (a, b) = await FriendsAsync();
        await Client.SendChatAsync(a.Token, b.AccountId, "你好");
        // The recipient's friend entry counts one unread line.
        Assert.Equal(1, Assert.Single((await Client.GetFriendsAsync(b.Token)).Ungrouped).Unread);

        // With id 0 every line is returned; the same line reads as Mine only for its sender.
        var line = Assert.Single(await Client.ReadChatAsync(b.Token, a.AccountId, 0));
        Assert.Equal(("你好", a.AccountId, false), (line.Body, line.SenderId, line.Mine));
        Assert.True(Assert.Single(await Client.ReadChatAsync(a.Token, b.AccountId, 0)).Mine);
        // Passing the last id seen returns only newer lines, none here, and the read above has
        // reset the unread count to 0.
        Assert.Empty(await Client.ReadChatAsync(b.Token, a.AccountId, line.Id));
        Assert.Equal(0, Assert.Single((await Client.GetFriendsAsync(b.Token)).Ungrouped).Unread);
    }

    [Fact]
    public async Task Forum_thread_start_list_open_reply()
    {
        var me = await NewUserAsync("poster");
        // A random board name, so this thread is the only one listed there.
        var board = "b" + Guid.NewGuid().ToString("N")[..8];
        var id = await Client.CreateThreadAsync(me.Token, board, "组队", "来人");
        Assert.Equal("已回复。", await Client.ReplyThreadAsync(me.Token, id, "我来"));

        var (canPost, isGm, threads, _) = await Client.ListThreadsAsync(me.Token, board);
        Assert.Equal((true, false), (canPost, isGm));
        var summary = Assert.Single(threads);
        // ReplyCount counts the one reply and not the opening post; LastName is the poster's own
        // username after they replied.
        Assert.Equal((id, "组队", 1, me.Username), (summary.Id, summary.Title, summary.ReplyCount, summary.LastName));
        var thread = await Client.GetThreadAsync(me.Token, id);
        Assert.Equal(("来人", "我来"), (thread.Opening.Body, Assert.Single(thread.Replies).Body));
    }

    [Fact]
    public async Task Forum_moderation_is_for_the_gm_only()
    {
        var me = await NewUserAsync("member");
        // An ordinary member creates the thread in the general board.
        var id = await Client.CreateThreadAsync(me.Token, "general", "开服公告", "今晚开服");
        // Moderation calls take an action name and a text value, e.g. pin with 2.
        Assert.Equal("只有 GM 能管理帖子。",
            (await Assert.ThrowsAsync<PortalException>(() => Client.ModerateThreadAsync(me.Token, id, "pin", "2"))).Message);
        // An ordinary member cannot post in the notice board.
        Assert.False((await Client.ListThreadsAsync(me.Token, "notice")).CanPost);

        await Client.ModerateThreadAsync(portal.Gm.Token, id, "pin", "2");
        await Client.ModerateThreadAsync(portal.Gm.Token, id, "essence", "1");
        await Client.ModerateThreadAsync(portal.Gm.Token, id, "titleColor", "#C41E3A");
        var asGm = await Client.ListThreadsAsync(portal.Gm.Token, "notice");
        Assert.Equal((true, true), (asGm.CanPost, asGm.IsGm));
        // For the GM, the thread from general shows up among the pins of the notice listing, with
        // the values set above.
        var pinned = Assert.Single(asGm.Pins, t => t.Id == id);
        Assert.Equal((2, true, "#C41E3A"), (pinned.Pin, pinned.Essence, pinned.TitleColor));
        // An ordinary member opening the thread sees the same moderation values.
        var thread = await Client.GetThreadAsync(me.Token, id);
        Assert.Equal((2, true, "#C41E3A"), (thread.Pin, thread.Essence, thread.TitleColor));
    }
}
