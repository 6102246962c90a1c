/*
 * Recognizes opaque tokens by shape alone: after trimming, the value must have exactly four
 * dot-separated segments, the first equal to the given version prefix and the other three
 * non-empty base64url text. Nothing is decoded and no signature is checked.
 */
namespace Dalnodex.Core.Licensing;

public static class LicenseOpaqueToken
{
    public const string DevicePortalVersion = "p1";
    public const string SeatReleaseVersion = "v1";

    public static bool IsDevicePortalToken(string? value)
    {
        return IsToken(value, DevicePortalVersion);
    }

    public static bool IsSeatReleaseToken(string? value)
    {
        return IsToken(value, SeatReleaseVersion);
    }

    public static bool IsDevicePortalOrSeatReleaseToken(string? value)
    {
        return IsDevicePortalToken(value) || IsSeatReleaseToken(value);
    }

    private static bool IsToken(string? value, string version)
    {
        // A null value becomes an empty string, which splits into one segment and so fails the
        // count of four.
        var parts = (value?.Trim() ?? string.Empty).Split('.');
        return parts.Length == 4
            && string.Equals(parts[0], version, StringComparison.Ordinal)
            && parts.Skip(1).All(IsBase64UrlPart);
    }

    private static bool IsBase64UrlPart(string value)
    {
        // Only the unpadded base64url alphabet counts, so a segment with '=' padding or with '+'
        // or '/' fails.
        return value.Length > 0
            && value.All(c => c is >= 'A' and <= 'Z'
                or >= 'a' and <= 'z'
                or >= '0' and <= '9'
                or '-' or '_');
    }
}
