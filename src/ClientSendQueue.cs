/*
 * Client-side send queue built on CommonSendQueue. It reports itself as always enabled, so sending
 * stops only when the base queue is closed. It sets up keyed byte and bitmap maps, a ten-slot size
 * array and a lock object, none of which the shown methods read. StopThread has an empty body.
 */
using System.Collections.Generic;
using Android.Graphics;

using LansaLin.Sock;

namespace LansaLin {
    /// <summary>입력된 큐를 가지는 전송큐 클래스</summary>
    class ClientSendQueue : CommonSendQueue<ClientSendQueue> {
        /// <summary>
        /// Always true, so the base class's Enabled reduces to "not Closed".
        /// </summary>
        protected override sealed bool _Enabled { get { return true; } }
        public ClientSendQueue() {
            // All six maps start empty.
            myOldData = new Dictionary<int, byte[]>();
            myNewData = new Dictionary<int, byte[]>();
            myEncrypted = new Dictionary<int, byte[]>();

            myOldVideo = new Dictionary<int, Bitmap>();
            myNewVideo = new Dictionary<int, Bitmap>();
            myPackVideo = new Dictionary<int, byte[]>();
        }
        #region 패킹 관련 변수들 
        Dictionary<int, byte[]> myOldData;
        Dictionary<int, byte[]> myNewData;
        Dictionary<int, byte[]> myEncrypted;

        Dictionary<int, Bitmap> myOldVideo;
        Dictionary<int, Bitmap> myNewVideo;
        Dictionary<int, byte[]> myPackVideo;
        /// <summary>
        /// Fixed at ten entries; myPVSidx is its index field.
        /// </summary>
        int[] myPackVideoSizes = new int[10];

        int myPVSidx;

        readonly object LOCK_OBJ_PACK_FUNC = new object();
        #endregion

        long queueTicks = 0;

        /// <summary>
        /// Empty body: calling it has no effect.
        /// </summary>
        public void StopThread() {
        }
    }
}
