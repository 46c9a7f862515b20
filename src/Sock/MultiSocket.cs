/*
 * Shared TCP engine that runs many connections, each keyed by SOCK_ID with a SockStruct and a send
 * queue. Sockets come from the listener (AcceptCallback) or from RegisterClientSocket. Each socket
 * has one async receive loop that reassembles length-prefixed packets and one async send loop that
 * drains its queue one buffer at a time. Accepts, completed packets, errors and custom objects
 * become EventStructs on a PortThreadPoolCaller, and EventCallback dispatches them to the abstract
 * OnAccept, OnRecv, OnError and OnCustom hooks. Socket errors, peer closes and Close never tear a
 * socket down inline; they queue an error event handled by ___ErrorHandler. An optional echo
 * thread sends keep-alive packets on idle connections.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace LansaLin.Sock
{
	//================================================================================
	internal abstract class MultiSocket<TSendQueue> : DisposableClass where TSendQueue : BaseSendQueue<TSendQueue> , new()
	{
		private readonly string mySockName;

		/// <summary>
		/// Size of each socket's receive chunk; it also caps the first reassembly buffer of a large
		/// packet.
		/// </summary>
		private const int RECV_BUFFER_LENGTH = 16384;

		private AsyncCallback myAcceptCallback;
		private AsyncCallback mySendCallback;
		private AsyncCallback myRecvCallback;
		private Socket myListenerSocket;
		/// <summary>
		/// Entries are added in RegisterSocket and removed only by ___ErrorHandler or by the bulk
		/// Clear during disposal.
		/// </summary>
		private ConcurrentDictionary<SOCK_ID, SockStruct> mySockets;
		protected ConcurrentDictionary<SOCK_ID, TSendQueue> mySendQueues;
		/// <summary>
		/// Every accept, completed-receive, error and custom event goes through this caller, so
		/// subclass hooks and teardown run on its pool rather than on I/O completion threads.
		/// </summary>
		private PortThreadPoolCaller<EventStruct> myCaller;
		private bool myIsClosing = false;
		private long mySocketTotalSend = 0;
		private long mySocketTotalRecv = 0;
		private PortThread myEchoThread;

		//================================================================================
		protected abstract void PreSocketDispose();
		protected abstract void PostSocketDispose();
		protected abstract bool OnAccept(SOCK_ID SockId, TSendQueue SendQueue);
		protected abstract void OnError(SOCK_ID SockId, TSendQueue SendQueue, Exception e);
		protected abstract void OnRecv(SOCK_ID SockId, TOKEN_ID TokId, byte[] bytes);
		protected abstract void OnCustom(object obj);

		//================================================================================
		protected MultiSocket(string SockName)
		{
			mySockName = SockName;

			myCaller = new PortThreadPoolCaller<EventStruct>(PORT_THREAD_POOL_PRIORITY.SOCKET_EVENT , EventCallback , 1);
			mySockets = new ConcurrentDictionary<SOCK_ID, SockStruct>();
			mySendQueues = new ConcurrentDictionary<SOCK_ID, TSendQueue>();

			myAcceptCallback = AcceptCallback;
			mySendCallback = SendCallback;
			myRecvCallback = RecvCallback;
		}
		//--------------------------------------------------------------------------------
		protected sealed override void FreeRessources()
		{
			myIsClosing = true; //For cut recursive-call

			// The echo thread and the listener are stopped before the sockets, so no new echoes or
			// connections appear while existing sockets are disposed.
			Utils.SafeDispose(ref myEchoThread);
			Utils.SafeDispose(ref myListenerSocket);

			PreSocketDispose();

			foreach(var x in mySockets)
			{
				try
				{
					var sock = x.Value;
					sock.Dispose();
				}
				catch(Exception e)
				{
					D.Write(D.LEVEL.CRITICAL , e.Source);
				}
			}

			mySockets.Clear();
			mySendQueues.Clear();

			mySendCallback = null;
			myRecvCallback = null;
			myAcceptCallback = null;

			PostSocketDispose();
		}
		//--------------------------------------------------------------------------------
		protected void StartReceive(SOCK_ID SockId)
		{
			var sock = FindSock(SockId);
			if(sock == null)
			{
				D.NeverHere();
				return;
			}

			// Checked once without the lock as a fast exit and again inside it, so at most one
			// receive loop runs per socket.
			if(sock.IsStartReceive)
			{
				D.NeverHere();
				return;
			}

			lock(sock)
			{
				if(sock.IsStartReceive)
				{
					D.NeverHere();
					return;
				}

				sock.IsStartReceive = true;
				__BeginReceive(sock);
			}
		}
		//--------------------------------------------------------------------------------
		protected TSendQueue GetSendQueue(SOCK_ID SockId)
		{
			return mySendQueues.GetValue(SockId);
		}
		//================================================================================
		public long SocketTotalSend
		{
			get { return Thread.VolatileRead(ref mySocketTotalSend); }
		}

		public long SocketTotalRecv
		{
			get { return Thread.VolatileRead(ref mySocketTotalRecv); }
		}
		//--------------------------------------------------------------------------------
		private void __BeginReceive(SockStruct sock)
		{
			try
			{
				if(sock.IsDisposed) return;

				SocketError err;
				sock.SocketHandle.BeginReceive(sock.BeginReceiveBuffer , 0 , sock.BeginReceiveBuffer.Length , SocketFlags.None , out err , myRecvCallback , sock);
				if(err != SocketError.Success) ErrorHandler(sock , err);
			}
			catch(Exception e)
			{
				ErrorHandler(sock , e);
			}
		}
		//--------------------------------------------------------------------------------
		private void RecvCallback(IAsyncResult ar)
		{
			var sock = (SockStruct)ar.AsyncState;
			// Checked both before and after taking the lock, because teardown can dispose the
			// socket while this callback waits.
			if(sock.IsDisposed) return;

			lock(sock)
			{
				try
				{
					if(sock.IsDisposed) return;
					if(sock.SocketHandle.Connected == false)
					{
						ErrorHandler(sock , null);
						return;
					}

					SocketError err;
					var iRecvBytes = sock.SocketHandle.EndReceive(ar , out err);

					if(err != SocketError.Success)
					{
						ErrorHandler(sock , err);
						return;
					}

					sock.LastNetworkTick = Utils.AppMilliSec;

					// During shutdown the receive loop ends here without being re-armed.
					if(myIsClosing) return;

					// Zero bytes means the peer closed the connection, which is handled like an
					// error.
					if(iRecvBytes == 0)
					{
						ErrorHandler(sock , null);
						return;
					}

					Interlocked.Add(ref mySocketTotalRecv , iRecvBytes);

					// One pool event is queued for each chunk that completed at least one packet;
					// RecvSock drains every completed packet, so a later event may find none.
					var bIsMade = RecvData(sock , iRecvBytes);
					if(bIsMade) myCaller.Enqueue2ThreadPool(new EventStruct(sock));

					// The next receive is issued while the socket lock is still held, so
					// consecutive chunks are reassembled in order.
					__BeginReceive(sock);
				}
				catch(Exception e)
				{
					ErrorHandler(sock , e);
				}
			}
		}
		//--------------------------------------------------------------------------------
		private bool RecvData(SockStruct sock , int SockBufferLength)
		{
			// Feeds the first SockBufferLength bytes of BeginReceiveBuffer into the socket's
			// reassembly state and returns true if at least one whole packet was completed. A
			// packet is a fixed-length header, whose first byte is the token and whose 32-bit
			// value at offset 1 is the payload size, followed by that payload. The state persists
			// across calls, so a packet may span any number of chunks.
			var bReturn = false;
			var SockBufferIndex = 0;

			// A zero-length packet whose header ends the chunk still gets its pass to complete.
			while(SockBufferIndex < SockBufferLength || (!sock.myRecvHeaderFlag && sock.myRecvIndex == sock.myRecvLength))
			{
				int iLength;

				// Header phase: bytes fill myRecvHeader, possibly over several chunks, until it is
				// full.
				if(sock.myRecvHeaderFlag)
				{
					iLength = Math.Min(sock.myRecvHeader.Length - sock.myRecvIndex , SockBufferLength - SockBufferIndex);
					Array.Copy(sock.BeginReceiveBuffer , SockBufferIndex , sock.myRecvHeader , sock.myRecvIndex , iLength);

					sock.myRecvIndex += iLength;
					if(sock.myRecvIndex == sock.myRecvHeader.Length)
					{
						sock.myRecvHeaderFlag = false;

						int iSize = Utils.Int32(sock.myRecvHeader , 1);
						// Rejecting sizes above int.MaxValue minus the header length keeps
						// myRecvLength from overflowing int.
						if(iSize < 0 || iSize > int.MaxValue - sock.myRecvHeader.Length)
						{
							throw new ProtocolViolationException("invalid packet length " + iSize);
						}

						sock.myRecvLength = sock.myRecvHeader.Length + iSize;
						// The first buffer holds at most one receive chunk of payload. Example: a
						// 20000-byte payload first gets header+16384 bytes, and one resize later
						// it grows to min(2 × that, header+20000) = header+20000.
						sock.myRecvBuffer = new byte[Math.Min(sock.myRecvLength , sock.myRecvHeader.Length + RECV_BUFFER_LENGTH)];
						Array.Copy(sock.myRecvHeader , 0 , sock.myRecvBuffer , 0 , sock.myRecvHeader.Length);
					}
				}
				else
				{
					// The buffer grows only when it is full and the packet is not yet complete;
					// the long cast keeps the doubling from overflowing before it is clamped to
					// myRecvLength.
					if(sock.myRecvIndex == sock.myRecvBuffer.Length && sock.myRecvBuffer.Length < sock.myRecvLength)
					{
						Array.Resize(ref sock.myRecvBuffer , (int)Math.Min((long)sock.myRecvBuffer.Length * 2 , sock.myRecvLength));
					}

					iLength = Math.Min(sock.myRecvBuffer.Length - sock.myRecvIndex , SockBufferLength - SockBufferIndex);
					Array.Copy(sock.BeginReceiveBuffer , SockBufferIndex , sock.myRecvBuffer , sock.myRecvIndex , iLength);

					sock.myRecvIndex += iLength;
					// The completed packet, header included, is queued for RecvSock and the state
					// is reset, so any bytes left in the chunk start a new header.
					if(sock.myRecvIndex == sock.myRecvLength)
					{
						bReturn = true;

						sock.myRecvBuffers.Add(sock.myRecvBuffer);
						sock.SetRecvHeader();
					}
				}

				SockBufferIndex += iLength;
			}

			return bReturn;
		}
		//--------------------------------------------------------------------------------
		private void RecvSock(SockStruct sock)
		{
			if(sock.IsDisposed) return;

			LinkedList<byte[]> bytess;
			lock(sock)
			{
				if(sock.IsDisposed) return;

				// All completed packets are taken under the lock; OnRecv then runs outside it, so
				// a slow handler does not hold up RecvCallback.
				bytess = sock.myRecvBuffers.GetAll();
				//--- 받은 데이터가 없는 경우
				if(bytess == null) return;
			}

			foreach(var bytes in bytess)
			{
				if(sock.IsDisposed) return;

				var TokId = (TOKEN_ID)bytes[0];
				// Keep-alive echo packets only refresh LastNetworkTick in RecvCallback and are
				// never passed to OnRecv.
				if(TokId == TOKEN_ID.ECHO) continue;
				OnRecv(sock.SockId , TokId , bytes);
			}
		}
		//================================================================================
		public void InvokeSend(SOCK_ID SockId)
		{
			if(myIsClosing) return;

			var sock = FindSock(SockId);
			if(sock == null || sock.IsDisposed) return;

			lock(sock)
			{
				if(sock.IsDisposed) return;
				__BeginSend(sock);
			}
		}
		//--------------------------------------------------------------------------------
		private void __BeginSend(SockStruct sock)
		{
			if(myIsClosing) return;

			if(sock == null) return;
			if(sock.IsDisposed) return;
			// A non-zero SendingSize means a send is outstanding; SendCallback resets it and calls
			// back here, so at most one BeginSend is pending per socket.
			if(sock.SendingSize > 0) return;

			var oBuffer = sock.SendQueue.Dequeue();
			if(oBuffer == null) return;

			// The close sentinel from the queue becomes a normal queued teardown.
			if(oBuffer.IsClosing)
			{
				ErrorHandler(sock , null);
				return;
			}

			sock.SendingSize = oBuffer.Length;

			SocketError err;
			if(oBuffer.Buffer == null)
			{
				sock.SocketHandle.BeginSend(oBuffer.BufferList , SocketFlags.None , out err , mySendCallback , sock);
			}
			else
			{
				sock.SocketHandle.BeginSend(oBuffer.Buffer , 0 , oBuffer.Length , SocketFlags.None , out err , mySendCallback , sock);
			}

			sock.LastNetworkTick = Utils.AppMilliSec;

			if(err != SocketError.Success)
			{
				ErrorHandler(sock , err);
				return;
			}
		}
		//--------------------------------------------------------------------------------
		private void SendCallback(IAsyncResult ar)
		{
			var sock = (SockStruct)ar.AsyncState;
			if(sock.IsDisposed) return;

			lock(sock)
			{
				try
				{
					if(sock.IsDisposed) return;
					if(sock.SocketHandle.Connected == false)
					{
						ErrorHandler(sock , null);
						return;
					}

					SocketError err;
					int iSendBytes = sock.SocketHandle.EndSend(ar , out err);

					if(err != SocketError.Success)
					{
						ErrorHandler(sock , err);
						return;
					}

					sock.LastNetworkTick = Utils.AppMilliSec;

					if(myIsClosing) return;

					if(iSendBytes == 0)
					{
						ErrorHandler(sock , null);
						return;
					}

					Interlocked.Add(ref mySocketTotalSend , iSendBytes);

					if(iSendBytes != sock.SendingSize)
					{
						D.NeverHere("return of EndSend() is not valid");
						return;
					}

					// SendingSize is cleared before __BeginSend so that it can dequeue and start
					// the next buffer.
					sock.SendingSize = 0;

					__BeginSend(sock);
				}
				catch(Exception e)
				{
					ErrorHandler(sock , e);
				}
			}
		}
		//================================================================================
		protected void StartListening(int port)
		{
			StartListening(new IPEndPoint(IPAddress.Any , port));
		}
		//--------------------------------------------------------------------------------
		protected void StartListening(IPEndPoint ep)
		{
			myListenerSocket = new Socket(AddressFamily.InterNetwork , SocketType.Stream , ProtocolType.Tcp);

			D.Write(D.LEVEL.NO_FILE , "try to port-binding to " + ep.Port);
			myListenerSocket.Bind(ep);
			// IPv4 only, with a backlog of 100 and one accept outstanding at a time;
			// AcceptCallback re-arms it.
			myListenerSocket.Listen(100);
			myListenerSocket.BeginAccept(myAcceptCallback , null);
		}
		//--------------------------------------------------------------------------------
		public void StartEchoThread()
		{
			myEchoThread = new PortThread(PORT_THREAD_PRIORITY.BELOW_NORMAL , SockName + ".EchoThread" , EchoThreadFunc);
			myEchoThread.Start();
		}
		//--------------------------------------------------------------------------------
		private void EchoThreadFunc()
		{
			// Every 200 ms, each socket with no send or receive activity for at least 2000 ms is
			// flagged for an echo, which its send path delivers once the queue is empty.
			// Exceptions during a pass are swallowed, and the loop never exits on its own.
			while(true)
			{
				var llNow = Utils.AppMilliSec;
				try
				{
					foreach(var item in mySockets)
					{
						var oSock = item.Value;
						if(oSock != null)
						{
							if(llNow - oSock.LastNetworkTick >= 2000)
							{
								oSock.SendQueue.SetEcho();
							}
						}
					}
				}
				catch
				{
				}

				Thread.Sleep(200);
			}
		}
		//--------------------------------------------------------------------------------
		private void AcceptCallback(IAsyncResult ar)
		{
			Socket handle = null;

			try
			{
				// If EndAccept fails, this connection is skipped and accepting continues below.
				handle = myListenerSocket.EndAccept(ar);
			}
			catch
			{
				handle = null;
			}

			if(handle != null)
			{
				// Registration and OnAccept run on the event pool, not on this completion thread.
				myCaller.Enqueue2ThreadPool(new EventStruct(handle));
			}

			try
			{
				// ObjectDisposedException and NullReferenceException end the accept loop silently;
				// any other exception is logged and also ends it.
				myListenerSocket.BeginAccept(myAcceptCallback , null);
			}
			catch(ObjectDisposedException)
			{
			}
			catch(NullReferenceException)
			{
			}
			catch(Exception e)
			{
				D.Dump(D.LEVEL.CRITICAL , e);
			}
		}
		//================================================================================
		protected void EnqueueCustom(object obj)
		{
			// The first argument only selects the custom-event constructor.
			myCaller.Enqueue2ThreadPool(new EventStruct(0 , obj));
		}
		//--------------------------------------------------------------------------------
		private void EventCallback(EventStruct ev)
		{
			switch(ev.flag)
			{
				case EVENT_FLAG.EVENT_ACCEPT:
					SocketAccept((Socket)ev.obj);
					return;

				case EVENT_FLAG.EVENT_ERROR:
					try
					{
						___ErrorHandler((SockStruct)ev.obj , ev.err);
					}
					catch(ThreadAbortException e)
					{
						D.Dump(D.LEVEL.WARNING , e);
					}
					catch(Exception e)
					{
						D.Dump(D.LEVEL.CRITICAL , e);
					}
					break;

				// If delivering received packets fails, the socket is torn down; if teardown
				// itself fails, the error is only logged.
				case EVENT_FLAG.EVENT_RECV:
					var sock = (SockStruct)ev.obj;
					try
					{
						RecvSock(sock);
					}
					catch(ThreadAbortException e)
					{
						___ErrorHandler(sock , e);
					}
					catch(Exception e)
					{
						D.Dump(D.LEVEL.ERROR , e);
						___ErrorHandler(sock , e);
					}
					break;

				case EVENT_FLAG.EVENT_CUSTOM:
					OnCustom(ev.obj);
					return;

				default:
					D.NeverHere();
					break;
			}
		}
		//--------------------------------------------------------------------------------
		private void SocketAccept(Socket SocketHandle)
		{
			SockStruct sock = null;

			try
			{
				// If OnAccept returns false, the socket stays registered but no receive is
				// started. If RegisterSocket throws, sock is still null and ___ErrorHandler only
				// reports it.
				sock = RegisterSocket(SocketHandle);
				if(OnAccept(sock.SockId , sock.SendQueue))
				{
					StartReceive(sock.SockId);
				}
			}
			catch(Exception e)
			{
				D.Dump(D.LEVEL.ERROR , e);
				___ErrorHandler(sock , e);
			}
		}
		//--------------------------------------------------------------------------------
		protected SOCK_ID RegisterClientSocket(Socket SocketHandle , string Name)
		{
			var sock = RegisterSocket(SocketHandle);
			sock.SockId.Name = Name;
			// Starting the idle clock now means the echo thread flags this socket only after 2000
			// ms without traffic.
			sock.LastNetworkTick = Utils.AppMilliSec;
			return sock.SockId;
		}
		//--------------------------------------------------------------------------------
		private SockStruct RegisterSocket(Socket SocketHandle)
		{
			var SockId = new SOCK_ID(SocketHandle);
			var SendQueue = new TSendQueue();
			// The queue is bound before the socket is registered, so it can reach InvokeSend as
			// soon as others can find it.
			SendQueue.Bind(this , SockId);

			var sock = new SockStruct(SockId , SocketHandle , SendQueue);
			mySockets[sock.SockId] = sock;
			mySendQueues[sock.SockId] = SendQueue;
			return sock;
		}
		//--------------------------------------------------------------------------------
		protected void Close(SOCK_ID SockId)
		{
			var sock = FindSock(SockId);
			if(sock == null) return;

			// Closing uses the same queued teardown as an error, with no exception attached.
			ErrorHandler(sock , null);
		}
		//================================================================================
		public int SocketCount
		{
			get { return mySockets.Count; }
		}
		//--------------------------------------------------------------------------------
		public string SockName
		{
			get { return mySockName; }
		}
		//--------------------------------------------------------------------------------
		private SockStruct FindSock(SOCK_ID SockId)
		{
			try
			{
				SockStruct sock;
				if(!mySockets.TryGetValue(SockId , out sock)) return null;
				return sock;
			}
			catch(Exception e)
			{
				D.Dump(D.LEVEL.WARNING , e);
				return null;
			}
		}
		//================================================================================
		private void ErrorHandler(SockStruct sock , SocketError err)
		{
			// The SocketError value is not passed on; the teardown event carries a null exception.
			myCaller.Enqueue2ThreadPool(new EventStruct(sock , null));
		}
		//--------------------------------------------------------------------------------
		private void ErrorHandler(SockStruct sock , Exception e)
		{
			myCaller.Enqueue2ThreadPool(new EventStruct(sock , e));
		}
		//--------------------------------------------------------------------------------
		private void ___ErrorHandler(SockStruct sock , Exception e)
		{
			// Teardown, always run from the event pool: it disposes the socket, removes it from
			// both dictionaries, logs unexpected exceptions and notifies the subclass through
			// OnError.
			if(sock == null)
			{
				D.NeverHere();
				return;
			}

			// The id and queue are read before disposal so that OnError still receives them.
			var SockId = sock.SockId;
			var SendQueue = sock.SendQueue;

			Utils.SafeDispose(ref sock);

			try
			{
				SockStruct removedSock;
				mySockets.TryRemove(SockId , out removedSock);
				TSendQueue removedQueue;
				mySendQueues.TryRemove(SockId , out removedQueue);
			}
			catch(Exception ex)
			{
				D.Dump(D.LEVEL.ERROR , ex);
			}

			if(e != null)
			{
				if(e is SocketException)
				{
					var code = ((SocketException)e).ErrorCode;
					// Two specific socket error codes are not logged; every other SocketException
					// is.
					if(code != 10053 && code != 10054)
					{
						D.Dump(D.LEVEL.ERROR , e);
					}
				}
				else if(!(e is ThreadAbortException) && !(e is ObjectDisposedException))
				{
					D.Dump(D.LEVEL.ERROR , e);
				}
			}

			try
			{
				OnError(SockId , SendQueue , e);
			}
			catch(Exception ex)
			{
				D.Dump(D.LEVEL.ERROR , ex);
			}
		}
		//================================================================================
		private enum EVENT_FLAG { EVENT_ACCEPT, EVENT_ERROR, EVENT_RECV, EVENT_CUSTOM };

		//================================================================================
		private class EventStruct
		{
			public readonly EVENT_FLAG flag;
			public readonly object obj;
			public readonly Exception err;

			public EventStruct(Socket handle)
			{
				flag = EVENT_FLAG.EVENT_ACCEPT;
				obj = handle;
				err = null;
			}

			public EventStruct(SockStruct sock , Exception e)
			{
				flag = EVENT_FLAG.EVENT_ERROR;
				obj = sock;
				err = e;
			}

			public EventStruct(SockStruct sock)
			{
				flag = EVENT_FLAG.EVENT_RECV;
				obj = sock;
				err = null;
			}

			/// <summary>
			/// The int value is ignored; it only separates this constructor from the Socket and
			/// SockStruct overloads.
			/// </summary>
			public EventStruct(int dummy , object obj)
			{
				flag = EVENT_FLAG.EVENT_CUSTOM;
				err = null;
				this.obj = obj;
			}
		}
		//--------------------------------------------------------------------------------
		private class SockStruct : DisposableClass
		{
			public readonly SOCK_ID SockId;
			public readonly Socket SocketHandle;
			public readonly TSendQueue SendQueue;
			/// <summary>
			/// Updated on each successful send or receive completion and on each BeginSend; the
			/// echo thread compares it with the current time.
			/// </summary>
			public long LastNetworkTick;

			/// <summary>
			/// Byte count of the outstanding send, or 0 when idle.
			/// </summary>
			public int SendingSize;
			public byte[] BeginReceiveBuffer;
			/// <summary>
			/// Reassembly state for RecvData. While myRecvHeaderFlag is true, myRecvIndex counts
			/// header bytes; otherwise it counts bytes in myRecvBuffer toward myRecvLength, which
			/// is header plus payload.
			/// </summary>
			public byte[] myRecvBuffer;
			public byte[] myRecvHeader;
			public bool myRecvHeaderFlag;
			public int myRecvIndex;
			public int myRecvLength;
			public bool IsStartReceive;

			public MutexList<byte[]> myRecvBuffers;

			public SockStruct(SOCK_ID SockId , Socket SocketHandle , TSendQueue SendQueue)
			{
				this.SockId = SockId;
				this.SocketHandle = SocketHandle;
				this.SendQueue = SendQueue;
				this.LastNetworkTick = 0;
				SendingSize = 0;

				BeginReceiveBuffer = new byte[RECV_BUFFER_LENGTH];

				myRecvHeader = new byte[SOCKET_CONST.PACKET_HEADER_LENGTH];
				IsStartReceive = false;

				myRecvBuffers = new MutexList<byte[]>();
				SetRecvHeader();
			}

			protected override void FreeRessources()
			{
				// Closing the handle ends the outstanding BeginReceive and BeginSend operations;
				// their callbacks then stop at the IsDisposed checks or go down the error paths.
				SocketHandle.Close();
				SocketHandle.Dispose();

				Utils.SafeDispose(ref myRecvBuffers);
			}

			public void SetRecvHeader()
			{
				myRecvHeaderFlag = true;
				myRecvIndex = 0;
				myRecvLength = 0;
				myRecvBuffer = null;
			}
		}
	}
}
