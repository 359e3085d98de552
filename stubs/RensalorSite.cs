// A stand-in for the rensalor.dev site, so that the library runs here, where the real site can't be
// reached. Handed to `new SiteHttp(site)` as its HttpMessageHandler, it keeps its users, sessions,
// sign-ins, apps and releases in memory and answers the paths the library calls.
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;
using Rensalor.Core;

namespace Rensalor.Stubs;

public sealed class RensalorSite : HttpMessageHandler
{
    private const string SessionCookie = "__Host-rensalor";
    private const string SigninCookie = "__Host-rensalor-signin";

    private sealed record User(string Username, string Password, string Name, bool ByApproval, IReadOnlyDictionary<string, bool> Flags);
    private sealed record Credentials(string? Username, string? Password);
    private sealed class Signin(string username, string code)
    {
        public string Username { get; } = username;
        public string Code { get; } = code;
        public SigninState State { get; set; } = SigninState.Pending;
    }

    private readonly Dictionary<string, User> users = [];
    private readonly Dictionary<string, string> apps = []; // id → title; a user's flag of the same name enables it
    private readonly Dictionary<string, string> sessions = []; // session token → username
    private readonly Dictionary<string, Signin> signins = []; // signin token → its sign-in
    private readonly Dictionary<string, byte[]> files = []; // path → body of the published appcast and ZIP
    private readonly Ed25519PrivateKeyParameters signingKey = new(new SecureRandom());
    private readonly object gate = new();

    /// <summary>The key that verifies this site's releases, in the base64 form that
    /// <see cref="Updater.DecodePublicKey"/> reads.</summary>
    public string PublicKey => Convert.ToBase64String(signingKey.GeneratePublicKey().GetEncoded());

    public void AddUser(string username, string password, string name, bool byApproval, IReadOnlyDictionary<string, bool> flags)
    {
        lock (gate) users[username] = new User(username, password, name, byApproval, flags);
    }

    public void AddApp(string id, string title)
    {
        lock (gate) apps[id] = title;
    }

    /// <summary>What the user does on the website with the code the device shows.</summary>
    public void Approve(string code) => Decide(code, SigninState.Approved);
    public void Deny(string code) => Decide(code, SigninState.Denied);

    private void Decide(string code, SigninState state)
    {
        lock (gate) signins.Values.Single(signin => signin.Code == code).State = state;
    }

    /// <summary>Builds the release's ZIP with the executable at its root, signs it and serves it
    /// with its appcast.</summary>
    public void Publish(string version, byte[] executable, string minOs)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = archive.CreateEntry(Updater.ExecutableName).Open())
            entry.Write(executable);
        var bytes = zip.ToArray();
        var signature = new byte[Ed25519.SignatureSize];
        signingKey.Sign(Ed25519.Algorithm.Ed25519, null, bytes, 0, bytes.Length, signature, 0);
        var url = Appcast.ZipUrl(version);
        var appcast = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            build = Version.Parse(version).Build,
            url,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            signature = Convert.ToBase64String(signature),
            notes = "Rensalor " + version,
            minOs,
        });
        lock (gate)
        {
            files[new Uri(url).AbsolutePath] = bytes;
            files[Appcast.FeedUri.AbsolutePath] = appcast;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        lock (gate) return Answer(request, body);
    }

    private HttpResponseMessage Answer(HttpRequestMessage request, byte[] body)
    {
        var post = request.Method == HttpMethod.Post;
        if (post && (Header(request, "Origin") != SiteHttp.Origin || Header(request, "X-Rensalor-Request") != "1"))
            return Reply(HttpStatusCode.Forbidden, new { error = "bad_origin", message = "Requests must come from rensalor.dev." });
        var cookies = (Header(request, "Cookie") ?? "").Split(';', StringSplitOptions.TrimEntries)
            .Select(cookie => cookie.Split('=', 2)).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => pair[1]);
        var token = cookies.GetValueOrDefault(SessionCookie);
        var user = token is not null && sessions.TryGetValue(token, out var username) ? users[username] : null;
        switch (post, request.RequestUri!.AbsolutePath)
        {
            case (true, "/account/api/login"):
                return Login(JsonSerializer.Deserialize<Credentials>(body, JsonSerializerOptions.Web));
            case (true, "/account/api/signin/status"):
                if (cookies.GetValueOrDefault(SigninCookie) is not { } signinToken || !signins.TryGetValue(signinToken, out var signin))
                    return Reply(HttpStatusCode.OK, new { state = "expired" });
                if (signin.State != SigninState.Approved)
                    return Reply(HttpStatusCode.OK, new { state = signin.State == SigninState.Denied ? "denied" : "pending" });
                signins.Remove(signinToken);
                return Reply(HttpStatusCode.OK, new { state = "approved" }, StartSession(signin.Username), ClearCookie(SigninCookie));
            case (false, "/account/api/me"):
                return user is null ? SignedOut() : Reply(HttpStatusCode.OK, new { user = Describe(user) });
            case (false, "/account/api/apps"):
                return user is null ? SignedOut() : Reply(HttpStatusCode.OK, new
                {
                    apps = apps.Where(app => user.Flags.GetValueOrDefault(app.Key)).Select(app => new { id = app.Key, title = app.Value }),
                });
            case (true, "/account/api/logout"):
                if (token is not null) sessions.Remove(token);
                return Reply(HttpStatusCode.OK, new { }, ClearCookie(SessionCookie));
            case (false, var path) when files.TryGetValue(path, out var file):
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(file) };
            default:
                return Reply(HttpStatusCode.NotFound, new { error = "not_found", message = "There's nothing here." });
        }
    }

    private HttpResponseMessage Login(Credentials? credentials)
    {
        if (credentials?.Username is not { } username || !users.TryGetValue(username, out var user) || user.Password != credentials.Password)
            return Reply(HttpStatusCode.Unauthorized, new { error = "bad_credentials", message = "That username and password don't match." });
        if (!user.ByApproval)
            return Reply(HttpStatusCode.OK, new { user = Describe(user) }, StartSession(username));
        var signinToken = NewToken();
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 6);
        signins[signinToken] = new Signin(username, code);
        return Reply(HttpStatusCode.OK, new { pending = true, code }, SetCookie(SigninCookie, signinToken));
    }

    private string StartSession(string username)
    {
        var token = NewToken();
        sessions[token] = username;
        return SetCookie(SessionCookie, token);
    }

    private static object Describe(User user) => new { username = user.Username, name = user.Name, flags = user.Flags };

    private static HttpResponseMessage SignedOut() =>
        Reply(HttpStatusCode.Unauthorized, new { error = "signed_out", message = "Sign in first." }, ClearCookie(SessionCookie));

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    private static string SetCookie(string name, string value) => $"{name}={value}; Path=/; Secure; HttpOnly";
    private static string ClearCookie(string name) => SetCookie(name, "") + "; Max-Age=0";

    private static string? Header(HttpRequestMessage request, string name) =>
        request.Headers.TryGetValues(name, out var values) ? string.Join("; ", values) : null;

    private static HttpResponseMessage Reply(HttpStatusCode status, object body, params string[] cookies)
    {
        var response = new HttpResponseMessage(status) { Content = JsonContent.Create(body) };
        foreach (var cookie in cookies) response.Headers.Add("Set-Cookie", cookie);
        return response;
    }
}
