/*
 * Specializes ValueChangedChecker for two types. Strings are compared through StringLib.StrEquals
 * with its flag set to true, while ints pass a null comparer to the base class.
 */
using System;

namespace LansaLin
{
    internal class StringChangedChecker : ValueChangedChecker<string>
    {
        public StringChangedChecker() : base(ObjEquals)
        {
        }

        private static Boolean ObjEquals(String lhs, String rhs)
        {
            return StringLib.StrEquals(lhs, rhs, true);
        }
    }

    internal class IntChangedChecker : ValueChangedChecker<int>
    {
        public IntChangedChecker() : base(null)
        {
        }
    }
}
