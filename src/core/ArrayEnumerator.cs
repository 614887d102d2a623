/*
 * Value-type enumerator over a T array. It walks the array by index and copies each element into
 * current on MoveNext, so Current stays valid until the next call.
 */
using System.Collections;
using System.Collections.Generic;

namespace JalvaDor.core
{
    public struct ArrayEnumerator<T> : IEnumerator<T>
    {
        private T[] array;
        private int index;
        private T current;

        public ArrayEnumerator(T[] array)
        {
            this.array = array;
            index = 0;
            current = default(T);
        }

        public bool MoveNext()
        {
            if (index < array.Length)
            {
                current = array[index];
                index++;
                return true;
            }
            return MoveNextRare();
        }

        /// <summary>
        /// Moving index past Length makes every later MoveNext return false until Reset. current
        /// still holds the last element.
        /// </summary>
        bool MoveNextRare()
        {
            index = array.Length + 1;
            return false;
        }

        public T Current
        {
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Rewinds to the start, so the next MoveNext yields array[0] again.
        /// </summary>
        public void Reset()
        {
            index = 0;
            current = default(T);
        }
    }
}
