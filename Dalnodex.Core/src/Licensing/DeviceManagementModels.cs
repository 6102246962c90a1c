/*
 * Derives a short support reference from a seat id by SHA-256 hashing it and recognises strings in
 * that form. It also declares records for an expiring portal link and a registered-device entry.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalnodex.Core.Licensing;

public static class LicenseSupportReference
{
    private const string Prefix = "Ref ";
    private const int HashLength = 12;

    public static string FromSeatId(string seatId)
    {
        if (string.IsNullOrWhiteSpace(seatId)) return string.Empty;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seatId));
        // The 12 uppercase hex characters after "Ref " give 16 characters in all; the same seat id
        // always maps to the same reference.
        return Prefix + Convert.ToHexString(hash)[..HashLength];
    }

    public static bool IsDisplayReference(string? value)
    {
        string normalized = value?.Trim() ?? string.Empty;
        // Surrounding whitespace is ignored and the prefix must match case exactly, but hex digits
        // may be either case.
        return normalized.Length == Prefix.Length + HashLength &&
               normalized.StartsWith(Prefix, StringComparison.Ordinal) &&
               normalized[Prefix.Length..].All(Uri.IsHexDigit);
    }
}

public sealed record DevicePortalLink(
    string Url,
    DateTimeOffset ExpiresAtUtc);

public sealed record RegisteredDevice(
    string SupportReference,
    string DisplayName,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset? LastRefreshAtUtc,
    DateTimeOffset? LeaseExpiresAtUtc,
    bool IsCurrentMachine);
