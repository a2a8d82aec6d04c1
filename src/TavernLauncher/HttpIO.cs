/*
 * Wraps the portal's JSON-over-HTTPS API for sessions, profiles and avatars, friends and groups,
 * one-to-one chat and the forum, and can start a local portal process when none answers. Most
 * calls build a request through Authorized, send it through SendAsync, and copy fields from the
 * returned JsonDocument into plain records. Login and registration go through PostSessionAsync
 * without a token, and avatar downloads read raw bytes instead of JSON. Apart from the health
 * check, transport failures, timeouts, unparsable bodies and error statuses surface as
 * PortalException. PortalHost reaches the portal only through short-lived PortalClient instances
 * used for health checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;

namespace TavernLauncher;

/// <summary>门户 HTTPS 客户端：登录、资料、好友、聊天与论坛。</summary>
/// <remarks>证书过不了常规校验时，只认与随包证书指纹一致的那张。</remarks>
public sealed class PortalClient : IDisposable
{
    /// <summary>
    /// One client serves every call for the life of this object, and its handler carries the
    /// certificate callback, so a plain default client would lose the pinning.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Null when the certificate file is absent; PinCertificate then accepts only certificates that
    /// pass normal validation.
    /// </summary>
    private readonly X509Certificate2? _pinned;

    public PortalClient(string baseUrl, string certPath)
    {
        // A malformed URL throws UriFormatException here, before any check below runs.
        var uri = new System.Uri(baseUrl);
        if (uri.Scheme == "http" && uri.Host is not ("127.0.0.1" or "localhost" or "[::1]"))
            throw new PortalException("远程登录服务器必须使用 https。");
        // Loaded before the handler exists; the callback reads this field on every TLS handshake.
        if (File.Exists(certPath)) _pinned = new X509Certificate2(certPath);
        // 自签名证书过不了常规校验链；改认随包证书的指纹。
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = PinCertificate,
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new System.Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = System.TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// True only for a 2xx reply from the health endpoint; any exception, including a timeout or a
    /// rejected certificate, becomes false, so PortalHost can poll it freely.
    /// </summary>
    public async Task<bool> CheckHealthAsync()
    {
        try
        {
            using var res = await _http.GetAsync("api/health");
            return res.IsSuccessStatusCode;
        }
        catch (System.Exception) { return false; }
    }

    /// <summary>
    /// No token exists yet, so no Authorization header is sent; the empty email gives the body the
    /// same fields as registration.
    /// </summary>
    public Task<SessionInfo> LoginAsync(string username, string password)
        => PostSessionAsync("api/login", new { username, password, email = "" });

    public Task<SessionInfo> RegisterAsync(string username, string password, string email)
        => PostSessionAsync("api/register", new { username, password, email });

    /// <summary>玩家资料：头像与名字。token 就是登录时那串会话 token。</summary>
    public async Task<PersonCard> GetProfileAsync(string token)
    {
        // The card's relation defaults to "self" unless the response carries its own relation
        // string.
        using var request = Authorized(HttpMethod.Get, "api/profile", token);
        using var document = await SendAsync(request);
        return ReadCard(document.RootElement, "self");
    }

    public async Task<string> SaveDisplayNameAsync(string token, string displayName)
    {
        using var request = Authorized(HttpMethod.Post, "api/profile", token);
        request.Content = JsonContent.Create(new { displayName });
        using var document = await SendAsync(request);
        // Returns the server's message when the response has one and a local confirmation
        // otherwise; the other message-returning methods below follow the same pattern.
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "名字已保存。"
            : "名字已保存。";
    }

    /// <summary>传 PNG 字节。</summary>
    public async Task<string> UploadAvatarAsync(string token, byte[] png)
    {
        using var request = Authorized(HttpMethod.Post, "api/profile/avatar", token);
        // The bytes are sent raw, not JSON-encoded, and labelled image/png; nothing here checks
        // that they really are PNG.
        var content = new ByteArrayContent(png);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        request.Content = content;
        using var document = await SendAsync(request);
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "头像已保存。"
            : "头像已保存。";
    }

    public async Task ClearAvatarAsync(string token)
    {
        using var request = Authorized(HttpMethod.Delete, "api/profile/avatar", token);
        // The parsed body is disposed at once; only the status check inside SendAsync matters
        // here.
        using var _ = await SendAsync(request);
    }

    public async Task<byte[]?> GetAvatarAsync(string token, uint accountId)
    {
        using var request = Authorized(HttpMethod.Get, $"api/avatar/{accountId}", token);
        HttpResponseMessage response;
        // Bypasses SendAsync because the body is image bytes, not JSON, but transport failures
        // still map to the same PortalException.
        try { response = await _http.SendAsync(request); }
        catch (HttpRequestException) { throw new PortalException("暂时登不上去，请稍后再试。"); }
        catch (TaskCanceledException) { throw new PortalException("暂时登不上去，请稍后再试。"); }
        using (response)
        {
            // 404 means the account has no avatar and yields null instead of an error; any other
            // failure status throws.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            if (!response.IsSuccessStatusCode) throw new PortalException("头像加载失败。");
            return await response.Content.ReadAsByteArrayAsync();
        }
    }

    /// <summary>好友名单：收到的、发出的申请，分组与未分组的好友。</summary>
    public async Task<FriendLists> GetFriendsAsync(string token)
    {
        using var request = Authorized(HttpMethod.Get, "api/friends", token);
        using var document = await SendAsync(request);
        var root = document.RootElement;
        var groups = new List<FriendGroup>();
        // A missing groups key gives an empty group list, and each group's members default to
        // relation "friend".
        if (root.TryGetProperty("groups", out var groupItems))
            foreach (var group in groupItems.EnumerateArray())
                groups.Add(new FriendGroup(
                    group.GetProperty("id").GetUInt32(),
                    group.GetProperty("name").GetString() ?? "",
                    ReadCards(group, "friends", "friend")));
        // Default relations follow the section a card came from, with "friend" for ungrouped
        // entries; a card's own relation field still overrides them.
        return new FriendLists(
            ReadCards(root, "incoming", "incoming"),
            ReadCards(root, "outgoing", "outgoing"),
            groups,
            ReadCards(root, "ungrouped", "friend"));
    }

    public async Task<(string? Error, IReadOnlyList<PersonCard> People)> SearchFriendsAsync(string token, string query)
    {
        // The query is percent-encoded, so "a b&c" goes out as q=a%20b%26c and cannot inject extra
        // query parameters.
        var path = "api/friends/search?q=" + System.Uri.EscapeDataString(query);
        using var request = Authorized(HttpMethod.Get, path, token);
        using var document = await SendAsync(request);
        var root = document.RootElement;
        // A string "error" in a successful response is returned next to the results instead of
        // being thrown, so the caller can show it alongside any matches; a non-string error is
        // ignored.
        var error = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // "none" is only the fallback relation for results that lack their own.
        return (error, ReadCards(root, "results", "none"));
    }

    /// <summary>
    /// The three friend actions share PostFriendAsync and differ only by endpoint.
    /// </summary>
    public Task<string> RequestFriendAsync(string token, uint accountId) => PostFriendAsync(token, "api/friends/request", accountId);
    public Task<string> AcceptFriendAsync(string token, uint accountId) => PostFriendAsync(token, "api/friends/accept", accountId);
    public Task<string> RemoveFriendAsync(string token, uint accountId) => PostFriendAsync(token, "api/friends/remove", accountId);

    public async Task<string> CreateGroupAsync(string token, string name)
    {
        using var request = Authorized(HttpMethod.Post, "api/friends/groups", token);
        request.Content = JsonContent.Create(new { name });
        using var document = await SendAsync(request);
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "分组已建好。" : "分组已建好。";
    }

    public async Task<string> DeleteGroupAsync(string token, uint groupId)
    {
        using var request = Authorized(HttpMethod.Post, "api/friends/groups/delete", token);
        request.Content = JsonContent.Create(new { id = groupId });
        using var document = await SendAsync(request);
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "分组已解散。" : "分组已解散。";
    }

    public async Task<string> MoveFriendAsync(string token, uint accountId, uint groupId)
    {
        using var request = Authorized(HttpMethod.Post, "api/friends/groups/move", token);
        request.Content = JsonContent.Create(new { accountId, groupId });
        using var document = await SendAsync(request);
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "已放入分组。" : "已放入分组。";
    }

    public async Task<IReadOnlyList<ChatLine>> ReadChatAsync(string token, uint friendId, ulong after)
    {
        // The cursor after goes into the query string, and a response without "lines" yields an
        // empty list.
        using var request = Authorized(HttpMethod.Get, $"api/chat/{friendId}?after={after}", token);
        using var document = await SendAsync(request);
        var lines = new List<ChatLine>();
        if (!document.RootElement.TryGetProperty("lines", out var items)) return lines;
        // Each line needs id, senderId, body, createdAt and mine; a missing key throws
        // KeyNotFoundException instead of skipping the line.
        foreach (var item in items.EnumerateArray())
            lines.Add(new ChatLine(
                item.GetProperty("id").GetUInt64(),
                item.GetProperty("senderId").GetUInt32(),
                item.GetProperty("body").GetString() ?? "",
                item.GetProperty("createdAt").GetString() ?? "",
                item.GetProperty("mine").GetBoolean()));
        return lines;
    }

    public async Task SendChatAsync(string token, uint friendId, string body)
    {
        using var request = Authorized(HttpMethod.Post, $"api/chat/{friendId}", token);
        request.Content = JsonContent.Create(new { body });
        using var _ = await SendAsync(request);
    }

    public async Task<(bool CanPost, bool IsGm, IReadOnlyList<ForumThreadSummary> Threads, IReadOnlyList<ForumThreadSummary> Pins)> ListThreadsAsync(string token, string board)
    {
        using var request = Authorized(HttpMethod.Get, $"api/forum/threads?board={System.Uri.EscapeDataString(board)}", token);
        using var document = await SendAsync(request);
        var root = document.RootElement;
        // An absent canPost counts as allowed, and an absent isGm as not a GM.
        var canPost = !root.TryGetProperty("canPost", out var cp) || cp.GetBoolean();
        var isGm = root.TryGetProperty("isGm", out var gm) && gm.GetBoolean();
        // Board threads and the globalPins list go through the same reader.
        return (canPost, isGm, ReadThreads(root, "threads"), ReadThreads(root, "globalPins"));
    }

    private static List<ForumThreadSummary> ReadThreads(JsonElement root, string property)
    {
        var list = new List<ForumThreadSummary>();
        if (!root.TryGetProperty(property, out var items)) return list;
        // Fields read with GetProperty are required, and a missing one throws. The trailing
        // optional ones default to empty text, pin 0 and essence false.
        foreach (var item in items.EnumerateArray())
            list.Add(new ForumThreadSummary(
                item.GetProperty("id").GetUInt32(),
                item.GetProperty("accountId").GetUInt32(),
                item.GetProperty("username").GetString() ?? "",
                item.GetProperty("displayName").GetString() ?? "",
                item.GetProperty("hasAvatar").GetBoolean(),
                item.GetProperty("title").GetString() ?? "",
                item.GetProperty("excerpt").GetString() ?? "",
                item.GetProperty("replyCount").GetInt32(),
                item.GetProperty("createdAt").GetString() ?? "",
                item.TryGetProperty("lastName", out var ln) ? ln.GetString() ?? "" : "",
                item.TryGetProperty("lastAt", out var la) ? la.GetString() ?? "" : "",
                item.TryGetProperty("board", out var bd) ? bd.GetString() ?? "" : "",
                item.TryGetProperty("pin", out var pn) ? pn.GetInt32() : 0,
                item.TryGetProperty("essence", out var es) && es.GetBoolean(),
                item.TryGetProperty("titleColor", out var tc) ? tc.GetString() ?? "" : ""));
        return list;
    }

    public async Task<ForumThreadDetail> GetThreadAsync(string token, uint id)
    {
        using var request = Authorized(HttpMethod.Get, $"api/forum/threads/{id}", token);
        using var document = await SendAsync(request);
        var root = document.RootElement;
        var replies = new List<ForumMessage>();
        // Replies are optional, but the opening post is required.
        if (root.TryGetProperty("replies", out var items))
            foreach (var item in items.EnumerateArray()) replies.Add(ReadMessage(item));
        return new ForumThreadDetail(
            root.GetProperty("id").GetUInt32(),
            root.GetProperty("title").GetString() ?? "",
            root.TryGetProperty("board", out var bd) ? bd.GetString() ?? "general" : "general",
            ReadMessage(root.GetProperty("opening")),
            replies,
            root.TryGetProperty("pin", out var pn) ? pn.GetInt32() : 0,
            root.TryGetProperty("essence", out var es) && es.GetBoolean(),
            root.TryGetProperty("titleColor", out var tc) ? tc.GetString() ?? "" : "");
    }

    public async Task<string> ModerateThreadAsync(string token, uint id, string action, string value)
    {
        using var request = Authorized(HttpMethod.Post, $"api/forum/threads/{id}/moderate", token);
        // action and value are sent exactly as given; no list of allowed actions is checked here.
        request.Content = JsonContent.Create(new { action, value });
        using var document = await SendAsync(request);
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "已处理。" : "已处理。";
    }

    public async Task<uint> CreateThreadAsync(string token, string board, string title, string body)
    {
        using var request = Authorized(HttpMethod.Post, "api/forum/threads", token);
        request.Content = JsonContent.Create(new { board, title, body });
        using var document = await SendAsync(request);
        // The new thread's id has to be in the response; without it GetProperty throws
        // KeyNotFoundException.
        return document.RootElement.GetProperty("id").GetUInt32();
    }

    public async Task<string> ReplyThreadAsync(string token, uint id, string body)
    {
        using var request = Authorized(HttpMethod.Post, $"api/forum/threads/{id}/replies", token);
        request.Content = JsonContent.Create(new { body });
        using var document = await SendAsync(request);
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "已回复。" : "已回复。";
    }

    /// <summary>
    /// Shared by the opening post and every reply, with all six fields required.
    /// </summary>
    private static ForumMessage ReadMessage(JsonElement item) => new(
        item.GetProperty("accountId").GetUInt32(),
        item.GetProperty("username").GetString() ?? "",
        item.GetProperty("displayName").GetString() ?? "",
        item.GetProperty("hasAvatar").GetBoolean(),
        item.GetProperty("body").GetString() ?? "",
        item.GetProperty("createdAt").GetString() ?? "");

    /// <summary>游戏卡：取游戏列表里的第一项。</summary>
    public async Task<WowGame> GetWowAsync(string token)
    {
        // Sets the same Bearer header as Authorized, written inline.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/games");
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        using var document = await SendAsync(request);
        // Only the first game is used; a missing games key or an empty array throws instead of
        // giving a default.
        var game = document.RootElement.GetProperty("games")[0];
        // Text falls back to local defaults only when a JSON value is null; each key still has to
        // exist.
        return new WowGame(
            game.GetProperty("name").GetString() ?? "魔兽世界",
            game.GetProperty("subtitle").GetString() ?? "",
            game.GetProperty("realmName").GetString() ?? "",
            game.GetProperty("realmAddress").GetString() ?? "",
            game.GetProperty("executable").GetString() ?? "Wow.exe");
    }

    public void Dispose()
    {
        // The HttpClient owns the handler it was built with, so disposing it also releases the
        // handler; the pinned certificate is released after.
        _http.Dispose();
        _pinned?.Dispose();
    }

    private async Task<string> PostFriendAsync(string token, string path, uint accountId)
    {
        using var request = Authorized(HttpMethod.Post, path, token);
        request.Content = JsonContent.Create(new { accountId });
        using var document = await SendAsync(request);
        return document.RootElement.TryGetProperty("message", out var message)
            ? message.GetString() ?? "已处理。"
            : "已处理。";
    }

    /// <summary>
    /// The caller owns the returned request and disposes it, and each caller here wraps it in
    /// using.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, string path, string token)
    {
        var request = new HttpRequestMessage(method, path);
        // Bearer 走这一个头，绝不拼进 URL——token 进日志、进书签就等于登录凭证泄了。
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        return request;
    }

    /// <summary>
    /// A missing property yields an empty list; relation is the default handed to every card.
    /// </summary>
    private static List<PersonCard> ReadCards(JsonElement root, string property, string relation)
    {
        var list = new List<PersonCard>();
        if (!root.TryGetProperty(property, out var items)) return list;
        foreach (var item in items.EnumerateArray())
            list.Add(ReadCard(item, relation));
        return list;
    }

    private static PersonCard ReadCard(JsonElement element, string relation)
    {
        var characters = new List<CharacterBrief>();
        if (element.TryGetProperty("characters", out var items))
            foreach (var item in items.EnumerateArray())
                characters.Add(new CharacterBrief(
                    item.GetProperty("name").GetString() ?? "",
                    item.GetProperty("level").GetInt32(),
                    item.GetProperty("className").GetString() ?? "",
                    item.GetProperty("online").GetBoolean()));
        // A string relation in the element wins over the caller's default; any other value kind
        // leaves the default in place.
        if (element.TryGetProperty("relation", out var rel) && rel.ValueKind == JsonValueKind.String)
            relation = rel.GetString() ?? relation;
        // Display name, avatar flag and unread count are optional, and unread is 0 when absent or
        // outside the Int32 range.
        return new PersonCard(
            element.GetProperty("accountId").GetUInt32(),
            element.GetProperty("username").GetString() ?? "",
            element.TryGetProperty("displayName", out var displayName) ? displayName.GetString() ?? "" : "",
            element.TryGetProperty("hasAvatar", out var hasAvatar) && hasAvatar.GetBoolean(),
            relation,
            characters,
            element.TryGetProperty("unread", out var unread) && unread.TryGetInt32(out var n) ? n : 0);
    }

    /// <summary>
    /// Shared by login and registration. token, username and accountId all have to be in the reply,
    /// or GetProperty throws.
    /// </summary>
    private async Task<SessionInfo> PostSessionAsync(string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body),
        };
        using var document = await SendAsync(request);
        var root = document.RootElement;
        return new SessionInfo(
            root.GetProperty("token").GetString() ?? "",
            root.GetProperty("username").GetString() ?? "",
            root.GetProperty("accountId").GetUInt32());
    }

    /// <summary>
    /// Returns a parsed body that the caller disposes; on any failure it throws PortalException and
    /// leaves nothing open.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpRequestMessage request)
    {
        HttpResponseMessage response;
        // HttpClient reports its own timeout as TaskCanceledException, so both catches give the
        // same retry message.
        try { response = await _http.SendAsync(request); }
        catch (HttpRequestException) { throw new PortalException("暂时登不上去，请稍后再试。"); }
        catch (TaskCanceledException) { throw new PortalException("暂时登不上去，请稍后再试。"); }
        using (response)
        {
            var content = await response.Content.ReadAsStringAsync();
            JsonDocument document;
            // An empty or whitespace body parses as "{}", so a bodiless success gives callers an
            // object whose optional fields are simply missing. A non-JSON body fails even on a 2xx
            // status.
            try { document = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content); }
            catch (JsonException) { throw new PortalException("暂时登不上去，请稍后再试。"); }
            // Status is checked after parsing so the server's "error" text can be shown. For
            // example, a 401 with {"error":"bad password"} throws PortalException("bad password"),
            // while a 500 with an empty body throws with the generic failure text.
            if (!response.IsSuccessStatusCode)
            {
                var message = document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
                // Disposed before throwing because no caller receives the document on this path.
                document.Dispose();
                throw new PortalException(string.IsNullOrWhiteSpace(message) ? "登录失败。" : message);
            }
            return document;
        }
    }

    /// <summary>
    /// Runs on each TLS handshake. A certificate that passes normal validation is accepted as is;
    /// otherwise only a thumbprint equal to the bundled one passes, compared case-insensitively
    /// since the hex may differ in letter case. With no bundled certificate loaded, any failing
    /// certificate is rejected.
    /// </summary>
    private bool PinCertificate(HttpRequestMessage _, X509Certificate2? cert, X509Chain? __, System.Net.Security.SslPolicyErrors errors)
    {
        if (errors == System.Net.Security.SslPolicyErrors.None) return true;
        return cert is not null && _pinned is not null
            && string.Equals(cert.Thumbprint, _pinned.Thumbprint, System.StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>门户没跑就自己拉起来：找到就启、等它活。</summary>
internal static class PortalHost
{
    /// <summary>
    /// After one health check, starts the executable if it is found and no process named
    /// TavernPortal exists. It then polls health 25 times at 200 ms, about five seconds plus
    /// request time, and returns quietly whether or not the portal came up.
    /// </summary>
    public static async Task EnsureAsync(string portalUrl, string certPath)
    {
        if (await IsUpAsync(portalUrl, certPath)) return;
        var exe = FindExe();
        // The process-name check keeps a second portal from starting when one is already running
        // but not yet answering.
        if (exe is not null && System.Diagnostics.Process.GetProcessesByName("TavernPortal").Length == 0)
        {
            // Starts hidden, with no window, and uses the executable's own folder as the working
            // directory.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            });
        }
        for (var i = 0; i < 25; i++)
        {
            await Task.Delay(200);
            if (await IsUpAsync(portalUrl, certPath)) return;
        }
    }

    /// <summary>
    /// Each probe builds and disposes a fresh client, and a constructor failure, such as a refused
    /// http URL, counts as down.
    /// </summary>
    private static async Task<bool> IsUpAsync(string portalUrl, string certPath)
    {
        try
        {
            using var client = new PortalClient(portalUrl, certPath);
            return await client.CheckHealthAsync();
        }
        catch (System.Exception) { return false; }
    }

    // 发行版里门户和启动器是并列的两个子目录；找不到时退回固定的开发路径。
    private static string? FindExe()
    {
        // GetFullPath collapses the "..", so the existence check and the returned path are both
        // plain absolute paths.
        var sibling = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "portal", "TavernPortal.exe"));
        if (File.Exists(sibling)) return sibling;
        const string dev = @"D:\TavernServer\tavern-launcher\portal\TavernPortal.exe";
        return File.Exists(dev) ? dev : null;
    }
}
