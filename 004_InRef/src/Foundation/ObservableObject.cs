using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace InRef.Foundation;

/// <summary>
/// Base of the view models: raises PropertyChanged for a property that really changed.
/// SetField returns false when the value is equal, so callers can skip dependent notifications.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(propertyName);
        return true;
    }

    protected void Raise([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
