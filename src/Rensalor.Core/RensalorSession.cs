using System.Threading;
using System.Threading.Tasks;

namespace Rensalor.Core;

/// <summary>
/// Why the server refused or failed a request.
/// </summary>
public enum FailureKind
{
    /// <summary>
    /// No credentials. Retrying won't help.
    /// </summary>
    NotSignedIn,

    /// <summary>
    /// Signed in without access.
    /// </summary>
    NoAccess,

    /// <summary>
    /// Any other answer from the server that refuses the request.
    /// </summary>
    Rejected,

    /// <summary>
    /// A server that didn't answer at all, or answered badly.
    /// </summary>
    Server,
}

/// <summary>
/// Protects session data before it is kept, and reads it back.
/// </summary>
public interface ISessionProtector
{
    /// <summary>
    /// Unprotect must return exactly what Protect was given, since kept session data is only usable
    /// through that round trip.
    /// </summary>
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

/// <summary>
/// Where the user is in signing the device in — Pending until they approve or
/// deny it.
/// </summary>
public enum SigninState { Pending, Approved, Denied, Expired }

/// <summary>
/// Who's signed in to the site, and how requests reach it.
/// </summary>
public interface RensalorSession
{
    bool IsMock { get; }
    bool HasSession { get; }

    /// <summary>
    /// Signs in with the given credentials.
    /// </summary>
    Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Where the device sign-in request stands.
    /// </summary>
    Task<SigninState> SigninStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs out.
    /// </summary>
    Task LogoutAsync();

    /// <summary>
    /// The account of whoever is signed in.
    /// </summary>
    Task<Account> AccountAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The server's raw answer to a request for the given path.
    /// </summary>
    Task<byte[]> GetAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends the body to the given path and, like GetAsync, answers with the server's raw bytes.
    /// </summary>
    Task<byte[]> PostAsync(string path, object body, CancellationToken cancellationToken = default);
}
