/*
 * Declares writing a licence diagnostics report from a snapshot to a chosen file.
 */
namespace Dalnodex.App.Services;

public interface ILicenseDiagnosticsService
{
    Task ExportAsync(string outputPath, LicenseDiagnosticsSnapshot snapshot, CancellationToken cancellationToken);
}
