/*
 * Base for view models: derived setters call SetProperty, which stores a value and raises
 * PropertyChanged only when it differs.
 */
using System.Runtime.CompilerServices;

namespace ValdeNo.Presentation.ViewModels;

/// <summary>Small MVVM base raising property change notifications.</summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality, so assigning an equal value returns false and raises
        // nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
