/*
 * Base for view models: Set writes a backing field and raises PropertyChanged only when the value
 * differs, while IsPageVisible lets a subclass rebuild itself in OnPageShown.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Minotra.Desktop.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <summary>True while this tab is the selected one.</summary>
    private bool _isPageVisible = true;
    public bool IsPageVisible
    {
        get => _isPageVisible;
        set
        {
            if (_isPageVisible == value) return;
            _isPageVisible = value;
            // Only a change from hidden to visible calls OnPageShown; hiding or assigning the same
            // value does nothing, and IsPageVisible raises no notification itself.
            if (value) OnPageShown();
        }
    }

    /// <summary>Tabs can rebuild themselves when they become visible again.</summary>
    protected virtual void OnPageShown() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
