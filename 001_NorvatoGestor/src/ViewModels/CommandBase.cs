using System.Windows.Input;

namespace Norvato.Gestor.ViewModels;

public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return canExecute?.Invoke(parameter) ?? true;
    }

    public void Execute(object? parameter)
    {
        // Execute checks CanExecute again, so a direct call on a disabled command does nothing.
        if (CanExecute(parameter)) execute(parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    : ICommand
{
    private readonly Func<object?, Task> execute = execute;
    private readonly Func<object?, bool>? canExecute = canExecute;
    private bool isExecuting;

    /// <summary>
    /// Adapter for handlers that ignore the command parameter.
    /// </summary>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public event EventHandler? CanExecuteChanged;
    public bool IsExecuting => isExecuting;

    public bool CanExecute(object? parameter)
    {
        // While a run is pending, the command stays disabled even if canExecute would allow it.
        // This prevents double submission.
        return !isExecuting && (canExecute?.Invoke(parameter) ?? true);
    }

    public void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        // Fire-and-forget: exceptions thrown by execute are not observed here. The handlers catch
        // their own.
        _ = ExecuteAsync(parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task ExecuteAsync(object? parameter)
    {
        isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute(parameter);
        }
        finally
        {
            isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }
}
