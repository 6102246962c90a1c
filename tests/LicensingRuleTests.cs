using System.Net;
using System.Text.Json;
using Dalnodex.Core;
using Dalnodex.Core.Licensing;
using Dalnodex.Infrastructure.Licensing;

namespace Dalnodex.Tests;

public sealed class LicensingRuleTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly TestLicenseKeys keys = new();
    private readonly TestFiles files = new();

    public void Dispose()
    {
        keys.Dispose();
        files.Dispose();
    }

    private LicensePolicy Policy(DateTimeOffset now) =>
        new(DefaultLicensePolicyOptions.Current, new FixedClock(now), new FixedMachine(), new RsaLicenseLeaseValidator(keys.PublicKeyPem));

    [Fact]
    public void Evaluate_reports_the_first_failing_check_in_order()
    {
        var policy = Policy(Now);
        var good = keys.Lease(Now.AddHours(-1), Now.AddDays(14));
        var rolledBack = new LicenseTrustState(TestLicenseKeys.MachineId, "seat-1", Now.AddMinutes(10), Now.AddHours(-1));

        Assert.Equal(LicenseStatusReason.MissingLease, policy.Evaluate(null).Reason);
        Assert.Equal(LicenseStatusReason.InvalidSignature, policy.Evaluate(good with { MachineId = "machine-2" }).Reason);
        Assert.Equal(LicenseStatusReason.InvalidLeaseWindow, policy.Evaluate(keys.Lease(Now.AddHours(-1), Now.AddDays(31), "machine-2")).Reason);
        Assert.Equal(LicenseState.MachineMismatch, policy.Evaluate(keys.Lease(Now.AddHours(-1), Now.AddDays(14), "machine-2", "other")).State);
        Assert.Equal(LicenseStatusReason.MissingEntitlement, policy.Evaluate(keys.Lease(Now.AddHours(-1), Now.AddDays(14), entitlement: "other")).Reason);
        Assert.Equal(LicenseState.ClockRollbackDetected, policy.Evaluate(keys.Lease(Now.AddDays(-15), Now.AddDays(-1)), rolledBack).State);
        Assert.Equal(LicenseStatusReason.OfflineLeaseExpired, policy.Evaluate(keys.Lease(Now.AddDays(-15), Now.AddDays(-1))).Reason);
        var expiringSoon = policy.Evaluate(keys.Lease(Now.AddDays(-11), Now.AddDays(2).AddHours(1)));
        Assert.Equal(LicenseState.ExpiringSoon, expiringSoon.State);
        Assert.Contains("in 3 days", expiringSoon.Message);
        var active = policy.Evaluate(good, rolledBack with { LastObservedUtc = Now.AddMinutes(4) });
        Assert.Equal(LicenseState.Active, active.State);
        Assert.True(active.AllowsOfflineUse);
        Assert.False(policy.Evaluate(keys.Lease(Now.AddDays(-15), Now.AddDays(-1))).AllowsOfflineUse);
    }

    [Fact]
    public void Refresh_is_due_after_the_interval_and_allowed_only_for_a_genuine_lease()
    {
        var policy = Policy(Now);
        var expired = keys.Lease(Now.AddDays(-15), Now.AddDays(-1));

        Assert.False(policy.ShouldRefresh(null).ShouldRefresh);
        Assert.False(policy.ShouldRefresh(keys.Lease(Now.AddHours(-23), Now.AddDays(13))).ShouldRefresh);
        Assert.True(policy.ShouldRefresh(keys.Lease(Now.AddHours(-24), Now.AddDays(13))).ShouldRefresh);
        Assert.True(policy.ShouldRefresh(expired).ShouldRefresh);
        Assert.True(policy.CanAttemptOnlineRefresh(expired).CanRefresh);
        Assert.False(policy.CanAttemptOnlineRefresh(expired with { SeatId = "seat-2" }).CanRefresh);
        Assert.False(policy.CanAttemptOnlineRefresh(keys.Lease(Now, Now.AddDays(1), "machine-2")).CanRefresh);
        Assert.False(policy.CanAttemptOnlineRefresh(keys.Lease(Now, Now.AddDays(1), entitlement: "other")).CanRefresh);
    }

    [Fact]
    public void Validator_accepts_only_rs256_signatures_of_a_public_key()
    {
        using var other = new TestLicenseKeys();
        var lease = keys.Lease(Now, Now.AddDays(1));

        Assert.True(new RsaLicenseLeaseValidator(keys.PublicKeyPem).IsSignatureValid(lease));
        Assert.False(new RsaLicenseLeaseValidator(other.PublicKeyPem).IsSignatureValid(lease));
        Assert.False(new RsaLicenseLeaseValidator(keys.PublicKeyPem).IsSignatureValid(keys.Sign(lease with { SignatureAlgorithm = "RS512" })));
        Assert.False(new RsaLicenseLeaseValidator(keys.PublicKeyPem).IsSignatureValid(lease with { Signature = "not base64" }));
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        Assert.False(RsaLicenseLeaseValidator.CanImportPublicKey(rsa.ExportPkcs8PrivateKeyPem()));
        Assert.True(RsaLicenseLeaseValidator.CanImportPublicKey(keys.PublicKeyPem));
    }

    private (LicenseManager Manager, FileLicenseStore Store, StubHandler Service) Manager(Func<HttpRequestMessage, HttpResponseMessage> respond)
    {
        var service = new StubHandler(respond);
        var store = new FileLicenseStore(files.PathOf("license.json"), files.PathOf("license.trust.json"));
        var client = new StripeLicenseClient(new HttpClient(new LicensingPrivacyGuardHandler(service)) { BaseAddress = new Uri("https://license.test/") });
        var policy = new LicensePolicy(DefaultLicensePolicyOptions.Current, new SystemClock(), new FixedMachine(), new RsaLicenseLeaseValidator(keys.PublicKeyPem));
        return (new LicenseManager(client, store, policy, new FixedMachine(), "1.0.0.0"), store, service);
    }

    [Fact]
    public async Task Activation_saves_only_a_usable_lease_with_its_trust_state()
    {
        var now = DateTimeOffset.UtcNow;
        var otherMachine = Manager(_ => StubHandler.Json(JsonSerializer.Serialize(keys.Lease(now.AddMinutes(-1), now.AddDays(14), "machine-2"), Web)));
        var usable = Manager(_ => StubHandler.Json(JsonSerializer.Serialize(keys.Lease(now.AddMinutes(-1), now.AddDays(14)), Web)));

        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => otherMachine.Manager.ActivateAsync("user@example.com", CancellationToken.None));
        Assert.Null(await otherMachine.Store.LoadAsync(CancellationToken.None));

        var status = await usable.Manager.ActivateAsync(" User@Example.com ", CancellationToken.None);

        Assert.Equal(LicenseState.Active, status.State);
        Assert.Contains("\"email\":\"user@example.com\"", await usable.Service.Requests[0].Content!.ReadAsStringAsync());
        Assert.Equal("seat-1", (await usable.Store.LoadAsync(CancellationToken.None))!.SeatId);
        Assert.Equal(TestLicenseKeys.MachineId, (await usable.Store.LoadTrustStateAsync(CancellationToken.None))!.MachineId);
        Assert.Equal(LicenseState.Active, (await usable.Manager.GetStatusAsync(CancellationToken.None)).State);
    }

    [Fact]
    public async Task Refresh_keeps_the_lease_on_network_failure_and_clears_it_on_refusal_or_deactivation()
    {
        var now = DateTimeOffset.UtcNow;
        var lease = JsonSerializer.Serialize(keys.Lease(now.AddMinutes(-1), now.AddDays(14)), Web);
        HttpStatusCode? answer = null;
        var (manager, store, service) = Manager(request => request.RequestUri!.AbsolutePath.EndsWith("/refresh") && answer is null
            ? throw new HttpRequestException("offline")
            : StubHandler.Json(request.Method == HttpMethod.Delete ? "" : lease, answer ?? HttpStatusCode.OK));
        await manager.ActivateAsync("user@example.com", CancellationToken.None);

        var failed = await manager.RefreshAsync(CancellationToken.None);
        Assert.Equal(LicenseState.RefreshFailed, failed.State);
        Assert.True(failed.AllowsOfflineUse);
        Assert.NotNull(await store.LoadAsync(CancellationToken.None));

        answer = HttpStatusCode.OK;
        await manager.DeactivateAsync(CancellationToken.None);
        Assert.Equal(HttpMethod.Delete, service.Requests[^1].Method);
        Assert.Equal(LicenseState.Missing, (await manager.GetStatusAsync(CancellationToken.None)).State);

        await manager.ActivateAsync("user@example.com", CancellationToken.None);
        answer = HttpStatusCode.Forbidden;
        var refused = await manager.RefreshAsync(CancellationToken.None);
        Assert.Equal(LicenseStatusReason.ServiceRejectedLease, refused.Reason);
        Assert.False(refused.AllowsOfflineUse);
        Assert.Null(await store.LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Privacy_guard_blocks_a_document_file_name_before_it_is_sent()
    {
        var (manager, _, service) = Manager(_ => StubHandler.Json("{}"));

        var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            manager.RequestDeviceTransferLinkAsync("user@report.docx", CancellationToken.None));

        Assert.StartsWith("Blocked licensing request body", blocked.Message);
        Assert.Empty(service.Requests);
    }

    [Fact]
    public async Task Store_clear_marker_hides_the_cleared_lease_until_a_new_one_is_saved()
    {
        var store = new FileLicenseStore(files.PathOf("license.json"), files.PathOf("license.trust.json"));
        var first = keys.Lease(Now, Now.AddDays(14));
        var second = keys.Lease(Now.AddDays(1), Now.AddDays(15));
        await store.SaveAsync(first, CancellationToken.None);
        await store.SaveTrustStateAsync(new LicenseTrustState(TestLicenseKeys.MachineId, "seat-1", Now, Now), CancellationToken.None);
        var loaded = await store.LoadAsync(CancellationToken.None);
        Assert.Equal(LicenseLeaseSigningPayload.Serialize(first), LicenseLeaseSigningPayload.Serialize(loaded!));
        Assert.Equal(first.Signature, loaded!.Signature);
        var savedLease = File.ReadAllText(files.PathOf("license.json"));

        await store.ClearAsync(CancellationToken.None);
        File.WriteAllText(files.PathOf("license.json"), savedLease);

        Assert.True(File.Exists(files.PathOf("license.deactivated.json")));
        Assert.Null(await store.LoadAsync(CancellationToken.None));
        Assert.Null(await store.LoadTrustStateAsync(CancellationToken.None));

        await store.SaveAsync(second, CancellationToken.None);
        Assert.Equal(second.Signature, (await store.LoadAsync(CancellationToken.None))!.Signature);
    }
}
