/*
 * Wraps the app's JSON API over HTTP and keeps the login session in an IStore under the "session"
 * key. Send issues one request and reads a size-capped body. Request adds the bearer token, and on
 * a 401 it refreshes once under a lock and retries. Email verification and Telegram exchange save
 * the returned session, and Logout always clears it. The records are response shapes, and Route
 * derives a display title and a country code from its name.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MelsaNia.Core;

public sealed partial class ApiException : Exception { public int Status { get; } }

/// All MelsaNia HTTP calls live here.
public sealed class MadApi
{
    private IStore storage;
    readonly HttpClient client;
    /// <summary>
    /// Lets only one token refresh run at a time across concurrent requests.
    /// </summary>
    readonly SemaphoreSlim refreshLock = new(1, 1);
    public MadApi(IStore store, HttpClient? transport = null)
    {
        storage = store;
        // The default client does not follow redirects, reads its base address from MELSANIA_API
        // (otherwise a fixed fallback), and times out after 25 seconds.
        client = transport ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("MELSANIA_API") ?? "https://api.example/"), Timeout = TimeSpan.FromSeconds(25)
        };
    }

    public bool HasSession => storage.Get("session") != null;
    /// <summary>
    /// Rejects a session that lacks either token or has a non-positive expiry, so a bad refresh
    /// response throws instead of overwriting the stored session.
    /// </summary>
    public void Save(Session s) {
        if (string.IsNullOrWhiteSpace(s.AccessToken) || string.IsNullOrWhiteSpace(s.RefreshToken) || s.ExpiresIn <= 0)
            throw new InvalidDataException();
        storage.Put("session", Json.Write(s));
    }
    /// <summary>
    /// Reads and parses the store on every access, so it sees a session saved by another request.
    /// </summary>
    Session? Current => storage.Get("session") is { } json ? Json.Read<Session>(json) : null;
    public void Clear() => storage.Put("session", null);
    /// <summary>
    /// Creates a GUID on first use and stores it, so later requests send the same device id.
    /// </summary>
    string Installation { get { var id = storage.Get("installation") ?? Guid.NewGuid().ToString(); storage.Put("installation", id); return id; } }

    /// <summary>
    /// Returns the status and body without checking the status; callers decide what counts as
    /// failure.
    /// </summary>
    async Task<(int, string)> Send(string path, object? body, bool post, string? token, string? device, CancellationToken ct) {
        using var request = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd("MelsaNia/1.0 Windows");
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The device argument only switches the header on; the value sent is the stored
        // installation id.
        if (device != null) request.Headers.Add("X-Device-Id", Installation);
        if (body != null) request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
        // ResponseHeadersRead lets the body be streamed, so the loop below can cap it.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buf = new byte[8192];
        int read;
        while ((read = await source.ReadAsync(buf, ct)) > 0) {
            // The limit is 1,000,000 bytes: with 995,000 bytes buffered, a full 8,192-byte chunk
            // throws before it is written.
            if (output.Length + read > 1_000_000) throw new InvalidDataException();
            output.Write(buf, 0, read);
        }
        return ((int)response.StatusCode, Encoding.UTF8.GetString(output.ToArray()));
    }

    /// <summary>
    /// A device must parse as a GUID and is appended as a query string. The request is POST when
    /// post is set or a body is given.
    /// </summary>
    public async Task<T> Request<T>(string path, object? body = null, bool authorized = false, string? device = null, bool post = false, CancellationToken ct = default) {
        if (device != null) {
            if (!Guid.TryParse(device, out var valid)) throw new ArgumentException("Invalid device");
            path += "?device_id=" + valid;
        }
        // The token used for the first attempt is kept, so after a 401 it can be compared with the
        // stored one.
        var original = Current?.AccessToken;
        if (authorized && original == null) throw new ApiException(401);
        var (status, text) = await Send(path, body, post || body != null, authorized ? original : null, device, ct);
        if (status == 401 && authorized) {
            await refreshLock.WaitAsync(ct);
            try {
                // Another request may have refreshed while this one waited; never
                // clear its newer session on our old-token 401.
                if (Current?.AccessToken == original) {
                    var current = Current ?? throw new ApiException(401);
                    // The refresh goes through Send with no token, not through Request, so a
                    // failing refresh cannot re-enter this 401 path.
                    var (refreshed, refreshedText) = await Send("v1/auth/refresh", new { refresh_token = current.RefreshToken }, true, null, null, ct);
                    if (refreshed is < 200 or >= 300) throw new ApiException(refreshed);
                    Save(Json.Read<Session>(refreshedText));
                }
            } finally { refreshLock.Release(); }
            (status, text) = await Send(path, body, post || body != null, Current?.AccessToken, device, ct);
        }
        if (status is < 200 or >= 300) throw new ApiException(status);
        // An empty body is read as "{}", so calls with no response content still deserialize.
        return Json.Read<T>(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }

    // Email login.
    public Task<Challenge> StartEmail(string email) =>
        Request<Challenge>("v1/auth/email/start", new { email = email.Trim().ToLowerInvariant() });
    public async Task Verify(string id, string code) {
        var session = await Request<Session>("v1/auth/email/verify", new { challenge_id = id, code });
        Save(session);
    }

    // Telegram login.
    public Task<TelegramFlow> StartTelegram() => Request<TelegramFlow>("v1/auth/telegram/start", post: true);
    public async Task<bool> Exchange(TelegramFlow f, CancellationToken ct) {
        // post is false here, but the non-null body still makes this a POST.
        var r = await Request<Exchange>("v1/auth/telegram/exchange", new { session_id = f.Id, poll_secret = f.Secret }, false, null, false, ct);
        // A null access token means the Telegram login is not yet confirmed, so the caller should
        // poll again.
        if (r.AccessToken == null) return false;
        // A missing refresh token becomes an empty string, which Save rejects with
        // InvalidDataException.
        Save(new Session(r.AccessToken, r.RefreshToken ?? "", r.ExpiresIn));
        return true;
    }

    public Task<Access> Access(string? device = null) => Request<Access>("v1/me/access", authorized: true, device: device);
    public async Task Logout() {
        // The finally block clears the local session even when the server call throws.
        try { if (Current is { } current) await Request<object>("v1/auth/logout", new { refresh_token = current.RefreshToken }, true); }
        finally { Clear(); }
    }
}

public record User(string Id, [property: JsonPropertyName("display_name")] string? DisplayName);
public record Subscription(string Status, string? Plan, [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt) {
    /// <summary>
    /// Active when status is "active" and there is no expiry or it is still in the future.
    /// </summary>
    public bool Active => Status == "active" && (ExpiresAt == null || ExpiresAt > DateTimeOffset.UtcNow);
}
public record Device(string Id, string Label, string Status);
public record Route(string Id, string Name, string Protocol, string Config) {
    static readonly (string Ru, string En, string Code)[] Countries = [
        ("Германия", "Germany", "DE"), ("Польша", "Poland", "PL"), ("Австрия", "Austria", "AT"), ("Финляндия", "Finland", "FI"),
        ("Нидерланды", "Netherlands", "NL"), ("Франция", "France", "FR"), ("Швеция", "Sweden", "SE"), ("Швейцария", "Switzerland", "CH"),
        ("Великобритания", "United Kingdom", "GB"), ("США", "United States", "US"), ("Европа", "Europe", "EU"), ("Россия", "Russia", "RU")
    ];
    /// <summary>
    /// JsonIgnore keeps these derived properties out of serialization. Lte matches "lte" as a whole
    /// word in any case.
    /// </summary>
    [JsonIgnore]
    public bool Lte => Regex.IsMatch(Name, @"\blte\b", RegexOptions.IgnoreCase);
    /// Route names always arrive in one language; only the display title changes.
    [JsonIgnore]
    public string Title {
        get {
            // Removes regional-indicator flag characters plus the phone and lifebuoy emoji, then
            // trims.
            var t = Regex.Replace(Name, "[\uD83C][\uDDE6-\uDDFF]", "").Replace("📱","").Replace("🛟","").Trim();
            if (!Lang.Ru) {
                // Outside Russian mode, names are translated phrase by phrase; for example,
                // "Германия через РФ" becomes "Germany via Russia".
                foreach (var (ru, en, _) in Countries) t = t.Replace(ru, en, StringComparison.OrdinalIgnoreCase);
                foreach (var (ru, en) in new[] { ("совместимый маршрут", "compatible route"), ("Резервный сервер", "Backup server"), ("Мобильный", "Mobile"), ("Автовыбор", "Automatic"), ("через РФ", "via Russia") })
                    t = t.Replace(ru, en, StringComparison.OrdinalIgnoreCase);
            }
            return t;
        }
    }
    [JsonIgnore]
    public string Country => Countries.FirstOrDefault(c => Name.Contains(c.Ru, StringComparison.OrdinalIgnoreCase) || Name.Contains(c.En, StringComparison.OrdinalIgnoreCase)).Code ?? (Lte ? "LTE" : "•");
}
public record Session(string AccessToken, string RefreshToken, int ExpiresIn);
public record Challenge(string Id);
public record TelegramFlow([property: JsonPropertyName("session_id")] string Id, [property: JsonPropertyName("poll_secret")] string Secret, string Link);
public record Exchange(string? AccessToken, string? RefreshToken, int ExpiresIn);
public record Access(User User, Subscription Subscription, int Revision, Device[] Devices, Route[] Routes);
