/*
 * ICommand that wraps a delegate and an optional condition. Refresh raises CanExecuteChanged so
 * that bound controls query CanExecute again.
 */
using System.Windows.Input;

namespace PandaDownloader.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // The command parameter is dropped for this parameterless action.
        this.execute = _ => execute();
        this.canExecute = canExecute;
    }

    /// <summary>
    /// This overload sets no condition, so CanExecute always returns true.
    /// </summary>
    public RelayCommand(Action<object?> execute)
    {
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute(parameter);

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
