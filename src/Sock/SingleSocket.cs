/*
 * Client side of the same machinery, for exactly one outgoing TCP connection. Each constructor
 * connects synchronously, registers the socket through RegisterClientSocket and then fetches its
 * send queue, so SendQueue is usable as soon as construction returns. Receiving does not begin
 * until StartReceive is called. Received packets and errors are forwarded to the delegates given
 * at construction; the accept and custom hooks are not expected to run.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LansaLin.Sock
{
	//================================================================================
	internal class SingleSocket<TSendQueue> : MultiSocket<TSendQueue> where TSendQueue : BaseSendQueue<TSendQueue> , new()
	{
		public readonly TSendQueue SendQueue;
		private SOCK_ID mySockId;
		private readonly DelegateOnError myOnError;
		private readonly DelegateOnRecv myOnRecv;

		//================================================================================
		public SingleSocket(string SockName , IPEndPoint RemoteEndPoint ,
							DelegateOnError OnError , DelegateOnRecv OnRecv) : base(SockName)
		{
			myOnError = OnError;
			myOnRecv = OnRecv;

			// ConnectTo must set mySockId before the next line looks up the send queue.
			ConnectTo(RemoteEndPoint , null);

			this.SendQueue = GetSendQueue(mySockId);
		}
		//--------------------------------------------------------------------------------
		public SingleSocket(string SockName , IPEndPoint RemoteEndPoint , IPAddress LocalIpAddress ,
							DelegateOnError OnError , DelegateOnRecv OnRecv) : base(SockName)
		{
			myOnError = OnError;
			myOnRecv = OnRecv;

			ConnectTo(RemoteEndPoint , LocalIpAddress);

			this.SendQueue = GetSendQueue(mySockId);
		}
		//--------------------------------------------------------------------------------
		private void ConnectTo(IPEndPoint RemoteEndPoint , IPAddress LocalIpAddress)
		{
			Socket handle = null;

			try
			{
				handle = new Socket(AddressFamily.InterNetwork , SocketType.Stream , ProtocolType.Tcp);

				if(LocalIpAddress != null)
				{
					// Port 0 lets the OS choose the local port; only the local address is fixed.
					handle.Bind(new IPEndPoint(LocalIpAddress , 0));
				}

				handle.Connect(RemoteEndPoint);
				handle.SetSocketOption(SocketOptionLevel.Socket , SocketOptionName.ReuseAddress , true);

				D.Write(D.LEVEL.NO_FILE , "Socket Connected = " + handle.LocalEndPoint + " => " + handle.RemoteEndPoint);

				this.mySockId = RegisterClientSocket(handle , SockName);
			}
			catch(SocketException e)
			{
				// On failure, the half-built socket and the base class resources are released
				// before the exception leaves the constructor.
				Utils.SafeDispose(ref handle);
				FreeRessources();

				if(e.ErrorCode == 10061) //"대상 컴퓨터에서 연결을 거부했으므로 연결할 수 없습니다.
				{
					// This error code is raised as LiveSamException CONNECT_FAILED; every other
					// socket error is rethrown as it is.
					throw new LiveSamException(LIVE_SAM_ERROR_CODE.CONNECT_FAILED);
				}

				throw e;
			}
			catch(Exception e)
			{
				Utils.SafeDispose(ref handle);
				FreeRessources();
				throw e;
			}
		}

		//================================================================================
		protected sealed override void PreSocketDispose()
		{
			// Runs at the start of disposal, before the socket itself is disposed.
			mySockId = null;
		}
		//--------------------------------------------------------------------------------
		protected sealed override void PostSocketDispose()
		{
		}
		//================================================================================
		protected sealed override bool OnAccept(SOCK_ID SockId , TSendQueue SendQueue)
		{
			D.NeverHere();
			return true;
		}
		//================================================================================
		protected sealed override void OnError(SOCK_ID SockId , TSendQueue SendQueue , Exception e)
		{
			// The socket id and queue are dropped; only the exception reaches the delegate, and it
			// is null on an orderly close or a peer disconnect.
			if(myOnError != null) myOnError(e);
		}
		//================================================================================
		protected sealed override void OnRecv(SOCK_ID SockId , TOKEN_ID TokId , byte[] bytes)
		{
			// Echo packets never reach here because RecvSock filters them out.
			if(myOnRecv != null) myOnRecv(TokId , bytes);
		}
		//================================================================================
		protected override void OnCustom(object obj)
		{
			D.NeverHere();
		}
		//================================================================================
		public void StartReceive()
		{
			// Call this once after construction; a second call only reaches D.NeverHere.
			StartReceive(mySockId);
		}
		//================================================================================
		public IPEndPoint RemoteEndPoint
		{
			get { return mySockId.RemoteEndPoint; }
		}
		//--------------------------------------------------------------------------------
		public IPAddress RemoteAddress
		{
			get { return mySockId.RemoteAddress; }
		}

		//================================================================================
		public delegate void DelegateOnError(Exception e);
		public delegate void DelegateOnRecv(TOKEN_ID TokId , byte[] bytes);
	}
}
