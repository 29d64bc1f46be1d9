namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;

    [Serializable]
    public class CircularBuffer<T>
    {
        /// <summary>
        /// Slots in write order modulo capacity; unwritten slots stay default(T).
        /// </summary>
        public T[] array;
        /// <summary>
        /// Index of the most recent write; starts at capacity - 1 so the first Add lands in slot 0.
        /// </summary>
        public int currentElement;

        public int Capacity
        {
            get
            {
                if (this.array != null)
                {
                    return this.array.Length;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns a copy ordered oldest to newest. Example: capacity 4, currentElement 1 gives
        /// slots 2,3,0,1.
        /// </summary>
        public T[] GetArray()
        {
            lock (this)
            {
                // Slot after the newest, which is the oldest once the buffer has wrapped.
                var oldestIndex = (this.currentElement + 1) % this.array.Length;

                var countFromOldest = this.array.Length - oldestIndex;

                var localArray = new T[this.array.Length];
                Array.Copy(this.array, oldestIndex, localArray, 0, countFromOldest);
                // When the newest is the last slot, the first copy already took the whole array.
                if (oldestIndex != 0)
                {
                    Array.Copy(this.array, 0, localArray, countFromOldest, oldestIndex);
                }
                return localArray;
            }
        }

        /// <summary>
        /// Grows a copy of existingBuffer when the new capacity is larger; otherwise starts empty
        /// and keeps nothing from existingBuffer.
        /// </summary>
        public CircularBuffer(CircularBuffer<T> existingBuffer, int capacity)
        {
            if ((existingBuffer != null) && (existingBuffer.Capacity < capacity))
            {
                // need to bigger capacity
                this.array = new T[capacity];
                // Entries are copied oldest first from slot 0, so the next write lands after the
                // newest and the empty slots are filled before any entry is overwritten.
                this.currentElement = existingBuffer.Capacity - 1;
                existingBuffer.GetArray().CopyTo(this.array, 0);
            }
            else
            {
                this.array = new T[capacity];
                this.currentElement = capacity - 1;
            }
        }

        public CircularBuffer(int length)
        {
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "The length of the CicularBuffer must be greater than 0");
            }

            this.array = new T[length];
            this.currentElement = length - 1;
        }

        /// <summary>
        /// Locks on the buffer itself; GetArray and Clone take the same lock.
        /// </summary>
        public virtual void Add(T item)
        {
            lock (this)
            {
                this.currentElement = (this.currentElement + 1) % this.array.Length;
                this.array[this.currentElement] = item;
            }
        }

        /// <summary>
        /// Copies the slots under the lock that Add takes, so a concurrent Add is wholly in the copy
        /// or not at all.
        /// </summary>
        public CircularBuffer<T> Clone()
        {
            var clonedBuffer = new CircularBuffer<T>(this.array.Length);

            lock (this)
            {
                clonedBuffer.currentElement = this.currentElement;
                Array.Copy(this.array, clonedBuffer.array, this.array.Length);
            }

            return clonedBuffer;
        }
    }
}
