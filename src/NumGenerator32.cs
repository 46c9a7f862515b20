/*
 * Hands out unique numbers from a range by scanning forward from a cursor past numbers marked
 * used, wrapping from max back to min. NumGenerator16 applies the same logic with ushort bounds.
 * Remove frees a number, and Restart moves the cursor into the widest free gap. TimedNumGenerator
 * builds ids from a clock stamp at centisecond resolution plus a counter within that centisecond.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LansaLin {

	internal class NumGenerator16 {

		public NumGenerator16(ushort min = 0, ushort max = ushort.MaxValue) {
			my32 = new NumGenerator32(min, max);
		}

		public void				Restart() {
			my32.Restart();
		}

		public void				SetAsUsed(ushort val) {
			my32.SetAsUsed(val);
		}

		public ushort			NewNumber() {
			var n = my32.NewNumber();
			return (ushort)n;
		}

		public void				Remove(ushort num) {
			my32.Remove(num);
		}

		private NumGenerator32 my32;
	}

	internal sealed class NumGenerator32 {

		private HashSet<uint> myExist;

		private uint myNext;

		private readonly uint myMin;
		private readonly uint myMax;
		private readonly ulong myCount;

		private readonly object LOCK_OBJ = new object();

		public NumGenerator32(uint min = uint.MinValue, uint max = uint.MaxValue) {
			myMin = min;
			myMax = max;
			// Computed in ulong so that the full uint range gives 2^32 without overflow.
			myCount = (ulong)myMax - myMin + 1;

			myNext = myMin;
			myExist = new HashSet<uint>();
		}

		/// <summary>
		/// Restarts a few numbers past the used number that opens the largest gap. With range 0..9 and used
		/// {2,3,9}, the list is 2,3,9,12 and the gaps are 0,5,2, so it starts from 3 and then skips
		/// ahead.
		/// </summary>
		public void Restart() {
			lock (LOCK_OBJ) {
				if (myExist.Count == 0) {
					myNext = myMin;
					return;
				} else if (myExist.Count == 1) {
					// With a single used number, the cursor starts on it and the skip loop below
					// moves it off.
					myNext = myExist.First();
				} else {
					//정렬
					var arr = myExist.ToArray();
					Array.Sort(arr);

					var llist = new LinkedList<ulong>();
					foreach (var item in arr) {
						llist.AddLast(item);
					}
					//원형큐로 만들기
					llist.AddLast(arr[0] + myCount);

					//가장 간격이 큰 곳을 찾는다
					ulong bestAt = ulong.MaxValue;
					ulong bestVal = 0;
					var node = llist.First;
					while (node.Next != null) {
						var dif = node.Next.Value - node.Value - 1;
						if (dif > bestVal) {
							bestAt = node.Value;
							bestVal = dif;
						}
						node = node.Next;
					}

					D.Assert(bestAt != ulong.MaxValue);
					if (bestAt == ulong.MaxValue) {
						return;
					}

					// bestAt is a used number, and the skip loop below moves the cursor past it.
					myNext = (uint)bestAt;
				}

				//몇개를 건너뛰고 시작하자
				for (ulong i = 0; i < NEXT_COUNT_4_RESTART; i++) {
					MoveNext();
				}
			}
		}

		public void				SetAsUsed(uint val) {
			if(val < myMin || val > myMax) {
				throw new ArgumentOutOfRangeException("val");
			}

			lock (LOCK_OBJ) {
				myExist.Add(val);
			}
		}

		public uint				NewNumber() {
			uint ret;
			lock (LOCK_OBJ) {
				var first = myNext;

				//FIND NEW NEXT
				while (myExist.Contains(myNext)) {
					MoveNext();
					// Returning to the starting cursor means every value in the range is in use.
					if (myNext == first) {
						//ran out!
						throw new LiveSamException(LIVE_SAM_ERROR_CODE.NUM_GEN_FULL);
					}
				}
				ret = myNext;

				var b = myExist.Add(ret);
				if (!b) {
					D.NeverHere();
				}

				// The cursor steps past the returned number, so a removed number is reused only
				// once the cursor wraps back to it.
				MoveNext();
			}
			return ret;
		}

		private void			MoveNext() {
			myNext++;
			// The below-min test also catches the wrap from uint.MaxValue to 0 when myMin is above
			// zero.
			if (myNext > myMax || myNext < myMin) {
				myNext = myMin;
			}
		}

		public void				Remove(uint num) {
			lock (LOCK_OBJ) {
				myExist.Remove(num);
			}
		}

		private uint NEXT_COUNT_4_RESTART {
			get {
				// Example: a range of 0..99 gives 100/20+1 = 6 steps, and any range of 200 or more
				// caps at 10.
				uint ret = (uint)(myCount / 20) + 1;
				if(ret > 10) {
					return 10;
				}
				return ret;
			}
		}
	}

	internal sealed class TimedNumGenerator {

		private const uint	COUNTER_4_SECOND_LIMIT = 100000;

		public TimedNumGenerator() {
			myCounter4Second = 0;
			myLastTime = DateTime.MinValue;
		}

		public ulong					NewNumber() {
			lock (LOCK_OBJ) {
				ulong ret;

				var now = DateTime.Now;
				// The stamp changes every centisecond, and the counter restarts whenever it does.
				if (Time2HumanReadable(now) == Time2HumanReadable(myLastTime)) {
					myCounter4Second++;

					// After 100000 ids within one centisecond, the call sleeps until the stamp
					// changes, so the counter never reaches the next stamp's digits.
					if (myCounter4Second >= COUNTER_4_SECOND_LIMIT) {
						while (Time2HumanReadable(DateTime.Now) == Time2HumanReadable(myLastTime)) {
							System.Threading.Thread.Sleep(10);
						}
						myLastTime = DateTime.Now;
						myCounter4Second = 0;
					}
				} else {
					myLastTime = now;
					myCounter4Second = 0;
				}

				var ts = Time2HumanReadable(myLastTime);

				// The largest value is about 9.9e18, which still fits in a ulong.
				ret = ts * COUNTER_4_SECOND_LIMIT + myCounter4Second;

				return ret;
			}
		}

		private static ulong			Time2HumanReadable(DateTime dt) {
			// Packs two decimal digits each for year mod 100, month, day, hour, minute, second and
			// centisecond into one 14-digit number.
			return (uint)(dt.Year % 100) * HundredPower[6] + (uint)dt.Month * HundredPower[5]
				+ (uint)dt.Day * HundredPower[4] + (uint)dt.Hour * HundredPower[3] + (uint)dt.Minute * HundredPower[2]
				+ (uint)dt.Second * HundredPower[1] + ((uint)dt.Millisecond / 10) * HundredPower[0];
		}

		static readonly ulong[]				HundredPower = new ulong[] { 1, 100, 10000, 1000000, 100000000, 10000000000, 1000000000000 };

		private DateTime					myLastTime;
		private uint						myCounter4Second;

		private readonly object				LOCK_OBJ = new object();
	}
}
