/*
 * Gates every external link: it must be HTTPS, allowed package download URLs pass without further
 * checks, and anything else must meet the device-management rules or an exception is thrown.
 */
using System;

namespace Dalnodex.App.Services;

public static class ExternalUriPolicy
{
    public static void RequireExternalUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("External links must use HTTPS.");
        }

        if (AppUpdateUriPolicy.IsAllowedWindowsPackageDownloadUri(uri))
        {
            return;
        }

        DeviceManagementUriPolicy.RequireExternalDeviceManagementUri(uri);
    }
}
