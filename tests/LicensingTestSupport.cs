using System.Net;
using System.Text;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Tests;

/// <summary>
/// A lease as a test needs it: a plain record with a made-up signature, which no check accepts.
/// </summary>
internal static class UnsignedLease
{
    public const string MachineId = "machine-1";

    public static LicenseLease For(DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc) =>
        new("customer-1", MachineId, "seat-1", ["dalnodex.desktop"], issuedAtUtc, expiresAtUtc, issuedAtUtc, "RS256", LicenseLeaseDefaults.SigningKeyId, "made-up signature");
}

internal sealed class FixedMachine : IMachineIdentityProvider
{
    public string GetMachineId() => UnsignedLease.MachineId;
}

/// <summary>
/// Stands for a web service inside the test: each request is answered by the test's function.
/// </summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(respond(request));
    }
}
