/*
 * Runs Updater against RensalorSite, which publishes one signed release, 1.4.7, in each test's
 * constructor. The tests check the whole path: checking the feed and downloading, keeping a
 * pending record a restart can read, extracting and verifying the executable, and clearing. Each
 * test gets its own folder, and the tests check which files are left in it, so a refused release
 * must leave nothing behind.
 */
using Rensalor.Stubs;

namespace Rensalor.Core.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Above the release's minOs 10.0.17763, so only the build decides whether the release is
    /// newer.
    /// </summary>
    private static readonly Version Os = new(10, 0, 19045);
    private static readonly byte[] Executable = "MZ the new build"u8.ToArray();
    private readonly RensalorSite site = new();
    private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public UpdaterTests() => site.Publish("1.4.7", Executable, "10.0.17763");

    /// <summary>
    /// The default installedBuild of 6 is one below the published build 7, which is the third part
    /// of 1.4.7, so CheckAsync finds an update unless a test passes 7.
    /// </summary>
    private Updater NewUpdater(HttpMessageHandler handler, int installedBuild = 6, string? key = null) =>
        new(new SiteHttp(handler), directory, Updater.DecodePublicKey(key ?? site.PublicKey), installedBuild, Os);

    [Fact]
    public async Task ChecksDownloadsVerifiesAndInstallsARelease()
    {
        var feed = (await NewUpdater(site).CheckAsync())!;
        Assert.Equal(("1.4.7", 7), (feed.Version, feed.Build));
        // A restart finds the pending release again.
        var updater = NewUpdater(site);
        // A second Updater on the same folder reads the same feed back as pending.
        Assert.Equal(feed, updater.ReadPending());

        var candidate = Path.Combine(directory, "candidate.exe");
        var hash = updater.ExtractExecutable(feed, candidate);
        Assert.Equal(Executable, File.ReadAllBytes(candidate));
        // OpenVerifiedExecutable checks the file against the hash that extraction returned. Once
        // the test rewrites the file, the same call throws InvalidDataException.
        using (var verified = Updater.OpenVerifiedExecutable(candidate, hash))
            Assert.Equal(Executable.Length, verified.Length);
        File.WriteAllBytes(candidate, "MZ swapped"u8.ToArray());
        Assert.Throws<InvalidDataException>(() => Updater.OpenVerifiedExecutable(candidate, hash));

        updater.ClearPending(feed);
        Assert.Null(updater.ReadPending());
        // ClearPending removes the pending record and its download, leaving only the candidate the
        // test wrote.
        Assert.Equal(["candidate.exe"], Directory.GetFiles(directory).Select(Path.GetFileName));
    }

    /// <summary>Flips the last byte of every ZIP the site serves.</summary>
    private sealed class Tampering(HttpMessageHandler site) : DelegatingHandler(site)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only ZIP bodies are changed, and the appcast passes through untouched, so its sha256
            // no longer matches the download.
            if (!request.RequestUri!.AbsolutePath.EndsWith(".zip")) return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            bytes[^1] ^= 1;
            response.Content = new ByteArrayContent(bytes);
            return response;
        }
    }

    [Fact]
    public async Task ATamperedOrForeignReleaseIsRefusedAndNothingIsPending()
    {
        // A flipped byte fails the checksum, and a key from another site fails the signature. In
        // both cases nothing is left pending, and the folder exists but is empty.
        var tampered = await Assert.ThrowsAsync<InvalidDataException>(() => NewUpdater(new Tampering(site)).CheckAsync());
        Assert.Contains("checksum", tampered.Message);
        var foreign = await Assert.ThrowsAsync<InvalidDataException>(() => NewUpdater(site, key: new RensalorSite().PublicKey).CheckAsync());
        Assert.Contains("signature", foreign.Message);
        Assert.Null(NewUpdater(site).ReadPending());
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public async Task ACurrentBuildOrAMissingKeyDownloadsNothing()
    {
        // With build 7 installed nothing is downloaded. A key that cannot be decoded throws inside
        // the lambda, and no folder is made in either case.
        Assert.Null(await NewUpdater(site, installedBuild: 7).CheckAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => NewUpdater(site, key: "not a key").CheckAsync());
        Assert.False(Directory.Exists(directory));
    }
}
