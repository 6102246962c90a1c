/*
 * Builds a plain-text license diagnostics report with Markdown-style headings and writes it to a
 * chosen path. ExportAsync first fills in header and app-state lines from the caller's snapshot.
 * It then adds a summary for each of the lease, trust and deactivation-marker files, and the lease
 * and trust field summaries only when the marker is not active. The policy status goes last.
 * Snapshot text and URIs go through the privacy inspector and are replaced by hashes when it flags
 * them, and identifiers read from files appear only as SHA256 hex digests.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalnodex.Core.Licensing;
using Dalnodex.Infrastructure.Licensing;

namespace Dalnodex.App.Services;

public sealed class LicenseDiagnosticsService : ILicenseDiagnosticsService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string leasePath;
    private readonly string trustStatePath;
    /// <summary>
    /// Resolved once in the constructor, so later reads never fall back to a default path.
    /// </summary>
    private readonly string clearMarkerPath;
    public LicenseDiagnosticsService()
        : this(FileLicenseStore.DefaultPath, FileLicenseStore.DefaultTrustStatePath, FileLicenseStore.DefaultClearMarkerPath)
    {
    }

    public LicenseDiagnosticsService(string leasePath, string trustStatePath, string? clearMarkerPath = null)
    {
        this.leasePath = string.IsNullOrWhiteSpace(leasePath)
            ? throw new ArgumentException("License lease path is required.", nameof(leasePath))
            : leasePath;
        this.trustStatePath = string.IsNullOrWhiteSpace(trustStatePath)
            ? throw new ArgumentException("License trust-state path is required.", nameof(trustStatePath))
            : trustStatePath;
        // When no marker path is given, the marker sits beside the lease file. For example, a
        // lease path of C:\data\license.json gives C:\data\license.deactivated.json. The "."
        // fallback applies only when GetDirectoryName returns null, as it does for a root path.
        this.clearMarkerPath = string.IsNullOrWhiteSpace(clearMarkerPath)
            ? Path.Combine(Path.GetDirectoryName(this.leasePath) ?? ".", "license.deactivated.json")
            : clearMarkerPath;
    }

    /// <summary>
    /// Builds the whole report in memory and writes it with a single write at the end. A failure
    /// before that write leaves any existing report at outputPath unchanged.
    /// </summary>
    public async Task ExportAsync(string outputPath, LicenseDiagnosticsSnapshot snapshot, CancellationToken cancellationToken)
    {
        var report = new List<string>
        {
            "# Dalnodex License Diagnostics",
            string.Empty,
            $"- Timestamp UTC: {DateTimeOffset.UtcNow:O}",
            "- Source: Dalnodex desktop app",
            "- Evidence source: DesktopSupport",
            "- License directory: " + GetLicenseDirectoryLabel(leasePath),
            string.Empty,
            "This diagnostics report intentionally excludes signed lease JSON, trust-state JSON, raw machine identity material, account email, document content, filenames, acronym tokens, definitions, local customer file paths, HTTP response bodies, and secrets. Identifiers are represented by SHA256 hashes only.",
            string.Empty,
            "## Current App State",
            string.Empty,
            "- Service URI: " + FormatSnapshotUri(snapshot.ServiceBaseUri, "service URI"),
            "- Support URI: " + FormatSnapshotUri(snapshot.SupportUri ?? LicenseServiceSettings.SupportUri, "support URI"),
            $"- Build configured: {snapshot.IsConfigured}",
            "- License state: " + FormatSnapshotText(snapshot.StateDisplay, "license state"),
            "- Lease display: " + FormatSnapshotText(snapshot.ExpiryDisplay, "lease display"),
            $"- Allows extraction: {snapshot.AllowsUse}",
            $"- Requires attention: {snapshot.RequiresAttention}",
            $"- Registered device count: {snapshot.RegisteredDeviceCount}",
            "- Next step: " + FormatSnapshotText(snapshot.ActionMessage, "next step"),
            string.Empty,
            "## Local Files",
            string.Empty
        };

        // Runs for every file whether or not the marker is active, so presence, size, timestamp
        // and file hash are always reported.
        await AddFileSummaryAsync(report, "license lease file", leasePath, cancellationToken);
        await AddFileSummaryAsync(report, "license trust file", trustStatePath, cancellationToken);
        await AddFileSummaryAsync(report, "local deactivation marker", clearMarkerPath, cancellationToken);
        // While the marker is active, the lease and trust contents describe a cleared license.
        // Their field summaries are therefore replaced by a single INFO line.
        if (await IsDeactivationMarkerActiveAsync(clearMarkerPath, leasePath, cancellationToken))
        {
            report.Add("- INFO: local deactivation marker active - stale lease and trust files are ignored until fresh activation.");
        }
        else
        {
            await AddLeaseSummaryAsync(report, leasePath, cancellationToken);
            await AddTrustSummaryAsync(report, trustStatePath, cancellationToken);
        }
        AddStatusSummary(report, snapshot.Status);
        // Lines are joined with the platform newline, and one more newline is added so the file
        // ends with a line break.
        await WriteTextAtomicallyAsync(outputPath, string.Join(Environment.NewLine, report) + Environment.NewLine, cancellationToken);
    }

    /// <summary>
    /// A missing file yields a WARN line. A file that exists but cannot be hashed yields a WARN
    /// line without a digest. Any other exception propagates to ExportAsync.
    /// </summary>
    private static async Task AddFileSummaryAsync(List<string> report, string label, string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            report.Add("- WARN: " + label + " - missing");
            return;
        }

        // Created before the try so the file name is still available to the catch branch.
        var info = new FileInfo(path);
        try
        {
            var sha256 = await HashFileAsync(path, cancellationToken);
            report.Add($"- PASS: {label} - present; {FormatFileNameForReport(info.Name)}; {info.Length} bytes; last write UTC {info.LastWriteTimeUtc:O}; SHA256 {sha256}");
        }
        catch (Exception ex) when (IsLocalFileReadException(ex))
        {
            report.Add($"- WARN: {label} - present but unreadable; {FormatFileNameForReport(info.Name)}; SHA256 unavailable");
        }
    }

    /// <summary>
    /// Returns silently when the file is missing because AddFileSummaryAsync has already reported
    /// that. Only a parse failure adds its own WARN line here.
    /// </summary>
    private static async Task AddLeaseSummaryAsync(List<string> report, string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var lease = await ReadJsonOrNullAsync<LicenseLease>(path, cancellationToken);
        if (lease is null)
        {
            report.Add("- WARN: license lease parse - license.json could not be parsed.");
            return;
        }

        report.Add($"- INFO: license lease identifiers - customer id SHA256 {HashText(lease.CustomerId)}; machine id SHA256 {HashText(lease.MachineId)}; seat id SHA256 {HashText(lease.SeatId)}");
        // The delta is rounded to two decimals and is negative once the lease has expired. For
        // example, an expiry 60 hours from now prints 2.5.
        report.Add($"- INFO: license lease timestamps - issued at UTC {FormatUtc(lease.IssuedAtUtc)}; expires at UTC {FormatUtc(lease.ExpiresAtUtc)}; last server time UTC {FormatUtc(lease.LastServerTimeUtc)}; lease expiry delta days {Math.Round((lease.ExpiresAtUtc - DateTimeOffset.UtcNow).TotalDays, 2)}");
        // Only the presence of the signature fields is reported, never their values.
        report.Add($"- INFO: license lease cryptography - signature algorithm present {HasText(lease.SignatureAlgorithm)}; signing key id present {HasText(lease.SigningKeyId)}; signature present {HasText(lease.Signature)}; entitlement count {lease.Entitlements.Count}");
    }

    private static async Task AddTrustSummaryAsync(List<string> report, string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var trustState = await ReadJsonOrNullAsync<LicenseTrustState>(path, cancellationToken);
        if (trustState is null)
        {
            report.Add("- WARN: license trust parse - license.trust.json could not be parsed.");
            return;
        }

        report.Add("- INFO: license trust identifiers - machine id SHA256 " + HashText(trustState.MachineId) + "; seat id SHA256 " + HashText(trustState.SeatId));
        report.Add("- INFO: license trust timestamps - last observed UTC " + FormatUtc(trustState.LastObservedUtc) + "; last server time UTC " + FormatUtc(trustState.LastServerTimeUtc));
    }

    private static void AddStatusSummary(List<string> report, LicenseStatus status)
    {
        report.Add(string.Empty);
        report.Add("## Policy Status");
        report.Add(string.Empty);
        // A null status still leaves the Policy Status heading in place, followed by an
        // "unavailable" line.
        if (status is null)
        {
            report.Add("- INFO: last evaluated policy status - unavailable");
            return;
        }

        // The status message is hashed rather than printed, so its text does not appear in the
        // report.
        report.Add($"- INFO: last evaluated policy status - state {status.State}; allows use {status.AllowsOfflineUse}; expires at UTC {(status.ExpiresAtUtc is null ? "none" : FormatUtc(status.ExpiresAtUtc.Value))}; message SHA256 {HashText(status.Message)}");
    }

    /// <summary>
    /// Returns default, which is null for the reference types used here, on malformed JSON, I/O
    /// errors, denied access or unsupported paths. Valid JSON containing literal null also returns
    /// null. Cancellation and other exceptions still propagate.
    /// </summary>
    private static async Task<T?> ReadJsonOrNullAsync<T>(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (IOException)
        {
            return default;
        }
        catch (UnauthorizedAccessException)
        {
            return default;
        }
        catch (NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>
    /// Streams the file through SHA256 and returns 64 uppercase hex characters.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Null, empty or whitespace text yields "missing". Anything else is hashed as UTF-8, so equal
    /// values give equal digests and can be matched across reports without being shown.
    /// </summary>
    private static string HashText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "missing";
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Missing text becomes "missing". Text the inspector flags becomes "suppressed" plus its hash.
    /// Everything else is copied into the report unchanged.
    /// </summary>
    private static string FormatSnapshotText(string? value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "missing";
        }

        if (LicensingRequestPrivacyInspector.FindBodyViolation(value, null, label) is not null)
        {
            return "suppressed; SHA256 " + HashText(value);
        }

        return value;
    }

    private static string FormatSnapshotUri(Uri value, string label)
    {
        // The inspector checks the URI's string form, and that same string is what is hashed when
        // it is suppressed.
        var uriText = value.ToString();
        if (LicensingRequestPrivacyInspector.FindUriViolation(uriText, label) is not null)
        {
            return "suppressed; SHA256 " + HashText(uriText);
        }

        return uriText;
    }

    private static string FormatFileNameForReport(string fileName)
    {
        if (LicensingRequestPrivacyInspector.FindBodyViolation(fileName, null, "local license file name") is not null)
        {
            return "file name suppressed; file name SHA256 " + HashText(fileName);
        }

        return "file name " + fileName;
    }

    /// <summary>
    /// Compares the full lease directory with the default store's directory, ignoring case. A match
    /// is shown as a fixed label, and any other directory appears only as a hash. A lease path
    /// without a directory part reports "missing".
    /// </summary>
    private static string GetLicenseDirectoryLabel(string leasePath)
    {
        var defaultDirectory = Path.GetDirectoryName(FileLicenseStore.DefaultPath);
        var leaseDirectory = Path.GetDirectoryName(leasePath);
        if (string.IsNullOrWhiteSpace(leaseDirectory))
        {
            return "custom directory SHA256 missing";
        }

        try
        {
            var fullLeaseDirectory = Path.GetFullPath(leaseDirectory);
            if (!string.IsNullOrWhiteSpace(defaultDirectory) && string.Equals(fullLeaseDirectory, Path.GetFullPath(defaultDirectory), StringComparison.OrdinalIgnoreCase))
            {
                return "%LOCALAPPDATA%\\Dalnodex";
            }

            return "custom directory SHA256 " + HashText(fullLeaseDirectory);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "custom directory SHA256 unavailable";
        }
    }

    private static string FormatUtc(DateTimeOffset value)
    {
        // Converts to offset zero before formatting, so every timestamp in the report ends in
        // +00:00 whatever local offset it was read with.
        return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    private static bool HasText(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool IsLocalFileReadException(Exception ex)
    {
        return ex is IOException or UnauthorizedAccessException or NotSupportedException;
    }

    /// <summary>
    /// Decides whether a clear marker still applies to the current lease. There is no marker when
    /// it is absent. With a marker but no lease file, the marker is active. An unreadable or
    /// unparsable marker also counts as active.
    /// </summary>
    private static async Task<bool> IsDeactivationMarkerActiveAsync(string markerPath, string leasePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(markerPath))
        {
            return false;
        }

        if (!File.Exists(leasePath))
        {
            return true;
        }

        try
        {
            var marker = await ReadJsonOrNullAsync<LocalClearMarker>(markerPath, cancellationToken);
            if (marker is null)
            {
                return true;
            }

            // With a fingerprint, the marker is active when the lease cannot be parsed or its
            // fingerprint matches, compared ignoring case. A newly written lease with different
            // fields no longer matches.
            if (!string.IsNullOrWhiteSpace(marker.LeaseFingerprint))
            {
                var lease = await ReadJsonOrNullAsync<LicenseLease>(leasePath, cancellationToken);
                return lease is null || string.Equals(marker.LeaseFingerprint, CreateLeaseFingerprint(lease), StringComparison.OrdinalIgnoreCase);
            }

            // Without a fingerprint, write times decide. A marker written at or after the lease is
            // active, while a lease rewritten later counts as a fresh activation.
            return File.GetLastWriteTimeUtc(markerPath) >= File.GetLastWriteTimeUtc(leasePath);
        }
        catch (Exception ex) when (IsLocalFileReadException(ex))
        {
            return true;
        }
    }

    /// <summary>
    /// Joins identifiers, UTC-formatted issue and expiry times, and the signature with newlines,
    /// then hashes the result. string.Join turns null fields into empty segments, so the field
    /// order must match the fingerprint stored in the marker.
    /// </summary>
    private static string CreateLeaseFingerprint(LicenseLease lease)
    {
        var value = string.Join(
            "\n",
            lease.CustomerId,
            lease.MachineId,
            lease.SeatId,
            FormatUtc(lease.IssuedAtUtc),
            FormatUtc(lease.ExpiresAtUtc),
            lease.Signature);
        return HashText(value);
    }

    private static async Task WriteTextAtomicallyAsync(string outputPath, string content, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file is a dot-prefixed name with a GUID, placed in the target's own
        // directory so Replace and Move stay on the same volume.
        var temporaryPath = Path.Combine(
            string.IsNullOrWhiteSpace(directory) ? "." : directory,
            $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, content, new UTF8Encoding(false), cancellationToken);
            // File.Replace needs an existing destination, so a first export moves the temporary
            // file into place instead.
            if (File.Exists(outputPath))
            {
                File.Replace(temporaryPath, outputPath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, outputPath);
            }
        }
        finally
        {
            // Runs after success as well, when the temporary file is already gone. After a failed
            // write, replace or move it removes the leftover temporary file.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Only LeaseFingerprint is read here. The other fields are only deserialized.
    /// </summary>
    private sealed record LocalClearMarker(
        DateTimeOffset ClearedAtUtc,
        string? LeaseFingerprint = null,
        DateTimeOffset? LeaseIssuedAtUtc = null,
        DateTimeOffset? LeaseExpiresAtUtc = null);
}
