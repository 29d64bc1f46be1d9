/*
 * Fixed-size ring of T that overwrites its oldest entry once it is full. currentElement holds the
 * index of the most recent write. Add advances it modulo the length under a lock on the instance,
 * and GetArray returns a rotated copy that reads oldest to newest. A second constructor builds a
 * larger ring seeded from an existing one.
 */
using System;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    [Serializable]
    public class CircularBuffer<T>
    {
        public int Capacity 
        { 
            get 
            {
                if ( array != null )
                    return array.Length;
                return 0;
            } 
        }

        /// <summary>
        /// Index of the last slot written. Starting it at length - 1 makes the first Add land in
        /// slot 0.
        /// </summary>
        public int currentElement;

        protected T[] array;

        public T[] GetArray()
        {
            lock (this)
            {
                // The slot after the newest holds the oldest entry. With capacity 4 and
                // currentElement 1, oldestIndex is 2 and retLength is 2. Slots 2 and 3 go to
                // positions 0 and 1, then slots 0 and 1 go to positions 2 and 3. Slots never
                // written come out as default(T) at the front.
                int oldestIndex = (currentElement + 1) % array.Length;
                int retLength = array.Length - (oldestIndex);
                var retVal = new T[array.Length];
                Array.Copy( array, oldestIndex, retVal, 0, retLength);

                if ( oldestIndex != 0 )
                {
                    Array.Copy( array, 0, retVal, retLength, oldestIndex );
                }

                return retVal;
            }
        }

        public CircularBuffer( CircularBuffer<T> existingBuffer, int capacity )
        {
            // Contents carry over only when growing; with a null buffer or a smaller requested
            // capacity, the new buffer starts empty. They are copied oldest first from slot 0, so
            // the empty slots are filled before any entry is overwritten.
            if ( existingBuffer != null && existingBuffer.Capacity < capacity )
            {
                array = new T[capacity];
                // Copied entries fill slots 0 to old capacity - 1, with the newest last. Pointing
                // here makes the next Add go to the first free slot.
                currentElement = existingBuffer.Capacity - 1;

                existingBuffer.GetArray().CopyTo( array, 0 ); 
            }
            else
            {
                array = new T[capacity];
                currentElement = capacity - 1; 
            }
        }

        public CircularBuffer(int length)
        {
            // A length of zero would make the modulo in Add divide by zero, and a negative length
            // can't size the array.
            if ( length <= 0 )
            {
                throw new ArgumentOutOfRangeException( "length", "The length of the CicularBuffer must be greater than 0" );
            }

            array = new T[length];
            currentElement = length - 1;
        }

        public virtual void Add(T item)
        {
          lock (this) 
        { 
          currentElement = (currentElement + 1) % array.Length;
            array[currentElement] = item;
        }
        }
    }
}
