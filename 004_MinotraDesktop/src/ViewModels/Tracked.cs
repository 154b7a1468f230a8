namespace Minotra.Desktop.ViewModels;

/// <summary>
/// Wraps a value and raises its property-change notification when the value actually changes.
/// </summary>
public sealed class Tracked<T>
{
    private readonly Action<string> _raise;
    private readonly string _name;
    private T _value = default!;

    public Tracked(Action<string> raise, string name)
    {
        _raise = raise;
        _name = name;
    }

    public T Value
    {
        get => _value;
        set
        {
            // Equal values are dropped, so the callback fires only on a real change.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            // The name given to the constructor is passed through, so it must match the bound
            // property.
            _raise(_name);
        }
    }
}
