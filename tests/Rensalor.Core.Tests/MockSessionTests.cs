/*
 * Exercises MockSession and SignInFlow.WaitForApprovalAsync without a network. In MockSession, the
 * user named pending needs approval and other users with a password sign in directly.
 * FlakySession's first poll throws, which shows that the flow reports the failure and keeps
 * polling. NoWait removes the delay between polls.
 */
namespace Rensalor.Core.Tests;

public class MockSessionTests
{
    private static Task NoWait(TimeSpan span, CancellationToken token) => Task.CompletedTask;

    [Fact]
    public async Task PendingUserGetsACodeAndIsApprovedOnTheThirdPoll()
    {
        var session = new MockSession();
        // The mock hands out a fixed code and does not start a session until approval.
        Assert.Equal("KMQZRT", (await session.LoginAsync("pending", "secret")).ApprovalCode);
        Assert.False(session.HasSession);
        var polls = 0;
        // The report callback runs once per poll, so polls counts the status checks; approval
        // arrives on the third.
        var state = await SignInFlow.WaitForApprovalAsync(session, _ => polls++, default, NoWait);
        Assert.Equal((SigninState.Approved, 3, true), (state, polls, session.HasSession));
        Assert.Equal("Demo account", (await session.AccountAsync()).Name);
        await session.LogoutAsync();
        Assert.False(session.HasSession);
    }

    [Fact]
    public async Task EmptyPasswordIsRefusedAndOtherUsersSignInDirectly()
    {
        var session = new MockSession();
        // An empty password is refused as NotSignedIn, while ada with a password signs in at once.
        var refused = await Assert.ThrowsAsync<SessionException>(() => session.LoginAsync("ada", ""));
        Assert.Equal(FailureKind.NotSignedIn, refused.Kind);
        Assert.Null((await session.LoginAsync("ada", "secret")).ApprovalCode);
        Assert.True(session.HasSession);
    }

    /// <summary>Fails its first poll with a SessionException, then answers Denied.</summary>
    private sealed class FlakySession : RensalorSession
    {
        private readonly MockSession inner = new();
        public int Polls;
        public bool IsMock => true;
        public bool HasSession => false;
        public Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default) => inner.LoginAsync(username, password, cancellationToken);
        /// <summary>
        /// The first call throws a Server failure and later calls answer Denied; Polls counts every
        /// call.
        /// </summary>
        public Task<SigninState> SigninStatusAsync(CancellationToken cancellationToken = default) =>
            ++Polls == 1 ? throw new SessionException(FailureKind.Server, "Try later.") : Task.FromResult(SigninState.Denied);
        public Task LogoutAsync() => inner.LogoutAsync();
        public Task<Account> AccountAsync(CancellationToken cancellationToken = default) => inner.AccountAsync(cancellationToken);
        public Task<byte[]> GetAsync(string path, CancellationToken cancellationToken = default) => inner.GetAsync(path, cancellationToken);
        public Task<byte[]> PostAsync(string path, object body, CancellationToken cancellationToken = default) => inner.PostAsync(path, body, cancellationToken);
    }

    [Fact]
    public async Task ATransientFailureIsReportedAndPollingGoesOn()
    {
        var session = new FlakySession();
        var reports = new List<string?>();
        Assert.Equal(SigninState.Denied, await SignInFlow.WaitForApprovalAsync(session, reports.Add, default, NoWait));
        // The failure's message is reported first, then null for the poll that answered. Denied
        // ends the wait after two polls.
        Assert.Equal(new[] { "Try later.", null }, reports);
        Assert.Equal(2, session.Polls);
    }
}
