/*
 * Sorts the items of two sequences into three sets: items in both, items only on the left, and
 * items only on the right. The constructor does all the work, and duplicates collapse because each
 * result is a HashSet. Contains may enumerate the other sequence again for each item, so both
 * sequences must be safe to enumerate repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LansaLin
{
    internal class DiffEnumerableStruct<T>
    {
        public readonly HashSet<T> Both;
        public readonly HashSet<T> OnlyLeft;
        public readonly HashSet<T> OnlyRight;

        public DiffEnumerableStruct(IEnumerable<T> lhs, IEnumerable<T> rhs)
        {
            Both = new HashSet<T>();
            OnlyLeft = new HashSet<T>();
            OnlyRight = new HashSet<T>();

            foreach (T item in lhs)
            {
                if (rhs.Contains(item) == true)
                    Both.Add(item);
                else
                    OnlyLeft.Add(item);
            }
            // This reverse pass only adds right-only items, because every shared item was already
            // put into Both by the first loop.
            foreach (T item in rhs)
            {
                if (lhs.Contains(item) == true)
                    D.Assert(Both.Contains(item));
                else
                    OnlyRight.Add(item);
            }
        }
    }
}
