/*
 * Hosts the main view model and holds off closing while its extraction or license operation still
 * runs. The first close attempt asks the view model to cancel both. If either cancellation was
 * requested, the close is cancelled and a flag is set. Property-change notifications then retry
 * the close once both running flags are false. On resume from suspend, the window refreshes the
 * license and then checks for updates. Every subscription is removed when the window closes.
 */
using System;
using System.Windows;
using Dalnodex.App.ViewModels;
using Microsoft.Win32;

namespace Dalnodex.App;

/// <summary>
/// Interaction logic for MainWindow.xaml.
/// </summary>
public partial class MainWindow : Window
{
    private bool closeRequestedAfterOperationCancellation;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        MainWindowViewModel viewModel = new();
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only a resume triggers work; other power mode changes are ignored.
        if (e.Mode != PowerModes.Resume || DataContext is not MainWindowViewModel viewModel) {
            return;
        }

        // The work runs on the window's dispatcher, and the license refresh finishes before the
        // update check begins.
        _ = Dispatcher.InvokeAsync(async () => {
            await viewModel.RefreshLicenseAfterResumeAsync();
            await viewModel.CheckForUpdatesAfterResumeAsync();
        });
    }

    /// <summary>
    /// Stops background operations where possible before the window closes.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The second close, queued by OnViewModelPropertyChanged, passes straight through instead
        // of cancelling again.
        if (closeRequestedAfterOperationCancellation)
        {
            return;
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            // The non-short-circuit | runs both cancellations even when the first returns true;
            // with || a running license operation would be left going.
            bool cancellationRequested = viewModel.CancelExtractionForShutdown()
                | viewModel.CancelLicenseOperationForShutdown();
            if (cancellationRequested)
            {
                closeRequestedAfterOperationCancellation = true;
                // Cancelling this close keeps the window open until both operations report they
                // have stopped.
                e.Cancel = true;
            }
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // If extraction stops while a license operation still runs, IsLicenseOperationRunning is
        // still true, so the close waits for that flag to clear too.
        if (closeRequestedAfterOperationCancellation
            && IsShutdownOperationProperty(e.PropertyName)
            && DataContext is MainWindowViewModel viewModel
            && !viewModel.IsExtractionRunning
            && !viewModel.IsLicenseOperationRunning)
        {
            // Close is queued, not called directly, so it runs after this notification returns.
            _ = Dispatcher.InvokeAsync(Close);
        }
    }

    private static bool IsShutdownOperationProperty(string? propertyName)
    {
        return string.Equals(propertyName, nameof(MainWindowViewModel.IsExtractionRunning), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(MainWindowViewModel.IsLicenseOperationRunning), StringComparison.Ordinal);
    }

    private void OnClosed(object? sender, System.EventArgs e)
    {
        // SystemEvents is static and holds the handler, so it must be detached or the closed
        // window stays referenced.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        Closing -= OnClosing;
        Closed -= OnClosed;
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
    }
}
