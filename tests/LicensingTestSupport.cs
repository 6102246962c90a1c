using System.Net;
using System.Security.Cryptography;
using System.Text;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Tests;

/// <summary>
/// A key pair made in memory for one test; it signs leases the way the licensing service does.
/// </summary>
internal sealed class TestLicenseKeys : IDisposable
{
    public const string MachineId = "machine-1";

    private readonly RSA rsa = RSA.Create(2048);

    public string PublicKeyPem => rsa.ExportSubjectPublicKeyInfoPem();

    public LicenseLease Lease(DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, string machineId = MachineId, string entitlement = "dalnodex.desktop") =>
        Sign(new LicenseLease("customer-1", machineId, "seat-1", [entitlement], issuedAtUtc, expiresAtUtc, issuedAtUtc, "RS256", LicenseLeaseDefaults.SigningKeyId, string.Empty));

    public LicenseLease Sign(LicenseLease lease) => lease with
    {
        Signature = Convert.ToBase64String(rsa.SignData(
            Encoding.UTF8.GetBytes(LicenseLeaseSigningPayload.Serialize(lease)),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1))
    };

    public void Dispose() => rsa.Dispose();
}

internal sealed class FixedMachine(string machineId = TestLicenseKeys.MachineId) : IMachineIdentityProvider
{
    public string GetMachineId() => machineId;
}

internal sealed class FixedClock(DateTimeOffset utcNow) : ISystemClock
{
    public DateTimeOffset UtcNow => utcNow;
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
