/*
 * Drives the view model through sign-in, device and route choice, checks, connecting and logout
 * against a local test stand and a recording tunnel. Each test gets a fresh stand and tunnel, and
 * the SignedIn and WithRoutes helpers build on Model to reach later states. Models built with the
 * same store name share saved state, so a second model can restore what the first one stored.
 */
using System.Text.Json.Nodes;
using MelsaNia.Core;

namespace MelsaNia.Tests;

public class ViewModelTests : IDisposable
{
    /// Records the config the app hands to the elevated helper, which only Windows can run.
    sealed class HandedTunnel : Tunnel
    {
        /// <summary>
        /// Stays null until the model asks the tunnel to start, which the unpaid test relies on.
        /// </summary>
        public string? Config;
        /// <summary>
        /// Reports every start as successful so connecting never depends on the helper.
        /// </summary>
        public override Task<bool> Start(string config) { Config = config; return Task.FromResult(true); }
        public override Task Stop() => Task.CompletedTask;
    }

    readonly Stand stand = new();
    readonly HandedTunnel tunnel = new();
    public void Dispose() => stand.Dispose();

    /// <summary>
    /// The store name picks the settings file, so the default name reuses the same stored session
    /// and device across models in one test.
    /// </summary>
    ViewModel Model(string name = "settings.json") { var store = stand.Store(name); return new ViewModel(store, stand.Api(store), tunnel); }

    async Task<ViewModel> SignedIn(string name = "settings.json")
    {
        var model = Model(name);
        await model.Email("ann@example.com");
        // The stand's server keeps the code it issued per address, so the test can answer the
        // challenge without a mailbox.
        await model.Verify(stand.Server.Codes["ann@example.com"]);
        return model;
    }

    async Task<ViewModel> WithRoutes()
    {
        var model = await SignedIn();
        // Choosing the first device loads the routes that later tests index by position.
        await model.ChooseDevice(model.Devices[0].Id);
        return model;
    }

    [Fact]
    public async Task EmailSignIn()
    {
        var model = Model();
        await model.Email("ann@example.com");
        Assert.NotEqual("", model.Challenge);
        await model.Verify(stand.Server.Codes["ann@example.com"]);
        Assert.True(model.LoggedIn);
        Assert.Equal(("", "", false), (model.Challenge, model.Error, model.Busy));
        Assert.Equal(3, model.Devices.Count);
        Assert.Empty(model.Routes);
    }

    [Fact]
    public async Task TelegramSignInFollowsTheOpenedLink()
    {
        var browser = Path.Combine(stand.Folder, "xdg-open");
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > '{stand.Folder}/opened'\n");
        // The stub must be executable to be launched as a browser on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Putting the stand folder first in PATH makes this stub the xdg-open that gets found, and
        // it writes the opened link to a file.
        Environment.SetEnvironmentVariable("PATH", stand.Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        var model = Model();
        var signIn = model.Telegram();
        var opened = Path.Combine(stand.Folder, "opened");
        while (!File.Exists(opened) || !model.TelegramWaiting) await Task.Delay(100);
        Assert.False(model.LoggedIn);
        // Fetching the opened link completes the sign-in on the server, which lets the waiting
        // task finish.
        await new HttpClient().GetStringAsync(File.ReadAllText(opened).Trim());
        await signIn;
        Assert.True(model.LoggedIn);
        Assert.False(model.TelegramWaiting);
        Assert.Equal("telegram", model.Access!.User.DisplayName);
    }

    [Fact]
    public async Task RestoreLoadsTheStoredSessionAndDevice()
    {
        var model = await WithRoutes();
        var restored = Model();
        await restored.Restore();
        Assert.True(restored.LoggedIn);
        Assert.Equal(model.SelectedDevice, restored.SelectedDevice);
        Assert.Equal(4, restored.Routes.Count);
    }

    [Fact]
    public async Task RefreshSignsOutOn401()
    {
        var store = stand.Store();
        // A session with a revoked refresh token, so Refresh gets a 401 and must drop it.
        store.Put("session", Json.Write(new Session("stale", "revoked", 60)));
        var model = new ViewModel(store, stand.Api(store), tunnel);
        await model.Refresh();
        Assert.False(model.LoggedIn);
        Assert.Null(store.Get("session"));
        Assert.NotEqual("", model.Error);
    }

    [Fact]
    public async Task ChoosingADeviceFillsItsRoutes()
    {
        var model = await SignedIn();
        var slot = model.Devices[1].Id;
        await model.ChooseDevice(slot);
        Assert.Equal(slot, model.SelectedDevice);
        Assert.Contains("this computer", model.Devices[1].ToString());
        Assert.Equal(["Germany", "Netherlands", "Mobile LTE", "Backup server"], model.Routes.Select(r => r.Route.Title));
    }

    [Fact]
    public async Task SlotHeldElsewhereEndsInError()
    {
        var model = await WithRoutes();
        var other = await SignedIn("other.json");
        // The device slot is already held by the first account, so the second account's choice
        // fails.
        await other.ChooseDevice(model.SelectedDevice!);
        Assert.Null(other.SelectedDevice);
        Assert.Empty(other.Routes);
        Assert.NotEqual("", other.Error);
    }

    [Fact]
    public async Task SelectAndFavoriteAreKept()
    {
        var model = await WithRoutes();
        var lte = model.Routes[2].Route;
        await model.Select(lte);
        model.Favorite(lte);
        Assert.Equal("Mobile LTE", model.SelectedTitle);
        // Favoriting moves the route to the top, and the row marks it as current and favorite.
        Assert.Equal(new RouteRow(lte, true, null, true), model.Routes[0]);
        var again = Model();
        await again.Restore();
        Assert.Equal(("Mobile LTE", lte), (again.SelectedTitle, again.Routes[0].Route));
        // Favoriting again removes the mark, so the original first route is back at the top.
        again.Favorite(lte);
        Assert.Equal("Germany", again.Routes[0].Route.Title);
    }

    [Fact]
    public async Task CheckTimesEachRouteAndAutomaticPicksOneThatAnswered()
    {
        var model = await WithRoutes();
        await model.Check();
        Assert.All(model.Routes.Take(3), r => Assert.InRange(r.Ping!.Value, 0, 3000));
        // A ping of -1 marks a route that gave no answer within the check.
        Assert.Equal(-1, model.Routes[3].Ping);
        Assert.Contains("no answer", model.Routes[3].ToString());
        Assert.Equal("No route selected", model.SelectedTitle);
        // The automatic pick must land on exactly one route, and it must be one that answered.
        await model.Check(true);
        Assert.Single(model.Routes, r => r.Current && r.Ping >= 0);
    }

    [Fact]
    public async Task ToggleHandsTheRouteConfigToTheTunnelAndBack()
    {
        var model = await WithRoutes();
        // Activation only shows up in the model after Refresh reloads the account.
        stand.Server.Activate("ann@example.com");
        await model.Refresh();
        await model.Select(model.Routes[0].Route);
        var changes = 0;
        model.ConnectedChanged += () => changes++;
        await model.Toggle();
        Assert.True(model.Connected);
        var config = JsonNode.Parse(tunnel.Config!)!;
        Assert.Equal("tun", (string)config["inbounds"]![0]!["protocol"]!);
        Assert.Equal("127.0.0.1", (string)config["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"]!);
        // Selecting another route while connected hands a new config to the tunnel.
        await model.Select(model.Routes[1].Route);
        Assert.Equal("trojan", (string)JsonNode.Parse(tunnel.Config!)!["outbounds"]![0]!["protocol"]!);
        await model.Toggle();
        // Four ConnectedChanged events are counted across connecting, switching routes and
        // disconnecting.
        Assert.Equal((false, 4), (model.Connected, changes));
    }

    [Fact]
    public async Task UnpaidSubscriptionCannotConnect()
    {
        var model = await WithRoutes();
        await model.Select(model.Routes[0].Route);
        // No Activate call here, so the subscription stays unpaid.
        Assert.False(model.CanConnect);
        await model.Toggle();
        Assert.Null(tunnel.Config);
        Assert.False(model.Connected);
        Assert.Equal("Your subscription is not active.", model.Error);
    }

    [Fact]
    public async Task LogoutTurnsOffAndForgetsTheAccount()
    {
        var model = await WithRoutes();
        stand.Server.Activate("ann@example.com");
        await model.Refresh();
        await model.Select(model.Routes[0].Route);
        await model.Toggle();
        var report = model.Diagnostics();
        Assert.Contains("Route: Germany", report);
        Assert.Contains("Subscription: active Premium", report);
        // The report must not contain the stored access token.
        Assert.DoesNotContain(Json.Read<Session>(stand.Store().Get("session")!).AccessToken, report);
        await model.Logout();
        Assert.Equal((false, false, null), (model.Connected, model.LoggedIn, model.SelectedDevice));
        Assert.Null(stand.Store().Get("session"));
        Assert.Empty(model.Routes);
    }

    [Fact]
    public async Task EmptyAddressAndWrongCodeEndInError()
    {
        var model = Model();
        await model.Email(" ");
        Assert.Equal(("", "Please check what you entered."), (model.Challenge, model.Error));
        await model.Email("ann@example.com");
        // Picks whichever of two codes differs from the one the server issued, so the code is
        // always wrong.
        await model.Verify("000000" == stand.Server.Codes["ann@example.com"] ? "111111" : "000000");
        Assert.Equal("Please check what you entered.", model.Error);
        Assert.False(model.LoggedIn);
        // Changing the address clears both the challenge and the error.
        model.ChangeEmail();
        Assert.Equal(("", ""), (model.Challenge, model.Error));
    }
}
