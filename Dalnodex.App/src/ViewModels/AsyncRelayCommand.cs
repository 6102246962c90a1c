using System.Windows.Input;

namespace Dalnodex.App.ViewModels;

/// <summary>
/// Runs an asynchronous view-model action; the action itself reports its failures as messages.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> execute;

    public AsyncRelayCommand(Func<Task> execute)
    {
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public async void Execute(object? parameter) => await execute();
}
