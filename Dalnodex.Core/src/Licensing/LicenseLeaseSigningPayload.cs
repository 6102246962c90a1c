/*
 * Produces the JSON text of a license lease used for signing by copying nine lease fields into a
 * private record and serializing it with web defaults, so property names come out camelCase.
 */
using System.Text.Json;

namespace Dalnodex.Core.Licensing;

public static class LicenseLeaseSigningPayload
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Constructor order sets the JSON key order, so reordering, renaming or adding members here
    /// changes the serialized text.
    /// </summary>
    private sealed record SigningPayload(
        string CustomerId,
        string MachineId,
        string SeatId,
        IReadOnlyList<string> Entitlements,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        DateTimeOffset LastServerTimeUtc,
        string SignatureAlgorithm,
        string SigningKeyId);

    public static string Serialize(LicenseLease lease)
    {
        var payload = new SigningPayload(
            lease.CustomerId,
            lease.MachineId,
            lease.SeatId,
            lease.Entitlements,
            lease.IssuedAtUtc,
            lease.ExpiresAtUtc,
            lease.LastServerTimeUtc,
            lease.SignatureAlgorithm,
            lease.SigningKeyId);

        return JsonSerializer.Serialize(payload, JsonOptions);
    }
}
