/*
 * Runs one licensing operation, or a fixed sequence of them, from command-line switches without
 * prompting, then writes a Markdown report in which local paths, the activation email, the status
 * message, error messages and local license files appear only as SHA-256 hex digests. RunAsync
 * reads the report path, action, email variable name and expected offline-use value from the
 * arguments through ResolveOption. It then drives an IAppLicenseService and sets progress flags as
 * each step returns. Any non-cancellation exception becomes a type name and a message digest. The
 * report is written after the operation finishes or fails, and the returned exit code is 0 only
 * when every success condition holds.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Dalnodex.Core.Licensing;
using Dalnodex.Infrastructure.Licensing;

namespace Dalnodex.App.Services;

/// <summary>
/// Runs a no-prompt licensing exercise for local Microsoft Store package QA.
/// Activate uses only the supplied environment variable and never writes the email address.
/// </summary>
public static class PackagedLicensingSelfTest
{
    /// <summary>
    /// Only this switch is a bare flag; each of the other switches takes its value from the
    /// argument that follows it.
    /// </summary>
    public const string CommandSwitch = "--license-self-test";
    public const string ReportPathSwitch = "--license-self-test-report";
    public const string ActionSwitch = "--license-self-test-action";
    public const string EmailEnvironmentVariableSwitch = "--license-self-test-email-env";
    public const string ExpectOfflineUseSwitch = "--license-self-test-expect-offline-use";
    public const string DefaultEmailEnvironmentVariable = "DALNODEX_LICENSE_SELF_TEST_EMAIL";
    /// <summary>
    /// "Any" means no expectation: it is parsed to null and printed back as "Any" when the
    /// expectation is null.
    /// </summary>
    private const string DefaultExpectedOfflineUse = "Any";

    /// <summary>
    /// Matches anywhere in the arguments, ignoring case, and does not look at any values.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args)
        => args.Any(arg => string.Equals(arg, CommandSwitch, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the operation itself is guarded. Argument errors, a failure to create the report
    /// directory, and cancellation all escape before a report is written.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification =
        "Self-test failures must still write a sanitized report instead of crashing the packaged app.")]
    public static async Task<int> RunAsync(
        IReadOnlyList<string> args,
        CancellationToken cancellationToken)
    {
        // The destination is fixed and its directory created before the license service is
        // touched, so WriteReport at the end has somewhere to write. A path without a directory
        // part skips the creation step.
        var reportPath = ResolveReportPath(args);
        var reportDirectory = Path.GetDirectoryName(reportPath);
        if (!string.IsNullOrWhiteSpace(reportDirectory))
        {
            Directory.CreateDirectory(reportDirectory);
        }

        // ResolveAction and ResolveExpectedOfflineUse throw ArgumentException outside the try
        // block, so an unsupported value ends the run with no report.
        var action = ResolveAction(args);
        var emailEnvironmentVariable = ResolveOption(
            args,
            EmailEnvironmentVariableSwitch,
            DefaultEmailEnvironmentVariable);
        var expectedOfflineUse = ResolveExpectedOfflineUse(args);
        var licenseService = AppLicenseService.CreateDefault();
        // Every flag starts false and every captured value starts empty, so a report written after
        // a failure shows exactly which steps were reached.
        LicenseStatus? status = null;
        var operationCompleted = false;
        var activationEmailSupplied = false;
        var activationEmailSha256 = string.Empty;
        var routeActivationCompleted = false;
        var routeDeviceTransferLinkCompleted = false;
        var routeRefreshCompleted = false;
        var routeRegisteredDeviceListCompleted = false;
        var routeRegisteredDeviceCount = string.Empty;
        var routeDevicePortalTokenCompleted = false;
        var routeDevicePortalUriSha256 = string.Empty;
        var routeCurrentDeviceDeactivationCompleted = false;
        var errorType = string.Empty;
        var errorMessageSha256 = string.Empty;
        var expectedOfflineUseMatched = false;

        try
        {
            switch (action)
            {
                case SelfTestAction.Activate:
                    status = await ActivateAsync(
                        licenseService,
                        emailEnvironmentVariable,
                        email =>
                        {
                            activationEmailSupplied = true;
                            activationEmailSha256 = ConvertToSha256Hex(email.Trim().ToUpperInvariant());
                        },
                        cancellationToken).ConfigureAwait(true);
                    break;
                case SelfTestAction.RefreshIfDue:
                    status = await licenseService.RefreshIfDueAsync(cancellationToken).ConfigureAwait(true);
                    break;
                // The steps run in a fixed order, and each flag is set only after its await
                // returns. If a step throws, the flags show the last step that finished.
                // Activation comes first because it supplies the email used for the transfer link,
                // and deactivation comes last.
                case SelfTestAction.ExerciseOnlineRoutes:
                    var routeActivationEmail = string.Empty;
                    status = await ActivateAsync(
                        licenseService,
                        emailEnvironmentVariable,
                        email =>
                        {
                            // Captured so the transfer-link request uses the same address that
                            // activation used.
                            routeActivationEmail = email;
                            activationEmailSupplied = true;
                            activationEmailSha256 = ConvertToSha256Hex(email.Trim().ToUpperInvariant());
                        },
                        cancellationToken).ConfigureAwait(true);
                    routeActivationCompleted = true;

                    await licenseService.RequestDeviceTransferLinkAsync(
                        routeActivationEmail,
                        cancellationToken).ConfigureAwait(true);
                    routeDeviceTransferLinkCompleted = true;

                    // Overwrites the activation status, so the offline-use check and the report
                    // describe the state after refresh.
                    status = await licenseService.RefreshAsync(cancellationToken).ConfigureAwait(true);
                    routeRefreshCompleted = true;

                    var registeredDevices = await licenseService
                        .GetRegisteredDevicesAsync(cancellationToken).ConfigureAwait(true);
                    routeRegisteredDeviceListCompleted = true;
                    // Stored as invariant text, and left empty when the listing is not reached.
                    routeRegisteredDeviceCount = registeredDevices.Count.ToString(CultureInfo.InvariantCulture);

                    var devicePortalUri = await licenseService
                        .CreateDevicePortalUriAsync(cancellationToken).ConfigureAwait(true);
                    routeDevicePortalTokenCompleted = true;
                    // Only the digest of the portal URI is kept, never the URI itself.
                    routeDevicePortalUriSha256 = ConvertToSha256Hex(devicePortalUri.ToString());

                    // Because this runs last, the file summaries taken later in WriteReport
                    // reflect the local files after deactivation.
                    await licenseService.DeactivateCurrentDeviceAsync(cancellationToken).ConfigureAwait(true);
                    routeCurrentDeviceDeactivationCompleted = true;
                    break;
                // Covers Status, and any other parsed value that is not handled above.
                default:
                    status = await licenseService.GetStatusAsync(cancellationToken).ConfigureAwait(true);
                    break;
            }

            // Reached only when the selected operation returned without throwing.
            operationCompleted = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it propagates out of RunAsync and no
            // report is written.
            errorType = exception.GetType().Name;
            errorMessageSha256 = ConvertToSha256Hex(exception.Message);
        }

        // With no expectation this is always true, even when status is null. Otherwise a null
        // status compares unequal: expecting True with no status gives false.
        expectedOfflineUseMatched = expectedOfflineUse is null
            || status?.AllowsOfflineUse == expectedOfflineUse.Value;
        // && binds tighter than ||, so the six route flags are required only for
        // ExerciseOnlineRoutes. Other actions need just the first four conditions.
        var selfTestSucceeded = licenseService.IsConfigured
            && operationCompleted
            && status is not null
            && expectedOfflineUseMatched
            && (action != SelfTestAction.ExerciseOnlineRoutes
                || routeActivationCompleted
                    && routeDeviceTransferLinkCompleted
                    && routeRefreshCompleted
                    && routeRegisteredDeviceListCompleted
                    && routeDevicePortalTokenCompleted
                    && routeCurrentDeviceDeactivationCompleted);
        // The report is written whether or not the self-test succeeded.
        WriteReport(
            reportPath,
            action,
            emailEnvironmentVariable,
            activationEmailSupplied,
            activationEmailSha256,
            expectedOfflineUse,
            expectedOfflineUseMatched,
            licenseService.IsConfigured,
            status,
            action == SelfTestAction.ExerciseOnlineRoutes,
            routeActivationCompleted,
            routeDeviceTransferLinkCompleted,
            routeRefreshCompleted,
            routeRegisteredDeviceListCompleted,
            routeRegisteredDeviceCount,
            routeDevicePortalTokenCompleted,
            routeDevicePortalUriSha256,
            routeCurrentDeviceDeactivationCompleted,
            selfTestSucceeded,
            errorType,
            errorMessageSha256);

        return selfTestSucceeded ? 0 : 1;
    }

    /// <summary>
    /// The environment variable is read at call time. A missing or whitespace-only value throws
    /// InvalidOperationException, which RunAsync records as a failed operation. recordEmail runs
    /// before the service call, so the email is reported as supplied even when activation then
    /// fails.
    /// </summary>
    private static async Task<LicenseStatus> ActivateAsync(
        IAppLicenseService licenseService,
        string emailEnvironmentVariable,
        Action<string> recordEmail,
        CancellationToken cancellationToken)
    {
        var email = Environment.GetEnvironmentVariable(emailEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidOperationException(
                $"Activation email environment variable '{emailEnvironmentVariable}' was not supplied.");
        }

        recordEmail(email);
        return await licenseService.ActivateAsync(email, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// A supplied path is made absolute against the current directory. Without one, the file name
    /// uses a UTC timestamp to the second, so two runs in the same second target the same file and
    /// the later one overwrites it.
    /// </summary>
    private static string ResolveReportPath(IReadOnlyList<string> args)
    {
        var supplied = ResolveOption(args, ReportPathSwitch, string.Empty);
        if (!string.IsNullOrWhiteSpace(supplied))
        {
            return Path.GetFullPath(supplied);
        }

        var timestamp = DateTimeOffset.UtcNow.ToString(
            "yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture);
        return Path.Combine(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dalnodex",
                "Diagnostics"),
            $"packaged-licensing-self-test-{timestamp}.md");
    }

    /// <summary>
    /// Defaults to RefreshIfDue. Enum.TryParse also accepts numeric text, so "0" selects Status by
    /// its declaration order.
    /// </summary>
    private static SelfTestAction ResolveAction(IReadOnlyList<string> args)
    {
        var supplied = ResolveOption(args, ActionSwitch, nameof(SelfTestAction.RefreshIfDue));
        if (!Enum.TryParse(supplied, ignoreCase: true, out SelfTestAction action))
        {
            throw new ArgumentException(
                $"Unsupported licensing self-test action '{supplied}'. " +
                "Use Status, Activate, RefreshIfDue, or ExerciseOnlineRoutes.");
        }

        return action;
    }

    /// <summary>
    /// "Any" in any letter case yields null. bool.TryParse accepts "true" or "false" in any case.
    /// Anything else throws before the operation runs.
    /// </summary>
    private static bool? ResolveExpectedOfflineUse(IReadOnlyList<string> args)
    {
        var supplied = ResolveOption(args, ExpectOfflineUseSwitch, DefaultExpectedOfflineUse);
        if (string.Equals(supplied, DefaultExpectedOfflineUse, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (bool.TryParse(supplied, out var expectedOfflineUse))
        {
            return expectedOfflineUse;
        }

        throw new ArgumentException(
            $"Unsupported licensing self-test expected offline-use value '{supplied}'. Use Any, True, or False.");
    }

    /// <summary>
    /// The loop stops one short of the end, so a switch given as the last argument has no value and
    /// is ignored. The first occurrence followed by a non-blank argument wins, and its value is
    /// trimmed. A blank value is skipped and scanning continues, for example "--x", " ", "--x", "v"
    /// gives "v".
    /// </summary>
    private static string ResolveOption(IReadOnlyList<string> args, string option, string defaultValue)
    {
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], option, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(args[index + 1]))
            {
                return args[index + 1].Trim();
            }
        }

        return defaultValue;
    }

    private static void WriteReport(
        string reportPath,
        SelfTestAction action,
        string emailEnvironmentVariable,
        bool activationEmailSupplied,
        string activationEmailSha256,
        bool? expectedOfflineUse,
        bool expectedOfflineUseMatched,
        bool licenseServiceConfigured,
        LicenseStatus? status,
        bool onlineRouteExerciseRequested,
        bool routeActivationCompleted,
        bool routeDeviceTransferLinkCompleted,
        bool routeRefreshCompleted,
        bool routeRegisteredDeviceListCompleted,
        string routeRegisteredDeviceCount,
        bool routeDevicePortalTokenCompleted,
        string routeDevicePortalUriSha256,
        bool routeCurrentDeviceDeactivationCompleted,
        bool succeeded,
        string errorType,
        string errorMessageSha256)
    {
        // Summaries are taken at write time, after the operation, so they show the files as the
        // operation left them.
        var licenseFile = CreateFileSummary(FileLicenseStore.DefaultPath);
        var trustFile = CreateFileSummary(FileLicenseStore.DefaultTrustStatePath);
        var clearMarkerFile = CreateFileSummary(FileLicenseStore.DefaultClearMarkerPath);
        // The service and support URIs are printed as they are. Every local path and every piece
        // of user or status text is replaced by a digest.
        var lines = new List<string>
        {
            "# Dalnodex Packaged Licensing Self-Test",
            "",
            $"- Timestamp UTC: {DateTimeOffset.UtcNow:O}",
            $"- App base directory SHA256: {ConvertToSha256Hex(AppContext.BaseDirectory)}",
            $"- Report path SHA256: {ConvertToSha256Hex(reportPath)}",
            $"- License service URI: {LicenseServiceSettings.ServiceBaseUri}",
            $"- Support URI: {LicenseServiceSettings.SupportUri}",
            $"- Licensing self-test action: {action}",
            $"- Activation email environment variable SHA256: {ConvertToSha256Hex(emailEnvironmentVariable)}",
            $"- Activation email supplied: {activationEmailSupplied}",
            $"- Activation email SHA256: {activationEmailSha256}",
            $"- Expected offline/extraction use: {FormatNullableBoolean(expectedOfflineUse)}",
            $"- Expected offline/extraction use matched: {expectedOfflineUseMatched}",
            $"- License service configured: {licenseServiceConfigured}",
            $"- License state: {status?.State.ToString() ?? string.Empty}",
            $"- License reason: {status?.Reason.ToString() ?? string.Empty}",
            $"- Offline/extraction use allowed: {status?.AllowsOfflineUse.ToString() ?? string.Empty}",
            $"- License expiry UTC: {FormatNullableUtc(status?.ExpiresAtUtc)}",
            $"- License message SHA256: {ConvertToSha256Hex(status?.Message ?? string.Empty)}",
            $"- Online route exercise requested: {onlineRouteExerciseRequested}",
            $"- Route activation completed: {routeActivationCompleted}",
            $"- Route device-transfer link completed: {routeDeviceTransferLinkCompleted}",
            $"- Route refresh completed: {routeRefreshCompleted}",
            $"- Route registered-device list completed: {routeRegisteredDeviceListCompleted}",
            $"- Route registered-device count: {routeRegisteredDeviceCount}",
            $"- Route device-portal token completed: {routeDevicePortalTokenCompleted}",
            $"- Route device-portal URI SHA256: {routeDevicePortalUriSha256}",
            $"- Route current-device deactivation completed: {routeCurrentDeviceDeactivationCompleted}",
            $"- License file path SHA256: {licenseFile.PathSha256}",
            $"- License file exists: {licenseFile.Exists}",
            $"- License file length: {licenseFile.Length}",
            $"- License file SHA256: {licenseFile.Sha256}",
            $"- Trust file path SHA256: {trustFile.PathSha256}",
            $"- Trust file exists: {trustFile.Exists}",
            $"- Trust file length: {trustFile.Length}",
            $"- Trust file SHA256: {trustFile.Sha256}",
            $"- Deactivation marker path SHA256: {clearMarkerFile.PathSha256}",
            $"- Deactivation marker exists: {clearMarkerFile.Exists}",
            $"- Deactivation marker length: {clearMarkerFile.Length}",
            $"- Deactivation marker SHA256: {clearMarkerFile.Sha256}",
            $"- Error type: {errorType}",
            $"- Error message SHA256: {errorMessageSha256}",
            $"- License self-test succeeded: {succeeded}",
            $"- Test exit code: {(succeeded ? 0 : 1)}",
            "",
            "This report records hashes for local paths, activation email, " +
            "license status text, and local license files. It does not include document content, " +
            "filenames from customer documents, extracted acronyms, definitions, signed leases, " +
            "raw account email, machine identifiers, or raw local paths."
        };

        // Written as UTF-8 without a byte-order mark, with a trailing newline, replacing any
        // existing file at that path.
        File.WriteAllText(reportPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>
    /// For a missing file the path digest is still reported, while length and content digest stay
    /// empty strings.
    /// </summary>
    private static FileSummary CreateFileSummary(string path)
    {
        if (!File.Exists(path))
        {
            return new FileSummary(ConvertToSha256Hex(path), false, string.Empty, string.Empty);
        }

        var info = new FileInfo(path);
        return new FileSummary(
            ConvertToSha256Hex(path),
            true,
            info.Length.ToString(CultureInfo.InvariantCulture),
            GetFileSha256Hex(path));
    }

    /// <summary>
    /// Hashes the file by streaming it rather than loading it whole into memory.
    /// </summary>
    private static string GetFileSha256Hex(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns 64 uppercase hex characters, so identical
    /// inputs can be matched across reports without revealing them.
    /// </summary>
    private static string ConvertToSha256Hex(string value)
        => Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Prints a null expectation as "Any", the same text the switch accepts.
    /// </summary>
    private static string FormatNullableBoolean(bool? value)
        => value?.ToString() ?? DefaultExpectedOfflineUse;

    /// <summary>
    /// Normalises to UTC and uses the round-trip "O" format; a missing expiry prints as empty.
    /// </summary>
    private static string FormatNullableUtc(DateTimeOffset? value)
        => value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// The member names are the action values the switch accepts, ignoring case, and their order
    /// gives the numeric values 0 to 3.
    /// </summary>
    private enum SelfTestAction
    {
        Status,
        Activate,
        RefreshIfDue,
        ExerciseOnlineRoutes
    }

    /// <summary>
    /// Length and Sha256 are strings so that a missing file can report them as empty.
    /// </summary>
    private sealed record FileSummary(string PathSha256, bool Exists, string Length, string Sha256);
}
