/*
 * Feeds hand-written JSON to Account.FromUser, Account.ParseApps and Appcast.Parse and checks what
 * each keeps, drops or refuses. Feed builds a well-formed appcast whose fields can be spoiled one
 * at a time. Each malformed case differs from the good feed in one field only, or is not an
 * appcast object at all.
 */
using System.Text;
using System.Text.Json;

namespace Rensalor.Core.Tests;

public class ParsingTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void FromUserKeepsBooleanFlagsAndMapsTheTrueOnesToApps()
    {
        // Flags keeps only boolean values, so odd: 1 is dropped. Apps holds only the true flags,
        // each mapped to its own id, and a missing name falls back to the username.
        var account = Account.FromUser(Json("""{"username":"ada","flags":{"render":true,"beta":false,"odd":1}}"""))!;
        Assert.Equal(("ada", "ada"), (account.Username, account.Name));
        Assert.Equal(new Dictionary<string, bool> { ["render"] = true, ["beta"] = false }, account.Flags);
        Assert.Equal(new Dictionary<string, string> { ["render"] = "render" }, account.Apps);
        Assert.Equal("Ada L", Account.FromUser(Json("""{"username":"ada","name":"Ada L","flags":[true]}"""))!.Name);
        // A flags value that is an array yields no flags. An empty or missing username gives null.
        Assert.Empty(Account.FromUser(Json("""{"username":"ada","flags":[true]}"""))!.Flags);
        Assert.Null(Account.FromUser(Json("""{"username":"","name":"Ada"}""")));
        Assert.Null(Account.FromUser(Json("""{"name":"Ada"}""")));
    }

    [Fact]
    public void ParseAppsReadsIdsAndTitles()
    {
        // A plain string counts as an id, a repeated id keeps its last title, a missing title
        // falls back to the id, and a blank or missing id is skipped. An apps value that is not an
        // array, or a root that is not an object, gives null.
        var apps = Account.ParseApps(Json("""{"apps":["bare",{"id":"x","title":"One"},{"id":"x","title":"Two"},{"id":"y"},{"id":" "},{"title":"none"}]}"""));
        Assert.Equal(new Dictionary<string, string> { ["bare"] = "bare", ["x"] = "Two", ["y"] = "y" }, apps);
        Assert.Empty(Account.ParseApps(Json("""{"apps":[]}"""))!);
        Assert.Null(Account.ParseApps(Json("""{"apps":{}}""")));
        Assert.Null(Account.ParseApps(Json("[]")));
    }

    /// <summary>
    /// The good feed carries this all-zero signature and still parses, so Parse itself does not
    /// check the signature against a key.
    /// </summary>
    private static readonly string Signature = Convert.ToBase64String(new byte[64]);

    private static string Feed(string version = "1.2.3", int build = 3, string? url = null, string? sha256 = null,
        string? signature = null) => JsonSerializer.Serialize(new
    {
        version, build, url = url ?? Appcast.ZipUrl(version), sha256 = sha256 ?? new string('A', 64),
        signature = signature ?? Signature, notes = "Fixes.", minOs = "10.0.19041",
    });

    [Fact]
    public void ParseTakesAGoodFeedAndLowersItsHash()
    {
        var feed = Appcast.Parse(Encoding.UTF8.GetBytes(Feed()));
        // The URL is Appcast.ZipUrl of the version, and the hash comes back in lower case.
        Assert.Equal(("1.2.3", 3, new string('a', 64), "https://rensalor.dev/app/win/rensalor-win-1.2.3.zip"),
            (feed.Version, feed.Build, feed.Sha256, feed.Url));
    }

    /// <summary>
    /// Each is refused: a build that is not the version's third part, the version written as
    /// 1.02.3, a URL other than ZipUrl(version), a hash that is not hex, a shortened signature,
    /// JSON null and broken JSON.
    /// </summary>
    public static TheoryData<string> MalformedFeeds => new()
    {
        Feed(build: 4),
        Feed(version: "1.02.3"),
        Feed(url: "https://rensalor.dev/app/win/other.zip"),
        Feed(sha256: new string('g', 64)),
        Feed(signature: Signature[..84]),
        "null",
        "{",
    };

    [Theory]
    [MemberData(nameof(MalformedFeeds))]
    public void ParseRefusesMalformedFeeds(string json) =>
        Assert.Throws<InvalidDataException>(() => Appcast.Parse(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void IsNewerAndMatchesExecutableCompareBuildOsAndVersion()
    {
        var feed = Appcast.Parse(Encoding.UTF8.GetBytes(Feed()));
        Assert.True(feed.IsNewer(2, new Version(10, 0, 19041)));
        Assert.False(feed.IsNewer(3, new Version(10, 0, 22000)));
        Assert.False(feed.IsNewer(2, new Version(10, 0, 17763)));
        Assert.True(feed.MatchesExecutable(1, 2, 3, 0));
        Assert.False(feed.MatchesExecutable(1, 2, 3, 1));
        Assert.False(feed.MatchesExecutable(1, 3, 3, 0));
    }
}
