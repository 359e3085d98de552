/*
 * Keeps one session token in one file and runs its bytes through the protector in both directions.
 * Save encodes the token as UTF-8, protects it and replaces the file through AtomicFile. Load
 * reverses those steps. Clear deletes the file.
 */
namespace Rensalor.Core;

/// <summary>
/// Stores the session token protected by an <see cref="ISessionProtector"/>.
/// </summary>
public sealed class SessionStore
{
    private readonly string path;
    private readonly ISessionProtector protector;

    public SessionStore(string path, ISessionProtector protector)
    {
        this.path = path;
        this.protector = protector;
    }

    /// <summary>The stored token, or null when missing or unreadable.</summary>
    public string? Load()
    {
        try
        {
            var token = System.Text.Encoding.UTF8.GetString(protector.Unprotect(File.ReadAllBytes(path)));
            // An empty decoded token counts as absent. A missing file is an IOException, so it
            // also yields null.
            return token.Length > 0 ? token : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    public void Save(string token) =>
        AtomicFile.Write(path, protector.Protect(System.Text.Encoding.UTF8.GetBytes(token)));

    public void Clear()
    {
        // File.Delete does nothing for a missing file, but a missing directory throws, so that
        // case is swallowed.
        try { File.Delete(path); }
        catch (DirectoryNotFoundException) { }
    }
}
