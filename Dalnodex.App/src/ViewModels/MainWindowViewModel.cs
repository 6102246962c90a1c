/*
 * Backs the main window: it holds the extraction options, the result table, the licence state and
 * the update state, and turns UI commands into calls on the injected services. Extraction and
 * licence work each run through a guard that ignores a second concurrent run. Each keeps its
 * CancellationTokenSource in a field only while running, so the cancel command and the shutdown
 * members can reach it. Licence results enter only through ApplyLicenseStatus, which raises
 * notifications for the derived licence properties. IsExtractionBlocked, computed from that
 * status, gates ExtractAsync. The constructor starts LoadAsync without awaiting it, so the first
 * licence refresh and update check finish after construction.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Dalnodex.App.Services;
using Dalnodex.Core.Extraction;
using Dalnodex.Core.Licensing;
using Dalnodex.Infrastructure;

namespace Dalnodex.App.ViewModels;

/// <summary>
/// State and commands of the main window. Extraction runs only while the licence status allows
/// use; every failure ends in a message rather than an exception.
/// </summary>
public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private readonly IAppLicenseService licenseService;
    private readonly IAppUpdateService updateService;
    private readonly ILicenseDiagnosticsService diagnosticsService;
    private readonly IExtractionWorkflow extractionWorkflow;
    /// <summary>
    /// ExportAsync indexes this with the exact key taken from its own Keys, so the lookup does not
    /// depend on this dictionary's comparer.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IResultExporter> exporters;
    /// <summary>
    /// Non-null only while ExtractAsync runs; both CancelExtractionCommand and
    /// CancelExtractionForShutdown cancel through it.
    /// </summary>
    private CancellationTokenSource? extractionCancellation;
    /// <summary>
    /// Non-null only inside RunLicenseOperationAsync; CancelLicenseOperationForShutdown cancels
    /// through it.
    /// </summary>
    private CancellationTokenSource? licenseCancellation;
    /// <summary>
    /// Stays null until the first status is applied; until then the derived properties show
    /// "Checking" and extraction stays blocked.
    /// </summary>
    private LicenseStatus? licenseStatus;
    /// <summary>
    /// Assigned only after a successful extraction, so a later failed or cancelled run leaves the
    /// previous result exportable.
    /// </summary>
    private ExtractionResult? lastResult;
    /// <summary>
    /// Null before the first check and after a failed one, which makes IsUpdateAvailable false and
    /// the open-link commands report that no link exists.
    /// </summary>
    private AppUpdateStatus? updateStatus;
    /// <summary>
    /// Set by RequestActivationCodeCommand; ActivateWithCodeCommand refuses to run while it is
    /// null.
    /// </summary>
    private string? activationChallengeId;
    /// <summary>
    /// Flags value behind the eight category checkboxes; by default only the two-plus-capitals bit
    /// is set.
    /// </summary>
    private AcronymCategory categories = AcronymCategory.TwoPlusCapitalLetters;
    private AcronymSortMode sortMode = AcronymSortMode.Alphabetical;
    private PageReportingMode pageMode = PageReportingMode.FirstPage;
    private bool requireExactWordPageNumbers = true;
    private bool isExtractionRunning;
    private bool isLicenseOperationRunning;
    private string documentPath = string.Empty;
    private string definitionWorkbookPath = string.Empty;
    private string exportPath = string.Empty;
    private string diagnosticsReportPath = string.Empty;
    private string email = string.Empty;
    private string activationCode = string.Empty;
    private string extractionMessage = string.Empty;
    private string licenseMessage = string.Empty;
    private string updateStatusText = string.Empty;

    /// <summary>
    /// Builds the production services; the second constructor lets other code inject its own.
    /// </summary>
    public MainWindowViewModel()
        : this(
            AppLicenseService.CreateDefault(),
            AppUpdateService.CreateDefault(),
            new LicenseDiagnosticsService(),
            ModernDalnodexServices.CreateExtractionWorkflow(),
            ModernDalnodexServices.CreateExporters())
    {
    }

    public MainWindowViewModel(
        IAppLicenseService licenseService,
        IAppUpdateService updateService,
        ILicenseDiagnosticsService diagnosticsService,
        IExtractionWorkflow extractionWorkflow,
        IReadOnlyDictionary<string, IResultExporter> exporters)
    {
        this.licenseService = licenseService;
        this.updateService = updateService;
        this.diagnosticsService = diagnosticsService;
        this.extractionWorkflow = extractionWorkflow;
        this.exporters = exporters;

        ExtractCommand = new AsyncRelayCommand(ExtractAsync);
        // Cancels only if an extraction is running; when none is, the field is null and the call
        // does nothing.
        CancelExtractionCommand = new AsyncRelayCommand(() =>
        {
            extractionCancellation?.Cancel();
            return Task.CompletedTask;
        });
        // One command per exporter. Keys that differ only in letter case would make ToDictionary
        // throw here, because its comparer ignores case.
        ExportCommands = exporters.Keys.ToDictionary(
            format => format,
            format => (ICommand)new AsyncRelayCommand(() => ExportAsync(format)),
            StringComparer.OrdinalIgnoreCase);
        ActivateCommand = LicenseCommand(async token =>
            ApplyLicenseStatus(await licenseService.ActivateAsync(Email, token)));
        RequestActivationCodeCommand = LicenseCommand(async token =>
        {
            var challenge = await licenseService.RequestActivationCodeAsync(Email, token);
            // The id is stored before the message is shown, so the code can be entered right away;
            // the expiry is shown in local time using the short "g" format.
            activationChallengeId = challenge.ChallengeId;
            LicenseMessage = $"An activation code was sent to the account email. Enter it before {challenge.ExpiresAtUtc.ToLocalTime():g}.";
        });
        ActivateWithCodeCommand = LicenseCommand(async token =>
        {
            // This throw ends in LicenseMessage through RunLicenseOperationAsync, not in the UI.
            var challengeId = activationChallengeId
                ?? throw new InvalidOperationException("Request an activation code first.");
            // The typed code is trimmed, so stray spaces from copying do not reach the service.
            ApplyLicenseStatus(await licenseService.ActivateWithCodeAsync(challengeId, ActivationCode.Trim(), token));
        });
        RefreshLicenseCommand = LicenseCommand(async token =>
            ApplyLicenseStatus(await licenseService.RefreshAsync(token)));
        ListDevicesCommand = LicenseCommand(async token =>
        {
            var devices = await licenseService.GetRegisteredDevicesAsync(token);
            // The list is replaced only after the fetch succeeds; on failure the previous entries
            // stay.
            RegisteredDevices.Clear();
            foreach (var device in devices)
            {
                RegisteredDevices.Add(RegisteredDeviceViewModel.FromDevice(device));
            }
        });
        OpenDevicePortalCommand = LicenseCommand(async token =>
            OpenExternalUri(await licenseService.CreateDevicePortalUriAsync(token)));
        RequestDeviceTransferLinkCommand = LicenseCommand(async token =>
        {
            await licenseService.RequestDeviceTransferLinkAsync(Email, token);
            LicenseMessage = "A device-transfer link was sent to the account email.";
        });
        DeactivateCommand = LicenseCommand(async token =>
        {
            await licenseService.DeactivateCurrentDeviceAsync(token);
            // After deactivation the device list is emptied and a fresh status is applied, so
            // IsExtractionBlocked reflects the change.
            RegisteredDevices.Clear();
            ApplyLicenseStatus(await licenseService.GetStatusAsync(token));
        });
        // Running through the licence guard means the support link is ignored while another
        // licence operation runs, and a policy rejection becomes LicenseMessage.
        OpenSupportCommand = LicenseCommand(_ =>
        {
            OpenExternalUri(licenseService.SupportUri);
            return Task.CompletedTask;
        });
        // As a licence operation, the diagnostics export can be cancelled at shutdown, and its
        // failures land in LicenseMessage.
        ExportDiagnosticsCommand = LicenseCommand(ExportDiagnosticsAsync);
        // Reuses the startup check; unlike licence operations it has no guard against overlapping
        // runs.
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAfterResumeAsync);
        // The lambda reads updateStatus each time it executes, so it always uses the latest check.
        OpenUpdateCommand = new AsyncRelayCommand(() => OpenUpdateUriAsync(updateStatus?.ActionUri));
        OpenReleaseNotesCommand = new AsyncRelayCommand(() => OpenUpdateUriAsync(updateStatus?.ReleaseNotesUri));

        // The task is discarded; the licence step catches its failures in RunLicenseOperationAsync
        // and the update step in its own catch.
        _ = LoadAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand ExtractCommand { get; }

    public ICommand CancelExtractionCommand { get; }

    /// <summary>
    /// One command per exporter, under the exporter's own format ("csv", "docx").
    /// </summary>
    public IReadOnlyDictionary<string, ICommand> ExportCommands { get; }

    public ICommand ActivateCommand { get; }

    public ICommand RequestActivationCodeCommand { get; }

    public ICommand ActivateWithCodeCommand { get; }

    public ICommand RefreshLicenseCommand { get; }

    public ICommand ListDevicesCommand { get; }

    public ICommand OpenDevicePortalCommand { get; }

    public ICommand RequestDeviceTransferLinkCommand { get; }

    public ICommand DeactivateCommand { get; }

    public ICommand OpenSupportCommand { get; }

    public ICommand ExportDiagnosticsCommand { get; }

    public ICommand CheckForUpdatesCommand { get; }

    public ICommand OpenUpdateCommand { get; }

    public ICommand OpenReleaseNotesCommand { get; }

    public ObservableCollection<ResultRowViewModel> Rows { get; } = [];

    public ObservableCollection<string> Warnings { get; } = [];

    public ObservableCollection<RegisteredDeviceViewModel> RegisteredDevices { get; } = [];

    public IReadOnlyList<AcronymSortMode> SortModes { get; } = Enum.GetValues<AcronymSortMode>();

    public IReadOnlyList<PageReportingMode> PageModes { get; } = Enum.GetValues<PageReportingMode>();

    /// <summary>
    /// Each settable property goes through Set, which notifies only on an actual change.
    /// </summary>
    public string DocumentPath { get => documentPath; set => Set(ref documentPath, value); }

    /// <summary>
    /// Blank means no definitions workbook.
    /// </summary>
    public string DefinitionWorkbookPath { get => definitionWorkbookPath; set => Set(ref definitionWorkbookPath, value); }

    public string ExportPath { get => exportPath; set => Set(ref exportPath, value); }

    public string DiagnosticsReportPath { get => diagnosticsReportPath; set => Set(ref diagnosticsReportPath, value); }

    public string Email { get => email; set => Set(ref email, value); }

    public string ActivationCode { get => activationCode; set => Set(ref activationCode, value); }

    public AcronymSortMode SortMode { get => sortMode; set => Set(ref sortMode, value); }

    public PageReportingMode PageMode { get => pageMode; set => Set(ref pageMode, value); }

    public bool RequireExactWordPageNumbers { get => requireExactWordPageNumbers; set => Set(ref requireExactWordPageNumbers, value); }

    /// <summary>
    /// Each category property reads or writes one bit of categories; SetCategory gets the
    /// property's own name through CallerMemberName for the notification.
    /// </summary>
    public bool TwoPlusCapitalLetters { get => HasCategory(AcronymCategory.TwoPlusCapitalLetters); set => SetCategory(AcronymCategory.TwoPlusCapitalLetters, value); }

    public bool ThreePlusCapitalLetters { get => HasCategory(AcronymCategory.ThreePlusCapitalLetters); set => SetCategory(AcronymCategory.ThreePlusCapitalLetters, value); }

    public bool LowercaseLetters { get => HasCategory(AcronymCategory.LowercaseLetters); set => SetCategory(AcronymCategory.LowercaseLetters, value); }

    public bool Numbers { get => HasCategory(AcronymCategory.Numbers); set => SetCategory(AcronymCategory.Numbers, value); }

    public bool Dashes { get => HasCategory(AcronymCategory.Dashes); set => SetCategory(AcronymCategory.Dashes, value); }

    public bool Slashes { get => HasCategory(AcronymCategory.Slashes); set => SetCategory(AcronymCategory.Slashes, value); }

    public bool Ampersands { get => HasCategory(AcronymCategory.Ampersands); set => SetCategory(AcronymCategory.Ampersands, value); }

    public bool Periods { get => HasCategory(AcronymCategory.Periods); set => SetCategory(AcronymCategory.Periods, value); }

    /// <summary>
    /// Only the guarded runners change these, first to true and then back to false in their finally
    /// blocks.
    /// </summary>
    public bool IsExtractionRunning { get => isExtractionRunning; private set => Set(ref isExtractionRunning, value); }

    public bool IsLicenseOperationRunning { get => isLicenseOperationRunning; private set => Set(ref isLicenseOperationRunning, value); }

    public string ExtractionMessage { get => extractionMessage; private set => Set(ref extractionMessage, value); }

    public string LicenseMessage { get => licenseMessage; private set => Set(ref licenseMessage, value); }

    public string UpdateStatusText { get => updateStatusText; private set => Set(ref updateStatusText, value); }

    public bool IsUpdateAvailable => updateStatus?.IsUpdateAvailable == true;

    /// <summary>
    /// Shows "Checking" until a status has been applied.
    /// </summary>
    public string LicenseStateText => licenseStatus?.State.ToString() ?? "Checking";

    /// <summary>
    /// Shows the expiry in local time, or "No lease" when there is no status or the status has no
    /// expiry.
    /// </summary>
    public string LicenseExpiryText => licenseStatus?.ExpiresAtUtc?.ToLocalTime().ToString("g") ?? "No lease";

    public string LicenseNextStepText => licenseStatus?.Message ?? "Checking the licence.";

    /// <summary>
    /// Because of the comparison with "!= true", a null status counts as blocked, exactly like
    /// AllowsOfflineUse being false.
    /// </summary>
    public bool IsExtractionBlocked => licenseStatus?.AllowsOfflineUse != true;

    /// <summary>
    /// A null status also counts, since null differs from Active.
    /// </summary>
    public bool LicenseRequiresAttention => licenseStatus?.State != LicenseState.Active;

    /// <summary>
    /// Cancels a running extraction and reports whether one was running.
    /// </summary>
    public bool CancelExtractionForShutdown() => Cancel(extractionCancellation, IsExtractionRunning);

    /// <summary>
    /// Same contract as CancelExtractionForShutdown, applied to licence operations.
    /// </summary>
    public bool CancelLicenseOperationForShutdown() => Cancel(licenseCancellation, IsLicenseOperationRunning);

    /// <summary>
    /// Uses RefreshIfDueAsync rather than a forced refresh; it is skipped when another licence
    /// operation is already running.
    /// </summary>
    public Task RefreshLicenseAfterResumeAsync() => RunLicenseOperationAsync(async token =>
        ApplyLicenseStatus(await licenseService.RefreshIfDueAsync(token)));

    public async Task CheckForUpdatesAfterResumeAsync()
    {
        try
        {
            // CancellationToken.None means neither shutdown member can stop this check.
            updateStatus = await updateService.CheckForUpdateAsync(CancellationToken.None);
            UpdateStatusText = updateStatus.IsUpdateAvailable
                ? $"Dalnodex {updateStatus.LatestVersion} is available; this is {updateStatus.CurrentVersion}."
                : $"Dalnodex {updateStatus.CurrentVersion} is up to date."
                    + (updateStatus.LatestVersion is null ? string.Empty : $" Latest published: {updateStatus.LatestVersion}.");
        }
        catch (Exception exception)
        {
            // Clearing the status keeps stale links from being offered after a failed check.
            updateStatus = null;
            UpdateStatusText = "The update check failed: " + exception.Message;
        }

        // IsUpdateAvailable is derived from updateStatus, so it is raised by hand on both paths.
        OnPropertyChanged(nameof(IsUpdateAvailable));
    }

    private async Task LoadAsync()
    {
        // The licence refresh finishes before the update check starts; the two never overlap here.
        await RefreshLicenseAfterResumeAsync();
        await CheckForUpdatesAfterResumeAsync();
    }

    private async Task ExtractAsync()
    {
        // A second click during a run is ignored without a message.
        if (IsExtractionRunning)
        {
            return;
        }

        if (IsExtractionBlocked)
        {
            // The licence next-step text becomes the extraction message, so the user sees what to
            // do about the licence.
            ExtractionMessage = LicenseNextStepText;
            return;
        }

        if (string.IsNullOrWhiteSpace(DocumentPath))
        {
            ExtractionMessage = "Choose a document to extract acronyms from.";
            return;
        }

        // None results when every category checkbox is cleared.
        if (categories == AcronymCategory.None)
        {
            ExtractionMessage = "Choose at least one acronym category.";
            return;
        }

        // Paths are trimmed here; a blank workbook path stays empty, which means no workbook.
        var request = new ExtractionRequest(
            DocumentPath.Trim(),
            DefinitionWorkbookPath.Trim(),
            categories,
            SortMode,
            PageMode,
            RequireExactWordPageNumbers);
        // The using declaration disposes the source when the method exits. The finally block has
        // already cleared the field by then, so the cancel paths see null instead of a disposed
        // source.
        using var cancellation = new CancellationTokenSource();
        extractionCancellation = cancellation;
        IsExtractionRunning = true;
        ExtractionMessage = "Extracting acronyms...";
        try
        {
            // Rows, Warnings and lastResult change only after this await succeeds; on cancellation
            // or failure the previous table stays on screen.
            var result = await extractionWorkflow.ExtractAsync(request, cancellation.Token);
            lastResult = result;
            Rows.Clear();
            foreach (var row in result.Rows)
            {
                Rows.Add(ResultRowViewModel.FromResult(row));
            }

            Warnings.Clear();
            foreach (var warning in result.Warnings)
            {
                Warnings.Add(warning);
            }

            ExtractionMessage = $"{result.Rows.Count} acronyms found.";
        }
        catch (OperationCanceledException)
        {
            ExtractionMessage = "Extraction was cancelled.";
        }
        catch (Exception exception)
        {
            ExtractionMessage = exception.Message;
        }
        finally
        {
            extractionCancellation = null;
            IsExtractionRunning = false;
        }
    }

    /// <summary>
    /// Export requires a successful extraction and an output path. It runs with
    /// CancellationToken.None, so neither cancel path stops it.
    /// </summary>
    private async Task ExportAsync(string format)
    {
        if (lastResult is null)
        {
            ExtractionMessage = "Extract acronyms before exporting.";
            return;
        }

        if (string.IsNullOrWhiteSpace(ExportPath))
        {
            ExtractionMessage = "Choose an output file.";
            return;
        }

        try
        {
            await exporters[format].ExportAsync(lastResult, ExportPath.Trim(), CancellationToken.None);
            ExtractionMessage = $"The result table was exported as {format}.";
        }
        catch (Exception exception)
        {
            ExtractionMessage = exception.Message;
        }
    }

    private async Task ExportDiagnosticsAsync(CancellationToken cancellationToken)
    {
        // It throws instead of setting a message because RunLicenseOperationAsync turns the
        // exception into LicenseMessage.
        if (string.IsNullOrWhiteSpace(DiagnosticsReportPath))
        {
            throw new InvalidOperationException("Choose a file for the diagnostics report.");
        }

        // The cached status is preferred. A status fetched here is only written into the report
        // and is not applied to the view.
        var status = licenseStatus ?? await licenseService.GetStatusAsync(cancellationToken);
        // The text fields come from the view-model properties, so with no cached status they read
        // "Checking" while the fetched status travels separately. The allowed-use flag is the
        // negation of IsExtractionBlocked.
        await diagnosticsService.ExportAsync(
            DiagnosticsReportPath.Trim(),
            new LicenseDiagnosticsSnapshot(
                licenseService.ServiceBaseUri,
                licenseService.IsConfigured,
                LicenseStateText,
                LicenseExpiryText,
                LicenseNextStepText,
                !IsExtractionBlocked,
                LicenseRequiresAttention,
                RegisteredDevices.Count,
                status,
                licenseService.SupportUri),
            cancellationToken);
        LicenseMessage = "The licence diagnostics report was saved.";
    }

    /// <summary>
    /// Both a missing link and a link rejected by the policy end up as UpdateStatusText.
    /// </summary>
    private Task OpenUpdateUriAsync(Uri? uri)
    {
        try
        {
            OpenExternalUri(uri ?? throw new InvalidOperationException("No update link is available."));
        }
        catch (Exception exception)
        {
            UpdateStatusText = exception.Message;
        }

        return Task.CompletedTask;
    }

    private AsyncRelayCommand LicenseCommand(Func<CancellationToken, Task> operation) =>
        new(() => RunLicenseOperationAsync(operation));

    /// <summary>
    /// One licence operation at a time; a call made while one runs returns at once without running
    /// the operation.
    /// </summary>
    private async Task RunLicenseOperationAsync(Func<CancellationToken, Task> operation)
    {
        if (IsLicenseOperationRunning)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        licenseCancellation = cancellation;
        IsLicenseOperationRunning = true;
        // The previous message is cleared first, so a successful operation that sets no message
        // leaves the field empty.
        LicenseMessage = string.Empty;
        try
        {
            await operation(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            LicenseMessage = "The licence operation was cancelled.";
        }
        catch (Exception exception)
        {
            LicenseMessage = exception.Message;
        }
        finally
        {
            // The field is cleared before the using declaration disposes the source, just as in
            // ExtractAsync.
            licenseCancellation = null;
            IsLicenseOperationRunning = false;
        }
    }

    private void ApplyLicenseStatus(LicenseStatus status)
    {
        // All five licence-derived properties read this field, so each is notified; nothing else
        // changes licenseStatus.
        licenseStatus = status;
        OnPropertyChanged(nameof(LicenseStateText));
        OnPropertyChanged(nameof(LicenseExpiryText));
        OnPropertyChanged(nameof(LicenseNextStepText));
        OnPropertyChanged(nameof(IsExtractionBlocked));
        OnPropertyChanged(nameof(LicenseRequiresAttention));
    }

    /// <summary>
    /// Every link passes ExternalUriPolicy before the shell opens it.
    /// </summary>
    private static void OpenExternalUri(Uri uri)
    {
        // If the policy check throws, the shell is never asked to open the link.
        ExternalUriPolicy.RequireExternalUri(uri);
        // With shell execution Process.Start can return null, hence the null-conditional Dispose
        // of the handle.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    private static bool Cancel(CancellationTokenSource? cancellation, bool isRunning)
    {
        // The result reflects the running flag, not whether a token source was found to cancel.
        if (!isRunning)
        {
            return false;
        }

        cancellation?.Cancel();
        return true;
    }

    private bool HasCategory(AcronymCategory category) => categories.HasFlag(category);

    private void SetCategory(AcronymCategory category, bool selected, [CallerMemberName] string? propertyName = null)
    {
        // For example, with only TwoPlusCapitalLetters set, checking Numbers gives
        // TwoPlusCapitalLetters|Numbers; unchecking TwoPlusCapitalLetters then leaves only
        // Numbers.
        var updated = selected ? categories | category : categories & ~category;
        if (updated != categories)
        {
            categories = updated;
            // Only the toggled property is notified, because each checkbox maps to its own bit.
            OnPropertyChanged(propertyName);
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            OnPropertyChanged(propertyName);
        }
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
