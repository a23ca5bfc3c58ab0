/*
 * Adapts delegates to WPF's ICommand: RelayCommand runs a synchronous action, and
 * AsyncRelayCommand awaits a Task-returning one. Both forward CanExecuteChanged subscriptions to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own schedule or whenever
 * InvalidateRequerySuggested is called.
 */
using System.Windows.Input;

namespace AddonGateway.UI.Common;

/// <summary>
/// Standard synchronous ICommand implementation.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Wraps a parameterless action by ignoring whatever parameter the binding passes.
    /// </summary>
    public RelayCommand(Action execute)
        : this(_ => execute())
    {
    }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        // Without a predicate the command is always enabled.
        return _canExecute == null || _canExecute(parameter);
    }

    public void Execute(object? parameter)
    {
        _execute(parameter);
    }
}

/// <summary>
/// Standard asynchronous ICommand implementation.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// True from the start of a run until its finally block, so CanExecute reports false and a
    /// second invocation is refused meanwhile.
    /// </summary>
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute == null || _canExecute());
    }

    public async void Execute(object? parameter)
    {
        // Execute checks CanExecute itself because a caller may invoke it without asking first; a
        // run already in progress makes this return.
        if (!CanExecute(parameter)) return;

        try
        {
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            await _execute();
        }
        finally
        {
            // The finally clears the flag even when the awaited task faults, then asks WPF to
            // re-query so bound controls enable again.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
