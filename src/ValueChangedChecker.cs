/*
 * Remembers the last value seen and reports whether a new value differs from it, using the
 * supplied equality delegate or else the default comparer.
 */
using System;
using System.Collections.Generic;

namespace LansaLin {
	internal abstract class ValueChangedChecker<T> {
		protected ValueChangedChecker(DelegateObjEquals eq) {
			myEquals = eq;
			myValue = default(T);
			myFirstTime = true;

		}

		protected delegate bool DelegateObjEquals(T lhs, T rhs);

		public bool IsNewValue(T arg) {
			bool IsEq;
			if (myEquals == null) {
				IsEq = EqualityComparer<T>.Default.Equals(myValue, arg);
			} else {
				IsEq = myEquals(myValue, arg);
			}

			// The first call reports a change even when the argument equals default(T).
			if (myFirstTime || !IsEq) {
				myValue = arg;
				myFirstTime = false;
				return true;
			}

			return false;
		}

		private DelegateObjEquals	myEquals;
		private T					myValue;
		private bool				myFirstTime;
	}
}
