/*
 * Stores a license lease and a trust state as indented web-style JSON files, plus a clear marker
 * file that records a local deactivation. Every write goes to a temporary file in the same folder,
 * which is then moved or swapped into place. Every read returns null, rather than throwing, when
 * the file is missing, unparsable, unreadable or fails its field checks. Clearing first writes the
 * marker, which holds a fingerprint of the current lease, and then deletes the lease and trust
 * files. While the marker still applies both loads return null, and saving a lease deletes the
 * marker.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Infrastructure.Licensing;

public sealed class FileLicenseStore : ILicenseStore
{
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalnodex",
        "license.json");

    public static readonly string DefaultTrustStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalnodex",
        "license.trust.json");

    public static readonly string DefaultClearMarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalnodex",
        "license.deactivated.json");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string path;
    private readonly string trustStatePath;
    private readonly string clearMarkerPath;

    /// <summary>
    /// When only a custom lease path is given, the clear marker defaults to
    /// license.deactivated.json beside that lease file, so "data/lic.json" gives
    /// "data/license.deactivated.json"; the trust state path still falls back to its default
    /// location.
    /// </summary>
    public FileLicenseStore(string? path = null, string? trustStatePath = null, string? clearMarkerPath = null)
    {
        this.path = path ?? DefaultPath;
        this.trustStatePath = trustStatePath ?? DefaultTrustStatePath;
        this.clearMarkerPath = clearMarkerPath ?? (path is null
            ? DefaultClearMarkerPath
            : Path.Combine(Path.GetDirectoryName(this.path) ?? ".", "license.deactivated.json"));
    }

    public async Task<LicenseLease?> LoadAsync(CancellationToken cancellationToken)
    {
        // A marker that still applies hides the lease even if the lease file survived, for example
        // when its deletion failed during ClearAsync.
        if (IsLocallyCleared())
        {
            return null;
        }

        return await LoadJsonOrNullAsync<LicenseLease>(
            path,
            static lease => IsValidLease(lease),
            cancellationToken);
    }

    public async Task SaveAsync(LicenseLease lease, CancellationToken cancellationToken)
    {
        await WriteJsonAtomicallyAsync(path, lease, cancellationToken);
        // A failed marker deletion is swallowed; IsLocallyCleared then sees a lease whose
        // fingerprint or write time differs from the marker's, so the new lease still loads.
        TryDeleteFile(clearMarkerPath);
    }

    public async Task<LicenseTrustState?> LoadTrustStateAsync(CancellationToken cancellationToken)
    {
        if (IsLocallyCleared())
        {
            return null;
        }

        return await LoadJsonOrNullAsync<LicenseTrustState>(
            trustStatePath,
            static trustState => IsValidTrustState(trustState),
            cancellationToken);
    }

    public async Task SaveTrustStateAsync(LicenseTrustState trustState, CancellationToken cancellationToken)
    {
        // Unlike SaveAsync this leaves the marker in place, so a trust state saved while the
        // marker applies stays hidden from LoadTrustStateAsync.
        await WriteJsonAtomicallyAsync(trustStatePath, trustState, cancellationToken);
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        // The lease is read before anything is deleted so its fingerprint can go into the marker;
        // a missing or invalid lease gives a marker without a fingerprint.
        var lease = await LoadJsonOrNullAsync<LicenseLease>(
            path,
            static lease => IsValidLease(lease),
            cancellationToken);
        // The marker is written before the deletions so that files which fail to delete are still
        // hidden by IsLocallyCleared.
        var clearMarkerPersisted = await TryWriteClearMarkerAsync(lease, cancellationToken);

        TryDeleteFile(path);
        TryDeleteFile(trustStatePath);

        // Throws only when no marker took effect and a file survived, because that file would load
        // again on the next call.
        if (!clearMarkerPersisted && (File.Exists(path) || File.Exists(trustStatePath)))
        {
            throw new IOException("Local license state could not be cleared.");
        }
    }

    private async Task<bool> TryWriteClearMarkerAsync(LicenseLease? lease, CancellationToken cancellationToken)
    {
        try
        {
            await WriteJsonAtomicallyAsync(clearMarkerPath, CreateClearMarker(lease), cancellationToken);
            return true;
        }
        catch (Exception exception) when (IsLocalFileAccessException(exception))
        {
            // The write failed, but a marker already on disk that still applies counts as
            // persisted.
            return IsLocallyCleared();
        }
    }

    /// <summary>
    /// The target is touched only after the whole value has been serialized and flushed to a
    /// uniquely named temporary file, opened with CreateNew and write-through. The finally block
    /// removes that file when serialization, the replace or the move throws.
    /// </summary>
    private static async Task WriteJsonAtomicallyAsync<T>(string targetPath, T value, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = CreateTemporaryPath(targetPath);
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            if (File.Exists(targetPath))
            {
                // File.Replace needs an existing destination, hence this branch; File.Move covers
                // the first write.
                File.Replace(temporaryPath, targetPath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, targetPath);
            }
        }
        finally
        {
            // After a successful replace or move the temporary file is gone, so only a leftover
            // from a failure is deleted here.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Only the four caught exception types become null; an OperationCanceledException from the
    /// token still propagates to the caller.
    /// </summary>
    private static async Task<T?> LoadJsonOrNullAsync<T>(
        string targetPath,
        Func<T, bool> isValid,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(targetPath))
        {
            return default;
        }

        try
        {
            await using var stream = File.OpenRead(targetPath);
            var value = await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
            return value is null || !isValid(value) ? default : value;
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
    /// Checks shape only: required strings must be non-blank, every entitlement non-blank and the
    /// three timestamps non-default. The signature is required only to be non-blank text.
    /// </summary>
    private static bool IsValidLease(LicenseLease? lease)
    {
        return lease is not null
               && !string.IsNullOrWhiteSpace(lease.CustomerId)
               && !string.IsNullOrWhiteSpace(lease.MachineId)
               && !string.IsNullOrWhiteSpace(lease.SeatId)
               && lease.Entitlements is not null
               && lease.Entitlements.All(entitlement => !string.IsNullOrWhiteSpace(entitlement))
               && lease.IssuedAtUtc != default
               && lease.ExpiresAtUtc != default
               && lease.LastServerTimeUtc != default
               && !string.IsNullOrWhiteSpace(lease.SignatureAlgorithm)
               && !string.IsNullOrWhiteSpace(lease.SigningKeyId)
               && !string.IsNullOrWhiteSpace(lease.Signature);
    }

    private static bool IsValidTrustState(LicenseTrustState? trustState)
    {
        return trustState is not null
               && !string.IsNullOrWhiteSpace(trustState.MachineId)
               && !string.IsNullOrWhiteSpace(trustState.SeatId)
               && trustState.LastObservedUtc != default
               && trustState.LastServerTimeUtc != default;
    }

    /// <summary>
    /// No marker means not cleared, and a marker with no lease file means cleared. An unreadable
    /// marker also counts as cleared. If the marker has a fingerprint, the state is cleared when
    /// the lease is invalid or its fingerprint matches. Otherwise the later write time wins.
    /// </summary>
    private bool IsLocallyCleared()
    {
        if (!File.Exists(clearMarkerPath))
        {
            return false;
        }

        if (!File.Exists(path))
        {
            return true;
        }

        try
        {
            var clearMarker = LoadJsonOrNull<LocalClearMarker>(clearMarkerPath, static _ => true);
            if (clearMarker is null)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(clearMarker.LeaseFingerprint))
            {
                var lease = LoadJsonOrNull<LicenseLease>(path, static lease => IsValidLease(lease));
                return lease is null || string.Equals(
                    clearMarker.LeaseFingerprint,
                    CreateLeaseFingerprint(lease),
                    StringComparison.OrdinalIgnoreCase);
            }

            // Equal write times count as cleared; a lease written after a fingerprint-less marker
            // is visible again.
            return File.GetLastWriteTimeUtc(clearMarkerPath) >= File.GetLastWriteTimeUtc(path);
        }
        catch (Exception exception) when (IsLocalFileAccessException(exception))
        {
            // Any file access error during the check leans towards cleared.
            return true;
        }
    }

    /// <summary>
    /// Synchronous counterpart of LoadJsonOrNullAsync, needed because IsLocallyCleared is
    /// synchronous.
    /// </summary>
    private static T? LoadJsonOrNull<T>(string targetPath, Func<T, bool> isValid)
    {
        if (!File.Exists(targetPath))
        {
            return default;
        }

        try
        {
            using var stream = File.OpenRead(targetPath);
            var value = JsonSerializer.Deserialize<T>(stream, JsonOptions);
            return value is null || !isValid(value) ? default : value;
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

    private static LocalClearMarker CreateClearMarker(LicenseLease? lease)
    {
        return new LocalClearMarker
        {
            ClearedAtUtc = DateTimeOffset.UtcNow,
            LeaseFingerprint = lease is null ? null : CreateLeaseFingerprint(lease)
        };
    }

    /// <summary>
    /// The fields are joined with newlines, hashed with SHA-256 and rendered as 64 uppercase hex
    /// characters; IsLocallyCleared compares them ignoring case.
    /// </summary>
    private static string CreateLeaseFingerprint(LicenseLease lease)
    {
        var value = string.Join('\n', [
            lease.CustomerId,
            lease.MachineId,
            lease.SeatId,
            FormatUtc(lease.IssuedAtUtc),
            FormatUtc(lease.ExpiresAtUtc),
            lease.Signature
        ]);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    private static string FormatUtc(DateTimeOffset value)
    {
        // Normalising to UTC first makes one instant stored as +02:00 and as UTC produce the same
        // text, and so the same fingerprint.
        return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    private static void DeleteFileIfExists(string targetPath)
    {
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }
    }

    /// <summary>
    /// Access errors are swallowed; ClearAsync checks afterwards whether the files still exist.
    /// </summary>
    private static void TryDeleteFile(string targetPath)
    {
        try
        {
            DeleteFileIfExists(targetPath);
        }
        catch (Exception exception) when (IsLocalFileAccessException(exception))
        {
        }
    }

    private static bool IsLocalFileAccessException(Exception exception)
    {
        return exception is IOException or UnauthorizedAccessException or NotSupportedException;
    }

    private static string CreateTemporaryPath(string targetPath)
    {
        var directory = Path.GetDirectoryName(targetPath);
        var fileName = Path.GetFileName(targetPath);
        // A name such as ".license.json.<32 hex digits>.tmp" in the target's own folder keeps the
        // replace or move on one volume and avoids clashes between concurrent writers.
        return Path.Combine(
            string.IsNullOrWhiteSpace(directory) ? "." : directory,
            $".{fileName}.{Guid.NewGuid():N}.tmp");
    }

    private sealed record LocalClearMarker
    {
        /// <summary>
        /// Written with each marker; IsLocallyCleared reads only LeaseFingerprint back.
        /// </summary>
        public int SchemaVersion { get; init; } = 1;

        public DateTimeOffset ClearedAtUtc { get; init; }

        public string? LeaseFingerprint { get; init; }
    }
}
