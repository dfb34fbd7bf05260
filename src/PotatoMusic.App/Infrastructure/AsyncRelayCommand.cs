/*
 * Wraps an async delegate as a WPF command that refuses re-entry: a running flag, set before the
 * await and cleared afterwards, disables bound controls through CanExecuteChanged.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PotatoMusic.App.Infrastructure;

/// <summary>Runs at most once at a time.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// False while a run is in flight; with no predicate, only that flag decides.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;

        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            // Sits in finally so the command re-enables even when the delegate throws.
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
