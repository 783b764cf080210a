using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace KillerPDF.Services;

/// <summary>
/// Confirms a download's redirect hosts by hand, and only when the address moved to a host that was
/// not confirmed yet — every redirect that stays on the same host is followed silently.
/// </summary>
/// <remarks>
/// Each hop's destination is checked before the request is reopened. Anything that is not an ordinary
/// redirect status — including 300, a multiple-choice response that may carry no Location at all — is
/// returned as is.
/// </remarks>
internal sealed class BrowserRedirects(HttpMessageHandler inner,
    Func<Uri, Task<bool>> confirmHost) : DelegatingHandler(inner)
{
    /// <summary>Guards a redirect loop.</summary>
    private const int MaxRedirects = 10;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var current = request.RequestUri ?? throw new InvalidOperationException("The download has no address.");
        // The first address as well as every hop: a plain-HTTP address is refused before it is asked.
        if (!IsHttps(current))
            throw new HttpRequestException("The download address is not HTTPS.");
        for (var hop = 0; ; hop++)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A redirect status without a Location header is returned as is.
            if (!IsRedirect(response.StatusCode) || response.Headers.Location is not { } location)
                return response;
            // Each redirect response is disposed before the next request or any throw, so none is
            // left open.
            response.Dispose();
            // Up to ten redirects are followed. An eleventh redirect response throws.
            if (hop >= MaxRedirects)
                throw new HttpRequestException("The download redirected too many times.");

            var next = location.IsAbsoluteUri ? location : new Uri(current, location);
            // Every hop must be HTTPS, even when the host stays the same.
            if (!IsHttps(next))
                throw new HttpRequestException("The download redirected to an address that is not HTTPS.");
            // The host is compared with the previous hop, not the first address. The port is not
            // compared.
            if (!string.Equals(next.IdnHost, current.IdnHost, StringComparison.OrdinalIgnoreCase)
                && !await confirmHost(next).ConfigureAwait(false))
                throw new BrowserRedirectRefusedException();

            // The caller's own request is never disposed here, only the ones this loop created.
            if (hop > 0)
                request.Dispose();
            // Each follow-up is a plain GET that carries none of the original request's headers or
            // content.
            request = new HttpRequestMessage(HttpMethod.Get, next);
            current = next;
        }
    }

    private static bool IsHttps(Uri address) => address.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    private static bool IsRedirect(HttpStatusCode status) =>
        status is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
}

/// <summary>The person declined a redirect onto an unconfirmed host.</summary>
internal sealed class BrowserRedirectRefusedException() : HttpRequestException(
    "The download redirected to a host that was not confirmed.");
