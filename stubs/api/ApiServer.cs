// Stand-in for the MelsaNia API server, which can't be had here: it serves the calls MadApi makes, from its own state in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MelsaNia.Stubs;

public sealed class ApiServer : IDisposable
{
    sealed class Account(string id, string name)
    {
        public string Id = id, Name = name;
        public DateTimeOffset? Paid;
        public Slot[] Slots = [new(Guid.NewGuid().ToString(), "Домашний ПК"), new(Guid.NewGuid().ToString(), "Ноутбук"), new(Guid.NewGuid().ToString(), "Телефон")];
    }
    sealed record Slot(string Id, string Label) { public string? Installation; public string Password = Token(); }
    sealed record Flow(string Secret) { public Account? Confirmed; }

    readonly HttpListener listener = new();
    readonly Dictionary<string, Account> accounts = [];
    readonly Dictionary<string, (string Email, string Code)> challenges = [];
    readonly Dictionary<string, Flow> flows = [];
    readonly Dictionary<string, (Account Account, DateTimeOffset Until)> accessTokens = [];
    readonly Dictionary<string, Account> refreshTokens = [];
    readonly string realityKey = Token();
    int revision = 1;
    public int Port { get; }
    public string Address => $"http://127.0.0.1:{Port}/";
    /// The last code "sent" to each address, where a test can read it.
    public Dictionary<string, string> Codes { get; } = [];
    /// Seconds an access token works.
    public int Lifetime { get; set; } = 3600;

    public ApiServer(int port)
    {
        Port = port;
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Serve();
    }

    public static void Main(string[] args)
    {
        using var server = new ApiServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
        Console.WriteLine($"MelsaNia stand-in API on {server.Address}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// Subscriptions answer unpaid; only a test's own call makes one active.
    public void Activate(string login) { lock (accounts) { Find(login).Paid = DateTimeOffset.UtcNow.AddDays(30); revision++; } }

    public void Dispose() => listener.Close();

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        int status; JsonNode? answer;
        try
        {
            var text = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (accounts) (status, answer) = Answer(context.Request, text.Length > 0 ? JsonNode.Parse(text) : null);
        }
        catch (Exception e) { (status, answer) = (400, new JsonObject { ["error"] = e.Message }); }
        response.StatusCode = status;
        response.ContentType = answer is JsonValue ? "text/plain; charset=utf-8" : "application/json";
        response.Close(Encoding.UTF8.GetBytes(answer is JsonValue page ? page.GetValue<string>() : answer?.ToJsonString() ?? ""), true);
    }

    (int, JsonNode?) Answer(HttpListenerRequest request, JsonNode? body)
    {
        string Arg(string name) => body?[name]?.GetValue<string>() ?? "";
        switch (request.HttpMethod, request.Url!.AbsolutePath.Trim('/'))
        {
            case ("POST", "v1/auth/email/start"):
                var email = Arg("email").Trim().ToLowerInvariant();
                if (!email.Contains('@')) return Refuse(400, "email");
                var challenge = Token();
                challenges[challenge] = (email, Codes[email] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"));
                Console.WriteLine($"Code for {email}: {Codes[email]}");
                return (200, new JsonObject { ["id"] = challenge, ["expires_in"] = 600 });
            case ("POST", "v1/auth/email/verify"):
                if (!challenges.TryGetValue(Arg("challenge_id"), out var sent) || sent.Code != Arg("code")) return Refuse(400, "code");
                challenges.Remove(Arg("challenge_id"));
                return (200, Issue(Find(sent.Email)));
            case ("POST", "v1/auth/telegram/start"):
                var id = Token();
                flows[id] = new(Token());
                return (200, new JsonObject { ["session_id"] = id, ["poll_secret"] = flows[id].Secret, ["link"] = $"{Address}telegram/confirm?session_id={id}" });
            case ("GET", "telegram/confirm"):
                if (!flows.TryGetValue(request.QueryString["session_id"] ?? "", out var confirmed)) return Refuse(404, "session");
                confirmed.Confirmed = Find("telegram");
                return (200, JsonValue.Create("MelsaNia: вход подтверждён, вернитесь в приложение. Signed in, return to the app."));
            case ("POST", "v1/auth/telegram/exchange"):
                if (!flows.TryGetValue(Arg("session_id"), out var flow) || flow.Secret != Arg("poll_secret")) return Refuse(404, "session");
                if (flow.Confirmed == null) return (200, new JsonObject());
                flows.Remove(Arg("session_id"));
                return (200, Issue(flow.Confirmed));
            case ("POST", "v1/auth/refresh"):
                if (!refreshTokens.Remove(Arg("refresh_token"), out var owner)) return Refuse(401, "refresh_token");
                return (200, Issue(owner));
            case ("POST", "v1/auth/logout"):
                refreshTokens.Remove(Arg("refresh_token"));
                return (200, new JsonObject());
            case ("GET", "v1/me/access"):
                var bearer = request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
                if (!accessTokens.TryGetValue(bearer, out var token) || token.Until < DateTimeOffset.UtcNow) return Refuse(401, "token");
                var account = token.Account;
                Slot? slot = null;
                if (request.QueryString["device_id"] is { } device)
                {
                    slot = account.Slots.FirstOrDefault(s => s.Id == device);
                    if (slot == null) return Refuse(404, "device");
                    if (slot.Installation != null && slot.Installation != request.Headers["X-Device-Id"]) return Refuse(409, "device");
                    if (slot.Installation == null) { slot.Installation = request.Headers["X-Device-Id"]; revision++; }
                }
                return (200, new JsonObject {
                    ["user"] = new JsonObject { ["id"] = account.Id, ["display_name"] = account.Name },
                    ["subscription"] = new JsonObject { ["status"] = account.Paid > DateTimeOffset.UtcNow ? "active" : "inactive", ["plan"] = account.Paid == null ? null : "Premium", ["expires_at"] = account.Paid },
                    ["revision"] = revision,
                    ["devices"] = new JsonArray(account.Slots.Select(s => (JsonNode)new JsonObject { ["id"] = s.Id, ["label"] = s.Label, ["status"] = s.Installation == null ? "free" : "active" }).ToArray()),
                    ["routes"] = slot == null ? new JsonArray() : Routes(slot)
                });
            default:
                return Refuse(404, "path");
        }
    }

    /// The slot's routes all lead to this machine; the backup one to a port where nothing listens.
    JsonArray Routes(Slot slot) => new(new[] {
        ("de", "🇩🇪 Германия", "vless", $"vless://{slot.Id}@127.0.0.1:{Port}?type=tcp&security=reality&pbk={realityKey}&sid=6ba85179&sni=cdn.example.com&fp=chrome&flow=xtls-rprx-vision#DE"),
        ("nl", "🇳🇱 Нидерланды", "trojan", $"trojan://{slot.Password}@127.0.0.1:{Port}?type=ws&path=%2Fws&sni=cdn.example.com#NL"),
        ("lte", "📱 Мобильный LTE", "vless", $"vless://{slot.Id}@127.0.0.1:{Port}?type=grpc&serviceName=lte&security=tls&sni=cdn.example.com#LTE"),
        ("backup", "🛟 Резервный сервер", "trojan", $"trojan://{slot.Password}@127.0.0.1:9?type=tcp#Backup")
    }.Select(r => (JsonNode)new JsonObject { ["id"] = r.Item1, ["name"] = r.Item2, ["protocol"] = r.Item3, ["config"] = r.Item4 }).ToArray());

    Account Find(string login)
    {
        if (!accounts.TryGetValue(login, out var account)) accounts[login] = account = new(Guid.NewGuid().ToString(), login.Split('@')[0]);
        return account;
    }

    JsonObject Issue(Account account)
    {
        var (access, refresh) = (Token(), Token());
        accessTokens[access] = (account, DateTimeOffset.UtcNow.AddSeconds(Lifetime));
        refreshTokens[refresh] = account;
        return new JsonObject { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = Lifetime };
    }

    static (int, JsonNode?) Refuse(int status, string what) => (status, new JsonObject { ["error"] = what });
    static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
