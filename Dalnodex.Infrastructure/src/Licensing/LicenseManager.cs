/*
 * Keeps this computer's signed license lease usable: it activates by email or by an emailed code,
 * refreshes when due or on demand, lists registered devices, creates portal and transfer links,
 * and deactivates. Every status comes from licensePolicy.Evaluate over the lease and trust state
 * held by licenseStore, and trust state is written back only when the lease allows offline use.
 * Server calls go through licenseClient, and denial status codes clear the stored lease. Network
 * or parse failures during refresh fall back to the stored lease, which is then reported as
 * RefreshFailed.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Infrastructure.Licensing;

public sealed class LicenseManager
{
    /// <summary>
    /// Values longer than these limits are cut to this many characters, not rejected.
    /// </summary>
    private const int MaxMachineDisplayNameLength = 256;
    private const int MaxAppVersionLength = 64;
    /// <summary>
    /// Used in place of a machine name or version that is blank, contains a control character or is
    /// flagged by LicensingRequestPrivacyInspector.
    /// </summary>
    private const string FallbackMachineDisplayName = "Windows device";
    private const string FallbackAppVersion = "unknown";

    private readonly ILicenseClient licenseClient;
    private readonly ILicenseStore licenseStore;
    private readonly LicensePolicy licensePolicy;
    private readonly IMachineIdentityProvider machineIdentityProvider;
    private readonly string appVersion;
    private readonly Func<string> machineNameProvider;

    public LicenseManager(
        ILicenseClient licenseClient,
        ILicenseStore licenseStore,
        LicensePolicy licensePolicy,
        IMachineIdentityProvider machineIdentityProvider,
        string appVersion,
        Func<string>? machineNameProvider = null)
    {
        this.licenseClient = licenseClient;
        this.licenseStore = licenseStore;
        this.licensePolicy = licensePolicy;
        this.machineIdentityProvider = machineIdentityProvider;
        // appVersion must not be null, because GetPrivacySafeAppVersion calls Trim on it; it is
        // sanitized once here, while the machine name is read again on each request.
        this.appVersion = GetPrivacySafeAppVersion(appVersion);
        this.machineNameProvider = machineNameProvider ?? (static () => Environment.MachineName);
    }

    /// <summary>
    /// Makes no network call, but it can still persist an updated trust state when a stored lease
    /// is usable and a trust state already exists.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var lease = await licenseStore.LoadAsync(cancellationToken);
        var trustState = await licenseStore.LoadTrustStateAsync(cancellationToken);
        return await EvaluateStoredLeaseAsync(lease, trustState, cancellationToken);
    }

    /// <summary>
    /// If policy rejects the returned lease, SaveUsableLeaseAsync throws an
    /// InvalidOperationException before anything is saved, so a previously stored lease is left in
    /// place.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string email, CancellationToken cancellationToken)
    {
        var normalizedEmail = AccountEmail.Normalize(email);
        var request = new MachineActivationRequest(
            normalizedEmail,
            machineIdentityProvider.GetMachineId(),
            GetPrivacySafeMachineName(),
            appVersion);
        var lease = await licenseClient.ActivateAsync(request, cancellationToken);
        var trustState = await licenseStore.LoadTrustStateAsync(cancellationToken);
        return await SaveUsableLeaseAsync(lease, trustState, cancellationToken);
    }

    /// <summary>
    /// Stores nothing; ActivateWithCodeAsync later takes the challenge id and the code as separate
    /// arguments.
    /// </summary>
    public Task<MachineActivationCodeChallenge> RequestActivationCodeAsync(string email, CancellationToken cancellationToken)
    {
        var normalizedEmail = AccountEmail.Normalize(email);
        var request = new MachineActivationCodeRequest(
            normalizedEmail,
            machineIdentityProvider.GetMachineId(),
            GetPrivacySafeMachineName(),
            appVersion);
        return licenseClient.RequestActivationCodeAsync(request, cancellationToken);
    }

    /// <summary>
    /// Unlike the email paths, challengeId and code are sent exactly as given, without
    /// normalization.
    /// </summary>
    public async Task<LicenseStatus> ActivateWithCodeAsync(string challengeId, string code, CancellationToken cancellationToken)
    {
        var request = new MachineActivationCodeVerificationRequest(
            challengeId,
            code,
            machineIdentityProvider.GetMachineId(),
            GetPrivacySafeMachineName(),
            appVersion);
        var lease = await licenseClient.ActivateWithCodeAsync(request, cancellationToken);
        var trustState = await licenseStore.LoadTrustStateAsync(cancellationToken);
        return await SaveUsableLeaseAsync(lease, trustState, cancellationToken);
    }

    public async Task<LicenseStatus> RefreshIfDueAsync(CancellationToken cancellationToken)
    {
        return await RefreshAsync(false, cancellationToken);
    }

    public async Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken)
    {
        return await RefreshAsync(true, cancellationToken);
    }

    /// <summary>
    /// The stored lease is evaluated first, which may record trust state, and that status is
    /// returned unchanged whenever no refresh is attempted.
    /// </summary>
    private async Task<LicenseStatus> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        LicenseLease? refreshed;
        var current = await licenseStore.LoadAsync(cancellationToken);
        var trustState = await licenseStore.LoadTrustStateAsync(cancellationToken);
        var storedStatus = await EvaluateStoredLeaseAsync(current, trustState, cancellationToken);
        if (current is null)
        {
            return storedStatus;
        }

        // If policy forbids an online refresh, even a forced call returns the stored status
        // without contacting the service.
        if (!licensePolicy.CanAttemptOnlineRefresh(current).CanRefresh)
        {
            return storedStatus;
        }

        var refreshDecision = licensePolicy.ShouldRefresh(current);
        // Example: with force false, ShouldRefresh false and state Valid, the stored status is
        // returned; with state ClockRollbackDetected, including a missing trust state, a refresh
        // is attempted even when one is not due.
        if (!force && !refreshDecision.ShouldRefresh && storedStatus.State != LicenseState.ClockRollbackDetected)
        {
            return storedStatus;
        }

        try
        {
            refreshed = await licenseClient.RefreshAsync(
                new MachineRefreshRequest(current.SeatId, machineIdentityProvider.GetMachineId(), current),
                cancellationToken);
        }
        catch (HttpRequestException ex) when (IsAuthoritativeRefreshDenial(ex))
        {
            // 404 is not a refresh denial, so it falls through to the next catch and keeps the
            // current lease; these codes clear it and report Invalid.
            await licenseStore.ClearAsync(cancellationToken);
            return new LicenseStatus(
                LicenseState.Invalid,
                current.ExpiresAtUtc,
                "The licensing service rejected this computer license. Activate this computer again with the email used to sign up.",
                LicenseStatusReason.ServiceRejectedLease);
        }
        catch (HttpRequestException)
        {
            return await EvaluateAndRecordRefreshFailureAsync(current, trustState, cancellationToken);
        }
        catch (InvalidOperationException ex) when (IsInvalidLicensingServiceResponse(ex))
        {
            return await EvaluateAndRecordRefreshFailureAsync(current, trustState, cancellationToken);
        }
        catch (JsonException)
        {
            return await EvaluateAndRecordRefreshFailureAsync(current, trustState, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return await EvaluateAndRecordRefreshFailureAsync(current, trustState, cancellationToken);
        }

        try
        {
            // The policy check runs before the save, so a rejected refreshed lease never
            // overwrites the current one and the current one is reported instead.
            return await SaveUsableLeaseAsync(refreshed, trustState, cancellationToken);
        }
        catch (UnusableLicenseLeaseException)
        {
            return await EvaluateAndRecordRefreshFailureAsync(current, trustState, cancellationToken);
        }
    }

    /// <summary>
    /// Returns an empty list without a network call when no lease is stored or the stored lease
    /// does not allow offline use.
    /// </summary>
    public async Task<IReadOnlyList<RegisteredDevice>> GetRegisteredDevicesAsync(CancellationToken cancellationToken)
    {
        var current = await licenseStore.LoadAsync(cancellationToken);
        if (current is null)
        {
            return Array.Empty<RegisteredDevice>();
        }

        var lease = current;
        var trustState = await licenseStore.LoadTrustStateAsync(cancellationToken);
        var evaluatedLease = await EvaluateStoredLeaseAsync(lease, trustState, cancellationToken);
        if (!evaluatedLease.AllowsOfflineUse)
        {
            return Array.Empty<RegisteredDevice>();
        }

        try
        {
            return await licenseClient.GetRegisteredDevicesAsync(
                new MachineDeviceListRequest(current.SeatId, machineIdentityProvider.GetMachineId(), current),
                cancellationToken);
        }
        catch (HttpRequestException ex) when (IsAuthoritativeLicenseDenial(ex))
        {
            await licenseStore.ClearAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the given prefix when there is no usable stored lease.
    /// </summary>
    public async Task<DevicePortalLink> CreateDevicePortalLinkAsync(CancellationToken cancellationToken)
    {
        var current = await RequireUsableLeaseForDeviceManagementAsync(
            "Activate or refresh this computer before managing registered devices.",
            cancellationToken);
        try
        {
            return await licenseClient.CreateDevicePortalLinkAsync(
                new MachineDevicePortalTokenRequest(current.SeatId, machineIdentityProvider.GetMachineId(), current),
                cancellationToken);
        }
        catch (HttpRequestException ex) when (IsAuthoritativeLicenseDenial(ex))
        {
            await licenseStore.ClearAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Needs only the email; no lease or machine id is sent.
    /// </summary>
    public Task RequestDeviceTransferLinkAsync(string email, CancellationToken cancellationToken)
    {
        var normalizedEmail = AccountEmail.Normalize(email);
        return licenseClient.RequestDeviceTransferLinkAsync(
            new DeviceTransferLinkRequest(normalizedEmail),
            cancellationToken);
    }

    /// <summary>
    /// Does nothing when no lease is stored; otherwise it requires, in order, refresh eligibility,
    /// no clock rollback and a lease state that allows a current-device deactivation proof.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken cancellationToken)
    {
        var current = await licenseStore.LoadAsync(cancellationToken);
        if (current is null)
        {
            return;
        }

        var refreshEligibility = licensePolicy.CanAttemptOnlineRefresh(current);
        if (!refreshEligibility.CanRefresh)
        {
            throw new InvalidOperationException(
                "Activate or refresh this computer before unregistering it. " + refreshEligibility.Reason);
        }

        var lease = current;
        var trustState = await licenseStore.LoadTrustStateAsync(cancellationToken);
        var status = await EvaluateStoredLeaseAsync(lease, trustState, cancellationToken);
        // A missing trust state is also reported as ClockRollbackDetected, so that case stops here
        // as well.
        if (status.State == LicenseState.ClockRollbackDetected)
        {
            throw new InvalidOperationException(
                "Correct the system clock and refresh this computer before unregistering it. " + status.Message);
        }

        if (!status.AllowsCurrentDeviceDeactivationProof)
        {
            throw new InvalidOperationException(
                "Activate or refresh this computer before unregistering it. " + status.Message);
        }

        try
        {
            await licenseClient.DeactivateAsync(
                new MachineDeactivationRequest(current.SeatId, machineIdentityProvider.GetMachineId(), current),
                cancellationToken);
        }
        catch (HttpRequestException ex) when (IsAuthoritativeLicenseDenial(ex))
        {
            // A denial clears the local lease and still rethrows; other errors leave the lease
            // stored.
            await licenseStore.ClearAsync(cancellationToken);
            throw;
        }
        // The lease is cleared only after the service has accepted the deactivation.
        await licenseStore.ClearAsync(cancellationToken);
    }

    private async Task<LicenseLease> RequireUsableLeaseForDeviceManagementAsync(
        string messagePrefix,
        CancellationToken cancellationToken)
    {
        var lease = await licenseStore.LoadAsync(cancellationToken);
        var current = lease ?? throw new InvalidOperationException(messagePrefix);
        var storedLease = current;
        var trustState = await licenseStore.LoadTrustStateAsync(cancellationToken);
        var status = await EvaluateStoredLeaseAsync(storedLease, trustState, cancellationToken);
        if (!status.AllowsOfflineUse)
        {
            throw new InvalidOperationException(messagePrefix + " " + status.Message);
        }

        return current;
    }

    /// <summary>
    /// The lease is evaluated before it is saved so that a lease policy rejects never reaches the
    /// store. The lease! below relies on Evaluate not allowing offline use for a null lease.
    /// </summary>
    private async Task<LicenseStatus> SaveUsableLeaseAsync(LicenseLease? lease, LicenseTrustState? trustState, CancellationToken cancellationToken)
    {
        var preview = licensePolicy.Evaluate(lease, trustState);
        if (!preview.AllowsOfflineUse)
        {
            throw new UnusableLicenseLeaseException(
                "The licensing service returned a lease that cannot be used on this computer. " + preview.Message);
        }

        await licenseStore.SaveAsync(lease!, cancellationToken);
        // Evaluates a second time so that the updated trust state is written only once the lease
        // has been persisted.
        return await EvaluateAndRecordTrustAsync(lease, trustState, cancellationToken);
    }

    private async Task<LicenseStatus> EvaluateAndRecordTrustAsync(LicenseLease? lease, LicenseTrustState? trustState, CancellationToken cancellationToken)
    {
        var status = licensePolicy.Evaluate(lease, trustState);
        // An unusable or null lease leaves the stored trust state unchanged.
        if (lease is not null && status.AllowsOfflineUse)
        {
            await licenseStore.SaveTrustStateAsync(licensePolicy.CreateUpdatedTrustState(lease, trustState), cancellationToken);
        }

        return status;
    }

    private async Task<LicenseStatus> EvaluateStoredLeaseAsync(
        LicenseLease? lease,
        LicenseTrustState? trustState,
        CancellationToken cancellationToken)
    {
        // A usable lease without trust state is downgraded to ClockRollbackDetected and no trust state
        // is created, so only an online refresh can establish one.
        if (lease is not null && trustState is null)
        {
            var status = licensePolicy.Evaluate(lease, trustState);
            return status.AllowsOfflineUse ? CreateMissingTrustStateStatus(lease) : status;
        }

        // When there is no lease, or a trust state exists, normal evaluation runs and may save an
        // updated trust state.
        return await EvaluateAndRecordTrustAsync(lease, trustState, cancellationToken);
    }

    private static LicenseStatus CreateMissingTrustStateStatus(LicenseLease lease)
    {
        return new LicenseStatus(
            LicenseState.ClockRollbackDetected,
            lease.ExpiresAtUtc,
            "The local license trust state is missing. Connect to refresh the license.",
            LicenseStatusReason.MissingTrustState);
    }

    /// <summary>
    /// Example: "  PC-01 " becomes "PC-01", a null or blank name becomes the fallback, and a
    /// 300-character name keeps only its first 256 characters. A non-null result from the inspector
    /// counts as a violation.
    /// </summary>
    private string GetPrivacySafeMachineName()
    {
        var displayName = machineNameProvider()?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(displayName)
            || ContainsControlCharacter(displayName)
            || LicensingRequestPrivacyInspector.FindBodyViolation(displayName, null, "machine name") is not null)
        {
            return FallbackMachineDisplayName;
        }

        return displayName.Length > MaxMachineDisplayNameLength
            ? displayName[..MaxMachineDisplayNameLength]
            : displayName;
    }

    /// <summary>
    /// Example: " 1.4.0 " becomes "1.4.0"; a value with an inner control character, or one the
    /// inspector flags, becomes "unknown"; anything longer than 64 characters is cut to 64.
    /// </summary>
    private static string GetPrivacySafeAppVersion(string value)
    {
        var version = value.Trim();
        if (string.IsNullOrWhiteSpace(version)
            || ContainsControlCharacter(version)
            || LicensingRequestPrivacyInspector.FindBodyViolation(version, null, "app version") is not null)
        {
            return FallbackAppVersion;
        }

        return version.Length > MaxAppVersionLength
            ? version[..MaxAppVersionLength]
            : version;
    }

    private static bool ContainsControlCharacter(string value)
    {
        return value.Any(char.IsControl);
    }

    /// <summary>
    /// Matches on message text with an ordinal prefix comparison, so any change to the client's
    /// message wording changes which errors count as recoverable refresh failures.
    /// </summary>
    private static bool IsInvalidLicensingServiceResponse(InvalidOperationException ex)
    {
        return ex.Message.StartsWith("The licensing service ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Status codes 401, 403, 402, 404 and 409; a missing status code never matches.
    /// </summary>
    private static bool IsAuthoritativeLicenseDenial(HttpRequestException ex)
    {
        return ex.StatusCode is
            HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden
            or HttpStatusCode.PaymentRequired
            or HttpStatusCode.NotFound
            or HttpStatusCode.Conflict;
    }

    /// <summary>
    /// The same codes except 404, which during refresh is treated as a transient failure.
    /// </summary>
    private static bool IsAuthoritativeRefreshDenial(HttpRequestException ex)
    {
        return ex.StatusCode is
            HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden
            or HttpStatusCode.PaymentRequired
            or HttpStatusCode.Conflict;
    }

    /// <summary>
    /// Re-evaluates the stored lease, which may record trust state. If that lease still allows
    /// offline use, the status keeps its other values but is relabelled RefreshFailed; otherwise it
    /// is returned as evaluated.
    /// </summary>
    private async Task<LicenseStatus> EvaluateAndRecordRefreshFailureAsync(
        LicenseLease? lease,
        LicenseTrustState? trustState,
        CancellationToken cancellationToken)
    {
        var status = await EvaluateStoredLeaseAsync(
            lease,
            trustState,
            cancellationToken);

        if (!status.AllowsOfflineUse)
        {
            return status;
        }

        return status with
        {
            State = LicenseState.RefreshFailed,
            Message = "License refresh failed. Dalnodex can continue offline with the current signed lease; connect to the internet and try Refresh again.",
            Reason = LicenseStatusReason.RefreshFailed
        };
    }

    /// <summary>
    /// Private subtype so RefreshAsync can tell a rejected lease apart from other errors;
    /// activation callers see it as a plain InvalidOperationException.
    /// </summary>
    private sealed class UnusableLicenseLeaseException : InvalidOperationException
    {
        public UnusableLicenseLeaseException(string message) : base(message)
        {
        }
    }
}
