/*
 * Tests the licensing rules with leases from UnsignedLease, whose signature no validator accepts,
 * and a policy whose validator has an empty key. It covers LicensePolicy evaluation and
 * RsaLicenseLeaseValidator refusals. It also covers LicenseManager calls sent through
 * LicensingPrivacyGuardHandler to a StubHandler, and FileLicenseStore's clear marker. Manager
 * builds a fresh client, store and policy on each call, but every store points at the same two
 * files in the test's folder.
 */
using System.Net;
using System.Text.Json;
using Dalnodex.Core;
using Dalnodex.Core.Licensing;
using Dalnodex.Infrastructure.Licensing;

namespace Dalnodex.Tests;

/// <summary>
/// The licence check stays in force here: no key is made and no lease is signed, so every lease is
/// unsigned, and the licensing service stand-in refuses or answers an unsigned lease.
/// </summary>
public sealed class LicensingRuleTests : IDisposable
{
    /// <summary>
    /// The Web defaults give camelCase property names when a lease is serialized as the service's
    /// reply.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly DateTimeOffset now = DateTimeOffset.UtcNow;
    private readonly TestFiles files = new();

    public void Dispose() => files.Dispose();

    private static LicensePolicy Policy() =>
        new(DefaultLicensePolicyOptions.Current, new SystemClock(), new FixedMachine(), new RsaLicenseLeaseValidator(string.Empty));

    [Fact]
    public void Policy_refuses_a_missing_or_unsigned_lease_and_never_refreshes_it()
    {
        var policy = Policy();
        var unsigned = UnsignedLease.For(now.AddHours(-1), now.AddDays(14));

        Assert.Equal(LicenseStatusReason.MissingLease, policy.Evaluate(null).Reason);
        // Even with trust state for this machine, the unsigned lease is refused as
        // InvalidSignature and allows no offline use.
        var status = policy.Evaluate(unsigned, new LicenseTrustState(UnsignedLease.MachineId, "seat-1", now, now));
        Assert.Equal(LicenseStatusReason.InvalidSignature, status.Reason);
        Assert.False(status.AllowsOfflineUse);
        Assert.False(policy.ShouldRefresh(null).ShouldRefresh);
        Assert.False(policy.CanAttemptOnlineRefresh(unsigned).CanRefresh);
    }

    [Fact]
    public void Validator_refuses_other_algorithms_blank_keys_and_text_that_is_no_public_key()
    {
        // PEM labels around text that is no key: an algorithm other than RS256 fails before the key is read.
        const string NoKey = "-----BEGIN PUBLIC KEY-----\nnot a key\n-----END PUBLIC KEY-----";
        var lease = UnsignedLease.For(now, now.AddDays(1));

        Assert.False(new RsaLicenseLeaseValidator(NoKey).IsSignatureValid(lease with { SignatureAlgorithm = "RS512" }));
        Assert.False(new RsaLicenseLeaseValidator(" ").IsSignatureValid(lease));
        // CanImportPublicKey refuses blank text, text with no PEM labels, and a PEM labelled as a
        // private key.
        Assert.False(RsaLicenseLeaseValidator.CanImportPublicKey(" "));
        Assert.False(RsaLicenseLeaseValidator.CanImportPublicKey("not a key"));
        Assert.False(RsaLicenseLeaseValidator.CanImportPublicKey(NoKey.Replace("PUBLIC", "PRIVATE")));
    }

    private (LicenseManager Manager, FileLicenseStore Store, StubHandler Service) Manager(Func<HttpRequestMessage, HttpResponseMessage> respond)
    {
        var service = new StubHandler(respond);
        var store = new FileLicenseStore(files.PathOf("license.json"), files.PathOf("license.trust.json"));
        // The privacy guard wraps the stub, so it sees each request first, and a blocked request
        // never reaches the stub's Requests list.
        var client = new StripeLicenseClient(new HttpClient(new LicensingPrivacyGuardHandler(service)) { BaseAddress = new Uri("https://license.test/") });
        return (new LicenseManager(client, store, Policy(), new FixedMachine(), "1.0.0.0"), store, service);
    }

    private static HttpResponseMessage Refuse(HttpRequestMessage request) => StubHandler.Json("{}", HttpStatusCode.Forbidden);

    [Fact]
    public async Task Activation_saves_nothing_when_the_service_refuses_or_answers_an_unsigned_lease()
    {
        var refusing = Manager(Refuse);
        var unsigned = Manager(_ => StubHandler.Json(JsonSerializer.Serialize(UnsignedLease.For(now.AddMinutes(-1), now.AddDays(14)), Web)));

        // An address with no @ is refused before any request is sent, as the empty Requests list
        // shows.
        await Assert.ThrowsAsync<ArgumentException>(() => refusing.Manager.ActivateAsync("user.example.com", CancellationToken.None));
        Assert.Empty(refusing.Service.Requests);
        // A 403 reply surfaces as an HttpRequestException carrying the Forbidden status.
        var denial = await Assert.ThrowsAsync<HttpRequestException>(() => refusing.Manager.ActivateAsync("user@example.com", CancellationToken.None));
        Assert.Equal(HttpStatusCode.Forbidden, denial.StatusCode);
        // The unsigned lease the service returns is refused with InvalidOperationException or a
        // subtype. Before that, the address was trimmed and lowercased in the request body.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => unsigned.Manager.ActivateAsync(" User@Example.com ", CancellationToken.None));
        Assert.Contains("\"email\":\"user@example.com\"", await unsigned.Service.Requests[0].Content!.ReadAsStringAsync());

        // Neither refusal leaves a lease or a trust state in the shared store files.
        Assert.Null(await refusing.Store.LoadAsync(CancellationToken.None));
        Assert.Null(await unsigned.Store.LoadAsync(CancellationToken.None));
        Assert.Null(await unsigned.Store.LoadTrustStateAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Device_actions_and_refresh_send_nothing_without_a_usable_lease()
    {
        var (manager, store, service) = Manager(Refuse);

        // With no lease, the device list is empty rather than an error.
        Assert.Empty(await manager.GetRegisteredDevicesAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateDevicePortalLinkAsync(CancellationToken.None));

        await store.SaveAsync(UnsignedLease.For(now.AddDays(-2), now.AddDays(12)), CancellationToken.None);
        // Refresh reports the stored lease as InvalidSignature without contacting the service, and
        // leaves the lease file in place.
        var refreshed = await manager.RefreshAsync(CancellationToken.None);
        Assert.Equal(LicenseStatusReason.InvalidSignature, refreshed.Reason);
        Assert.False(refreshed.AllowsOfflineUse);
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.DeactivateAsync(CancellationToken.None));

        Assert.Empty(service.Requests);
        Assert.NotNull(await store.LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Privacy_guard_blocks_a_document_file_name_before_it_is_sent()
    {
        var (manager, _, service) = Manager(Refuse);

        // An address ending in .docx reads as a document file name, so the guard throws before the
        // stub is reached.
        var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            manager.RequestDeviceTransferLinkAsync("user@report.docx", CancellationToken.None));

        Assert.StartsWith("Blocked licensing request body", blocked.Message);
        Assert.Empty(service.Requests);
    }

    [Fact]
    public async Task Store_clear_marker_hides_the_cleared_lease_until_a_new_one_is_saved()
    {
        var store = new FileLicenseStore(files.PathOf("license.json"), files.PathOf("license.trust.json"));
        var first = UnsignedLease.For(now, now.AddDays(14));
        // The second lease has other dates and its own signature, which is checked after reload.
        var second = UnsignedLease.For(now.AddDays(1), now.AddDays(15)) with { Signature = "another made-up signature" };
        await store.SaveAsync(first, CancellationToken.None);
        await store.SaveTrustStateAsync(new LicenseTrustState(UnsignedLease.MachineId, "seat-1", now, now), CancellationToken.None);
        var loaded = await store.LoadAsync(CancellationToken.None);
        // The lease must round-trip through the file with an identical signing payload.
        Assert.Equal(LicenseLeaseSigningPayload.Serialize(first), LicenseLeaseSigningPayload.Serialize(loaded!));
        Assert.Equal(first.Signature, loaded!.Signature);
        var savedLease = File.ReadAllText(files.PathOf("license.json"));

        await store.ClearAsync(CancellationToken.None);
        // Writing the old lease file back after ClearAsync shows that the license.deactivated.json
        // marker alone keeps the lease hidden.
        File.WriteAllText(files.PathOf("license.json"), savedLease);

        Assert.True(File.Exists(files.PathOf("license.deactivated.json")));
        Assert.Null(await store.LoadAsync(CancellationToken.None));
        Assert.Null(await store.LoadTrustStateAsync(CancellationToken.None));

        // Saving a new lease lifts the marker, and that lease loads again.
        await store.SaveAsync(second, CancellationToken.None);
        Assert.Equal(second.Signature, (await store.LoadAsync(CancellationToken.None))!.Signature);
    }
}
