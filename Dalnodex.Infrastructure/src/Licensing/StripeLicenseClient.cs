/*
 * Calls the licensing service over an injected HttpClient; the relative paths below resolve
 * against its BaseAddress. Each public method sends its request as JSON with the shared serializer
 * options and passes the response to EnsureSuccessAsync. That method turns any non-success status
 * into an HttpRequestException carrying the status code and a shortened, privacy-screened detail.
 * Successful bodies are also checked: leases and activation challenges must be present, registered
 * devices get fallback names and references, and device portal links must pass a series of checks
 * before being returned.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Infrastructure.Licensing;

public sealed class StripeLicenseClient(HttpClient httpClient) : ILicenseClient
{
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read. This
    /// single instance is reused by every call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Longer display names are cut to their first 256 characters in NormalizeDeviceDisplayName.
    /// </summary>
    private const int MaxDeviceDisplayNameLength = 256;
    /// <summary>
    /// Used when a device name is blank or flagged by the privacy inspector.
    /// </summary>
    private const string FallbackDeviceDisplayName = "Windows device";
    private const string FallbackSupportReference = "Ref unavailable";

    public async Task<MachineActivationCodeChallenge> RequestActivationCodeAsync(
        MachineActivationCodeRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/license/activation-codes",
            request,
            JsonOptions,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        // A body that deserialises to null, such as the JSON literal null, raises an
        // InvalidOperationException instead of being returned.
        return await response.Content.ReadFromJsonAsync<MachineActivationCodeChallenge>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("The licensing service did not return an activation code challenge.");
    }

    public async Task<LicenseLease> ActivateWithCodeAsync(
        MachineActivationCodeVerificationRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/license/activations/verify",
            request,
            JsonOptions,
            cancellationToken);

        return await ReadLeaseAsync(response, cancellationToken);
    }

    public async Task<LicenseLease> ActivateAsync(MachineActivationRequest request, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/license/activations",
            request,
            JsonOptions,
            cancellationToken);

        return await ReadLeaseAsync(response, cancellationToken);
    }

    public async Task<LicenseLease> RefreshAsync(MachineRefreshRequest request, CancellationToken cancellationToken)
    {
        // Escaping keeps the seat id in one path segment: "a/b" becomes "a%2Fb" instead of adding
        // a segment.
        using var response = await httpClient.PostAsJsonAsync(
            $"api/license/activations/{Uri.EscapeDataString(request.SeatId)}/refresh",
            request,
            JsonOptions,
            cancellationToken);

        return await ReadLeaseAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<RegisteredDevice>> GetRegisteredDevicesAsync(
        MachineDeviceListRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/license/activations/list",
            request,
            JsonOptions,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        var devices = await response.Content.ReadFromJsonAsync<IReadOnlyList<RegisteredDevice>>(
            JsonOptions,
            cancellationToken);

        // A null list body and an empty list both come back as an empty array, so callers never
        // receive null.
        return NormalizeRegisteredDevices(devices);
    }

    public async Task<DevicePortalLink> CreateDevicePortalLinkAsync(
        MachineDevicePortalTokenRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/license/device-portal-token",
            request,
            JsonOptions,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        var portalLink = await response.Content.ReadFromJsonAsync<DevicePortalLink>(JsonOptions, cancellationToken);

        return ValidateDevicePortalLink(portalLink);
    }

    public async Task RequestDeviceTransferLinkAsync(
        DeviceTransferLinkRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/license/device-transfer-link",
            request,
            JsonOptions,
            cancellationToken);

        // Only the status matters here; a body on success is ignored.
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeactivateAsync(MachineDeactivationRequest request, CancellationToken cancellationToken)
    {
        // The message is built by hand so the DELETE can carry the same JSON body that the POST
        // calls send.
        using var message = new HttpRequestMessage(HttpMethod.Delete, $"api/license/activations/{Uri.EscapeDataString(request.SeatId)}")
        {
            Content = JsonContent.Create(request, options: JsonOptions)
        };

        using var response = await httpClient.SendAsync(message, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    private static async Task<LicenseLease> ReadLeaseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<LicenseLease>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("The licensing service did not return a lease.");
    }

    /// <summary>
    /// Checks run in this order, and the first failure throws an InvalidOperationException whose
    /// message names the broken rule. A link passes only if it is an absolute https URL on the same
    /// host and port as BaseAddress, with path /portal/devices and no user info or fragment. Its
    /// query must hold exactly one parameter, token, whose decoded value LicenseOpaqueToken
    /// accepts, and the privacy inspector must report nothing.
    /// </summary>
    private DevicePortalLink ValidateDevicePortalLink(DevicePortalLink? portalLink)
    {
        if (portalLink is null)
        {
            throw new InvalidOperationException("The licensing service did not return a device portal link.");
        }

        if (!Uri.TryCreate(portalLink.Url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new InvalidOperationException("The licensing service returned an invalid device portal link.");
        }

        if (LicensingRequestPrivacyInspector.FindUriViolation(uri.ToString(), "device portal link") is not null)
        {
            throw new InvalidOperationException(
                "The licensing service returned a device portal link containing privacy-sensitive data.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link with unexpected credentials.");
        }

        if (httpClient.BaseAddress is null || !AuthorityMatches(uri, httpClient.BaseAddress))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link for an unexpected host.");
        }

        // The match ignores case but must be exact: "/Portal/Devices" passes, "/portal/devices/"
        // does not.
        if (!PathMatchesExactly(uri.AbsolutePath, "/portal/devices"))
        {
            throw new InvalidOperationException("The licensing service returned an unexpected device portal path.");
        }

        // This check gives a clearer message when the token is missing or blank. The next one
        // rejects extra parameters, so "?token=abc&x=1" passes here and fails there.
        if (!HasNonEmptyQueryParameter(uri, "token"))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link without a portal token.");
        }

        if (!TryGetOnlyNonEmptyQueryParameterValue(uri, "token", out string? portalToken))
        {
            throw new InvalidOperationException(
                "The licensing service returned a device portal link with unexpected query parameters.");
        }

        // The value is non-null here because it starts as string.Empty and the previous check
        // passed.
        if (!LicenseOpaqueToken.IsDevicePortalToken(portalToken!))
        {
            throw new InvalidOperationException("The licensing service returned a malformed device portal token.");
        }

        if (!string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException("The licensing service returned a device portal link with an unexpected fragment.");
        }

        return portalLink;
    }

    private static bool PathMatchesExactly(string path, string expectedPath)
    {
        return string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase);
    }

    private static bool AuthorityMatches(Uri candidate, Uri expected)
    {
        return string.Equals(candidate.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
            && candidate.Port == expected.Port;
    }

    /// <summary>
    /// Parses the raw query by hand: split on '&amp;' dropping empty pieces, take the name before
    /// the first '=', turn '+' into a space, then percent-decode. Only the first name matching
    /// regardless of case decides the result, so "?token=&amp;token=abc" returns false.
    /// </summary>
    private static bool HasNonEmptyQueryParameter(Uri uri, string parameterName)
    {
        string query = uri.Query;
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        string[] parameters = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (string parameter in parameters)
        {
            int separatorIndex = parameter.IndexOf('=');
            string encodedName = separatorIndex >= 0 ? parameter[..separatorIndex] : parameter;
            string decodedName = Uri.UnescapeDataString(encodedName.Replace('+', ' '));
            if (!string.Equals(decodedName, parameterName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string encodedValue = separatorIndex >= 0 ? parameter[(separatorIndex + 1)..] : string.Empty;
            string value = Uri.UnescapeDataString(encodedValue.Replace('+', ' '));
            return !string.IsNullOrWhiteSpace(value);
        }

        return false;
    }

    /// <summary>
    /// Counts every non-empty piece of the query, matching or not, and keeps the last non-blank
    /// matching value. It succeeds only when the query has exactly one piece with a non-blank
    /// value: "?token=abc" gives true with "abc", while "?token=abc&amp;lang=en" gives false.
    /// </summary>
    private static bool TryGetOnlyNonEmptyQueryParameterValue(Uri uri, string parameterName, out string parameterValue)
    {
        parameterValue = string.Empty;
        string query = uri.Query;
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        bool found = false;
        int parameterCount = 0;
        string[] parameters = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (string parameter in parameters)
        {
            parameterCount++;
            int separatorIndex = parameter.IndexOf('=');
            string encodedName = separatorIndex >= 0 ? parameter[..separatorIndex] : parameter;
            string decodedName = Uri.UnescapeDataString(encodedName.Replace('+', ' '));
            if (!string.Equals(decodedName, parameterName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string encodedValue = separatorIndex >= 0 ? parameter[(separatorIndex + 1)..] : string.Empty;
            string value = Uri.UnescapeDataString(encodedValue.Replace('+', ' '));
            if (!string.IsNullOrWhiteSpace(value))
            {
                found = true;
                parameterValue = value;
            }
        }

        return found && parameterCount == 1;
    }

    private static IReadOnlyList<RegisteredDevice> NormalizeRegisteredDevices(
        IReadOnlyList<RegisteredDevice>? devices)
    {
        if (devices is null || devices.Count == 0)
        {
            return Array.Empty<RegisteredDevice>();
        }

        // Null entries are dropped. Each remaining device is copied with a normalized support
        // reference and display name; other fields pass through unchanged.
        return devices
            .Where(device => device is not null)
            .Select(device => device with
            {
                SupportReference = NormalizeSupportReference(device.SupportReference),
                DisplayName = NormalizeDeviceDisplayName(device.DisplayName)
            })
            .ToArray();
    }

    private static string NormalizeSupportReference(string? supportReference)
    {
        var normalized = supportReference?.Trim() ?? string.Empty;
        // The trimmed reference is kept only if LicenseSupportReference accepts its format and the
        // privacy inspector reports nothing; otherwise the fixed fallback text is used.
        return LicenseSupportReference.IsDisplayReference(normalized)
            && LicensingRequestPrivacyInspector.FindBodyViolation(normalized, null, "registered device support reference") is null
            ? normalized
            : FallbackSupportReference;
    }

    private static string NormalizeDeviceDisplayName(string? displayName)
    {
        var normalized = displayName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized)
            || LicensingRequestPrivacyInspector.FindBodyViolation(normalized, null, "registered device display name") is not null)
        {
            return FallbackDeviceDisplayName;
        }

        // Trimming and the privacy check come before truncation, so a 300-character name becomes
        // its first 256 characters.
        return normalized.Length <= MaxDeviceDisplayNameLength
            ? normalized
            : normalized[..MaxDeviceDisplayNameLength];
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await ReadErrorDetailAsync(response, cancellationToken);
        // Produces text such as "404 Not Found", using the enum name when no reason phrase was
        // sent. The status code is also attached to the exception, so callers can branch on it
        // without parsing the message.
        var statusText = $"{(int)response.StatusCode} {response.ReasonPhrase ?? response.StatusCode.ToString()}";
        var message = string.IsNullOrWhiteSpace(body)
            ? $"Licensing service request failed with {statusText}."
            : $"Licensing service request failed with {statusText}: {body}";

        throw new HttpRequestException(message, null, response.StatusCode);
    }

    private static async Task<string?> ReadErrorDetailAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.Content is null)
        {
            return null;
        }

        string body;
        try
        {
            body = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Read failures other than cancellation are swallowed, so the caller still gets the
            // status-based exception; cancellation propagates.
            return null;
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        // A JSON error field is preferred; otherwise the trimmed, capped raw body is used. Either
        // way the result is screened before it can reach an exception message.
        var detail = TryReadJsonErrorDetail(body) ?? TrimLongErrorBody(body);
        return SanitizeErrorDetail(detail);
    }

    private static string? SanitizeErrorDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        // Any finding replaces the whole detail with a fixed notice, so nothing from a flagged
        // body reaches the message.
        return LicensingRequestPrivacyInspector.FindBodyViolation(detail, "text/plain", "licensing service error response") is null
            ? detail
            : "The licensing service returned a privacy-sensitive error response that was suppressed.";
    }

    /// <summary>
    /// Returns null for non-JSON text, for a root that is not an object, or for an object without
    /// any of the fields, and the caller then falls back to the raw body. detail is tried before
    /// message and title, so {"title":"Bad","detail":"Seat limit"} yields "Seat limit".
    /// </summary>
    private static string? TryReadJsonErrorDetail(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            return ReadStringProperty(document.RootElement, "detail") ??
                   ReadStringProperty(document.RootElement, "message") ??
                   ReadStringProperty(document.RootElement, "title");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadStringProperty(JsonElement element, string propertyName)
    {
        // Numbers, objects and blank strings under the name count as absent, so the next property
        // is tried.
        return element.TryGetProperty(propertyName, out JsonElement value) &&
               value.ValueKind == JsonValueKind.String &&
               !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
    }

    private static string TrimLongErrorBody(string body)
    {
        var trimmedBody = body.Trim();
        // A 600-character body becomes its first 500 characters plus "...", 503 characters in all.
        return trimmedBody.Length <= 500
            ? trimmedBody
            : trimmedBody[..500] + "...";
    }
}
