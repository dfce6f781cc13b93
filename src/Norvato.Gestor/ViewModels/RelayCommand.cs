/*
 * Wraps delegates as ICommand objects, one synchronous and one task-based. Both re-check
 * CanExecute inside Execute, and neither notices on its own when its predicate's inputs change, so
 * owners call RaiseCanExecuteChanged. The async command also refuses new runs while one is in
 * flight, raising CanExecuteChanged as a run starts and ends.
 */
using System.Windows.Input;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Implementação genérica de <see cref="ICommand"/> para vincular ações simples
/// aos botões da interface sem delegar comportamento indevido ao code-behind.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<object?, bool>? canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            execute(parameter);
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Implementação assíncrona de comando que impede novas execuções enquanto
/// uma operação estiver em andamento.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> execute;
    private readonly Func<object?, bool>? canExecute;
    private bool isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool IsExecuting => isExecuting;

    public bool CanExecute(object? parameter) => !isExecuting && (canExecute?.Invoke(parameter) ?? true);

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            _ = ExecuteAsync(parameter);
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private async Task ExecuteAsync(object? parameter)
    {
        // Set before the first await, so a second Execute during the run sees CanExecute false.
        isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute(parameter);
        }
        finally
        {
            // Runs even when the delegate throws, so the command is re-enabled afterward.
            isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }
}
