/*
 * Tracks running send and receive byte totals and turns each update into a per-second rate. Update
 * takes new totals, stores the difference from the previous totals as the delta, and divides it by
 * the milliseconds since the previous update. Increment adds a delta to the stored totals and then
 * goes through Update. The writers and the Delta getter share one lock, while the total, rate and
 * string getters read fields without it.
 */
using System;

namespace LansaLin {
	internal class BandwidthStats {

		public struct			DeltaStruct {
			public long				Send;
			public long				Recv;

			public DeltaStruct(long Send, long Recv) {
				this.Send = Send;
				this.Recv = Recv;
			}

			public static DeltaStruct operator +(DeltaStruct lhs, DeltaStruct rhs) {
				return new DeltaStruct(lhs.Send + rhs.Send, lhs.Recv + rhs.Recv);
			}
		}

		public BandwidthStats() {
			myLastMillisec = 0;
			myTotalSend = 0;
			myTotalRecv = 0;
			mySendPerSec = 0;
			myRecvPerSec = 0;
			myDelta = new DeltaStruct();
			myDelta.Send = 0;
			myDelta.Recv = 0;
		}

		/// <summary>
		/// The lock is reentrant, so Update can take the same lock again inside it.
		/// </summary>
		public void				Increment(DeltaStruct delta) {
			lock(LOCK_OBJ) {
				Update(myTotalSend + delta.Send, myTotalRecv + delta.Recv);
			}
		}

		public DeltaStruct		Update(long TotalSend, long TotalRecv) {
			lock(LOCK_OBJ) {
				var NowMillisec = Utils.AppMilliSec;
				// Clamping to at least 1 ms keeps the division off zero when two updates land in
				// the same millisecond.
				var TimeSpan = Math.Max(NowMillisec - myLastMillisec, 1);

				myLastMillisec = NowMillisec;

				myDelta.Send = TotalSend - myTotalSend;
				myDelta.Recv = TotalRecv - myTotalRecv;

				// Example: 5000 bytes over 250 ms gives 5000*1000/250 = 20000 per second. Results
				// above int.MaxValue are capped before the cast. Totals lower than the previous
				// ones give negative deltas and rates.
				mySendPerSec = (int)Math.Min(int.MaxValue, (myDelta.Send * 1000) / TimeSpan);
				myRecvPerSec = (int)Math.Min(int.MaxValue, (myDelta.Recv * 1000) / TimeSpan);

				myTotalSend = TotalSend;
				myTotalRecv = TotalRecv;
				return myDelta;
			}
		}

		/// <summary>
		/// This is the number of milliseconds since the last Update, capped at int.MaxValue. Before
		/// the first update it counts from an AppMilliSec of zero.
		/// </summary>
		public int				Elapsed {
			get { return (int)Math.Min(Utils.AppMilliSec - myLastMillisec, int.MaxValue); }
		}

		public long				TotalSend {
			get { return myTotalSend; }
		}

		public long				TotalRecv {
			get { return myTotalRecv; }
		}

		public int				SendPerSec {
			get { return mySendPerSec; }
		}

		public int				RecvPerSec {
			get { return myRecvPerSec; }
		}

		public DeltaStruct		Delta {
			get {
				lock(LOCK_OBJ) {
					return myDelta;
				}
			}
		}

		public string			TotalSendString {
			get { return Utils.IntToMegaStr(myTotalSend, 7); }
		}

		public string			TotalRecvString {
			get { return Utils.IntToMegaStr(myTotalRecv, 7); }
		}

		public string			SendPerSecString {
			get { return Utils.IntToMegaStr(mySendPerSec, 7) + "/s"; }
		}

		public string			RecvPerSecString {
			get { return Utils.IntToMegaStr(myRecvPerSec, 7) + "/s"; }
		}

		long					myLastMillisec;

		long					myTotalSend;
		long					myTotalRecv;
		int						mySendPerSec;
		int						myRecvPerSec;
		DeltaStruct				myDelta;

		protected object		LOCK_OBJ = new object();
	}
}
