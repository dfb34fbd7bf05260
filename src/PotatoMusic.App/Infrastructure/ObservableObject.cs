using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PotatoMusic.App.Infrastructure;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false, and raises nothing, when the value is unchanged.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// An empty name tells WPF that every property may have changed.
    /// </summary>
    protected void NotifyAllProperties() => OnPropertyChanged(string.Empty);
}
