using System;
using System.Windows.Input;

namespace AlsaFen.App.Infrastructure;

/// <summary>A command that runs an action (menu items built in code); always enabled.</summary>
public sealed class RelayCommand(Action execute) : ICommand
{
    // Never raised: whether the item is enabled is set on the item itself.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
