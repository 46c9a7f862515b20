/*
 * Gathers outgoing chat, audio, video, whiteboard and bitmap packets in separate queues and hands
 * them out as size-capped batches. Enqueue methods such as EnqueueChat add under the base class's
 * LOCK_OBJ and then call InvokeSend. _Dequeue builds one BufferStruct per call by draining the
 * queues in a fixed priority order: chat, audio, video slots, whiteboard, then bitmap. Pending
 * first-bitmap parts are moved into the bitmap queue once that queue is empty. Audio is trimmed to
 * a maximum count, so when the link is slow the oldest audio is dropped instead of accumulating.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LansaLin.Sock;

namespace LansaLin {
    // 입출력 Queue가 다르고, NULL 대입에 대한 정책도 입출력이 다르기 때문에 공통 부분 구현.
    abstract class CommonSendQueue<TSelf> : BaseSendQueue<TSelf> where TSelf : CommonSendQueue<TSelf>, new() {
        /// <summary>
        /// Supplied by the subclass and combined with the base Closed flag in Enabled.
        /// </summary>
        protected abstract bool _Enabled { get; }

        /// <summary>
        /// Video uses a fixed array of 16 slots instead of a queue, so each slot holds at most one
        /// pending packet.
        /// </summary>
        public CommonSendQueue() {
            myChatQueue = new Queue<byte[]>();
            myAudioQueue = new Queue<TimeBytes>();
            myVideoQueue = new byte[16][];
            myBitmapQueue = new Queue<byte[]>();
            myWhiteBoardQueue = new WhiteBoardSendQueue<byte[]>();

            myFirstBitmapDone = false;
            myFirstBitmapSize = null;
            myFirstBitmapPart = new Dictionary<int, byte[]>();
            mySecondBitmapSize = null;
            mySecondBitmapPart = new Dictionary<int, byte[]>();
        }

        /// <summary>
        /// Empties every queue and nulls all video slots; the first and second bitmap fields keep
        /// their values.
        /// </summary>
        protected override void ClearAll()
        {
            myChatQueue.Clear();
            myAudioQueue.Clear();
            Array.Clear(myVideoQueue, 0, myVideoQueue.Length);
            myBitmapQueue.Clear();
            myWhiteBoardQueue.Clear();
        }

        /// <summary>
        /// Checked by EnqueueChat before it takes the lock; once Closed is set, new chat is
        /// silently dropped.
        /// </summary>
        protected bool Enabled { get { return !Closed && _Enabled; } }

        private Queue<byte[]> myChatQueue;
        private Queue<TimeBytes> myAudioQueue;
        /// <summary>
        /// Slot-indexed video packets; _Dequeue sends and nulls each non-null slot, and a new write
        /// to a slot overwrites any unsent packet there.
        /// </summary>
        private byte[][] myVideoQueue;
        private Queue<byte[]> myBitmapQueue;
        private WhiteBoardSendQueue<byte[]> myWhiteBoardQueue;

        /// <summary>
        /// When true and the bitmap queue is empty, _Dequeue moves the stored size packet and parts
        /// into the bitmap queue, followed by the end-of-bitmap marker.
        /// </summary>
        private bool myFirstBitmapDone;
        private byte[] myFirstBitmapSize;
        private Dictionary<int, byte[]> myFirstBitmapPart;
        private byte[] mySecondBitmapSize;
        private Dictionary<int, byte[]> mySecondBitmapPart;

        /// <summary>
        /// Audio entry that records the local time when it was queued, next to the payload.
        /// </summary>
        class TimeBytes
        {
            public readonly DateTime PutTime;
            public readonly byte[] bytes;
            public TimeBytes(byte[] bytes)
            {
                PutTime = DateTime.Now;
                this.bytes = bytes;
            }
        }
        /// <summary>
        /// 16 &lt;&lt; 10 = 16384 bytes; the check comes before each item is added, so a batch can
        /// overshoot by one item.
        /// </summary>
        private const int MAX_PACKET_LENGTH = 16 << 10;

        private static readonly byte[] myScreenControlEndBitmapPart = PacketMaker.MakeScreenControlEndBitmapPart();
        private static readonly byte[] myScreenControlClear = PacketMaker.MakeScreenControlClear();

        public bool need2Refresh = false;

        /// <summary>
        /// Builds one batch without copying payloads: each queued array is wrapped in an
        /// ArraySegment. Example: a 10000-byte chat and three 4000-byte audio packets give 10000,
        /// then 14000, then 18000, which stops the loop; the third audio packet waits for the next
        /// call. Returns null when every queue was empty.
        /// </summary>
        protected override BufferStruct _Dequeue()
        {
            LinkedList<ArraySegment<byte>> segments = new LinkedList<ArraySegment<byte>>();
            int totalLength = 0;

            // Trims audio first so a backlog above the limit is never sent.
            DeleteOldQueue();

            try {
                // The flush runs only once earlier bitmap data has fully drained, so the parts of
                // two images never interleave.
                if (myBitmapQueue.Count == 0 && myFirstBitmapDone)
                {
                    myFirstBitmapDone = false;

                    if (myFirstBitmapSize != null)
                    {
                        myBitmapQueue.Enqueue(myFirstBitmapSize);
                        myFirstBitmapSize = null;
                    }

                    // Parts are queued after the size packet and before the end marker; null
                    // values are skipped.
                    foreach (var pair in myFirstBitmapPart)
                    {
                        D.Assert(pair.Value != null, null);
                        if (pair.Value != null)
                            myBitmapQueue.Enqueue(pair.Value);
                    }
                    myFirstBitmapPart.Clear();
                    myBitmapQueue.Enqueue(myScreenControlEndBitmapPart);
                }
            } catch (Exception) {
                // Any failure during the flush is only recorded in this public flag, and batching
                // continues with the other queues.
                need2Refresh = true;
            }

            // Chat drains first, so it takes priority over media when the 16384-byte cap is
            // reached.
            while (myChatQueue.Count > 0 && totalLength < MAX_PACKET_LENGTH) {
                byte[] b = myChatQueue.Dequeue();

                segments.AddLast(new ArraySegment<byte>(b));
                totalLength += b.Length;
            }

            while (myAudioQueue.Count > 0 && totalLength < MAX_PACKET_LENGTH) {
                TimeBytes b = myAudioQueue.Dequeue();

                segments.AddLast(new ArraySegment<byte>(b.bytes));
                totalLength += b.bytes.Length;
            }

            // Stops scanning as soon as the cap is reached; the remaining slots keep their data
            // for the next call.
            for (int i = 0; i < myVideoQueue.Length && totalLength < MAX_PACKET_LENGTH; i++)
            {
                if (myVideoQueue[i] != null)
                {
                    segments.AddLast(new ArraySegment<byte>(myVideoQueue[i]));
                    totalLength += myVideoQueue[i].Length;
                    myVideoQueue[i] = null;
                }
            }

            while (myWhiteBoardQueue.Count>0 && totalLength < MAX_PACKET_LENGTH) {
                byte[] b = myWhiteBoardQueue.Dequeue();
                segments.AddLast(new ArraySegment<byte>(b));
                totalLength += b.Length;
            }

            while (myBitmapQueue.Count > 0 && totalLength < MAX_PACKET_LENGTH) {
                byte[] b = myBitmapQueue.Dequeue();

                segments.AddLast(new ArraySegment<byte>(b));
                totalLength += b.Length;
            }

            // The segment list is copied into an array for BufferStruct, together with the total
            // byte count.
            return (totalLength > 0) ? new BufferStruct(segments.ToArray(), totalLength) : null;
        }

        /// <summary>
        /// Drops the oldest audio entries until no more than
        /// CLIENT_AUDIO_CONST.AUDIO_MAX_PACKET_COUNT remain.
        /// </summary>
        private void DeleteOldQueue()
        {
            while (myAudioQueue.Count > CLIENT_AUDIO_CONST.AUDIO_MAX_PACKET_COUNT)
                myAudioQueue.Dequeue();
        }

        /// <summary>
        /// Queues one chat packet under LOCK_OBJ and then asks the base class to send.
        /// </summary>
        public void EnqueueChat(byte[] bytes)
        {
            // Read without the lock, so the check and the enqueue are not atomic with respect to
            // Close.
            if (!Enabled) return;
            lock (LOCK_OBJ) {

                myChatQueue.Enqueue(bytes);

                DeleteOldQueue();
            }
            // Called after the lock is released, so the sending path can take LOCK_OBJ itself.
            InvokeSend();
        }
    }
}
