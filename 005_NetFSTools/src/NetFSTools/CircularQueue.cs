/*
 * Fixed-capacity ring buffer that keeps the most recent Size values added. Add writes at a moving
 * position and, once it has wrapped, overwrites the oldest slot; the indexer maps index 0 to the
 * oldest value still held. ElementCount grows up to Capacity and then stays there.
 */
using System;

namespace NetFSTools
{
    public class CircularQueue<T>
    {
        // Data Area
        private T[]     __Elements;
        private int     __CurrentAddPosition;
        private int     __ElementCount;
        /// <summary>
        /// __Shift is the physical slot of logical index 0; it stays 0 until the first wrap sets
        /// __Shifting, and after that it follows the add position, which is always the oldest slot.
        /// </summary>
        private int     __Shift;
        private bool    __Shifting;
        
        // Constructor Area
        public CircularQueue(int Size)
        {
            __Elements = new T[Size];
            __CurrentAddPosition = 0;
            __ElementCount = 0;
            __Shift = 0;
            __Shifting = false;
        }

        // Methods Area
        public void Fill(T DefElement)
        {
            // Adds exactly Capacity copies, so every slot holds DefElement and the queue is in its
            // full, wrapped state.
            for (int i = 0; i < __Elements.Length; i++)
            {
                Add(DefElement);
            }
        }

        public void Add(T Value)
        {
            __Elements[__CurrentAddPosition] = Value;
            __CurrentAddPosition++;

            if (__ElementCount < __Elements.Length)
            {
                __ElementCount++;
            }

            if (__CurrentAddPosition >= __Elements.Length)
            {
                __CurrentAddPosition = 0;
                __Shifting = true;
            }

            if (__Shifting)
            {
                __Shift = __CurrentAddPosition;
            }
        }

        public T this[int index]
        {
            get
            {
                // Checked against Capacity, not ElementCount, so before the first wrap indices
                // from ElementCount up return slots not yet written. Example: capacity 3 after
                // adding a, b, c, d holds [d, b, c] with shift 1, so this[0] is b and this[2] is
                // d.
                if (index < __Elements.Length)
                {
                    int i = (index + __Shift) % __Elements.Length;
                    return __Elements[i];
                }
                else
                {
                    throw new IndexOutOfRangeException();
                }
            }
        }

        // Properties Area
        public int ElementCount
        {
            get
            {
                return __ElementCount;
            }
        }

        public int Capacity
        {
            get
            {
                return __Elements.Length;
            }
        }
    } // class CircularQueue<T>
} // namespace NetFSTools
