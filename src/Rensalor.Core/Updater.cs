using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Rensalor.Core;

/// <summary>
/// Downloads and verifies a pending release. The signature is checked over the exact bytes
/// that will be extracted, so a swapped ZIP or appcast cannot pass.
/// </summary>
public sealed class Updater
{
    /// <summary>Ed25519 key that release signatures are verified against.</summary>
    public const string ReleasePublicKey = "okn9kYTA6MKcfft8b/SlQAnOOsgfsb5ZY/HunXgxBzw=";
    /// <summary>Upper bound for a downloaded update ZIP.</summary>
    public const int MaxZipBytes = 192 * 1024 * 1024;
    /// <summary>Upper bound for the extracted executable, enforced while streaming.</summary>
    public const int MaxExecutableBytes = 512 * 1024 * 1024;
    public const string ExecutableName = "Rensalor.App.exe";

    private readonly SiteHttp http;
    private readonly string directory;
    private readonly byte[] publicKey;
    private readonly int installedBuild;
    private readonly Version os;

    public Updater(SiteHttp http, string directory, byte[] publicKey, int installedBuild, Version os)
    {
        this.http = http;
        this.directory = directory;
        this.publicKey = publicKey;
        this.installedBuild = installedBuild;
        this.os = os;
    }

    private string PendingPath => Path.Combine(directory, "pending.json");
    /// <summary>
    /// The file is named by its expected hash, so the ZIP can be located from the feed alone.
    /// </summary>
    private string ZipPath(Appcast feed) => Path.Combine(directory, feed.Sha256 + ".zip");

    /// <summary>A verified release waiting to be installed at the next restart, or null.</summary>
    public Appcast? ReadPending()
    {
        if (!File.Exists(PendingPath))
        {
            return null;
        }
        try
        {
            // Only InvalidDataException discards the record; I/O errors reach the caller.
            var feed = Appcast.Parse(File.ReadAllBytes(PendingPath));
            // Only a newer release whose ZIP is still present counts as pending.
            return feed.IsNewer(installedBuild, os) && File.Exists(ZipPath(feed)) ? feed : null;
        }
        catch (InvalidDataException)
        {
            DeleteFile(PendingPath); // unreadable pending record
            return null;
        }
    }

    /// <summary>Fetch the appcast and, when newer, download + verify its ZIP.</summary>
    public async Task<Appcast?> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var response = await http.SendAsync(HttpMethod.Get, Appcast.FeedUri, null, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var feed = Appcast.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
        var pending = ReadPending();
        // Nothing is downloaded when this build is already current or the pending release is at
        // least as new; the existing pending release is returned unchanged.
        if (!feed.IsNewer(installedBuild, os) || pending?.Build >= feed.Build)
        {
            return pending;
        }
        // Checked before downloading, so a build without a key never fetches anything.
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize)
        {
            throw new InvalidDataException("This build has no update verification key.");
        }
        Directory.CreateDirectory(directory);
        // A random name keeps partial downloads away from the hash-named ZIP. The finally deletes
        // it on failure and finds nothing after a successful move.
        var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".download");
        try
        {
            // One cap covers the whole download.
            using var downloadTime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The same token covers both the headers and the body, so five minutes bounds the
            // entire transfer.
            downloadTime.CancelAfter(TimeSpan.FromMinutes(5));
            await DownloadAsync(new Uri(feed.Url), temp, downloadTime.Token).ConfigureAwait(false);
            using (var stream = File.OpenRead(temp))
            {
                // Verify loads the whole file into memory, up to MaxZipBytes.
                Verify(feed, stream, publicKey, installedBuild, os);
            }
            // A cancellation arriving during verification still stops the update before anything
            // is published.
            cancellationToken.ThrowIfCancellationRequested();
            // The ZIP is moved in before pending.json is written, so the record never names a ZIP
            // that does not exist yet.
            File.Move(temp, ZipPath(feed), overwrite: true);
            AtomicFile.Write(PendingPath, JsonSerializer.SerializeToUtf8Bytes(feed));
            // The previous ZIP is removed only after the new record is stored. A matching hash is
            // the same file, which was just overwritten.
            if (pending is not null && pending.Sha256 != feed.Sha256)
            {
                DeleteFile(ZipPath(pending));
            }
            return feed;
        }
        finally
        {
            DeleteFile(temp);
        }
    }

    /// <summary>Ed25519 public key as published, or empty when malformed.</summary>
    public static byte[] DecodePublicKey(string encoded)
    {
        // TryFromBase64String fails when the decoded bytes exceed this buffer; the written check
        // rejects shorter input.
        var key = new byte[Ed25519PublicKeyParameters.KeySize];
        if (!Convert.TryFromBase64String(encoded, key, out var written)
            || written != key.Length
            || !Ed25519.ValidatePublicKeyFull(key, 0))
        {
            // An empty array means no key, and both CheckAsync and Verify refuse to go on without
            // one.
            return [];
        }
        return key;
    }

    /// <summary>
    /// Verify the stream (length, then sha256, then Ed25519 over exactly those bytes) and
    /// leave it positioned at the start for extraction.
    /// </summary>
    public static void Verify(Appcast feed, Stream zip, byte[] publicKey, int installedBuild, Version os)
    {
        // The build and OS rule is repeated here, so every call site rejects an older release and
        // not only CheckAsync.
        if (!feed.IsNewer(installedBuild, os))
        {
            throw new InvalidDataException("The update is older than this build or requires a newer Windows version.");
        }
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize)
        {
            throw new InvalidDataException("This build has no update verification key.");
        }
        // Length requires a seekable stream. Sizes of zero or above 192 MiB are rejected before
        // any allocation.
        if (zip.Length is <= 0 or > MaxZipBytes)
        {
            throw new InvalidDataException("Invalid update size.");
        }
        // The cast cannot overflow because Length is at most MaxZipBytes (201,326,592).
        var bytes = new byte[(int)zip.Length];
        // Reads from the current position, so the stream must begin at 0 or ReadExactly hits end
        // of stream.
        zip.ReadExactly(bytes);
        // FromHexString throws FormatException on a malformed hash. FixedTimeEquals returns false
        // when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), Convert.FromHexString(feed.Sha256)))
        {
            throw new InvalidDataException("The update checksum doesn't match.");
        }
        // A malformed base64 signature throws FormatException from the decoding below, not
        // InvalidDataException.
        var key = new Ed25519PublicKeyParameters(publicKey);
        // Plain Ed25519: no context.
        if (!key.Verify(Ed25519.Algorithm.Ed25519, null, bytes, 0, bytes.Length, Convert.FromBase64String(feed.Signature), 0))
        {
            throw new InvalidDataException("The update signature doesn't match.");
        }
        // ZipArchive then reads this same stream, so it needs to start at the beginning.
        zip.Position = 0;
    }

    /// <summary>
    /// Extracts the release's executable from the verified ZIP to <paramref name="candidate"/>
    /// and returns its SHA-256.
    /// </summary>
    public byte[] ExtractExecutable(Appcast feed, string candidate)
    {
        using var stream = File.OpenRead(ZipPath(feed));
        Verify(feed, stream, publicKey, installedBuild, os); // re-prove at the use site
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // An exact FullName match counts only a root entry. Duplicates fail the length check
        // below.
        var entries = archive.Entries.Where(entry => entry.FullName == ExecutableName).ToArray();
        if (entries.Length != 1 || entries[0].Length <= 0)
        {
            throw new InvalidDataException("The update ZIP must contain one rensalor executable at its root.");
        }
        // Declared size is untrusted; stream with a hard cap instead of one giant allocation.
        if (entries[0].Length > MaxExecutableBytes)
        {
            throw new InvalidDataException("The update's executable is too large.");
        }
        using var source = entries[0].Open();
        // CreateNew fails if the candidate already exists, so no earlier file is overwritten.
        using var target = new FileStream(candidate, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // Runs synchronously and cannot be cancelled. The cap applies to bytes actually inflated,
        // whatever Length declares.
        CopyLimitedAsync(source, target, MaxExecutableBytes, "The update's executable is too large.", CancellationToken.None).GetAwaiter().GetResult();
        target.Flush(flushToDisk: true);
        // Rewound so the hash covers exactly what was written; the ReadWrite access above allows
        // this.
        target.Position = 0;
        return SHA256.HashData(target);
    }

    /// <summary>
    /// Opens the extracted executable for shared reading and proves its hash before handing
    /// it off. Caller owns disposal.
    /// </summary>
    public static FileStream OpenVerifiedExecutable(string path, byte[] expectedSha256)
    {
        // FileShare.Read blocks writers while this stream is open, so the proven hash holds for as
        // long as the caller keeps it.
        var open = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (open.Length is <= 0 or > MaxExecutableBytes
                || !CryptographicOperations.FixedTimeEquals(expectedSha256, SHA256.HashData(open)))
            {
                throw new InvalidDataException("The extracted update executable has changed.");
            }
            return open;
        }
        catch
        {
            // Closed on every failure; on success ownership passes to the caller.
            open.Dispose();
            throw;
        }
    }

    public void ClearPending(Appcast feed)
    {
        // Errors deleting the record reach the caller, unlike the best-effort ZIP deletion.
        File.Delete(PendingPath);
        DeleteFile(ZipPath(feed));
    }

    private async Task DownloadAsync(Uri uri, string path, CancellationToken cancellationToken)
    {
        using var response = await http.SendAsync(HttpMethod.Get, uri, null, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Headers alone can lie; stream regardless, with a hard cap.
        if (response.Content.Headers.ContentLength > MaxZipBytes)
        {
            throw new InvalidDataException("The update ZIP is too large.");
        }
        // A response without ContentLength passes the header check, so the copy cap is what bounds
        // the body.
        using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await CopyLimitedAsync(source, target, MaxZipBytes, "The update ZIP is too large.", cancellationToken).ConfigureAwait(false);
        target.Flush(flushToDisk: true);
    }

    private static async Task CopyLimitedAsync(Stream source, Stream target, long limit, string tooLarge, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // Checked before writing, so at most limit bytes ever reach the target and the
            // oversized chunk is dropped.
            if (total > limit)
            {
                throw new InvalidDataException(tooLarge);
            }
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Best effort. A missing file is not an error, and locked or denied files are left in place.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
