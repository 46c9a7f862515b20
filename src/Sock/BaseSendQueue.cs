/*
 * Per-connection outgoing queues that MultiSocket drains one buffer at a time. Producers add data
 * through SimpleSendQueue.Enqueue, ask for a keep-alive echo with SetEcho, or close with
 * SetClosed. Each of these updates state under LOCK_OBJ and then calls InvokeSend, which asks the
 * bound MultiSocket to start a send unless one is already running or sending is blocked.
 * MultiSocket takes the next BufferStruct through Dequeue, which gives a pending close priority
 * over data and sends an echo packet only when no data is waiting. Bind must run before any
 * InvokeSend, because it supplies the MultiSocket and the SOCK_ID used there.
 */
using System;
using System.Collections.Generic;

namespace LansaLin.Sock
{
	//================================================================================
	internal class BufferStruct
	{
		/// <summary>
		/// A buffer has one of three shapes: a single array (Buffer set, BufferList null), a
		/// segment list with an explicit total Length (Buffer null), or the closing sentinel (both
		/// null, Length 0); MultiSocket sends BufferList whenever Buffer is null.
		/// </summary>
		public readonly bool IsClosing;
		public readonly byte[] Buffer;
		public readonly IList<ArraySegment<byte>> BufferList;
		public readonly int Length;

		public BufferStruct(byte[] Buffer)
		{
			this.Buffer = Buffer;
			this.Length = Buffer.Length;

			IsClosing = false;
			BufferList = null;
		}

		public BufferStruct(IList<ArraySegment<byte>> BufferList, int Length)
		{
			this.BufferList = BufferList;
			this.Length = Length;

			IsClosing = false;
			Buffer = null;
		}

		private BufferStruct(int dummy)
		{
			IsClosing = true;

			Buffer = null;
			BufferList = null;
			Length = 0;
		}

		/// <summary>
		/// Single shared sentinel; when MultiSocket sees its IsClosing flag it tears the connection
		/// down instead of sending.
		/// </summary>
		public static BufferStruct CLOSING = new BufferStruct(0);
	}

	//================================================================================
	internal abstract class BaseSendQueue<TSelf> where TSelf : BaseSendQueue<TSelf> , new()
	{
		public SOCK_ID SockId;
		private MultiSocket<TSelf> myMultiSocket;
		/// <summary>
		/// True while the last Dequeue handed out a non-empty buffer; InvokeSend uses it to avoid
		/// requesting a send that is already under way.
		/// </summary>
		private bool myIsSending;
		private bool myIsClosed;
		/// <summary>
		/// Optional final packet, handed out once after SetClosed and before the CLOSING sentinel.
		/// </summary>
		private byte[] myClosedPacket;
		private bool myIsBlocked2Send;
		/// <summary>
		/// Stays set until the echo packet is actually handed out, so an echo still follows any
		/// queued data once the queue runs dry.
		/// </summary>
		private bool myEcho;

		private static readonly byte[] ECHO_PACKET;

		protected readonly object LOCK_OBJ = new object();

		//================================================================================
		static BaseSendQueue()
		{
			var pb = new PutBuffer();
			pb.Put32(0);
			ECHO_PACKET = pb.ToByteArray(TOKEN_ID.ECHO);
		}
		//--------------------------------------------------------------------------------
		public BaseSendQueue()
		{
			myIsSending = false;
			myIsClosed = false;
			myClosedPacket = null;
			myIsBlocked2Send = false;
			myEcho = false;
		}
		//================================================================================
		public void Bind(MultiSocket<TSelf> ms , SOCK_ID SockId)
		{
			myMultiSocket = ms;
			this.SockId = SockId;
		}
		//================================================================================
		public BufferStruct Dequeue()
		{
			lock(LOCK_OBJ)
			{
				BufferStruct oReturn = null;

				// After SetClosed, the first call returns the closing packet if there is one, and
				// every later call returns CLOSING, so the last bytes go out before the socket is
				// torn down.
				if(myIsClosed)
				{
					if(myClosedPacket != null)
					{
						oReturn = new BufferStruct(myClosedPacket);
						myClosedPacket = null;
					}
					else
					{
						oReturn = BufferStruct.CLOSING;
					}
				}
				else
				{
					oReturn = _Dequeue();

					if(myEcho)
					{
						if(oReturn == null || oReturn.Length == 0)
						{
							myEcho = false;
							oReturn = new BufferStruct(ECHO_PACKET);
						}
					}
				}

				// A null or empty result means nothing is in flight, so the next InvokeSend is
				// allowed to start a send again.
				myIsSending = oReturn == null || oReturn.Length == 0 ? false : true;
				return oReturn;
			}
		}
		//--------------------------------------------------------------------------------
		public void SetEcho()
		{
			lock(LOCK_OBJ)
			{
				myEcho = true;
			}

			// Called outside the lock; InvokeSend goes into MultiSocket, which locks the socket
			// and then calls Dequeue.
			InvokeSend();
		}
		//--------------------------------------------------------------------------------
		protected void InvokeSend()
		{
			// While blocked, no send is started, but queued data is kept; clearing IsBlocked2Send
			// calls this again to resume.
			if(myIsBlocked2Send) return;

			if(!myIsSending)
			{
				myMultiSocket.InvokeSend(SockId);
			}
		}
		//================================================================================
		protected abstract void ClearAll();
		/// <summary>
		/// Runs with LOCK_OBJ held and must return null when nothing is queued.
		/// </summary>
		protected abstract BufferStruct _Dequeue();
		//================================================================================
		public void SetClosed(byte[] bytes)
		{
			lock(LOCK_OBJ)
			{
				myIsClosed = true;
				myClosedPacket = bytes;

				// Queued data is dropped, so only the closing packet goes out after a close.
				ClearAll();
			}

			InvokeSend();
		}
		//--------------------------------------------------------------------------------
		protected bool Closed
		{
			get { return myIsClosed; }
		}
		//--------------------------------------------------------------------------------
		public bool IsBlocked2Send
		{
			get { return myIsBlocked2Send; }

			set
			{
				myIsBlocked2Send = value;

				if(value == false)
				{
					InvokeSend();
				}
			}
		}
	}

	//================================================================================
	internal class SimpleSendQueue : BaseSendQueue<SimpleSendQueue>
	{
		private Queue<byte[]> myQueue;

		//================================================================================
		public SimpleSendQueue()
		{
			myQueue = new Queue<byte[]>();
		}
		//================================================================================
		protected override void ClearAll()
		{
			myQueue.Clear();
		}
		//--------------------------------------------------------------------------------
		protected override BufferStruct _Dequeue()
		{
			// Null, not an empty buffer, tells Dequeue that the queue is empty.
			if(myQueue.Count == 0) return null;
			var bytes = myQueue.Dequeue();
			return new BufferStruct(bytes);
		}
		//================================================================================
		public void Enqueue(byte[] bytes)
		{
			lock(LOCK_OBJ)
			{
				myQueue.Enqueue(bytes);
			}
			InvokeSend();
		}
	}
}
