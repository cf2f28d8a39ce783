/*
 * Drives MadApi against the local ApiServer that Stand starts; xUnit makes a new instance per
 * test, so each test gets its own server, port and temporary folder, disposed afterwards.
 */
using MelsaNia.Core;

namespace MelsaNia.Tests;

public class ApiTests : IDisposable
{
    readonly Stand stand = new();
    public void Dispose() => stand.Dispose();

    [Fact]
    public async Task EmailSignInEndsInStoredSession()
    {
        var store = stand.Store();
        var api = stand.Api(store);
        var challenge = await api.StartEmail("  Ann@Example.com ");
        Assert.False(api.HasSession);
        await api.Verify(challenge.Id, stand.Server.Codes["ann@example.com"]);
        Assert.True(api.HasSession);
        var session = Json.Read<Session>(store.Get("session")!);
        Assert.Equal(3600, session.ExpiresIn);
        Assert.Equal("ann", (await api.Access()).User.DisplayName);
        // A challenge works once: the server removed it on success, so the same code now gives
        // 400.
        var spent = await Assert.ThrowsAsync<ApiException>(() => api.Verify(challenge.Id, stand.Server.Codes["ann@example.com"]));
        Assert.Equal(400, spent.Status);
    }

    [Fact]
    public async Task TelegramExchangeWaitsForConfirmation()
    {
        var api = stand.Api(stand.Store());
        var flow = await api.StartTelegram();
        // Before the link is opened the flow is unconfirmed: Exchange returns false and stores no
        // session.
        Assert.False(await api.Exchange(flow, default));
        Assert.False(api.HasSession);
        await new HttpClient().GetStringAsync(flow.Link);
        Assert.True(await api.Exchange(flow, default));
        Assert.True(api.HasSession);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedAndTheCallRetried()
    {
        // With 1 s tokens the 1.5 s wait expires the access token, so Access must refresh, retry
        // and store a new pair.
        stand.Server.Lifetime = 1;
        var store = stand.Store();
        var api = await stand.SignIn(store);
        var before = Json.Read<Session>(store.Get("session")!);
        await Task.Delay(1500);
        Assert.Equal("ann", (await api.Access()).User.DisplayName);
        var after = Json.Read<Session>(store.Get("session")!);
        Assert.NotEqual(before.AccessToken, after.AccessToken);
        Assert.NotEqual(before.RefreshToken, after.RefreshToken);
    }

    [Fact]
    public async Task RefusedRefreshThrows401()
    {
        var store = stand.Store();
        var api = stand.Api(store);
        // Neither token was issued by the server, so the refresh fails too and its 401 reaches the
        // caller.
        api.Save(new Session("stale", "revoked", 60));
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.Access())).Status);
    }

    [Fact]
    public async Task LogoutClearsTheSessionAndRevokesIt()
    {
        var store = stand.Store();
        var api = await stand.SignIn(store);
        var session = store.Get("session")!;
        await api.Logout();
        Assert.False(api.HasSession);
        // Swapping in an unknown access token forces a refresh with the revoked refresh token,
        // which must end in 401.
        store.Put("session", session.Replace(Json.Read<Session>(session).AccessToken, "expired"));
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.Access())).Status);
    }

    [Fact]
    public async Task SlotGivesItsRoutesToOneInstallationOnly()
    {
        var api = await stand.SignIn(stand.Store());
        var access = await api.Access();
        Assert.Empty(access.Routes);
        Assert.Equal(3, access.Devices.Length);
        var slot = access.Devices[0].Id;
        var bound = await api.Access(slot);
        Assert.Equal(["DE", "NL", "LTE", "•"], bound.Routes.Select(r => r.Country));
        Assert.Equal("active", bound.Devices[0].Status);
        var other = await stand.SignIn(stand.Store("other.json"));
        // The same account from a second store is refused the bound slot with 409, and an unknown
        // slot id gives 404.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => other.Access(slot))).Status);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => other.Access(Guid.NewGuid().ToString()))).Status);
    }
}
