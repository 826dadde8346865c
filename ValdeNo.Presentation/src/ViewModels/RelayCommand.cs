/*
 * Adapts delegates to ICommand for bindings. The parameterless overloads wrap their delegates to
 * ignore the command parameter. They then chain to the main constructor.
 */
using System.Windows.Input;

namespace ValdeNo.Presentation.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action execute)
        : this(_ => execute(), null)
    {
        // The chained lambda only captures execute without calling it, so this check still throws
        // before any use.
        ArgumentNullException.ThrowIfNull(execute);
    }

    public RelayCommand(Action execute, Func<bool> canExecute)
        : this(_ => execute(), _ => canExecute())
    {
        ArgumentNullException.ThrowIfNull(execute);
        ArgumentNullException.ThrowIfNull(canExecute);
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>
    /// Nothing raises CanExecuteChanged automatically, so callers invoke this after any state read
    /// by the predicate changes.
    /// </summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
