using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rensalor.Core;

/// <summary>
/// The Windows update feed. <see cref="Parse"/> only accepts a feed whose fields are all
/// well-formed and whose download address is the one derived from its version.
/// </summary>
public sealed record Appcast(
    /// <summary>"W.X.B" — its third part must equal <see cref="Build"/>.</summary>
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("url")] string Url,
    /// <summary>Hex SHA-256, normalised to lower case by <see cref="Parse"/>.</summary>
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("notes")] string Notes,
    /// <summary>The lowest OS version the update installs on.</summary>
    [property: JsonPropertyName("minOs")] string MinOs)
{
    public static readonly Uri FeedUri = new("https://rensalor.dev/app/win/appcast.json");

    /// <summary>Parses and validates a feed; anything malformed throws
    /// <see cref="InvalidDataException"/>.</summary>
    public static Appcast Parse(byte[] json)
    {
        Appcast? parsed;
        // Missing string fields come through as null and a missing `build` as 0, so the checks
        // below reject them. A body of `null` deserialises to null.
        try { parsed = JsonSerializer.Deserialize<Appcast>(json); }
        catch (JsonException error)
        { throw new InvalidDataException("Invalid Windows update feed.", error); }
        // The version must round-trip exactly. "1.02.3" parses but prints as "1.2.3" and is
        // rejected. Four parts fail the Revision check, and two parts give Build -1. An
        // 88-character signature must decode to exactly 64 bytes.
        if (parsed == null || !System.Version.TryParse(parsed.Version, out var version) ||
            version.Revision != -1 || version.Build != parsed.Build ||
            parsed.Build is < 1 or > 65535 ||
            !string.Equals(parsed.Version, version.ToString(), StringComparison.Ordinal) ||
            !string.Equals(parsed.Url, ZipUrl(parsed.Version), StringComparison.Ordinal) ||
            parsed.Sha256 is not { Length: 64 } || !parsed.Sha256.All(Uri.IsHexDigit) ||
            !System.Version.TryParse(parsed.MinOs, out _) || parsed.Notes == null ||
            parsed.Signature is not { Length: 88 } ||
            !Convert.TryFromBase64String(parsed.Signature, new byte[64], out var consumed) ||
            consumed != 64)
            throw new InvalidDataException("Invalid Windows update feed.");
        // Upper-case hex passes the check above, so the stored hash is forced to one case.
        return parsed with { Sha256 = parsed.Sha256.ToLowerInvariant() };
    }
    public static string ZipUrl(string version)
        => "https://rensalor.dev/app/win/rensalor-win-" + version + ".zip";

    /// <summary>True only if this feed's build is newer than `installedBuild` and its minimum OS
    /// allows `os`.</summary>
    public bool IsNewer(int installedBuild, Version os)
        => Build > installedBuild && os >= System.Version.Parse(MinOs);

    /// <summary>True when the executable's version, with a zero revision, is exactly this
    /// feed's version.</summary>
    public bool MatchesExecutable(int major, int minor, int build, int revision)
        => revision == 0 && build == Build &&
           string.Create(CultureInfo.InvariantCulture, $"{major}.{minor}.{build}") == Version;
}
