namespace NordeLix;

/// <summary>
/// A fixed-size, thread-safe buffer that keeps the latest values; once full, each new value
/// overwrites the oldest one. Notifications fill it from other threads.
/// </summary>
internal class ConcurrentCircularBuffer<T>
{
    private readonly Queue<T> _Items = new();
    private readonly int _Capacity;
    private T _Newest = default!;

    internal ConcurrentCircularBuffer(int capacity)
    {
        this._Capacity = capacity;
    }

    public int Count { get { lock (this._Items) { return this._Items.Count; } } }

    /// <summary>A snapshot of the values, oldest first.</summary>
    public T[] Items { get { lock (this._Items) { return this._Items.ToArray(); } } }

    public void Enqueue(T item)
    {
        lock (this._Items)
        {
            if (this._Items.Count == this._Capacity)
            {
                this._Items.Dequeue();
            }
            this._Items.Enqueue(item);
            this._Newest = item;
        }
    }

    /// <summary>Gives the newest value, false when the buffer is empty.</summary>
    public bool TryPeek(out T item)
    {
        lock (this._Items)
        {
            item = this._Newest;
            return this._Items.Count > 0;
        }
    }
}
