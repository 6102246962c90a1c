/*
 * Checks a JSON update manifest and reports whether a newer build exists and where to get it.
 * CreateDefault builds an HTTP client with the same base URI, timeout and handler chain as
 * licensing. It reads the assembly version and prefers the App Installer link when the app runs
 * from a WindowsApps directory. CheckForUpdateAsync returns "not available" on a 404, on a missing
 * or unparsable version, on a version not above the current one, and when there is no usable
 * action URL. Otherwise its status carries the chosen action URI plus optional release-notes and
 * checksum URIs. Every URL passes through AppUpdateUriPolicy before use.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Dalnodex.Infrastructure.Licensing;

namespace Dalnodex.App.Services;

public sealed class AppUpdateService : IAppUpdateService
{
    /// <summary>
    /// Web defaults match property names case-insensitively with camelCase, so a key such as
    /// "latestVersion" binds to the record's LatestVersion parameter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient httpClient;
    private readonly Version currentVersion;
    private readonly Uri manifestUri;
    private readonly bool preferAppInstaller;

    public AppUpdateService(
        HttpClient httpClient,
        Version currentVersion,
        Uri manifestUri,
        bool preferAppInstaller)
    {
        this.httpClient = httpClient;
        this.currentVersion = currentVersion;
        // The manifest URI is run through the policy once here, and every check then uses the
        // stored result.
        this.manifestUri = AppUpdateUriPolicy.RequireUpdateManifestUri(manifestUri);
        this.preferAppInstaller = preferAppInstaller;
    }

    public static IAppUpdateService CreateDefault()
    {
        var httpClient = new HttpClient(
            new LicensingPrivacyGuardHandler(new HttpClientHandler()))
        {
            BaseAddress = LicenseServiceSettings.ServiceBaseUri,
            Timeout = LicenseServiceSettings.RequestTimeout
        };

        return new AppUpdateService(
            httpClient,
            typeof(AppUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0),
            LicenseServiceSettings.UpdateManifestUri,
            IsRunningFromMsixPackage());
    }

    public async Task<AppUpdateStatus> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
        // ResponseHeadersRead returns once headers arrive, so the status is checked before the
        // body is streamed into the deserializer.
        using var response = await httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // A missing manifest is reported as no update; any other non-success code throws
        // HttpRequestException from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return AppUpdateStatus.NotAvailable(currentVersion);
        }

        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
            stream,
            JsonOptions,
            cancellationToken);

        if (manifest is null || string.IsNullOrWhiteSpace(manifest.LatestVersion))
        {
            return AppUpdateStatus.NotAvailable(currentVersion);
        }

        // Version.TryParse needs two to four numeric parts: "1.4.1" parses, but "v1.4" fails and
        // yields no update.
        if (!Version.TryParse(manifest.LatestVersion, out var latestVersion) || latestVersion is null)
        {
            return AppUpdateStatus.NotAvailable(currentVersion);
        }

        if (latestVersion <= currentVersion)
        {
            return AppUpdateStatus.NotAvailable(currentVersion, latestVersion);
        }

        var appInstallerUri = GetOptionalUpdateActionUri(manifest.AppInstallerUrl);
        var installerUri = GetOptionalUpdateActionUri(manifest.InstallerUrl);
        // Example: with both URLs present, an MSIX install gets the App Installer link and any
        // other install gets the installer link; each falls back to the other when its own is
        // blank.
        var actionUri = preferAppInstaller
            ? appInstallerUri ?? installerUri
            : installerUri ?? appInstallerUri;

        // The newer version is still reported so callers can show it, but no action is offered.
        if (actionUri is null)
        {
            return AppUpdateStatus.NotAvailable(currentVersion, latestVersion);
        }

        return new AppUpdateStatus(
            currentVersion,
            latestVersion,
            IsUpdateAvailable: true,
            actionUri,
            ReleaseNotesUri: GetOptionalPackageDownloadUri(manifest.ReleaseNotesUrl),
            ChecksumUri: GetOptionalPackageDownloadUri(manifest.ChecksumUrl));
    }

    /// <summary>
    /// Blank values become null; any non-blank value is passed to the policy, which supplies the
    /// Uri.
    /// </summary>
    private static Uri? GetOptionalUpdateActionUri(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : AppUpdateUriPolicy.RequireUpdateActionUri(value);
    }

    private static Uri? GetOptionalPackageDownloadUri(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : AppUpdateUriPolicy.RequireWindowsPackageDownloadUri(value);
    }

    /// <summary>
    /// Detects an MSIX install by a "WindowsApps" path segment anywhere in the base directory,
    /// ignoring case.
    /// </summary>
    private static bool IsRunningFromMsixPackage()
    {
        var baseDirectory = System.AppContext.BaseDirectory;
        return baseDirectory.Contains(
            $"{Path.DirectorySeparatorChar}WindowsApps{Path.DirectorySeparatorChar}",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or blank latestVersion is caught by the blank check in CheckForUpdateAsync before
    /// parsing.
    /// </summary>
    private sealed record UpdateManifest(
        string LatestVersion,
        string? AppInstallerUrl,
        string? InstallerUrl,
        string? ChecksumUrl,
        string? ReleaseNotesUrl);
}

public sealed record AppUpdateStatus(
    Version CurrentVersion,
    Version? LatestVersion,
    bool IsUpdateAvailable,
    Uri? ActionUri,
    Uri? ReleaseNotesUri = null,
    Uri? ChecksumUri = null)
{
    /// <summary>
    /// LatestVersion stays null when the manifest was missing or unparsable, and is set when it
    /// parsed but gave nothing to install.
    /// </summary>
    public static AppUpdateStatus NotAvailable(Version currentVersion, Version? latestVersion = null)
    {
        return new AppUpdateStatus(
            currentVersion,
            latestVersion,
            IsUpdateAvailable: false,
            ActionUri: null);
    }
}
