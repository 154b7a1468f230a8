namespace Minotra.Domain.History;

/// <summary>Fixed-capacity FIFO ring buffer. Insertions drop the oldest value once full.</summary>
public class RingBuffer<T>
{
    private readonly T[] _items;
    private int _head;
    private int _count;

    public RingBuffer(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _items = new T[capacity];
    }

    /// <summary>Maximum number of retained items.</summary>
    public int Capacity => _items.Length;

    /// <summary>Number of retained items.</summary>
    public int Count => _count;

    /// <summary>Appends an item, overwriting the oldest entry when the buffer is full.</summary>
    public void Add(T item)
    {
        _items[_head] = item;
        // _head is always the next slot to write; once full it is also the oldest item.
        _head = (_head + 1) % _items.Length;
        if (_count < _items.Length)
        {
            _count++;
        }
    }

    /// <summary>Removes all retained items.</summary>
    public void Clear()
    {
        // Slots keep their values; _count alone bounds what ToArray reads.
        _head = 0;
        _count = 0;
    }

    /// <summary>Returns retained items in chronological order, oldest first.</summary>
    public T[] ToArray()
    {
        var ordered = new T[_count];
        // Adding the length keeps the index non-negative, e.g. capacity 4, head 1, count 4 gives
        // start 1.
        var start = (_head - _count + _items.Length) % _items.Length;
        for (var i = 0; i < _count; i++)
        {
            ordered[i] = _items[(start + i) % _items.Length];
        }

        return ordered;
    }
}
