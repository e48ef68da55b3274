/*
 * Bindable base: Set stores a changed property value and raises PropertyChanged on Avalonia's UI
 * thread; equal values raise nothing.
 */
using System.ComponentModel;

namespace BrateNex;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    protected void Raise(string? name) => Ui(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));

    /// <summary>
    /// Off the UI thread the action is posted, so handlers run after the setter returns.
    /// </summary>
    internal static void Ui(Action action)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) action();
        else Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }
}
