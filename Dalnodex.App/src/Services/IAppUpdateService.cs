/*
 * Declares the one update check, which the main window runs at startup and on request.
 */
namespace Dalnodex.App.Services;

public interface IAppUpdateService
{
    Task<AppUpdateStatus> CheckForUpdateAsync(CancellationToken cancellationToken);
}
