using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Torvero.App.ViewModels;

/// <summary>Base for view models that raise change notifications.</summary>
public abstract class ObservableViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns false and raises nothing when the value is equal. The property name comes from the
    /// caller.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; PropertyChanged?.Invoke(this, new(name)); return true;
    }

    /// <summary>Raises PropertyChanged for a setter that must store even a value-equal record (a new instance).</summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
