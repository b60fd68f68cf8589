using System;
using System.Windows.Input;

namespace SelroNor.ViewModels;

/// <summary>A command over a plain action; <see cref="Refresh"/> tells the buttons to ask again whether it can run.</summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // Execute checks again, so a call that skips the button's enabled state still does nothing
        // when the command can't run.
        if (CanExecute(parameter)) execute();
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
