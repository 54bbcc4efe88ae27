using System.Collections.Generic;

namespace BT.Class
{
    /// <summary>
    /// A value read and written under a lock.
    /// </summary>
    public class ThreadSafeProperty<T>
    {
        private readonly object _lock = new object();
        private T _value;

        public ThreadSafeProperty(T value)
        {
            _value = value;
        }

        public T Value
        {
            get { lock (_lock) return _value; }
            set { lock (_lock) _value = value; }
        }
    }

    /// <summary>
    /// A thread-safe queue of at most capacity items: when full, the oldest is dropped.
    /// </summary>
    public class ThreadSafeQueueCache<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly int _capacity;

        public ThreadSafeQueueCache(int capacity)
        {
            _capacity = capacity;
        }

        public int Count
        {
            get { lock (_queue) return _queue.Count; }
        }

        public void Enqueue(T item)
        {
            lock (_queue)
            {
                while (_queue.Count >= _capacity && _queue.Count > 0)
                {
                    _queue.Dequeue();
                }
                _queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when empty, as Queue does.
        /// </summary>
        public T Dequeue()
        {
            lock (_queue) return _queue.Dequeue();
        }

        public void Clear()
        {
            lock (_queue) _queue.Clear();
        }
    }
}
