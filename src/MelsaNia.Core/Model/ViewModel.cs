/*
 * Keeps the account as one Access object from MadApi and the chosen device, route and favorites in
 * the store, and Show rebuilds the Routes and Devices lists from both. Every request to the API
 * goes through Run, which sets Busy, turns exceptions into Error and calls Show at the end. Toggle
 * builds an xray config from the current route and hands it to Tunnel; Ended, reached from
 * Disconnect and Tunnel.Exited, clears Connected and raises ConnectedChanged.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MelsaNia.Core;
using static MelsaNia.Core.Lang;

namespace MelsaNia;

/// Everything the main window, the tray menu and the widget show and do.
public sealed class ViewModel : INotifyPropertyChanged
{
    readonly IStore store;
    readonly MadApi api;
    /// <summary>
    /// Last TCP connect time per route id in ms, −1 for no answer; a route never checked has no
    /// entry and shows no time.
    /// </summary>
    readonly Dictionary<string, int> pings = [];
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ConnectedChanged;

    public ViewModel() : this(new FileStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaNia", "settings.json")), null, new Tunnel()) { }
    public ViewModel(IStore store, MadApi? api, Tunnel tunnel)
    {
        this.store = store;
        this.api = api ?? new MadApi(store);
        Tunnel = tunnel;
        tunnel.Exited += Ended;
    }

    public Tunnel Tunnel { get; }
    public Access? Access { get; private set; }
    public bool LoggedIn => Access != null;
    public string? SelectedDevice => store.Get("device");
    Route? Current => Access?.Routes.FirstOrDefault(r => r.Id == store.Get("route"));
    public string SelectedTitle => Current?.Title ?? T("Маршрут не выбран", "No route selected");
    public bool CanConnect => Current != null && Access!.Subscription.Active;
    /// <summary>
    /// Parsed from the store on each read, so each caller gets its own set to change and write
    /// back; no entry gives an empty set.
    /// </summary>
    HashSet<string> Favorites => store.Get("favorites") is { } json ? Json.Read<HashSet<string>>(json) : [];

    public string Challenge { get; private set { field = value; Raise(); } } = "";
    public string Error { get; private set { field = value; Raise(); } } = "";
    public bool Busy { get; private set { field = value; Raise(); } }
    public bool TelegramWaiting { get; private set { field = value; Raise(); } }
    public bool Connected { get; private set { field = value; Raise(); } }
    public bool Connecting { get; private set { field = value; Raise(); } }
    public string Downloaded { get; private set { field = value; Raise(); } } = Size(0);
    public string Uploaded { get; private set { field = value; Raise(); } } = Size(0);
    public IReadOnlyList<RouteRow> Routes { get; private set { field = value; Raise(); } } = [];
    public IReadOnlyList<DeviceChoice> Devices { get; private set { field = value; Raise(); } } = [];

    void Raise([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new(name));

    void Show()
    {
        var favorites = Favorites;
        var current = Current;
        // OrderByDescending is stable, so favorites come first and each group keeps the API's
        // order.
        Routes = (Access?.Routes ?? []).Select(r => new RouteRow(r, favorites.Contains(r.Id), pings.TryGetValue(r.Id, out var ms) ? ms : null, r == current)).OrderByDescending(r => r.Favorite).ToList();
        // The stored device reads "this computer"; any other reads "free" only for API status
        // "free", else "in use".
        Devices = (Access?.Devices ?? []).Select(d => new DeviceChoice(d.Id, $"{d.Label} · {(d.Id == SelectedDevice ? T("этот компьютер", "this computer") : d.Status == "free" ? T("свободен", "free") : T("занят", "in use"))}")).ToList();
        foreach (var name in new[] { nameof(SelectedDevice), nameof(SelectedTitle), nameof(CanConnect), nameof(LoggedIn), nameof(Access) }) Raise(name);
    }

    async Task Load() => Access = await api.Access(SelectedDevice);

    /// <summary>
    /// Error is cleared first, and Show runs in finally so the lists follow Access even after a
    /// failed job.
    /// </summary>
    async Task Run(Func<Task> job)
    {
        Busy = true;
        Error = "";
        try { await job(); }
        catch (Exception e) { Error = e.Message; }
        finally { Busy = false; Show(); }
    }

    public Task Email(string address) => Run(async () => Challenge = (await api.StartEmail(address)).Id);
    public Task Verify(string code) => Run(async () => { await api.Verify(Challenge, code); Challenge = ""; await Load(); });
    public void ChangeEmail() { Challenge = ""; Error = ""; }

    public Task Telegram() => Run(async () => {
        var flow = await api.StartTelegram();
        Open(flow.Link);
        TelegramWaiting = true;
        try
        {
            // Polls every 2 s for up to 5 minutes, about 150 calls; Exchange stays false until the
            // sign-in link is confirmed.
            for (var until = DateTime.UtcNow.AddMinutes(5); DateTime.UtcNow < until;)
            {
                await Task.Delay(2000);
                if (await api.Exchange(flow, CancellationToken.None)) { await Load(); return; }
            }
            throw new TimeoutException(T("Вход через Telegram не подтверждён.", "The Telegram sign-in was not confirmed."));
        }
        finally { TelegramWaiting = false; }
    });

    public Task Restore() => api.HasSession ? Refresh() : Task.CompletedTask;
    public Task Refresh() => Run(async () => {
        // A 401 means the session could not be renewed; it is dropped and Access cleared, so
        // LoggedIn turns false, before Run shows the message.
        try { await Load(); }
        catch (ApiException e) when (e.Status == 401) { api.Clear(); Access = null; throw; }
    });

    /// <summary>
    /// The device is stored only after the API accepts it; a 409 for a slot another computer holds
    /// keeps the old choice and Access.
    /// </summary>
    public Task ChooseDevice(string id) => Run(async () => {
        Access = await api.Access(id);
        store.Put("device", id);
    });

    public async Task Select(Route route)
    {
        store.Put("route", route.Id);
        Show();
        // Changing route while connected reconnects at once: after Disconnect, Connected is false,
        // so Toggle starts the new route.
        if (Connected) { await Disconnect(); await Toggle(); }
    }

    public void Favorite(Route route)
    {
        var favorites = Favorites;
        if (!favorites.Remove(route.Id)) favorites.Add(route.Id);
        store.Put("favorites", Json.Write(favorites));
        Show();
    }

    public Task Check(bool auto = false) => Run(async () => {
        var routes = Access?.Routes ?? [];
        var times = await Task.WhenAll(routes.Select(async route => {
            try
            {
                var parsed = RouteConfig.Parse(route);
                var watch = Stopwatch.StartNew();
                using var tcp = new TcpClient();
                // Only the TCP connect to the route's host and port is timed, cut off after 3 s;
                // any failure, a bad link included, gives −1.
                await tcp.ConnectAsync(parsed.Host, parsed.Port, new CancellationTokenSource(3000).Token);
                return (int)watch.ElapsedMilliseconds;
            }
            catch (Exception) { return -1; }
        }));
        for (var i = 0; i < routes.Length; i++) pings[routes[i].Id] = times[i];
        // E.g. times 120, −1 and 45 select the 45 ms route; with no answer at all nothing changes.
        if (auto && routes.Where(r => pings[r.Id] >= 0).MinBy(r => pings[r.Id]) is { } fastest) await Select(fastest);
    });

    public async Task Toggle()
    {
        if (Connected || Connecting) { await Disconnect(); return; }
        if (!CanConnect)
        {
            // Only a signed-in user with an inactive subscription gets the first message; signed
            // out or no route gives "Choose a route".
            Error = Access?.Subscription.Active == false ? T("Подписка не активна.", "Your subscription is not active.") : T("Выберите маршрут.", "Choose a route.");
            return;
        }
        Connecting = true;
        Error = "";
        try
        {
            var route = RouteConfig.Parse(Current!);
            // Both lookups run before the tunnel's routes exist: the server's first IPv4 address
            // and the adapter with an IPv4 gateway, which Build binds xray's outbound to.
            var address = (await Dns.GetHostAddressesAsync(route.Host, AddressFamily.InterNetwork))[0].ToString();
            var physical = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))?.Name;
            Connected = await Tunnel.Start(RouteConfig.Build(route, physical, address));
            if (!Connected) Error = T("VPN не запустился.", "The VPN did not start.");
        }
        catch (Exception e) { Error = e.Message; }
        finally { Connecting = false; }
        if (!Connected) return;
        ConnectedChanged?.Invoke();
        _ = Count();
    }

    async Task Count()
    {
        while (Connected)
        {
            // The adapter's byte totals, read once a second until Connected turns false; with no
            // adapter both show 0 KB.
            var traffic = Tunnel.Interface?.GetIPStatistics();
            Downloaded = Size(traffic?.BytesReceived ?? 0);
            Uploaded = Size(traffic?.BytesSent ?? 0);
            await Task.Delay(1000);
        }
    }

    async Task Disconnect()
    {
        await Tunnel.Stop();
        Ended();
    }

    void Ended()
    {
        // Guarded so a Disconnect while not connected, as in Logout, raises nothing.
        if (!Connected) return;
        Connected = false;
        ConnectedChanged?.Invoke();
    }

    public async Task Logout()
    {
        // The tunnel goes down before the API logout; Run turns a failed logout into Error, so the
        // local reset below still happens.
        await Disconnect();
        await Run(api.Logout);
        store.Put("device", null);
        store.Put("route", null);
        Access = null;
        Challenge = "";
        pings.Clear();
        Show();
    }

    public string Diagnostics() => string.Join(Environment.NewLine,
        $"MelsaNia {Assembly.GetEntryAssembly()?.GetName().Version}",
        $"OS: {RuntimeInformation.OSDescription}",
        $"Language: {CultureInfo.CurrentUICulture.Name}",
        $"Signed in: {LoggedIn}",
        $"Subscription: {Access?.Subscription.Status ?? "-"} {Access?.Subscription.Plan} {Access?.Subscription.ExpiresAt:yyyy-MM-dd}",
        $"Device: {SelectedDevice ?? "-"}",
        $"Route: {SelectedTitle}",
        $"Connection: {(Connected ? "on" : Connecting ? "connecting" : "off")}",
        $"Last error: {Error}");

    public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Binary units: 1,572,864 bytes read "1.5 MB" and 500 bytes "0.5 KB".
    /// </summary>
    static string Size(long bytes) => bytes < 1 << 20 ? $"{bytes / 1024.0:0.#} KB" : bytes < 1 << 30 ? $"{bytes / 1048576.0:0.#} MB" : $"{bytes / 1073741824.0:0.##} GB";
}

public sealed record RouteRow(Route Route, bool Favorite, int? Ping, bool Current)
{
    /// <summary>
    /// E.g. the current favorite route Germany at 45 ms reads "● Germany · 45 ms ★"; −1 shows no
    /// answer and a null ping nothing.
    /// </summary>
    public override string ToString() => $"{(Current ? "● " : "")}{Route.Title}{(Ping is { } ms ? ms < 0 ? " · " + T("нет ответа", "no answer") : $" · {ms} ms" : "")}{(Favorite ? " ★" : "")}";
}

public sealed record DeviceChoice(string Id, string Text)
{
    public override string ToString() => Text;
}
