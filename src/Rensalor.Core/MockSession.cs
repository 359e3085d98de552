namespace Rensalor.Core;

/// <summary>
/// Deterministic in-memory implementation used by UI tests.
/// </summary>
public sealed class MockSession : RensalorSession
{
    private int polls;
    private bool signedIn;

    public bool IsMock => true;
    public bool HasSession => signedIn;

    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // The delay observes the token, so a cancelled sign-in throws before any state changes.
        await Task.Delay(400, cancellationToken);
        if (string.IsNullOrEmpty(password))
        {
            throw new SessionException(FailureKind.NotSignedIn, "That username and password don't match.");
        }
        // Each login restarts the poll count, so approval always takes three polls from this
        // point.
        polls = 0;
        signedIn = username != "pending"; // "pending" simulates a sign-in that needs approval
        return new LoginResult(signedIn ? null : "KMQZRT");
    }

    public Task<SigninState> SigninStatusAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        polls++;
        // polls keeps rising, so once the third poll is reached every later poll also reports
        // Approved.
        signedIn = polls >= 3; // approves on the third poll
        return Task.FromResult(signedIn ? SigninState.Approved : SigninState.Pending);
    }

    public Task LogoutAsync()
    {
        signedIn = false;
        return Task.CompletedTask;
    }

    public Task<Account> AccountAsync(CancellationToken cancellationToken = default) => Task.FromResult(new Account(
        Username: "demo",
        Name: "Demo account",
        Flags: new Dictionary<string, bool>(),
        Apps: new Dictionary<string, string> { ["rensalor"] = "rensalor" }));

    /// <summary>
    /// Every request fails with FailureKind.Server, and PostAsync takes the same path.
    /// </summary>
    public Task<byte[]> GetAsync(string path, CancellationToken cancellationToken = default)
        => Task.FromException<byte[]>(new SessionException(FailureKind.Server, "Mock session."));

    public Task<byte[]> PostAsync(string path, object? body, CancellationToken cancellationToken = default)
        => GetAsync(path, cancellationToken);
}
