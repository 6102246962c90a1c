/*
 * Checks the app's URI policies and the licensing privacy inspector as plain static calls. It
 * covers which update-action, device-portal and external links pass, and where the licence public
 * key PEM is read from. It also covers which URIs and JSON bodies the inspector flags. Theory rows
 * pair each input with either acceptance or a fragment of the expected refusal message, so those
 * messages are part of what is tested.
 */
using System.Text;
using Dalnodex.App.Services;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Tests;

public sealed class UriAndPrivacyRuleTests
{
    private const string Service = "https://license.vendor.example";
    /// <summary>
    /// The token shape is a p1 prefix and three dot-separated parts, and the same shape with a v1
    /// prefix is refused as malformed.
    /// </summary>
    private const string PortalToken = "p1.aaaa.bbbb.cccc";

    /// <summary>
    /// Only https links on the service host under /downloads/windows/ pass, and only when they name
    /// one of the two package files with no query. An encoded slash inside the name is refused like
    /// any other file name.
    /// </summary>
    [Theory]
    [InlineData(Service + "/downloads/windows/DalnodexSetup-latest-win-x64.exe", true)]
    [InlineData(Service + "/downloads/windows/Dalnodex.appinstaller", true)]
    [InlineData("http://license.vendor.example/downloads/windows/DalnodexSetup-latest-win-x64.exe", false)]
    [InlineData("https://other.example/downloads/windows/DalnodexSetup-latest-win-x64.exe", false)]
    [InlineData(Service + "/downloads/windows/DalnodexSetup-latest-win-x64.exe?x=1", false)]
    [InlineData(Service + "/downloads/windows/update.json", false)]
    [InlineData(Service + "/downloads/windows/evil.exe", false)]
    [InlineData(Service + "/downloads/windows/sub%2FDalnodex.appinstaller", false)]
    [InlineData(Service + "/other/DalnodexSetup-latest-win-x64.exe", false)]
    public void Update_action_links_must_be_allowed_package_files_on_the_service(string link, bool allowed)
    {
        if (allowed)
        {
            // An accepted link comes back as an equal Uri.
            Assert.Equal(new Uri(link), AppUpdateUriPolicy.RequireUpdateActionUri(link));
        }
        else
        {
            Assert.Throws<InvalidOperationException>(() => AppUpdateUriPolicy.RequireUpdateActionUri(link));
        }
    }

    /// <summary>
    /// Each refusal names its cause: the host, the path, a missing token, extra query parameters,
    /// the token shape, a fragment, or user info in the authority.
    /// </summary>
    [Theory]
    [InlineData(Service + "/portal/devices?token=" + PortalToken, null)]
    [InlineData("https://other.example/portal/devices?token=" + PortalToken, "unexpected host")]
    [InlineData(Service + "/portal/other?token=" + PortalToken, "unexpected device portal path")]
    [InlineData(Service + "/portal/devices", "without a portal token")]
    [InlineData(Service + "/portal/devices?token=" + PortalToken + "&x=1", "unexpected query parameters")]
    [InlineData(Service + "/portal/devices?token=v1.aaaa.bbbb.cccc", "malformed device portal token")]
    [InlineData(Service + "/portal/devices?token=" + PortalToken + "#top", "unexpected fragment")]
    [InlineData("https://user@license.vendor.example/portal/devices?token=" + PortalToken, "unexpected credentials")]
    public void Device_portal_links_must_match_host_path_and_token(string link, string? refusal)
    {
        if (refusal is null)
        {
            Assert.Equal(new Uri(link), DeviceManagementUriPolicy.RequireDevicePortalUri(link));
        }
        else
        {
            Assert.Contains(refusal, Assert.Throws<InvalidOperationException>(() => DeviceManagementUriPolicy.RequireDevicePortalUri(link)).Message);
        }
    }

    /// <summary>
    /// External links pass only over https, and only to one of three places. These are the support
    /// contact page with topic=support and nothing else, the device portal, or a download under the
    /// service's windows folder. /account is refused.
    /// </summary>
    [Theory]
    [InlineData("https://app.vendor.example/contact?topic=support", true)]
    [InlineData(Service + "/portal/devices?token=" + PortalToken, true)]
    [InlineData(Service + "/downloads/windows/DalnodexReleaseNotes-2.0.0.0.txt", true)]
    [InlineData("http://app.vendor.example/contact?topic=support", false)]
    [InlineData("https://app.vendor.example/contact?topic=billing", false)]
    [InlineData("https://app.vendor.example/contact?topic=support&file=report.docx", false)]
    [InlineData("https://elsewhere.example/contact?topic=support", false)]
    [InlineData(Service + "/account", false)]
    public void External_links_are_package_downloads_support_or_the_device_portal(string link, bool allowed)
    {
        var open = () => ExternalUriPolicy.RequireExternalUri(new Uri(link));

        if (allowed)
        {
            // An allowed link passes just by not throwing.
            open();
        }
        else
        {
            Assert.Throws<InvalidOperationException>(open);
        }
    }

    [Fact]
    public void Public_key_comes_from_a_packaged_file_and_the_environment_only_when_allowed()
    {
        using var files = new TestFiles();
        var keyPath = files.PathOf(LicenseServiceSettings.PackagedPublicKeyFileName);
        // The environment reader answers only for the public key variable.
        string? Environment(string name) => name == LicenseServiceSettings.PublicKeyEnvironmentVariable ? "env key" : null;

        // Without the development fallback the environment value is ignored, so with no packaged
        // file the result is null.
        Assert.Null(LicenseServiceSettings.GetPublicKeyPem(files.Directory, Environment));
        Assert.Equal("env key", LicenseServiceSettings.GetPublicKeyPem(files.Directory, Environment, allowDevelopmentEnvironmentFallback: true));
        // A packaged file holding only whitespace counts as no key.
        File.WriteAllText(keyPath, "  ");
        Assert.Null(LicenseServiceSettings.GetPublicKeyPem(files.Directory, Environment));
        File.WriteAllText(keyPath, "packaged key");
        // A packaged key wins over the environment, even when the fallback is allowed.
        Assert.Equal("packaged key", LicenseServiceSettings.GetPublicKeyPem(files.Directory, Environment, allowDevelopmentEnvironmentFallback: true));
        // The parameterless overload must give null in the test process.
        Assert.Null(LicenseServiceSettings.GetPublicKeyPem());
    }

    /// <summary>
    /// Backslashes are found both once and twice percent-encoded, and a .docx path segment counts
    /// as a document file name. A base64-like value counts as encoded data. Field names are matched
    /// on document or acronym whatever their case, and the activation URI is clean.
    /// </summary>
    [Theory]
    [InlineData("https://x.example/a?path=C:%5CUsers%5Cme", "local file path")]
    [InlineData("https://x.example/a?path=%255C%255Cserver%255Cshare", "local file path")]
    [InlineData("https://x.example/files/report.docx", "document filename")]
    [InlineData("https://x.example/a?id=QzpcVXNlcnNcbWVccmVwb3J0LmRvY3g", "encoded document-derived data")]
    [InlineData("https://x.example/a?sourceDocumentId=7", "field marker 'document'")]
    [InlineData("https://x.example/a?AcronymList=1", "field marker 'acronym'")]
    [InlineData("https://x.example/api/license/activations?seat=1", null)]
    public void Uri_inspector_finds_paths_file_names_encoded_names_and_forbidden_fields(string uri, string? violation)
    {
        var found = LicensingRequestPrivacyInspector.FindUriViolation(uri, "uri");

        if (violation is null)
        {
            Assert.Null(found);
        }
        else
        {
            Assert.Contains(violation, found);
        }
    }

    [Fact]
    public void Body_inspector_reads_json_names_and_values_and_skips_what_is_clean()
    {
        // This is base64 of a Windows path to a .pdf file, used as a JSON value.
        var encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes("C:\\data\\plan.pdf"));

        // Property names are searched in nested objects regardless of case, and values inside
        // arrays are checked. A body with no content type is still inspected.
        Assert.Contains("field marker 'filename'", LicensingRequestPrivacyInspector.FindBodyViolation("{\"meta\":{\"FileName\":\"x\"}}", "application/json", "body"));
        Assert.Contains("document filename", LicensingRequestPrivacyInspector.FindBodyViolation("{\"items\":[\"plan.pdf\"]}", "application/json", "body"));
        Assert.Contains("encoded document-derived data", LicensingRequestPrivacyInspector.FindBodyViolation($"{{\"blob\":\"{encodedName}\"}}", null, "body"));
        Assert.Null(LicensingRequestPrivacyInspector.FindBodyViolation("{\"email\":\"user@example.com\",\"count\":3}", "application/json", "body"));
        // Text that is not valid JSON yields no violation rather than an exception.
        Assert.Null(LicensingRequestPrivacyInspector.FindBodyViolation("{not json", "application/json", "body"));
    }
}
