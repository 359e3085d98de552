/*
 * Runs LiveSession against the in-memory RensalorSite through SiteHttp, checking direct sign-in
 * and sign-in by approval, reading the account and its apps, how failures are classed, and
 * sign-out. Each test gets a fresh site and a session file under its own GUID-named temporary
 * folder. Every LiveSession built within one test shares the same store, which is how a restart of
 * the client is imitated. ada signs in directly; bob needs approval.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Rensalor.Stubs;

namespace Rensalor.Core.Tests;

public class LiveSessionTests
{
    private readonly RensalorSite site = new();
    private readonly SiteHttp http;
    /// <summary>
    /// Uses the ReversingProtector from SessionStoreTests, so the saved file does not hold the
    /// token in plain form.
    /// </summary>
    private readonly SessionStore store = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "session"), new ReversingProtector());

    public LiveSessionTests()
    {
        http = new SiteHttp(site);
        // ada has render on and studio off, so only render is enabled for her; bob has no flags at
        // all.
        site.AddUser("ada", "secret", "Ada Lovelace", byApproval: false, new Dictionary<string, bool> { ["render"] = true, ["studio"] = false });
        site.AddUser("bob", "secret", "Bob", byApproval: true, new Dictionary<string, bool>());
        site.AddApp("render", "Render farm");
        site.AddApp("studio", "Studio");
    }

    /// <summary>
    /// Returns at once; it is handed to WaitForApprovalAsync in place of a real wait, so polling
    /// runs through without delay.
    /// </summary>
    private static Task NoWait(TimeSpan span, CancellationToken token) => Task.CompletedTask;

    private async Task<LiveSession> SignedIn()
    {
        var session = new LiveSession(http, store);
        // A null ApprovalCode means the site started the session at once.
        Assert.Null((await session.LoginAsync("ada", "secret")).ApprovalCode);
        return session;
    }

    [Fact]
    public async Task DirectSignInIsKeptAndANewSessionStartsSignedIn()
    {
        Assert.True((await SignedIn()).HasSession);
        Assert.NotNull(store.Load());
        // A second LiveSession on the same store starts signed in from the saved token, and the
        // site still accepts it.
        var restarted = new LiveSession(http, store);
        Assert.True(restarted.HasSession);
        var account = await restarted.AccountAsync();
        Assert.Equal(("ada", "Ada Lovelace"), (account.Username, account.Name));
    }

    [Fact]
    public async Task SignInByApprovalEndsApprovedOrDenied()
    {
        var session = new LiveSession(http, store);
        // Before any login there is no sign-in cookie, so the status is Expired.
        Assert.Equal(SigninState.Expired, await session.SigninStatusAsync());
        var code = (await session.LoginAsync("bob", "secret")).ApprovalCode!;
        Assert.Equal(SigninState.Pending, await session.SigninStatusAsync());
        // While the sign-in is pending, HasSession stays false.
        Assert.False(session.HasSession);
        site.Approve(code);
        Assert.Equal(SigninState.Approved, await SignInFlow.WaitForApprovalAsync(session, _ => { }, default, NoWait));
        Assert.Equal("bob", (await session.AccountAsync()).Username);
        Assert.NotNull(store.Load());

        // A second login for bob gets a fresh code; denying that code ends the wait as Denied.
        site.Deny((await session.LoginAsync("bob", "secret")).ApprovalCode!);
        Assert.Equal(SigninState.Denied, await SignInFlow.WaitForApprovalAsync(session, _ => { }, default, NoWait));
    }

    [Fact]
    public async Task ReadsTheAppsTheAccountEnables()
    {
        var session = await SignedIn();
        // The account's own Apps map each enabled flag to its id as the title; only the apps
        // endpoint gives the real titles.
        Assert.Equal(new Dictionary<string, string> { ["render"] = "render" }, (await session.AccountAsync()).Apps);
        var apps = Account.ParseApps(JsonDocument.Parse(await session.GetAsync("account/api/apps")).RootElement);
        Assert.Equal(new Dictionary<string, string> { ["render"] = "Render farm" }, apps);
    }

    /// <summary>Answers every request with the given status and body.</summary>
    private sealed class Answers(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) });
    }

    [Fact]
    public async Task FailuresAreReportedByKind()
    {
        var session = new LiveSession(http, store);
        // A 401 bad_credentials becomes NotSignedIn. A 404 becomes Rejected and keeps the site's
        // error code and message.
        var badCredentials = await Assert.ThrowsAsync<SessionException>(() => session.LoginAsync("ada", "wrong"));
        Assert.Equal(FailureKind.NotSignedIn, badCredentials.Kind);
        var rejected = await Assert.ThrowsAsync<SessionException>(() => session.GetAsync("account/api/missing"));
        Assert.Equal((FailureKind.Rejected, "not_found", "There's nothing here."), (rejected.Kind, rejected.Code, rejected.Message));

        // Handlers that answer every request the same way show the other mappings: 403 becomes
        // NoAccess, and 502 with a body that is not JSON becomes Server with a message naming the
        // status.
        var forbidden = new LiveSession(new SiteHttp(new Answers(HttpStatusCode.Forbidden, """{"error":"plan"}""")), store);
        Assert.Equal(FailureKind.NoAccess, (await Assert.ThrowsAsync<SessionException>(() => forbidden.AccountAsync())).Kind);
        var broken = new LiveSession(new SiteHttp(new Answers(HttpStatusCode.BadGateway, "<html>")), store);
        var server = await Assert.ThrowsAsync<SessionException>(() => broken.AccountAsync());
        Assert.Equal((FailureKind.Server, "rensalor.dev answered 502."), (server.Kind, server.Message));
    }

    [Fact]
    public async Task SignOutEndsTheSessionOnTheSiteAndLocally()
    {
        var session = await SignedIn();
        var token = store.Load()!;
        await session.LogoutAsync();
        Assert.False(session.HasSession);
        Assert.Null(store.Load());
        Assert.False(new LiveSession(http, store).HasSession);

        // The signed-out token, put back, is refused by the site and cleared from the store.
        store.Save(token);
        var stale = new LiveSession(http, store);
        Assert.True(stale.HasSession);
        Assert.Equal(FailureKind.NotSignedIn, (await Assert.ThrowsAsync<SessionException>(() => stale.AccountAsync())).Kind);
        Assert.False(stale.HasSession);
        Assert.Null(store.Load());
    }
}
