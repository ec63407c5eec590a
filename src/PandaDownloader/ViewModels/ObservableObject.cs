/*
 * Base for view models that raise property change notifications. Set stores a value and notifies
 * under the calling property's name, but only when the value differs, and it returns whether it
 * changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PandaDownloader.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged(string? name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
