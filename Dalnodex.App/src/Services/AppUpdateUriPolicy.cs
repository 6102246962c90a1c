/*
 * Checks update and package download URLs before they are used. Each public method either returns
 * the input Uri or throws InvalidOperationException with its own message. All of them go through
 * one shared test: the URL must be absolute HTTPS on the licensing service's host and port, with
 * no user info, query or fragment, and its unescaped path must sit under the Windows download
 * prefix. The file name left after that prefix is then judged by a
 * WindowsPackageDownloadFilePolicy predicate, and each entry point picks its own: update manifest,
 * update action, or any allowed package.
 */
using System;
using Dalnodex.Core.Licensing;

namespace Dalnodex.App.Services;

public static class AppUpdateUriPolicy
{
    private const string DownloadPathPrefix = "/downloads/windows/";

    public static Uri RequireUpdateManifestUri(Uri uri)
    {
        // Passes a Uri, so this call skips the string-parsing overload and goes straight to the
        // shared checks.
        return RequireWindowsPackageDownloadUri(
            uri,
            WindowsPackageDownloadFilePolicy.IsUpdateManifestFileName,
            "Update checks must use the Zalrorex update manifest URL.");
    }

    public static Uri RequireUpdateActionUri(string? value)
    {
        return RequireWindowsPackageDownloadUri(
            value,
            WindowsPackageDownloadFilePolicy.IsUpdateActionFileName,
            "The update manifest returned an invalid update action URL.");
    }

    public static Uri RequireWindowsPackageDownloadUri(string? value)
    {
        return RequireWindowsPackageDownloadUri(
            value,
            WindowsPackageDownloadFilePolicy.IsAllowedFileName,
            "The update manifest returned an invalid Zalrorex package URL.");
    }

    public static bool IsAllowedWindowsPackageDownloadUri(Uri uri)
    {
        // Non-throwing form for screening links; the accepted Uri is discarded.
        return TryGetAllowedWindowsPackageDownloadUri(uri, WindowsPackageDownloadFilePolicy.IsAllowedFileName, out _);
    }

    private static Uri RequireWindowsPackageDownloadUri(
        string? value,
        Func<string, bool> isAllowedFileName,
        string errorMessage)
    {
        // Null, empty and relative strings fail here and get the same message as a URL that fails
        // any later check.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException(errorMessage);
        }

        return RequireWindowsPackageDownloadUri(uri, isAllowedFileName, errorMessage);
    }

    private static Uri RequireWindowsPackageDownloadUri(
        Uri uri,
        Func<string, bool> isAllowedFileName,
        string errorMessage)
    {
        if (!TryGetAllowedWindowsPackageDownloadUri(uri, isAllowedFileName, out var allowedUri))
        {
            throw new InvalidOperationException(errorMessage);
        }

        return allowedUri;
    }

    private static bool TryGetAllowedWindowsPackageDownloadUri(
        Uri uri,
        Func<string, bool> isAllowedFileName,
        out Uri allowedUri)
    {
        // Assigned first so the out parameter is set on every return path; on success the caller
        // gets back the same instance it passed in.
        allowedUri = uri;
        if (!uri.IsAbsoluteUri ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !AuthorityMatches(uri, LicenseServiceSettings.ServiceBaseUri) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        string absolutePath;
        try
        {
            // The prefix test and the file name both use the decoded path, so escaped characters
            // are compared as the characters they stand for.
            absolutePath = Uri.UnescapeDataString(uri.AbsolutePath);
        }
        catch (UriFormatException)
        {
            return false;
        }

        if (!absolutePath.StartsWith(DownloadPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Example: the path "/Downloads/Windows/a.txt" passes the case-insensitive prefix test,
        // and "a.txt" is handed to the predicate.
        var fileName = absolutePath[DownloadPathPrefix.Length..];
        return isAllowedFileName(fileName);
    }

    private static bool AuthorityMatches(Uri candidate, Uri expected)
    {
        return string.Equals(candidate.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
               && candidate.Port == expected.Port;
    }
}
