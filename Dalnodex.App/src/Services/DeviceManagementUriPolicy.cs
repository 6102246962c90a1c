/*
 * Checks links to the device portal and the support contact page before they are returned or
 * opened, throwing InvalidOperationException at the first rule that is broken.
 * RequireDevicePortalUri parses a service-supplied string and checks, in this order: HTTPS with a
 * host, the privacy inspector, no credentials, the licensing service's host and port, the exact
 * portal path, a single well-formed token parameter, and no fragment.
 * RequireExternalDeviceManagementUri applies similar rules to a Uri that is already built, but it
 * also accepts the support contact page on the support host. Query strings are parsed by hand in
 * two helpers that decode in the same way.
 */
using System;
using Dalnodex.Core.Licensing;

namespace Dalnodex.App.Services;

public static class DeviceManagementUriPolicy
{
    /// <summary>
    /// Paths are compared ignoring case against the still-escaped AbsolutePath and must match in
    /// full, so a trailing slash fails.
    /// </summary>
    private const string DevicePortalPath = "/portal/devices";
    private const string SupportPath = "/contact";
    private const string SupportTopicParameter = "topic";
    private const string SupportTopicValue = "support";

    public static Uri RequireDevicePortalUri(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new InvalidOperationException("The licensing service returned an invalid device portal link.");
        }

        RejectDocumentDerivedUriData(
            uri,
            "The licensing service returned a device portal link containing privacy-sensitive data.");
        RejectUserInfo(uri, "The licensing service returned a device portal link with unexpected credentials.");

        if (!AuthorityMatches(uri, LicenseServiceSettings.ServiceBaseUri))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link for an unexpected host.");
        }

        if (!PathMatchesExactly(uri.AbsolutePath, DevicePortalPath))
        {
            throw new InvalidOperationException("The licensing service returned an unexpected device portal path.");
        }

        // Runs before the stricter single-parameter test so that a missing token gets its own
        // message; a token sitting beside other parameters passes here and fails in the next
        // check.
        if (!HasNonEmptyQueryParameter(uri, "token"))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link without a portal token.");
        }

        // Example: ?token=abc yields "abc"; ?token=abc&x=1 fails because two parameters are
        // counted; ?token= fails because the value is empty.
        if (!TryGetOnlyNonEmptyQueryParameterValue(uri, "token", out var portalToken))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link with unexpected query parameters.");
        }

        // The token's own format is judged by LicenseOpaqueToken.IsDevicePortalToken.
        if (!LicenseOpaqueToken.IsDevicePortalToken(portalToken))
        {
            throw new InvalidOperationException("The licensing service returned a malformed device portal token.");
        }

        if (!string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link with an unexpected fragment.");
        }

        return uri;
    }

    public static void RequireExternalDeviceManagementUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("External links must use HTTPS.");
        }

        RejectDocumentDerivedUriData(uri, "External links must not contain document-derived data.");
        RejectUserInfo(uri, "External links must not include URL credentials.");

        // Only the host is checked here, so a wrong host gets its own message; the path test below
        // then compares host and port together.
        if (!IsKnownDeviceManagementHost(uri.Host))
        {
            throw new InvalidOperationException("External links must use an Dalnodex support or device-management host.");
        }

        if (!IsKnownDeviceManagementPath(uri))
        {
            throw new InvalidOperationException("External links must use an Dalnodex support or device-management path.");
        }
    }

    private static bool IsKnownDeviceManagementHost(string host)
    {
        return string.Equals(host, LicenseServiceSettings.ServiceBaseUri.Host, StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, LicenseServiceSettings.SupportUri.Host, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsKnownDeviceManagementPath(Uri uri)
    {
        // A URL on the service host and port is accepted only as the portal link and is never
        // tested against the support rules.
        if (AuthorityMatches(uri, LicenseServiceSettings.ServiceBaseUri))
        {
            return PathMatchesExactly(uri.AbsolutePath, DevicePortalPath) &&
                   TryGetOnlyNonEmptyQueryParameterValue(uri, "token", out var portalToken) &&
                   LicenseOpaqueToken.IsDevicePortalToken(portalToken) &&
                   string.IsNullOrEmpty(uri.Fragment);
        }

        // Any other authority must be the support host and port with exactly
        // /contact?topic=support; both the key and the value ignore case.
        return AuthorityMatches(uri, LicenseServiceSettings.SupportUri) &&
               PathMatchesExactly(uri.AbsolutePath, SupportPath) &&
               TryGetOnlyNonEmptyQueryParameterValue(uri, SupportTopicParameter, out var topic) &&
               string.Equals(topic, SupportTopicValue, StringComparison.OrdinalIgnoreCase) &&
               string.IsNullOrEmpty(uri.Fragment);
    }

    private static void RejectDocumentDerivedUriData(Uri uri, string message)
    {
        // The whole URL string goes to the privacy inspector, and any non-null result counts as a
        // violation.
        if (LicensingRequestPrivacyInspector.FindUriViolation(uri.ToString(), "device-management URL") is not null)
        {
            throw new InvalidOperationException(message);
        }
    }

    private static void RejectUserInfo(Uri uri, string message)
    {
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidOperationException(message);
        }
    }

    private static bool AuthorityMatches(Uri candidate, Uri expected)
    {
        return string.Equals(candidate.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
               && candidate.Port == expected.Port;
    }

    private static bool PathMatchesExactly(string? path, string expectedPath)
    {
        return string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetOnlyNonEmptyQueryParameterValue(Uri uri, string parameterName, out string parameterValue)
    {
        // Left empty on failure, so a rejected query never hands back a partial value.
        parameterValue = string.Empty;
        var query = uri.Query;
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        var foundValue = false;
        var parameterCount = 0;
        // Keys and values are percent-decoded with '+' read as a space, and keys compare ignoring
        // case; empty segments such as those from "&&" are dropped and not counted.
        foreach (var pair in query.TrimStart('?')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            parameterCount++;
            var separatorIndex = pair.IndexOf('=');
            var key = separatorIndex >= 0 ? pair[..separatorIndex] : pair;
            var decodedKey = Uri.UnescapeDataString(key.Replace('+', ' '));
            if (!string.Equals(decodedKey, parameterName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = separatorIndex >= 0 ? pair[(separatorIndex + 1)..] : string.Empty;
            var decodedValue = Uri.UnescapeDataString(value.Replace('+', ' '));
            // A matching name with no '=' or a blank value leaves foundValue false.
            if (!string.IsNullOrWhiteSpace(decodedValue))
            {
                foundValue = true;
                parameterValue = decodedValue;
            }
        }

        // Exactly one parameter must exist overall, so any extra parameter rejects the URL even
        // when the wanted one is valid.
        return parameterCount == 1 && foundValue;
    }

    /// <summary>
    /// Returns at the first matching key, so the result reflects only that occurrence's value;
    /// other parameters are ignored.
    /// </summary>
    private static bool HasNonEmptyQueryParameter(Uri uri, string parameterName)
    {
        var query = uri.Query;
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        foreach (var pair in query.TrimStart('?')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            var key = separatorIndex >= 0 ? pair[..separatorIndex] : pair;
            var decodedKey = Uri.UnescapeDataString(key.Replace('+', ' '));
            if (!string.Equals(decodedKey, parameterName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = separatorIndex >= 0 ? pair[(separatorIndex + 1)..] : string.Empty;
            var decodedValue = Uri.UnescapeDataString(value.Replace('+', ' '));
            return !string.IsNullOrWhiteSpace(decodedValue);
        }

        return false;
    }
}
