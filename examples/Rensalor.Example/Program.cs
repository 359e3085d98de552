// The caller's part, as the Windows client plays it, against the rensalor.dev stand-in in stubs/.
using System.Security.Cryptography;
using System.Text.Json;
using Rensalor.Core;
using Rensalor.Core.Farm;
using Rensalor.Stubs;

var site = new RensalorSite();
site.AddUser("ada", "correct horse", "Ada Lovelace", byApproval: true, new Dictionary<string, bool> { ["render"] = true });
site.AddApp("render", "Render farm");
site.Publish("1.4.7", "MZ rensalor 1.4.7"u8.ToArray(), "10.0.17763");

var folder = Directory.CreateTempSubdirectory("rensalor-example-").FullName;
using var http = new SiteHttp(site);
var session = new LiveSession(http, new SessionStore(Path.Combine(folder, "session"), new RunKeyProtector()));

var code = (await session.LoginAsync("ada", "correct horse")).ApprovalCode!;
Console.WriteLine($"Approve this device on rensalor.dev with the code {code}.");
site.Approve(code); // what the user does on the website
var state = await SignInFlow.WaitForApprovalAsync(session, message => { if (message is not null) Console.WriteLine(message); }, CancellationToken.None);
var account = await session.AccountAsync();
var apps = Account.ParseApps(JsonDocument.Parse(await session.GetAsync("account/api/apps")).RootElement)!;
Console.WriteLine($"{state}: signed in as {account.Name} ({account.Username}), apps: {string.Join(", ", apps.Values)}");

// The client hands Updater the release key, Updater.ReleasePublicKey; the stand-in signs with its own.
var updater = new Updater(http, Path.Combine(folder, "updates"), Updater.DecodePublicKey(site.PublicKey), installedBuild: 6, new Version(10, 0, 19045));
var feed = (await updater.CheckAsync())!;
var candidate = Path.Combine(folder, Updater.ExecutableName);
var hash = updater.ExtractExecutable(feed, candidate);
using (Updater.OpenVerifiedExecutable(candidate, hash))
    Console.WriteLine($"Update {feed.Version} verified; its executable's SHA-256 is {Convert.ToHexStringLower(hash)}");
updater.ClearPending(feed);

var governor = new FarmGovernor();
var start = DateTimeOffset.Now;
foreach (var (minutes, gpu) in new[] { (0, 5.0), (2, 5.0), (4, 5.0), (5, 70.0), (6, 5.0) })
{
    var decision = governor.Next(new LoadSample(start.AddMinutes(minutes), UserGpu: gpu, UserCpu: 10), new FarmSettings(MaxAgents: 3));
    Console.WriteLine($"+{minutes} min, user GPU {gpu}%: {decision.Level} agent(s), {decision.Priority} priority ({decision.Reason})");
}

await session.LogoutAsync();
Console.WriteLine($"Signed out; signed in: {session.HasSession}");
Directory.Delete(folder, recursive: true);

/// <summary>The example's own protector: AES under a key held only for this run. The Windows
/// client hands in its own.</summary>
sealed class RunKeyProtector : ISessionProtector
{
    private readonly Aes aes = Aes.Create();
    public byte[] Protect(byte[] data) => aes.EncryptCbc(data, aes.IV);
    public byte[] Unprotect(byte[] data) => aes.DecryptCbc(data, aes.IV);
}
