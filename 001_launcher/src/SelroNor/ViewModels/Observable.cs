using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelroNor.ViewModels;

/// <summary>A view model's change notice: set a field, and say so only when it really changed.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the value changed and the notice was raised. The name defaults to the
    /// calling property.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises nothing, so writing the same value again sends no change notice.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
