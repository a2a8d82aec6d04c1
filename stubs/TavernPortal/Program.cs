// 替身：冰封岗门户服务器（TavernPortal）的简易替身，不是真门户。
// 只答登录器 PortalClient 与 LauncherUpdate 调用的那些路由，状态全在内存里，不存角色。
// 选项：--urls（默认 https://127.0.0.1:8787）、--cert（公钥 .cer 写到哪，默认 tavern-portal.cer）、
// --release-version / --release-notes / --release-file（给了才提供登录器新版）。
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var urls = config["urls"] ?? "https://127.0.0.1:8787";
builder.WebHost.UseUrls(urls);
if (urls.Contains("https:"))
{
    // 每次启动现做一张 127.0.0.1 的自签证书，公钥写出去给登录器钉。
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    File.WriteAllBytes(config["cert"] ?? "tavern-portal.cer", certificate.Export(X509ContentType.Cert));
    builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
}

var app = builder.Build();
var accounts = new List<Account>();
var sessions = new Dictionary<string, Account>();
var requests = new HashSet<(uint From, uint To)>();
var friends = new Dictionary<(uint Owner, uint Friend), uint>(); // 值是好友所在分组，0 为未分组
var groups = new List<Group>();
var lines = new List<Line>();
var lastRead = new Dictionary<(uint Reader, uint Friend), ulong>();
var threads = new List<ForumThread>();
const string GmBoard = "notice"; // 公告版：只有 GM 能发帖
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try { await next(); } finally { gate.Release(); }
});

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static IResult Message(string message) => Results.Json(new { message });
static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm");
Account Me(HttpContext c) => sessions[c.Request.Headers.Authorization.ToString()["Bearer ".Length..]];
Account? Find(uint id) => accounts.Find(a => a.Id == id);
bool AreFriends(Account me, uint other) => friends.ContainsKey((me.Id, other));
int Unread(Account me, uint friend) => lines.Count(l => l.From == friend && l.To == me.Id
    && l.Id > lastRead.GetValueOrDefault((me.Id, friend)));
string Relation(Account me, uint other) => other == me.Id ? "self"
    : AreFriends(me, other) ? "friend"
    : requests.Contains((other, me.Id)) ? "incoming"
    : requests.Contains((me.Id, other)) ? "outgoing" : "none";
object Card(Account me, Account a) => new
{
    accountId = a.Id, username = a.Username, displayName = a.DisplayName, hasAvatar = a.Avatar != null,
    relation = Relation(me, a.Id), characters = Array.Empty<object>(), unread = Unread(me, a.Id),
};
object Session(Account a)
{
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = a;
    return new { token, username = a.Username, accountId = a.Id };
}
object Post(uint accountId, string body, string createdAt)
{
    var a = Find(accountId)!;
    return new { accountId, username = a.Username, displayName = a.DisplayName, hasAvatar = a.Avatar != null, body, createdAt };
}
object Summary(ForumThread t)
{
    var last = t.Replies.Count > 0 ? t.Replies[^1] : new Reply(t.AuthorId, t.Body, t.CreatedAt);
    var author = Find(t.AuthorId)!;
    return new
    {
        id = t.Id, accountId = author.Id, username = author.Username, displayName = author.DisplayName,
        hasAvatar = author.Avatar != null, title = t.Title, excerpt = t.Body.Length > 40 ? t.Body[..40] : t.Body,
        replyCount = t.Replies.Count, createdAt = t.CreatedAt, lastName = Find(last.AuthorId)!.Username,
        lastAt = last.CreatedAt, board = t.Board, pin = t.Pin, essence = t.Essence, titleColor = t.TitleColor,
    };
}
void Befriend(uint a, uint b)
{
    requests.Remove((a, b));
    requests.Remove((b, a));
    friends.TryAdd((a, b), 0);
    friends.TryAdd((b, a), 0);
}

app.MapGet("/api/health", () => Results.Json(new { ok = true }));
app.MapPost("/api/register", (Credentials c) =>
{
    if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrEmpty(c.Password)) return Error(400, "账号和密码都要填。");
    var name = c.Username.Trim();
    if (accounts.Exists(a => a.Username.Equals(name, StringComparison.OrdinalIgnoreCase))) return Error(409, "这个账号名已经有人用了。");
    var account = new Account((uint)accounts.Count + 1, name, c.Password) { IsGm = accounts.Count == 0 };
    accounts.Add(account);
    return Results.Json(Session(account));
});
app.MapPost("/api/login", (Credentials c) =>
{
    var account = accounts.Find(a => a.Username.Equals(c.Username, StringComparison.OrdinalIgnoreCase) && a.Password == c.Password);
    return account == null ? Error(401, "账号或密码不对。") : Results.Json(Session(account));
});
app.MapGet("/api/launcher/release", () => config["release-version"] is { } version
    ? Results.Json(new { version, notes = config["release-notes"] ?? "", url = "/api/launcher/setup" })
    : Error(404, "没有新版。"));
app.MapGet("/api/launcher/setup", () => config["release-file"] is { } file
    ? Results.File(Path.GetFullPath(file), "application/octet-stream")
    : Error(404, "没有新版。"));

// 以下都要登录：没带或带错 token 一律 401。
var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && sessions.ContainsKey(header["Bearer ".Length..])
        ? await next(context) : Error(401, "请先登录。");
});
api.MapGet("/games", () => Results.Json(new
{
    games = new[] { new { name = "魔兽世界", subtitle = "巫妖王之怒 3.3.5", realmName = "冰封岗", realmAddress = "127.0.0.1", executable = "Wow.exe" } },
}));

api.MapGet("/profile", (HttpContext c) => Results.Json(Card(Me(c), Me(c))));
api.MapPost("/profile", (HttpContext c, NameBody b) =>
{
    Me(c).DisplayName = (b.DisplayName ?? "").Trim();
    return Message("名字已保存。");
});
api.MapPost("/profile/avatar", async (HttpContext c) =>
{
    using var body = new MemoryStream();
    await c.Request.Body.CopyToAsync(body);
    var png = body.ToArray();
    if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
        return Error(400, "头像必须是 PNG 图片。");
    Me(c).Avatar = png;
    return Message("头像已保存。");
});
api.MapDelete("/profile/avatar", (HttpContext c) =>
{
    Me(c).Avatar = null;
    return Message("头像已移除。");
});
api.MapGet("/avatar/{id}", (uint id) => Find(id)?.Avatar is { } png ? Results.Bytes(png, "image/png") : Error(404, "没有头像。"));

api.MapGet("/friends", (HttpContext c) =>
{
    var me = Me(c);
    List<object> Cards(Func<Account, bool> which) => accounts.Where(which).Select(a => Card(me, a)).ToList();
    return Results.Json(new
    {
        incoming = Cards(a => requests.Contains((a.Id, me.Id))),
        outgoing = Cards(a => requests.Contains((me.Id, a.Id))),
        groups = groups.Where(g => g.Owner == me.Id).Select(g => new
        {
            id = g.Id, name = g.Name,
            friends = Cards(a => friends.TryGetValue((me.Id, a.Id), out var gid) && gid == g.Id),
        }),
        ungrouped = Cards(a => friends.TryGetValue((me.Id, a.Id), out var gid) && gid == 0),
    });
});
api.MapGet("/friends/search", (HttpContext c, string? q) =>
{
    var me = Me(c);
    q = (q ?? "").Trim();
    if (q.Length < 2) return Results.Json(new { error = "至少输入两个字。", results = Array.Empty<object>() });
    return Results.Json(new
    {
        results = accounts.Where(a => a.Username.Contains(q, StringComparison.OrdinalIgnoreCase)
            || a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(a => Card(me, a)),
    });
});
api.MapPost("/friends/request", (HttpContext c, FriendBody b) =>
{
    var me = Me(c);
    if (b.AccountId == me.Id || Find(b.AccountId) == null) return Error(400, "找不到这个人。");
    if (AreFriends(me, b.AccountId)) return Error(400, "已经是好友了。");
    if (requests.Contains((b.AccountId, me.Id)))
    {
        Befriend(me.Id, b.AccountId); // 对方也申请过：直接成为好友
        return Message("已成为好友。");
    }
    requests.Add((me.Id, b.AccountId));
    return Message("好友申请已发出。");
});
api.MapPost("/friends/accept", (HttpContext c, FriendBody b) =>
{
    var me = Me(c);
    if (!requests.Contains((b.AccountId, me.Id))) return Error(400, "没有这条好友申请。");
    Befriend(me.Id, b.AccountId);
    return Message("已成为好友。");
});
api.MapPost("/friends/remove", (HttpContext c, FriendBody b) =>
{
    var me = Me(c);
    requests.Remove((me.Id, b.AccountId));
    requests.Remove((b.AccountId, me.Id));
    friends.Remove((me.Id, b.AccountId));
    friends.Remove((b.AccountId, me.Id));
    return Message("已删除。");
});
api.MapPost("/friends/groups", (HttpContext c, GroupBody b) =>
{
    if (string.IsNullOrWhiteSpace(b.Name)) return Error(400, "分组要有名字。");
    groups.Add(new Group((uint)groups.Count + 1, Me(c).Id, b.Name.Trim()));
    return Message("分组已建好。");
});
api.MapPost("/friends/groups/delete", (HttpContext c, GroupBody b) =>
{
    var me = Me(c);
    if (groups.RemoveAll(g => g.Id == b.Id && g.Owner == me.Id) == 0) return Error(404, "没有这个分组。");
    foreach (var key in friends.Where(f => f.Key.Owner == me.Id && f.Value == b.Id).Select(f => f.Key).ToList())
        friends[key] = 0;
    return Message("分组已解散。");
});
api.MapPost("/friends/groups/move", (HttpContext c, MoveBody b) =>
{
    var me = Me(c);
    if (!AreFriends(me, b.AccountId)) return Error(400, "对方还不是你的好友。");
    if (b.GroupId != 0 && !groups.Exists(g => g.Id == b.GroupId && g.Owner == me.Id)) return Error(404, "没有这个分组。");
    friends[(me.Id, b.AccountId)] = b.GroupId;
    return Message("已放入分组。");
});

api.MapGet("/chat/{friendId}", (HttpContext c, uint friendId, ulong? after) =>
{
    var me = Me(c);
    if (!AreFriends(me, friendId)) return Error(403, "只能和好友聊天。");
    var found = lines.Where(l => l.Id > (after ?? 0)
        && ((l.From, l.To) == (me.Id, friendId) || (l.From, l.To) == (friendId, me.Id))).ToList();
    if (lines.Count > 0) lastRead[(me.Id, friendId)] = lines[^1].Id;
    return Results.Json(new
    {
        lines = found.Select(l => new { id = l.Id, senderId = l.From, body = l.Body, createdAt = l.CreatedAt, mine = l.From == me.Id }),
    });
});
api.MapPost("/chat/{friendId}", (HttpContext c, uint friendId, ChatBody b) =>
{
    var me = Me(c);
    if (!AreFriends(me, friendId)) return Error(403, "只能和好友聊天。");
    if (string.IsNullOrWhiteSpace(b.Body)) return Error(400, "消息是空的。");
    lines.Add(new Line((ulong)lines.Count + 1, me.Id, friendId, b.Body, Now()));
    return Message("已发送。");
});

api.MapGet("/forum/threads", (HttpContext c, string? board) =>
{
    var me = Me(c);
    board = string.IsNullOrWhiteSpace(board) ? "general" : board;
    return Results.Json(new
    {
        canPost = board != GmBoard || me.IsGm,
        isGm = me.IsGm,
        threads = threads.Where(t => t.Board == board && t.Pin < 2).OrderByDescending(t => t.Pin)
            .ThenByDescending(t => t.Id).Select(Summary),
        globalPins = threads.Where(t => t.Pin == 2).Select(Summary),
    });
});
api.MapPost("/forum/threads", (HttpContext c, ThreadBody b) =>
{
    var me = Me(c);
    var board = string.IsNullOrWhiteSpace(b.Board) ? "general" : b.Board;
    if (board == GmBoard && !me.IsGm) return Error(403, "只有 GM 能在这个版块发帖。");
    if (string.IsNullOrWhiteSpace(b.Title) || string.IsNullOrWhiteSpace(b.Body)) return Error(400, "标题和内容都要写。");
    var thread = new ForumThread((uint)threads.Count + 1, board, me.Id, b.Title.Trim(), b.Body, Now());
    threads.Add(thread);
    return Results.Json(new { id = thread.Id });
});
api.MapGet("/forum/threads/{id}", (uint id) =>
{
    var t = threads.Find(t => t.Id == id);
    return t == null ? Error(404, "没有这个帖子。") : Results.Json(new
    {
        id = t.Id, title = t.Title, board = t.Board, opening = Post(t.AuthorId, t.Body, t.CreatedAt),
        replies = t.Replies.Select(r => Post(r.AuthorId, r.Body, r.CreatedAt)), pin = t.Pin, essence = t.Essence, titleColor = t.TitleColor,
    });
});
api.MapPost("/forum/threads/{id}/replies", (HttpContext c, uint id, ChatBody b) =>
{
    var t = threads.Find(t => t.Id == id);
    if (t == null) return Error(404, "没有这个帖子。");
    if (string.IsNullOrWhiteSpace(b.Body)) return Error(400, "回复是空的。");
    t.Replies.Add(new Reply(Me(c).Id, b.Body, Now()));
    return Message("已回复。");
});
api.MapPost("/forum/threads/{id}/moderate", (HttpContext c, uint id, ModerateBody b) =>
{
    if (!Me(c).IsGm) return Error(403, "只有 GM 能管理帖子。");
    var t = threads.Find(t => t.Id == id);
    if (t == null) return Error(404, "没有这个帖子。");
    switch (b.Action)
    {
        case "pin" when int.TryParse(b.Value, out var pin) && pin is >= 0 and <= 2: t.Pin = pin; break;
        case "essence": t.Essence = b.Value is "1" or "true"; break;
        case "titleColor": t.TitleColor = (b.Value ?? "").Trim(); break;
        default: return Error(400, "不认识的操作。");
    }
    return Message("已处理。");
});

app.Run();

sealed record Credentials(string? Username, string? Password);
sealed record NameBody(string? DisplayName);
sealed record FriendBody(uint AccountId);
sealed record GroupBody(uint Id, string? Name);
sealed record MoveBody(uint AccountId, uint GroupId);
sealed record ChatBody(string? Body);
sealed record ThreadBody(string? Board, string? Title, string? Body);
sealed record ModerateBody(string? Action, string? Value);
sealed record Group(uint Id, uint Owner, string Name);
sealed record Line(ulong Id, uint From, uint To, string Body, string CreatedAt);
sealed record Reply(uint AuthorId, string Body, string CreatedAt);

sealed class Account(uint id, string username, string password)
{
    public uint Id { get; } = id;
    public string Username { get; } = username;
    public string Password { get; } = password;
    public string DisplayName { get; set; } = "";
    public byte[]? Avatar { get; set; }
    public bool IsGm { get; init; }
}

sealed class ForumThread(uint id, string board, uint authorId, string title, string body, string createdAt)
{
    public uint Id { get; } = id;
    public string Board { get; } = board;
    public uint AuthorId { get; } = authorId;
    public string Title { get; } = title;
    public string Body { get; } = body;
    public string CreatedAt { get; } = createdAt;
    public List<Reply> Replies { get; } = new();
    public int Pin { get; set; }
    public bool Essence { get; set; }
    public string TitleColor { get; set; } = "";
}
