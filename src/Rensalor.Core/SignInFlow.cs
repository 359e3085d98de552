namespace Rensalor.Core;

/// <summary>Result of a sign-in; carries the approval code while approval is pending.</summary>
public sealed record LoginResult(string? ApprovalCode = null);

/// <summary>
/// Kind classifies the failure. Code is present only when the server supplied one.
/// </summary>
public sealed class SessionException : Exception
{
    public SessionException(FailureKind kind, string message, string? code = null) : base(message)
    {
        Kind = kind;
        Code = code;
    }
    public FailureKind Kind { get; }
    /// <summary>Server failure code, when given.</summary>
    public string? Code { get; }
}

/// <summary>Polls the sign-in status until it is decided or cancelled.</summary>
public static class SignInFlow
{
    /// <remarks>
    /// Returns once the state is decided. Transient failures are reported through
    /// <paramref name="status"/> and polling continues.
    /// </remarks>
    public static async Task<SigninState> WaitForApprovalAsync(
        RensalorSession session, Action<string?> status, CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= Task.Delay;
        while (true)
        {
            // The wait comes before the first poll too, so the first check is two seconds after
            // the call. delay can replace Task.Delay.
            await delay(TimeSpan.FromSeconds(2), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var state = await session.SigninStatusAsync(cancellationToken);
                // A successful poll clears any earlier error message.
                status(null);
                if (state != SigninState.Pending)
                {
                    return state;
                }
            }
            catch (Exception e) when (e is HttpRequestException or IOException or SessionException or TaskCanceledException)
            {
                // HttpClient timeouts also throw TaskCanceledException. Only a cancelled caller
                // token ends the loop; a timeout keeps polling.
                cancellationToken.ThrowIfCancellationRequested();
                // SessionException messages are shown as they are; network failures get the
                // generic text.
                status(e is SessionException exception ? exception.Message : "Couldn't reach rensalor.dev. Still checking…");
            }
        }
    }
}
