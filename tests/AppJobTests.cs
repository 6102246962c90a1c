/*
 * Exercises the app layer end to end. The tests cover the licence service in its unconfigured
 * default build, the view model's licence gate and shutdown cancellation, the packaged licensing
 * and Office self-tests, update-manifest handling through a stubbed HTTP handler, and the
 * diagnostics report's hashing of personal data. Update checks use a handler that returns fixed
 * responses, so nothing goes to the network. Files are created under a TestFiles instance owned by
 * the test class, which xUnit disposes after each test.
 */
using System.Net;
using System.Text.Json;
using Dalnodex.App.Services;
using Dalnodex.App.ViewModels;
using Dalnodex.Core.Licensing;
using Dalnodex.Infrastructure;

namespace Dalnodex.Tests;

public sealed class AppJobTests : IDisposable
{
    /// <summary>
    /// Supplies the paths and documents for each test; Dispose removes them.
    /// </summary>
    private readonly TestFiles files = new();

    public void Dispose() => files.Dispose();

    [Fact]
    public async Task Default_licence_service_reports_the_unconfigured_build_and_allows_nothing()
    {
        var service = AppLicenseService.CreateDefault();

        var status = await service.GetStatusAsync(CancellationToken.None);

        Assert.False(service.IsConfigured);
        // With no configuration the service still answers status calls, but it reports a grace
        // period that needs machine activation and allows no offline use.
        Assert.Equal(LicenseState.GracePeriod, status.State);
        Assert.Equal(LicenseStatusReason.MachineActivationRequired, status.Reason);
        Assert.False(status.AllowsOfflineUse);
        Assert.False((await service.ActivateAsync("user@example.com", CancellationToken.None)).AllowsOfflineUse);
        Assert.Empty(await service.GetRegisteredDevicesAsync(CancellationToken.None));
        // Operations that need the licence server throw InvalidOperationException instead of
        // answering.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RequestActivationCodeAsync("user@example.com", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateDevicePortalUriAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RequestDeviceTransferLinkAsync("user@example.com", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeactivateCurrentDeviceAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Main_window_reports_the_unconfigured_build_and_refuses_extraction()
    {
        var viewModel = new MainWindowViewModel();
        // The test awaits a licence refresh itself before running the extraction command.
        await viewModel.RefreshLicenseAfterResumeAsync();
        viewModel.DocumentPath = files.Docx("input.docx", "NASA");
        viewModel.RequireExactWordPageNumbers = false;

        // ExtractAsync reaches the licence gate before any await, so the message is already set
        // when Execute returns.
        viewModel.ExtractCommand.Execute(null);

        Assert.Equal(nameof(LicenseState.GracePeriod), viewModel.LicenseStateText);
        Assert.True(viewModel.IsExtractionBlocked);
        Assert.Contains("License validation key is missing", viewModel.ExtractionMessage);
        // The blocked extraction shows exactly the licence next-step text.
        Assert.Equal(viewModel.LicenseNextStepText, viewModel.ExtractionMessage);
        Assert.Empty(viewModel.Rows);
    }

    [Fact]
    public async Task Shutdown_members_report_and_cancel_a_running_licence_operation()
    {
        // The diagnostics stub never finishes on its own, which keeps the licence operation
        // running until it is cancelled.
        var viewModel = new MainWindowViewModel(
            AppLicenseService.CreateDefault(),
            UpdateService(_ => new HttpResponseMessage(HttpStatusCode.NotFound)),
            new WaitingDiagnostics(),
            ModernDalnodexServices.CreateExtractionWorkflow(),
            ModernDalnodexServices.CreateExporters());
        var changed = new List<string?>();
        // Records every property notification, so the start and end of the operation can be
        // counted.
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        viewModel.DiagnosticsReportPath = files.PathOf("report.md");

        // The command stays pending inside the stub, so IsLicenseOperationRunning is already true
        // when the next line checks it.
        viewModel.ExportDiagnosticsCommand.Execute(null);

        Assert.True(viewModel.IsLicenseOperationRunning);
        // No extraction is running, so the extraction shutdown member reports false.
        Assert.False(viewModel.CancelExtractionForShutdown());
        Assert.True(viewModel.CancelLicenseOperationForShutdown());
        // Polls for at most 500 × 10 ms, or 5 seconds, for the cancelled operation to leave its
        // finally block.
        for (var wait = 0; wait < 500 && viewModel.IsLicenseOperationRunning; wait++)
        {
            await Task.Delay(10);
        }

        Assert.False(viewModel.IsLicenseOperationRunning);
        // Exactly two notifications: one when the flag becomes true and one when the finally block
        // resets it.
        Assert.Equal(2, changed.Count(name => name == nameof(MainWindowViewModel.IsLicenseOperationRunning)));
        Assert.Equal("The licence operation was cancelled.", viewModel.LicenseMessage);
        // With no operation running, the licence shutdown member now reports false.
        Assert.False(viewModel.CancelLicenseOperationForShutdown());
    }

    [Fact]
    public async Task Licensing_self_test_reports_the_unconfigured_service_and_refuses_unknown_actions()
    {
        var report = files.PathOf("licensing/report.md");

        var exitCode = await PackagedLicensingSelfTest.RunAsync(
            [PackagedLicensingSelfTest.CommandSwitch, "--license-self-test-action", "Status", "--license-self-test-report", report],
            CancellationToken.None);

        // Exit code 1 together with a report that records the unconfigured service and a failed
        // self-test; an unknown action name throws ArgumentException instead of writing a report.
        Assert.Equal(1, exitCode);
        var text = File.ReadAllText(report);
        Assert.Contains("- License service configured: False", text);
        Assert.Contains("- License state: GracePeriod", text);
        Assert.Contains("- License self-test succeeded: False", text);
        await Assert.ThrowsAsync<ArgumentException>(() => PackagedLicensingSelfTest.RunAsync(
            [PackagedLicensingSelfTest.CommandSwitch, "--license-self-test-action", "Bogus", "--license-self-test-report", report],
            CancellationToken.None));
    }

    [Fact]
    public async Task Office_automation_self_test_fails_with_the_error_type_without_word()
    {
        var report = files.PathOf("office.md");

        var exitCode = await PackagedOfficeAutomationSelfTest.RunAsync(
            [PackagedOfficeAutomationSelfTest.CommandSwitch, PackagedOfficeAutomationSelfTest.ReportPathSwitch, report],
            CancellationToken.None);

        // The Word automation self-test exits with 1 and writes the exception type into its
        // report.
        Assert.Equal(1, exitCode);
        var text = File.ReadAllText(report);
        Assert.Contains("- Error type: InvalidOperationException", text);
        Assert.Contains("- Word automation self-test succeeded: False", text);
    }

    private static AppUpdateService UpdateService(Func<HttpRequestMessage, HttpResponseMessage> respond) =>
        new(new HttpClient(new StubHandler(respond)), new Version(1, 0, 0, 0), LicenseServiceSettings.UpdateManifestUri, preferAppInstaller: false);

    [Fact]
    public async Task Update_check_offers_an_allowed_link_reports_nothing_published_and_refuses_other_links()
    {
        const string Downloads = "https://license.vendor.example/downloads/windows/";
        var manifest = JsonSerializer.Serialize(new
        {
            latestVersion = "2.0.0.0",
            installerUrl = Downloads + "DalnodexSetup-2.0.0.0-win-x64.exe",
            releaseNotesUrl = Downloads + "DalnodexReleaseNotes-2.0.0.0.txt"
        });

        var available = await UpdateService(_ => StubHandler.Json(manifest)).CheckForUpdateAsync(CancellationToken.None);
        // A 404 from the manifest URL means nothing is published: no update is offered and
        // LatestVersion is null.
        var nothing = await UpdateService(_ => new HttpResponseMessage(HttpStatusCode.NotFound)).CheckForUpdateAsync(CancellationToken.None);

        Assert.True(available.IsUpdateAvailable);
        Assert.Equal(new Uri(Downloads + "DalnodexSetup-2.0.0.0-win-x64.exe"), available.ActionUri);
        Assert.NotNull(available.ReleaseNotesUri);
        Assert.False(nothing.IsUpdateAvailable);
        Assert.Null(nothing.LatestVersion);
        // The same manifest with its links moved to another host makes the check throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateService(_ => StubHandler.Json(manifest.Replace("license.vendor.example", "downloads.other.example")))
                .CheckForUpdateAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Diagnostics_report_has_its_sections_and_shows_email_and_paths_only_as_hashes()
    {
        var leasePath = files.PathOf("license.json");
        var now = DateTimeOffset.UtcNow;
        var lease = new LicenseLease("someone@example.com", "machine-1", "seat-1", ["dalnodex.desktop"], now, now.AddDays(14), now, "RS256", "key", "c2ln");
        // The lease is stored with the web JSON defaults next to the service under test; the trust
        // file is never created.
        File.WriteAllText(leasePath, JsonSerializer.Serialize(lease, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var status = new LicenseStatus(LicenseState.Active, lease.ExpiresAtUtc, "License active.", LicenseStatusReason.LicenseActive);
        var report = files.PathOf("diagnostics.md");

        // The report must show the lease file as present and the missing trust file as a warning.
        await new LicenseDiagnosticsService(leasePath, files.PathOf("license.trust.json")).ExportAsync(
            report,
            new LicenseDiagnosticsSnapshot(LicenseServiceSettings.ServiceBaseUri, true, "Active", "soon", @"Open C:\Users\me\secret.docx", true, false, 1, status),
            CancellationToken.None);

        var text = File.ReadAllText(report);
        Assert.Contains("## Current App State", text);
        Assert.Contains("## Local Files", text);
        Assert.Contains("## Policy Status", text);
        Assert.Contains("- PASS: license lease file - present", text);
        Assert.Contains("- WARN: license trust file - missing", text);
        // The customer id and the next step appear only as SHA256 hashes, and neither the raw
        // email nor the file name leaks into the report.
        Assert.Contains("customer id SHA256 ", text);
        Assert.Contains("- Next step: suppressed; SHA256 ", text);
        Assert.DoesNotContain("someone@example.com", text);
        Assert.DoesNotContain("secret.docx", text);
    }

    /// <summary>
    /// Completes only when its token is cancelled, which produces the operation-cancelled message
    /// that the shutdown test checks.
    /// </summary>
    private sealed class WaitingDiagnostics : ILicenseDiagnosticsService
    {
        public Task ExportAsync(string outputPath, LicenseDiagnosticsSnapshot snapshot, CancellationToken cancellationToken) =>
            Task.Delay(Timeout.Infinite, cancellationToken);
    }
}
