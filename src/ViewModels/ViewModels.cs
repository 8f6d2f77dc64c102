/*
 * ICommand implementations wrap delegates for binding, and small records pair a value with a
 * display label for combo boxes. Both commands count as executable when no predicate is given.
 * They raise CanExecuteChanged only through RaiseCanExecuteChanged, which AsyncRelayCommand also
 * calls around each run.
 */
using System.Windows.Input;
using AudioFinish.Models;
namespace AudioFinish.ViewModels;

/// <summary>Synchronous command.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;
    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) { _execute = execute; _canExecute = canExecute; }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Asynchronous command that ignores further executions while one is running.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    /// <summary>
    /// True while a task runs, during which CanExecute returns false, so repeated clicks are
    /// ignored.
    /// </summary>
    private bool _executing;

    public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_executing && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        // Checked again here because Execute can be called directly, not only by a control that
        // consulted CanExecute first.
        if (!CanExecute(parameter)) return;
        _executing = true;
        // Raised so bound controls disable themselves while the task runs.
        RaiseCanExecuteChanged();
        // The finally block resets the flag even when the task throws. The exception then surfaces
        // from this async void method.
        try { await _execute(parameter); }
        finally { _executing = false; RaiseCanExecuteChanged(); }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>ComboBox value with a UI-language label.</summary>
public sealed record DisplayOption<T>(T Value, string DisplayName);
/// <summary>Interface language option.</summary>
public sealed record LanguageOption(string Code, string DisplayName);
/// <summary>Delivery profile option with its display name.</summary>
public sealed record ProfileOption(DeliveryProfile Profile, string DisplayName);
