using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Rensalor.Core;

/// <summary>
/// The real rensalor.dev account session, kept in the `__Host-rensalor` session cookie and sent over
/// HttpClient with JSON bodies and JSON replies. Sign-in is an approval flow: /login returns
/// `{pending:true,code}` together with a separate signin cookie; once the user approves,
/// /signin/status hands out the real session cookie.
/// </summary>
public sealed class LiveSession : RensalorSession
{
    private const string Cookie = "__Host-rensalor";
    private const string SigninCookie = "__Host-rensalor-signin";
    private readonly SiteHttp http;
    private readonly SessionStore store;
    // Guarded by `gate`.
    private string? token;
    private string? signinToken;
    private int generation;
    private readonly object gate = new();
    public LiveSession(SiteHttp http, SessionStore store)
    {
        this.http = http;
        this.store = store;
        var loaded = store.Load();
        // A stored value that is not a valid cookie value is dropped, so it never reaches a Cookie
        // header.
        token = loaded != null && IsCookieValue(loaded) ? loaded : null;
    }
    public bool IsMock => false;
    public bool HasSession { get { lock (gate) return token is not null; } }
    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        int requestGeneration;
        // Bumping `generation` makes every call already in flight throw
        // `OperationCanceledException` when its reply arrives, without taking its cookies.
        // Clearing the signin token stops an earlier attempt's approval from carrying over.
        lock (gate) { signinToken = null; requestGeneration = ++generation; }
        // If another login starts before this request is sent, the check in `CallAsync` cancels
        // this one.
        var reply = ReadJson(await CallAsync(
            HttpMethod.Post, "account/api/login",
            new { username, password }, cancellationToken,
            requiredGeneration: requestGeneration).ConfigureAwait(false));
        // A pending reply must carry a code for the user to approve. Any other reply counts as a
        // direct sign-in.
        if (reply.Field("pending").ValueKind == JsonValueKind.True)
        {
            var code = reply.Text("code");
            if (!string.IsNullOrEmpty(code)) return new LoginResult(code);
            throw new SessionException(FailureKind.Server, "rensalor.dev didn't return an approval code.");
        }
        if (!HasSession)
            throw new SessionException(FailureKind.Server, "Signed in, but no session came back.");
        return new LoginResult(null);
    }
    public async Task<SigninState> SigninStatusAsync(CancellationToken cancellationToken = default)
    {
        var reply = ReadJson(await PostAsync(
            "account/api/signin/status", new { }, cancellationToken).ConfigureAwait(false));
        // A missing or unknown state counts as Expired. So does "approved" when no session cookie
        // came back.
        return reply.Text("state") switch
        {
            "pending" => SigninState.Pending,
            "approved" when HasSession => SigninState.Approved,
            "denied" => SigninState.Denied,
            _ => SigninState.Expired,
        };
    }
    public async Task<Account> AccountAsync(CancellationToken cancellationToken = default)
    {
        var reply = ReadJson(await GetAsync("account/api/me", cancellationToken).ConfigureAwait(false));
        var user = reply.Field("user");
        var parsed = user.ValueKind == JsonValueKind.Object ? Account.FromUser(user) : null;
        if (parsed is null)
            throw new SessionException(FailureKind.Server, "rensalor.dev returned an account without a username.");
        return parsed;
    }
    /// <summary>
    /// Passing the token as `oldToken` means the reply's cookies are ignored and no generation
    /// check runs. Any failure is swallowed.
    /// </summary>
    public async Task LogoutAsync()
    {
        // Bumping `generation` keeps a reply still in flight from bringing the cookie back.
        string? loggedOut;
        lock (gate) { loggedOut = token; token = null; signinToken = null; generation++; store.Clear(); }
        // Send it with the token being logged out, not whatever value `CallAsync` would read
        // mid-send.
        try { await CallAsync(HttpMethod.Post, "account/api/logout", new { }, CancellationToken.None, loggedOut).ConfigureAwait(false); }
        catch { /* best-effort — the local session is cleared regardless */ }
    }
    public Task<byte[]> GetAsync(string path, CancellationToken cancellationToken = default)
        => CallAsync(HttpMethod.Get, path, null, cancellationToken);
    public Task<byte[]> PostAsync(string path, object body, CancellationToken cancellationToken = default)
        => CallAsync(HttpMethod.Post, path, body, cancellationToken);

    private async Task<byte[]> CallAsync(
        HttpMethod method, string path, object? body,
        CancellationToken cancellationToken, string? oldToken = null, int? requiredGeneration = null)
    {
        // An absolute `path` would replace the base address, so only addresses `SiteHttp.Trusts`
        // accepts are sent.
        if (!Uri.TryCreate(SiteHttp.BaseUri, path, out var url) || !SiteHttp.Trusts(url))
            throw new SessionException(FailureKind.Server, "Bad address.");
        string? sentToken, sentSigninToken; int sentGeneration;
        lock (gate)
        {
            sentGeneration = generation;
            // Throws before anything is sent when a newer login has begun.
            if (requiredGeneration is { } required && required != sentGeneration)
                throw new OperationCanceledException();
            sentToken = oldToken ?? token;
            // Logout must not advertise (or accidentally overwrite) the signin cookie; only
            // ordinary calls carry it.
            sentSigninToken = oldToken == null ? signinToken : null;
        }
        // Both the session and the pending signin cookie go along when present.
        var cookies = string.Join("; ", new[] {
            sentToken == null ? null : Cookie + "=" + sentToken,
            sentSigninToken == null ? null : SigninCookie + "=" + sentSigninToken,
        }.OfType<string>());
        using var response = await http.SendAsync(method, url, request =>
        {
            request.Headers.Accept.ParseAdd("application/json");
            // With neither cookie present, no Cookie header is sent at all.
            if (cookies.Length > 0) request.Headers.Add("Cookie", cookies);
            if (method == HttpMethod.Post)
            {
                // Every state-changing request carries the site's Origin and the request marker.
                request.Headers.Add("Origin", SiteHttp.Origin);
                request.Headers.Add("X-Rensalor-Request", "1");
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }
        }, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        // The body is read before the status is checked, so `Failure` can use the server's error
        // fields.
        var data = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (oldToken == null)
        {
            // Answering a now-superseded request last must not resurrect its cookie.
            lock (gate)
            {
                // Cancellation after the reply arrives still discards its cookies.
                cancellationToken.ThrowIfCancellationRequested();
                if (sentGeneration != generation) throw new OperationCanceledException();
                // Cookies are taken even from error replies, so a 401 that clears the session
                // cookie also clears the stored one.
                TakeCookies(response);
            }
        }
        if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode, data);
        return data;
    }

    private void TakeCookies(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Set-Cookie", out var headers)) return;
        foreach (var header in headers)
        {
            // `parts[0]` is "name=value". Splitting on the first '=' only keeps any '=' inside the
            // value.
            var parts = header.Split(';', StringSplitOptions.TrimEntries);
            var nameValue = parts[0].Split('=', 2);
            // `&&` binds tighter than `||`. Skip when there is no '=' or when the name is neither
            // cookie.
            if (nameValue.Length != 2 || nameValue[0] != Cookie && nameValue[0] != SigninCookie) continue;
            // A Max-Age of zero or less, an Expires in the past, or an invalid value clears the
            // cookie.
            string? value = parts.Skip(1).Any(field =>
                    (field.StartsWith("Max-Age=", StringComparison.OrdinalIgnoreCase) &&
                     long.TryParse(field.AsSpan(8), out var age) && age <= 0) ||
                    (field.StartsWith("Expires=", StringComparison.OrdinalIgnoreCase) &&
                     DateTimeOffset.TryParse(field[8..], CultureInfo.InvariantCulture, out var expiry) &&
                     expiry <= DateTimeOffset.UtcNow)) ||
                !IsCookieValue(nameValue[1]) ? null : nameValue[1];
            // The signin cookie lives only in memory and is never written to the store.
            if (nameValue[0] == SigninCookie) { signinToken = value; continue; }
            // An unchanged value skips the store write.
            if (token == value) continue;
            if (value == null) store.Clear(); else store.Save(value);
            token = value;
        }
    }
    // Non-empty printable ASCII without quote, comma, semicolon or backslash.
    private static bool IsCookieValue(string value) => value.Length > 0
        && value.All(c => c is >= '!' and <= '~' && c != '"' && c != ',' && c != ';' && c != '\\');

    private static JsonElement ReadJson(byte[] bytes)
    {
        // The element is cloned because the document is disposed on return.
        try { using var document = JsonDocument.Parse(bytes); return document.RootElement.Clone(); }
        // A reply that isn't JSON reads as an undefined element.
        catch (JsonException) { return default; }
    }

    private static SessionException Failure(HttpStatusCode status, byte[] data)
    {
        var body = ReadJson(data);
        var code = body.Text("error");
        // For example, a 502 with no `message` gives "rensalor.dev answered 502."
        var serverMessage = body.Text("message") ?? $"rensalor.dev answered {(int)status}.";
        // A 401 always means signed out, whatever the body says. A 403 with `bad_origin` falls
        // through and becomes Rejected with the server's message.
        return status switch
        {
            HttpStatusCode.Unauthorized => new SessionException(FailureKind.NotSignedIn, "Signed out. Sign in again."),
            HttpStatusCode.Forbidden when code != "bad_origin" => new SessionException(FailureKind.NoAccess, "This account doesn't have access to this."),
            _ => new SessionException(code == null ? FailureKind.Server : FailureKind.Rejected, serverMessage, code),
        };
    }
}
