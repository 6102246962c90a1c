/*
 * Decides which file names count as allowed Windows package download files. Each public check
 * first requires a bare single file name with no directory part, '..', drive separator or invalid
 * characters. It then demands either an exact ordinal match with a fixed name or a full match of
 * an anchored versioned pattern. IsAllowedFileName accepts any listed kind, while
 * IsUpdateActionFileName narrows this to the app installer and installer executables.
 */
using System.Text.RegularExpressions;

namespace Dalnodex.Core.Licensing;

public static partial class WindowsPackageDownloadFilePolicy
{
    public const string AppInstallerFileName = "Dalnodex.appinstaller";
    public const string UpdateManifestFileName = "update.json";
    public const string PilotCertificateFileName = "dalnodex-pilot-signing.cer";
    public const string LatestInstallerFileName = "DalnodexSetup-latest-win-x64.exe";
    /// <summary>
    /// Built from the latest installer name, so the two stay in step when that constant changes.
    /// </summary>
    public const string LatestInstallerChecksumFileName = $"{LatestInstallerFileName}.sha256.txt";

    public static bool IsAllowedFileName(string? fileName)
    {
        return IsAppInstallerFileName(fileName)
            || IsUpdateManifestFileName(fileName)
            || IsPilotCertificateFileName(fileName)
            || IsMsixFileName(fileName)
            || IsMsixBundleFileName(fileName)
            || IsInstallerFileName(fileName)
            || IsInstallerChecksumFileName(fileName)
            || IsLatestInstallerFileName(fileName)
            || IsLatestInstallerChecksumFileName(fileName)
            || IsReleaseNotesFileName(fileName);
    }

    /// <summary>
    /// Only the app installer and the two installer executable kinds qualify. MSIX packages,
    /// checksums, the certificate, the manifest and release notes do not.
    /// </summary>
    public static bool IsUpdateActionFileName(string? fileName)
    {
        return IsAppInstallerFileName(fileName)
            || IsInstallerFileName(fileName)
            || IsLatestInstallerFileName(fileName);
    }

    /// <summary>
    /// Any '..' is rejected, even inside a name such as 'a..b.txt'. The last test requires the name
    /// to equal its own Path.GetFileName result, so no directory component remains on the current
    /// platform.
    /// </summary>
    public static bool IsSafeSingleFileName(string? fileName)
    {
        return !string.IsNullOrWhiteSpace(fileName)
            && !fileName.Contains("..", StringComparison.Ordinal)
            && fileName.IndexOfAny(['/', '\\', ':', '\0']) < 0
            && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal);
    }

    public static bool IsAppInstallerFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && string.Equals(fileName, AppInstallerFileName, StringComparison.Ordinal);
    }

    public static bool IsUpdateManifestFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && string.Equals(fileName, UpdateManifestFileName, StringComparison.Ordinal);
    }

    public static bool IsPilotCertificateFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && string.Equals(fileName, PilotCertificateFileName, StringComparison.Ordinal);
    }

    public static bool IsMsixFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && MsixFileNamePattern().IsMatch(fileName!);
    }

    public static bool IsMsixBundleFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && MsixBundleFileNamePattern().IsMatch(fileName!);
    }

    public static bool IsInstallerFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && InstallerFileNamePattern().IsMatch(fileName!);
    }

    public static bool IsInstallerChecksumFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && InstallerChecksumFileNamePattern().IsMatch(fileName!);
    }

    public static bool IsLatestInstallerFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && string.Equals(fileName, LatestInstallerFileName, StringComparison.Ordinal);
    }

    public static bool IsLatestInstallerChecksumFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && string.Equals(fileName, LatestInstallerChecksumFileName, StringComparison.Ordinal);
    }

    public static bool IsReleaseNotesFileName(string? fileName)
    {
        return IsSafeSingleFileName(fileName)
            && ReleaseNotesFileNamePattern().IsMatch(fileName!);
    }

    [GeneratedRegex(
        @"^Dalnodex_\d+\.\d+\.\d+\.\d+_(x64|x86|arm64)\.msix$",
        RegexOptions.CultureInvariant)]
    private static partial Regex MsixFileNamePattern();

    [GeneratedRegex(
        @"^Dalnodex_\d+\.\d+\.\d+\.\d+\.msixbundle$",
        RegexOptions.CultureInvariant)]
    private static partial Regex MsixBundleFileNamePattern();

    [GeneratedRegex(
        @"^DalnodexSetup-\d+\.\d+\.\d+\.\d+-win-x64\.exe$",
        RegexOptions.CultureInvariant)]
    private static partial Regex InstallerFileNamePattern();

    /// <summary>
    /// Unlike LatestInstallerChecksumFileName, this accepts checksum files for any four-part
    /// version.
    /// </summary>
    [GeneratedRegex(
        @"^DalnodexSetup-\d+\.\d+\.\d+\.\d+-win-x64\.exe\.sha256\.txt$",
        RegexOptions.CultureInvariant)]
    private static partial Regex InstallerChecksumFileNamePattern();

    [GeneratedRegex(
        @"^DalnodexReleaseNotes-\d+\.\d+\.\d+\.\d+\.txt$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseNotesFileNamePattern();
}
