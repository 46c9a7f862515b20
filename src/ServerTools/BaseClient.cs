/*
 * Runs a request-reply channel to a manager server over one socket. Command sends a request. For
 * commands carrying NEED_RETURN_FLAG, it then blocks until the receive callback stores a
 * MANAGER_ACK reply and signals the event. The lock lets only one request wait at a time, so each
 * reply pairs with the single pending request. Incoming MANAGER packets whose version matches go
 * to the subclass through OnClientCommand, and Close marks the client closed and wakes any waiting
 * Command, which then throws.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using LansaLin.Sock;

namespace LansaLin.ServerTools
{
    abstract class BaseClient : DisposableClass
    {
        SingleSocket<SimpleSendQueue> mySocket = null;
        readonly int myVersion;
        bool myClosed = false;
        byte[] myManagerAckBuf = null;
        AutoResetEvent myManagerAckEvent = null;

        public bool Closed { get { return myClosed; } }

        /// <summary>
        /// The ack event is created before receiving starts, so it exists by the time a reply can
        /// arrive.
        /// </summary>
        public BaseClient(IPEndPoint ep, int version)
        {
            myVersion = version;
            myClosed = false;
            mySocket = new SingleSocket<SimpleSendQueue>(this.GetType().Name, ep, OnErrorCallback, OnRecvCallback);
            myManagerAckEvent = new AutoResetEvent(false);
            myManagerAckBuf = null;
            mySocket.StartReceive();
        }

        /// <summary>
        /// Disposes the socket first, then the event, then runs the subclass's own cleanup.
        /// </summary>
        protected sealed override void FreeRessources()
        {
            Utils.SafeDispose(ref mySocket);
            Utils.SafeDispose(ref myManagerAckEvent);
            _Dispose();
        }
        protected abstract void _Dispose();

        protected readonly object LOCK_OBJ = new object();

        protected GetBuffer Command(SERVER_TOOLS_CMD cmd, PutBuffer buf)
        {
            if (mySocket == null) { throw new LiveSamException(LIVE_SAM_ERROR_CODE.MANAGER_SOCKET_CLOSED); }
            if (mySocket.SendQueue == null) { throw new LiveSamException(LIVE_SAM_ERROR_CODE.MANAGER_SOCKET_CLOSED); }

            lock (LOCK_OBJ)
            {
                if (myClosed) { throw new LiveSamException(LIVE_SAM_ERROR_CODE.MANAGER_SOCKET_CLOSED); }

                try
                {
                    byte[] bytes = buf.ToByteArray(TOKEN_ID.MANAGER);
                    mySocket.SendQueue.Enqueue(bytes);

                    if ((cmd & SERVER_TOOLS_CMD.NEED_RETURN_FLAG) == 0) { return null; }

                    // Waits with no timeout; only a reply or Close ends the wait.
                    myManagerAckEvent.WaitOne();

                    // Close also signals the event, so a wake-up may carry no reply; this flag
                    // tells the two cases apart.
                    if (myClosed) { throw new LiveSamException(LIVE_SAM_ERROR_CODE.MANAGER_SOCKET_CLOSED); }

                    GetBuffer ret = new GetBuffer(myManagerAckBuf);
                    myManagerAckBuf = null;
                    return ret;
                }
                catch (Exception e)
                {
                    // Any failure after the client was closed is reported as a closed socket.
                    if (myClosed) { throw new LiveSamException(LIVE_SAM_ERROR_CODE.MANAGER_SOCKET_CLOSED); }
                    else { throw e; }
                }
            }
        }
        public void Start()
        {
        }
        void OnErrorCallback(Exception e)
        {
            D.Write(D.LEVEL.NOTICE, GetType().Name + ".OnErrorCallback()");
            Close();
        }
        void OnRecvCallback(TOKEN_ID TokId, byte[] bytes)
        {
            if (TokId == TOKEN_ID.MANAGER)
            {
                GetBuffer buf = new GetBuffer(bytes);
                // Pushed commands begin with the protocol version and command code; a packet with
                // a mismatched version is dropped.
                int version = buf.Get32();
                SERVER_TOOLS_CMD cmd = buf.GetEnum<SERVER_TOOLS_CMD>();
                if (version != myVersion) { D.Write(D.LEVEL.ERROR, "HOST_MANAGER_VERSION is not valid"); return; }

                try
                {
                    OnClientCommand(cmd, buf);
                    D.Assert(buf.Remain == 0);
                }
                catch (Exception e)
                {
                    D.Dump(D.LEVEL.ERROR, e);
                }
            }
            else if (TokId == TOKEN_ID.MANAGER_ACK)
            {
                // The reply is stored before the event is set, so the waiting Command finds it on
                // waking.
                myManagerAckBuf = bytes;
                myManagerAckEvent.Set();
            }
            else { D.NeverHere(); return; }
        }

        public void Close()
        {
            myClosed = true;
            if (myManagerAckEvent != null)
            {
                myManagerAckEvent.Set();
                Utils.SafeDispose(ref myManagerAckEvent);
            }
        }
        protected abstract void OnClientCommand(SERVER_TOOLS_CMD cmd, GetBuffer buf);
    }

}
