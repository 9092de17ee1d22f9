/*
 * Two ICommand types that wrap delegates: CanExecute asks the optional predicate, treating a
 * missing one as always enabled, and Execute re-checks it before running the action. The generic
 * form converts the command parameter to T before passing it to either delegate.
 */
using System.Windows.Input;

namespace InRef.Foundation;

/// <summary>A command that runs an action, enabled while the optional predicate allows it.</summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // A null action is rejected here, so Execute never meets one.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Raised only by RaiseCanExecuteChanged; nothing here hooks CommandManager.RequerySuggested,
    /// so owners must call it whenever the predicate's inputs change.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // A disabled command ignores Execute rather than throwing.
        if (CanExecute(parameter)) _execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command whose action and predicate take the command parameter as a <typeparamref name="T"/>.</summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(Convert(parameter));
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A parameter that is not a T becomes default: a RelayCommand&lt;int&gt; given the string "3"
    /// receives 0, and a reference type receives null.
    /// </summary>
    private static T? Convert(object? parameter) => parameter is T value ? value : default;
}
