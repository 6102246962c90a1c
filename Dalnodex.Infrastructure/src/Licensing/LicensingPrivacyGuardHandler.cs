/*
 * Inspects every outgoing licensing request before it is forwarded: the full URI and the body text
 * go to LicensingRequestPrivacyInspector, and any reported violation throws
 * InvalidOperationException "Blocked …", so the request is never sent.
 */
using System.Net.Http;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Infrastructure.Licensing;

public sealed class LicensingPrivacyGuardHandler : DelegatingHandler
{
    public LicensingPrivacyGuardHandler(HttpMessageHandler innerHandler) : base(innerHandler)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without a URI is checked as an empty string.
        var requestTarget = request.RequestUri?.ToString() ?? string.Empty;
        // The whole body is read into a string before it is forwarded; a request without content
        // is checked as an empty body.
        var requestBody = request.Content is null
            ? string.Empty
            : await request.Content.ReadAsStringAsync(cancellationToken);

        EnsureNoDocumentDerivedUriData(requestTarget, "licensing request URI");
        // The media type is passed along so the inspector can judge the body by its format.
        EnsureNoDocumentDerivedBodyData(requestBody, request.Content?.Headers.ContentType?.MediaType, "licensing request body");

        return await base.SendAsync(request, cancellationToken);
    }

    private static void EnsureNoDocumentDerivedUriData(string value, string location)
    {
        var violation = LicensingRequestPrivacyInspector.FindUriViolation(value, location);
        if (violation is not null)
        {
            throw new InvalidOperationException("Blocked " + violation);
        }
    }

    private static void EnsureNoDocumentDerivedBodyData(string value, string? contentType, string location)
    {
        var violation = LicensingRequestPrivacyInspector.FindBodyViolation(value, contentType, location);
        if (violation is not null)
        {
            throw new InvalidOperationException("Blocked " + violation);
        }
    }
}
