namespace Rensalor.Core;

/// <summary>
/// HTTP access to the site. Every URI must be rensalor.dev over HTTPS, with default port;
/// redirects go through the host check again rather than being followed.
/// </summary>
public sealed class SiteHttp : IDisposable
{
    public static readonly Uri BaseUri = new("https://rensalor.dev");
    public const string Origin = "https://rensalor.dev";

    private readonly HttpClient client;

    public SiteHttp(HttpMessageHandler? handler = null)
    {
        // Automatic redirects are off so every hop comes back through SendAsync for the host
        // check. A supplied handler is used exactly as given.
        var inner = handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        client = new HttpClient(inner)
        {
            Timeout = TimeSpan.FromSeconds(40),
            MaxResponseContentBufferSize = 8 * 1024 * 1024,
        };
    }

    public static bool Trusts(Uri? uri) =>
        uri is { IsAbsoluteUri: true }
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Port == 443
        && uri.UserInfo.Length == 0
        && uri.IdnHost == "rensalor.dev";

    public async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, Uri uri, Action<HttpRequestMessage>? configure, CancellationToken cancellationToken,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // The counter tracks redirects already followed, so five are followed and a sixth redirect
        // response throws.
        for (var redirects = 0; ; redirects++)
        {
            if (!Trusts(uri))
            {
                throw new HttpRequestException("rensalor can only connect to https://rensalor.dev.");
            }
            using var request = new HttpRequestMessage(method, uri);
            request.Headers.UserAgent.ParseAdd("rensalor/Windows");
            configure?.Invoke(request);
            var response = await client.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is not (System.Net.HttpStatusCode.MovedPermanently or System.Net.HttpStatusCode.Found
                or System.Net.HttpStatusCode.SeeOther or System.Net.HttpStatusCode.TemporaryRedirect
                or System.Net.HttpStatusCode.PermanentRedirect))
            {
                return response;
            }
            // The redirect response is disposed before the next hop. A relative Location is
            // resolved against the current URI.
            using (response)
            {
                // Never re-send a mutating request on redirect, and cap chains.
                if (method != HttpMethod.Get || redirects >= 5 || response.Headers.Location is not { } location
                    || !Uri.TryCreate(uri, location, out var next) || !Trusts(next))
                {
                    throw new HttpRequestException("rensalor refused a redirect.");
                }
                uri = next;
            }
        }
    }

    public void Dispose() => client.Dispose();
}
