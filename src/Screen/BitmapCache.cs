/*
 * Assembles a remote screen image from packets that all pass through one queued worker callback.
 * Size and block packets fill a pending set. An end marker promotes that set to the current frame.
 * A later decode request unpacks each block through UnpackFunc into a per-index cache, then pastes
 * every cached block into a full-size 16-bit bitmap. Blocks absent from a frame keep their last
 * decoded image, because that cache is emptied only on disposal; the caller of GetBitmap takes
 * ownership of each finished bitmap, while single-color, single-image and clear packets replace
 * the bitmap directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LansaLin.Screen
{
    class BitmapCache : DisposableClass
    {
        /// <summary>
        /// Latest finished bitmap waiting for GetBitmap; guarded by LOCK_OBJ.
        /// </summary>
        PortBitmap myBitmap;
        /// <summary>
        /// Set by UpdateBitmap and reset by GetBitmap, so a null myBitmap with this flag set still
        /// reports a change, which is how a clear reaches the caller.
        /// </summary>
        bool myBitmapChanged;
        /// <summary>
        /// myFirstSize is the size of the frame to decode; mySecondSize is the size announced for
        /// the frame still being received.
        /// </summary>
        Size myFirstSize;
        Size mySecondSize;
        /// <summary>
        /// Decoded blocks keyed by block index and kept across frames; guarded by
        /// LOCK_OBJ_UNPACK_FUNC because UnpackFunc writes it.
        /// </summary>
        Dictionary<int, PortBitmap> myParts;
        /// <summary>
        /// Packed blocks of the frame ready to decode; mySecond collects the blocks of the frame
        /// being received until its end marker arrives.
        /// </summary>
        Dictionary<int, PackLib.UnpackStruct> myFirst;
        Dictionary<int, PackLib.UnpackStruct> mySecond;
        /// <summary>
        /// True when the current frame changed and has not been decoded yet.
        /// </summary>
        bool myFirstChanged;
        /// <summary>
        /// Set by a decode request; together with the stopwatch it bounds how long decoding is put
        /// off while packets keep arriving.
        /// </summary>
        bool myDecodeBitmapFlag;
        System.Diagnostics.Stopwatch myDecodeBitmapWatch;

        /// <summary>
        /// LOCK_OBJ guards myBitmap and myBitmapChanged between the worker and GetBitmap; the
        /// second lock guards myParts and the reads of myFirst in UnpackFunc.
        /// </summary>
        readonly object LOCK_OBJ = new object();
        readonly object LOCK_OBJ_UNPACK_FUNC = new object();

        public BitmapCache()
        {
            myBitmap = null;
            myFirstChanged = false;
            myParts = new Dictionary<int, PortBitmap>();
            myFirst = new Dictionary<int, PackLib.UnpackStruct>();
            mySecond = new Dictionary<int, PackLib.UnpackStruct>();
            // Every enqueued item, including null decode requests, reaches EventQueueThreadFunc
            // through this caller, so packet handling and decoding keep queue order.
            myCaller = new PortThreadPoolCaller<byte[]>(PORT_THREAD_POOL_PRIORITY.BITMAP_CACHE_THREAD, EventQueueThreadFunc, 1);
        }
        /// <summary>
        /// The bitmap lock is released before the parts lock is taken, so the two are never held
        /// together here.
        /// </summary>
        protected override void FreeRessources()
        {
            lock (LOCK_OBJ) { Utils.SafeDispose(ref myBitmap); }
            lock (LOCK_OBJ_UNPACK_FUNC)
            {
                foreach (var part in myParts.Values)
                    part.Dispose();
                myParts.Clear();
            }
        }

        public bool Need2Decode { get { return myFirstChanged; } }
        /// <summary>
        /// A null item is the decode request marker; see EventQueueThreadFunc.
        /// </summary>
        public void Request2Decode()
        {
            myCaller.Enqueue2ThreadPool(null);
        }
        /// <summary>
        /// Returns null when nothing changed since the last call. Otherwise the bitmap moves to the
        /// caller and myBitmap is nulled, so UpdateBitmap will not dispose it; after a clear the
        /// returned struct wraps null.
        /// </summary>
        public LansaLin.Client.BitmapOutStruct GetBitmap()
        {
            lock (LOCK_OBJ)
            {
                if (!myBitmapChanged) { return null; }
                myBitmapChanged = false;

                LansaLin.Client.BitmapOutStruct ret = new LansaLin.Client.BitmapOutStruct(myBitmap);
                myBitmap = null;
                return ret;
            }
        }

        PortThreadPoolCaller<byte[]> myCaller;
        public void Enqueue(byte[] bytes)
        {
            myCaller.Enqueue2ThreadPool(bytes);
        }
        /// <summary>
        /// The clear travels as a packet, so it is applied in order after the packets queued before
        /// it.
        /// </summary>
        public void Clear()
        {
            myCaller.Enqueue2ThreadPool(PacketMaker.MakeScreenControlClear());
        }

        /// <summary>
        /// Handles one queued item: null starts a pending decode (the stopwatch starts only on the
        /// first request), anything else is a screen packet. Decoding runs once a frame is waiting
        /// and either fewer than 10 items remain queued or BITMAP_DECODE_MAX_WAIT (2000 ms) has
        /// passed since the request, so a burst of packets is mostly drained before the costly
        /// decode.
        /// </summary>
        void EventQueueThreadFunc(byte[] bytes)
        {
            if (bytes == null)
            {
                if (!myDecodeBitmapFlag)
                {
                    myDecodeBitmapFlag = true;
                    myDecodeBitmapWatch = System.Diagnostics.Stopwatch.StartNew();
                }
            }
            else
            {
                DoScreenPacket(bytes);
            }

            if (myDecodeBitmapFlag && myFirstChanged)
            {
                if (myCaller.Remain < 10 || myDecodeBitmapWatch.ElapsedMilliseconds >= SCREEN_CONST.BITMAP_DECODE_MAX_WAIT)
                {
                    myDecodeBitmapFlag = false;
                    myDecodeBitmapWatch = null;
                    DecodeBitmap();
                }
            }
        }
        /// <summary>
        /// Each packet starts with two 16-bit values; only the second, the screen code, picks a
        /// case, and control packets carry a further 16-bit control code.
        /// </summary>
        void DoScreenPacket(byte[] bytes)
        {
            GetBuffer buf = new GetBuffer(bytes);
            ushort sig = buf.Get16u();
            PACKET.SCREEN_CODE code = (PACKET.SCREEN_CODE)buf.Get16u();
            switch (code)
            {
                case PACKET.SCREEN_CODE.BITMAP_SIZE:
                    {
                        short w = buf.Get16();
                        short h = buf.Get16();
                        // Applies to the frame still being received; it becomes the decode size
                        // only at END_BITMAP_PART.
                        mySecondSize = new Size(w, h);
                    }
                    break;
                case PACKET.SCREEN_CODE.BITMAP_PART_V2:
                    {
                        // Body after the header: block index, 32-bit flags, packed data and, when
                        // SC_TYPE_MD5 is set, a trailing MD5_LENGTH-byte digest split off the end.
                        ushort pos = buf.Get16u();
                        uint flag = buf.Get32u();
                        bool MD5_FLAG = ((flag & SCREEN_CONST.SC_TYPE_MD5) != 0);
                        if (MD5_FLAG && buf.Remain < GLOBAL_CONST.MD5_LENGTH) { D.NeverHere(); break; }
                        byte[] data;
                        byte[] md5;
                        if (MD5_FLAG)
                        {
                            data = buf.Get(buf.Remain - GLOBAL_CONST.MD5_LENGTH);
                            md5 = buf.Get(buf.Remain);
                        }
                        else
                        {
                            data = buf.Get(buf.Remain);
                            md5 = null;
                        }
                        // A later part for the same index replaces the earlier one within this
                        // frame.
                        mySecond[pos] = new PackLib.UnpackStruct(flag, data, md5);
                    }
                    break;
                case PACKET.SCREEN_CODE.CONTROL:
                    switch ((PACKET.SCREEN_CONTROL_CODE)buf.Get16u())
                    {
                        case PACKET.SCREEN_CONTROL_CODE.END_BITMAP_PART:
                            BitmapEndReceived();
                            break;
                        case PACKET.SCREEN_CONTROL_CODE.CLEAR:
                            BitmapClearReceived();
                            break;
                        case PACKET.SCREEN_CONTROL_CODE.SINGLE_IMAGE:
                            PACKET.SCREEN_CONTROL_SINGLE_IMAGE_CODE sic = buf.GetEnum<PACKET.SCREEN_CONTROL_SINGLE_IMAGE_CODE>();
                            switch (sic)
                            {
                                case PACKET.SCREEN_CONTROL_SINGLE_IMAGE_CODE.COLOR:
                                    {
                                        int w = buf.Get16u();
                                        int h = buf.Get16u();
                                        int color = buf.Get32();
                                        SingleColorReceived(w, h, color);
                                    }
                                    break;
                                case PACKET.SCREEN_CONTROL_SINGLE_IMAGE_CODE.MEMORY_STREAM:
                                    {
                                        int w = buf.Get16u();
                                        int h = buf.Get16u();
                                        int size = buf.Get32();
                                        // Rejects negative sizes and sizes past the end of the
                                        // packet before allocating.
                                        if (size < 0 || size > buf.Remain) { D.NeverHere(); break; }
                                        byte[] data = new byte[size];
                                        // Copies straight from the buffer's backing array,
                                        // starting at its current read offset.
                                        Array.Copy(buf.GetBufferBytes(), buf.BufferOffset, data, 0, size);
                                        SingleImageReceived(w, h, data);
                                    }
                                    break;
                                default:
                                    D.NeverHere();
                                    break;
                            }
                            break;
                        default:
                            D.NeverHere();
                            break;
                    }
                    break;
                default:
                    D.NeverHere();
                    break;
            }
        }
        void UpdateBitmap(PortBitmap bmp)
        {
            lock (LOCK_OBJ)
            {
                // An earlier bitmap not yet taken by GetBitmap is disposed here and replaced.
                Utils.SafeDispose(ref myBitmap); myBitmap = bmp;
                myBitmapChanged = true;
            }
        }
        void BitmapClearReceived()
        {
            // Flagging a change with an empty size makes the next DecodeBitmap clear the flag and
            // return without composing anything.
            myFirstChanged = true;

            myFirstSize = Size.Empty;
            mySecondSize = Size.Empty;
            myFirst.Clear();
            mySecond.Clear();
            UpdateBitmap(null);
        }

        void SingleColorReceived(int w, int h, int c)
        {
            Color color = Color.FromArgb(c);

            PortBitmap bmp = PortBitmap.FromSingleColor(w, h, PortBitmap.PortPixelFormat.Format16bppRgb565, color);

            // Pending and current blocks are dropped and both sizes emptied, so a later decode
            // cannot paint over this color.
            myFirstChanged = true;
            myFirstSize = Size.Empty;
            mySecondSize = Size.Empty;
            myFirst.Clear();
            mySecond.Clear();
            UpdateBitmap(bmp);
        }
        /// <summary>
        /// Unlike SingleColorReceived, this leaves the block state untouched.
        /// </summary>
        void SingleImageReceived(int w, int h, byte[] bytes)
        {
            PortBitmap bmp = PortBitmap.FromStream(w, h, bytes);
            UpdateBitmap(bmp);
        }
        void BitmapEndReceived()
        {
            // Promotes the received frame: its size becomes the decode size and its blocks are
            // merged into myFirst, overwriting any block with the same index that is still
            // undecoded.
            myFirstChanged = true;

            myFirstSize = mySecondSize;
            int n = 0;
            foreach (KeyValuePair<int, PackLib.UnpackStruct> p in mySecond)
            {
                D.Assert(p.Value != null);
                if (p.Value != null)
                {
                    myFirst[p.Key] = p.Value;
                    n++;
                }
            }
            mySecond.Clear();
        }

        void DecodeBitmap()
        {
            // The flag is cleared before the size check, so an empty-size change is consumed
            // without producing a bitmap.
            if (!myFirstChanged) { return; }
            myFirstChanged = false;
            if (myFirstSize.IsEmpty) { return; }

            PortBitmap FullSizeBitmap;
            {
                try
                {
                    // Only indexes with a non-null packed block are unpacked; each one goes to
                    // UnpackFunc on the unpack pool.
                    HashSet<int> idxary = new HashSet<int>();
                    foreach (var P_Key in myFirst)
                    {
                        D.Assert(P_Key.Value != null);
                        if (P_Key.Value != null)
                        {
                            idxary.Add(P_Key.Key);
                        }
                    }

                    PortThreadPoolMultiJob<int>.Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY.BITMAP_UNPACK, UnpackFunc, idxary, true);
                }
                catch (Exception e)
                {
                    // A failure while dispatching is logged, and composition still goes ahead with
                    // whatever is cached.
                    D.Dump(D.LEVEL.ERROR, e);
                }

                myFirst.Clear();
                // The composite is always 16-bit RGB565, whatever depth each block was decoded in;
                // every cached block is pasted at the top-left corner given by its index.
                FullSizeBitmap = new PortBitmap(myFirstSize.Width, myFirstSize.Height, PortBitmap.PortPixelFormat.Format16bppRgb565);
                foreach (var P_Key in myParts)
                {
                    if (P_Key.Value != null)
                    {
                        Point pt = SCREEN_CONST.IndexToPoint(P_Key.Key);
                        int minw = Math.Min(SCREEN_CONST.BLOCK_SIZE, myFirstSize.Width - pt.X);
                        int minh = Math.Min(SCREEN_CONST.BLOCK_SIZE, myFirstSize.Height - pt.Y);
                        PortBitmap.BitmapCopyTo(P_Key.Value, FullSizeBitmap, pt.X, pt.Y);
                    }
                }
            }

            UpdateBitmap(FullSizeBitmap);
        }
        /// <summary>
        /// Unpacks one block of the current frame. Edge blocks are clipped: in a frame 1000 pixels
        /// wide, column 31 gives X 992 and width min(32, 8) = 8. Blocks lying wholly outside the
        /// frame are skipped and keep their old cached image.
        /// </summary>
        void UnpackFunc(int index)
        {
            Point pos = SCREEN_CONST.IndexToPoint(index);
            int minw = Math.Min(SCREEN_CONST.BLOCK_SIZE, myFirstSize.Width - pos.X);
            int minh = Math.Min(SCREEN_CONST.BLOCK_SIZE, myFirstSize.Height - pos.Y);
            if (minw <= 0 || minh <= 0) { return; }

            PackLib.UnpackStruct unp;
            lock (LOCK_OBJ_UNPACK_FUNC) { unp = myFirst[index]; }

            // The expected pixel count is the clipped area, for example 8 × 32 = 256.
            byte[] body = PackLib.Unpack(unp, minw * minh);
            if (body == null) { D.NeverHere(); return; }
            int bpp;
            // Depth is inferred from the decoded length: 256 pixels give 768 bytes at 24-bit or
            // 512 at 16-bit, and any other length drops the block.
            if (body.Length == minw * minh * 3) { bpp = 3; }
            else if (body.Length == minw * minh * 2) { bpp = 2; }
            else
            {
                D.NeverHere();
                return;
            }
            PortBitmap part = PortBitmap.FromPixelBuffer(minw, minh, (bpp == 2 ? PortBitmap.PortPixelFormat.Format16bppRgb565 : PortBitmap.PortPixelFormat.Format24bppRgb), body);

            lock (LOCK_OBJ_UNPACK_FUNC)
            {
                // The previous block at this index is disposed before it is replaced.
                if (myParts.TryGetValue(index, out PortBitmap old))
                {
                    Utils.SafeDispose(ref old);
                }
                myParts[index] = part;
            }
        }
    }
}
