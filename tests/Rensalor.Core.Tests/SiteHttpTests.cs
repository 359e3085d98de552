/*
 * Checks which addresses SiteHttp trusts and which redirects it follows, using a handler that
 * answers redirects without reaching a network.
 */
using System.Net;

namespace Rensalor.Core.Tests;

public class SiteHttpTests
{
    /// <summary>
    /// Only https on the bare host with the default port is trusted. A subdomain, another port,
    /// plain http or user info in the address is not.
    /// </summary>
    [Theory]
    [InlineData("https://rensalor.dev/account", true)]
    [InlineData("https://www.rensalor.dev/", false)]
    [InlineData("https://rensalor.dev:8443/", false)]
    [InlineData("http://rensalor.dev/", false)]
    [InlineData("https://user@rensalor.dev/", false)]
    public void TrustsOnlyTheSiteOverHttps(string uri, bool trusted) => Assert.Equal(trusted, SiteHttp.Trusts(new Uri(uri)));

    /// <summary>Redirects /a to /b on the same host and /out to another host, and answers 200 otherwise.</summary>
    private sealed class Redirects : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(request.RequestUri!.AbsolutePath) };
            if (request.RequestUri.AbsolutePath is "/a" or "/out")
            {
                response.StatusCode = HttpStatusCode.Found;
                // The redirect from /a is relative, so it resolves against the request's own host;
                // the one from /out is absolute and points to another host.
                response.Headers.Location = new Uri(request.RequestUri.AbsolutePath == "/a" ? "/b" : "https://elsewhere.example/", UriKind.RelativeOrAbsolute);
            }
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task FollowsOnlyGetRedirectsOnTheSameHost()
    {
        // A GET redirected from /a to /b on the same host is followed. A redirect to another host,
        // a POST that gets redirected, and a request to an untrusted port each throw
        // HttpRequestException.
        using var http = new SiteHttp(new Redirects());
        using var followed = await http.SendAsync(HttpMethod.Get, new Uri("https://rensalor.dev/a"), null, default);
        Assert.Equal("/b", await followed.Content.ReadAsStringAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => http.SendAsync(HttpMethod.Get, new Uri("https://rensalor.dev/out"), null, default));
        await Assert.ThrowsAsync<HttpRequestException>(() => http.SendAsync(HttpMethod.Post, new Uri("https://rensalor.dev/a"), null, default));
        await Assert.ThrowsAsync<HttpRequestException>(() => http.SendAsync(HttpMethod.Get, new Uri("https://rensalor.dev:8443/b"), null, default));
    }
}
