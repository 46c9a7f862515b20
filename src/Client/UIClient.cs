/*
 * Receives session callbacks from the base client and turns them into state the user interface
 * polls. Chat and system events go into a locked output list, per-caster audio and video go into
 * per-position CasterOutStruct slots, screen packets go to a bitmap cache, and whiteboard records
 * go into a queue. The ClientRecv_ overrides only store or enqueue. GetAudioVideoOut and
 * GetScreenOut detach what has accumulated in the caster slots and the whiteboard queue, then
 * reset it. Video arrives as whole images, as tiles patched into a cached frame per caster, or as
 * H.264 frames decoded by one decoder per caster; audio is copied as is or decoded by one Opus
 * decoder per caster. Init must run before any receive callback, because it creates the output
 * list, the caster slots and the decoders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using LansaLin.Screen;
using System.Net;

using PACKET = LansaLin.PACKET;
using GetBuffer = LansaLin.GetBuffer;
using FragLabs.Audio.Codecs;

namespace LansaLin.Client
{
    /// <summary>
    /// User Interface 와 LiveSam Server 간의 소통을 담당.
    /// </summary>
    sealed internal class UIClient : BaseClient, IUIClient, IUIClient4Grabber
    {
        //
        // 초기화
        //
        Dictionary<ushort, CasterOutStruct> myCasterOut; //캐스터 Pos - 방송자의 Video, Audio 정보를 가짐
        bool myIsReady; //서버에 로그인 준비가 완료되었는지를 나타냄 (로그인 완료 여부 아님)
        /// <summary>
        /// Set when a logout is treated as final in ClientRecv_ErrorCodeLogout; once true, later
        /// local disconnects no longer trigger a reconnect.
        /// </summary>
        bool myDisconnected;
        /// <summary>
        /// Counts reconnect attempts after local disconnects; a successful login resets it to zero,
        /// and retries stop once it reaches 2.
        /// </summary>
        int myDisconnectedCount;

        bool myVideoBitmapLock;

        /// <summary>
        /// Receives screen packets whole; created in Init and disposed in FreeAfterSession.
        /// </summary>
        BitmapCache myBitmapCache;

        /// <summary>
        /// Guards lookups in myCasterOut, which both the receive path and GetAudioVideoOut read;
        /// each slot also has its own lock for its contents.
        /// </summary>
        readonly object LOCK_CASTER_OUT = new object();

        /// <summary>
        /// Last full video frame per caster position. The PART path patches tiles into it and the
        /// JPG and MP4 paths replace it; callers only ever receive clones of it.
        /// </summary>
        PortBitmap[] myVideoBitmap = new PortBitmap[GLOBAL_CONST.MAX_CASTER_COUNT];

        /// <summary>
        /// Index of this user in the caster table, or ushort.MaxValue when the user holds no
        /// position; set by ClientRecv_CasterInfo.
        /// </summary>
        ushort myCasterPos = ushort.MaxValue;

        /// <summary>
        /// One H.264 decoder per caster position, created lazily and rebuilt whenever that caster's
        /// frame size changes.
        /// </summary>
        FFmpeg.H264Decoder[] h264Decoders = new FFmpeg.H264Decoder[GLOBAL_CONST.MAX_CASTER_COUNT];

        /// <summary>
        /// Frame size each position's decoder was built for; compared against every incoming MP4
        /// frame.
        /// </summary>
        Size[] ffmpegFrameSizes = new Size[GLOBAL_CONST.MAX_CASTER_COUNT];

        /// <summary>
        /// Connects through the base class with credentials and an endpoint. If Init throws, the
        /// partly built client is disposed before the exception is rethrown.
        /// </summary>
        public UIClient(string UserLoginId, string Password, IPEndPoint ep)
            : base (UserLoginId, Password, ep)
        {
            try
            {
                D.Write(D.LEVEL.DEBUG, "UIClient Connect To Lecture Server at " + ep);
                Init();
            }
            catch (Exception e)
            {
                Dispose();
                throw e;
            }
        }

        /// <summary>
        /// Builds a client from a file name passed to the base class instead of credentials and an
        /// endpoint, with the same Init and cleanup on failure.
        /// </summary>
        public UIClient(string VodFileName)
            : base(VodFileName)
        {
            try
            {
                Init();
            }
            catch (Exception e)
            {
                Dispose();
                throw e;
            }
        }

        /// <summary>
        /// Creates the shared outputs before any receive callback can use them: the chat list, one
        /// empty output slot and one Opus decoder for each position from 0 to MAX_CASTER_COUNT-1,
        /// and the screen cache.
        /// </summary>
        void Init()
        {
            myChatOutput = new MutexList<ChatOutputStruct>();

            myCasterOut = new Dictionary<ushort, CasterOutStruct>();
            for (ushort i = 0; i < GLOBAL_CONST.MAX_CASTER_COUNT; ++i)
            {
                myCasterOut[i] = new CasterOutStruct();
                // myDecoders is initialised where it is declared further down, and field
                // initialisers run before this code, so the array already exists here.
                myDecoders[i] = OpusDecoder.Create(CLIENT_AUDIO_CONST.SAMPLE_RATE, CLIENT_AUDIO_CONST.CHANNELS);
            }

            myBitmapCache = new BitmapCache();
        }

        
        /// <summary>
        /// Nothing needs releasing before the session closes.
        /// </summary>
        protected override void FreeBeforeSession()
        {
        }

        protected override void FreeAfterSession()
        {
            // The field is passed by reference so the helper can act on the field itself.
            Utils.SafeDispose(ref myBitmapCache);
        }

        //
        // Recv - Login
        //
        protected override void ClientRecv_UserLogin()
        {
            // A successful login marks the client ready and resets the retry count, so a later
            // local disconnect gets two fresh reconnect attempts.
            myIsReady = true;
            myDisconnectedCount = 0;           
        }

        /// <summary>
        /// A failed login still sets the ready flag, so a UI waiting on IsReady stops waiting and
        /// finds the exit event in the chat output.
        /// </summary>
        public override void ClientRecv_UserLoginFailed(LIVE_SAM_ERROR_CODE ErrorCode)
        {
            // OK is not a failure; receiving it here is treated as a protocol error and nothing is
            // queued.
            if (ErrorCode == LIVE_SAM_ERROR_CODE.OK)
            {
                D.NeverHere(null);
                return;
            }

            myChatOutput.Add(ChatOutputStruct.NewExit(ErrorCode));
            myIsReady = true;
        }

        
        //
        // Recv - Error Code
        //
        protected override void ClientRecv_ErrorCodeNormal(LIVE_SAM_ERROR_CODE ErrorCode)
        {
            // OK and logout codes are handled elsewhere; only other errors are shown, as
            // system-message text.
            if (ErrorCode == LIVE_SAM_ERROR_CODE.OK || ErrorCode.IsLogout())
            {
                D.NeverHere(null);
                return;
            }

            myChatOutput.Add(ChatOutputStruct.NewSysMsg(ErrorCode.Enum2String()));
        }

        protected override void ClientRecv_ErrorCodeLogout(LIVE_SAM_ERROR_CODE ErrorCode)
        {
            // Automatic reconnect applies only to a non-teacher whose connection dropped locally,
            // who is not closing, who has not been logged out for good, and who has used fewer
            // than two retries. For example, a third drop in a row with no successful login in
            // between falls through to the exit path.
            if (!Config.IsTeacher && !Config.UserClosing && !myDisconnected && ErrorCode == LIVE_SAM_ERROR_CODE.LOGOUT_LOCAL_DISCONNECTED && myDisconnectedCount < 2)
            {
                myDisconnectedCount++;
                D.Write(D.LEVEL.NO_FILE, "Retry " + myDisconnectedCount);
                try
                {
                    Reconnect();

                }
                catch (Exception) //여기로 들어올때는 실제로 서버에 접근할 수 없음.
                {
                    // A failed reconnect only posts a disconnect notice; myDisconnected stays
                    // false, so a later local disconnect can still retry while the count allows.
                    myChatOutput.Add(ChatOutputStruct.NewDisconnect(ErrorCode));                                                

                }
                return;
            }

            // Past the retry branch, only genuine logout codes are expected; anything else is
            // treated as a protocol error.
            if (ErrorCode == LIVE_SAM_ERROR_CODE.OK || !ErrorCode.IsLogout())
            {
                D.NeverHere(null);
                return;
            }

            // Marks the session as finished so no later logout triggers a reconnect, then posts an
            // exit event for the UI.
            myDisconnected = true;
            myChatOutput.Add(ChatOutputStruct.NewExit(ErrorCode));                                                                                      
        }

        /// <summary>
        /// Events handed to the UI through GetChats; the receive callbacks add to it from the
        /// network side.
        /// </summary>
        MutexList<ChatOutputStruct> myChatOutput;

        public override void ClientRecv_Chat(uint UserKey, long Ticks, byte[] BytesStr)
        {
            // Chat, whisper, notice and system text are only queued here, in arrival order.
            myChatOutput.Add(ChatOutputStruct.NewChat(this, UserKey, Ticks, BytesStr));
        }

        public override void ClientRecv_Whisper(uint Sender, uint Receiver, long Ticks, byte[] BytesStr)
        {
            myChatOutput.Add(ChatOutputStruct.NewWhisper(this, Sender, Receiver, Ticks, BytesStr));
        }

        public override void ClientRecv_Notice(string msg)
        {
            myChatOutput.Add(ChatOutputStruct.NewNoitce(msg));
        }

        protected override void ClientRecv_SysMsg(string msg)
        {
            myChatOutput.Add(ChatOutputStruct.NewSysMsg(msg));
        }


        protected override void ClientRecv_SysCmd(CHAT_COMMAND cmd)
        {
            // Only teacher-move-off, sub-teacher set and off, and whiteboard-owner set and off
            // reach the UI; caster-on, the other teacher-move commands and any unlisted command
            // are dropped.
            switch (cmd)
            {
                case CHAT_COMMAND.CASTER_ON: break;
                case CHAT_COMMAND.TEACHER_MOVE: break;
                case CHAT_COMMAND.TEACHER_MOVE_ON: break;
                case CHAT_COMMAND.TEACHER_MOVE_OFF: myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.TEACHER_MOVE_OFF)); break;
                case CHAT_COMMAND.TEACHER_SUB_SET: myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.TEACHER_SUB_SET)); break;
                case CHAT_COMMAND.TEACHER_SUB_OFF: myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.TEACHER_SUB_OFF)); break;
                case CHAT_COMMAND.WHITEBOARD_OWNER_SET: myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.WHITEBOARD_OWNER_SET)); break;
                case CHAT_COMMAND.WHITEBOARD_OWNER_OFF: myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.WHITEBOARD_OWNER_OFF)); break;
            }
        }


        protected override void ClientRecv_UserInfo(ClientUserStruct user)
        {
            // 자신이 퇴실 명령을 받음
            if (string.Equals(user.UserAlias, MyUserAlias) && user.kicked)
            {
                // Being kicked ends the session on the UI side; no user-info entry is queued for
                // it.
                myChatOutput.Add(ChatOutputStruct.NewExit(LIVE_SAM_ERROR_CODE.LOGOUT_KICKED));
                return;
            }

            // Entries with this fixed key or with watcher level are not queued for the UI.
            if (user.UserKey == 4294967294u || user.UserLevel == USER_LEVEL_CODE.WATCHER)
            {
                return;
            }

            // 강사가 아니고 관리자도 아님
            myChatOutput.Add(ChatOutputStruct.NewUserInfo(this, user.UserKey));

            // 내가 부강의자로 지정됨
            if (user.UserKey == MyUserKey && user.UserLevel == USER_LEVEL_CODE.SUB_TEACHER)
            {
                // Queued in addition to the user-info entry, so the UI sees the same event as the
                // TEACHER_SUB_SET command.
                myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.TEACHER_SUB_SET));
            }
        }

        protected override void ClientRecv_LectureInfo()
        {
            myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.NO_ARG_START));
        }

        /// <summary>
        /// Scans the caster table once. It records this user's index and clears the output slot of
        /// each empty or disconnected position, so stale audio and video are dropped. When position
        /// 0 is disconnected it clears the screen cache. If the key appears more than once the last
        /// index wins; with no match, myCasterPos returns to ushort.MaxValue.
        /// </summary>
        protected override void ClientRecv_CasterInfo()
        {
            ushort myPos = ushort.MaxValue;
            for (ushort i = 0; i < CasterUserKeys.Length; ++i)
            {
                ClientCasterStruct cc = CasterUserKeys[i];
                if (cc.UserKey == MyUserKey)
                {
                    myPos = i;
                }

                // uint.MaxValue marks an empty position.
                if (cc.UserKey == uint.MaxValue || !cc.Connected)
                {
                    CasterOutStruct co = null;
                    bool found;
                    lock (LOCK_CASTER_OUT)
                    {
                        found = myCasterOut.TryGetValue(i, out co);
                    }

                    if (found)
                    {
                        D.Assert(co != null);
                        if (co != null)
                        {
                            co.Clear();
                        }
                    }
                }

                // Only position 0 affects the screen cache: when it is disconnected, queued screen
                // data is discarded.
                if (i == 0 && !cc.Connected)
                {
                    myBitmapCache.Clear();
                }
            }

            // Assigned after the loop, so AmICaster reads either the old or the new index and
            // never a value from mid-scan.
            myCasterPos = myPos;
            myChatOutput.Add(ChatOutputStruct.NewOnlyType(CHAT_OUTPUT_CODE.CASTER_INFO));

        }


        /// <summary>
        /// Every packet starts with a 16-bit caster position. Audio and video then carry a 16-bit
        /// code, a 16-bit data code and 64-bit ticks before the payload. Screen packets go to the
        /// cache whole, and whiteboard records are parsed from just after the position.
        /// </summary>
        public override void ClientRecv_AudioVideoScreen(TOKEN_ID TokId, byte[] bytes)
        {
            GetBuffer buf = new GetBuffer(bytes);

            // 업로드한 PORT 를 가져옴 16, 첫번째로 받는 데이터는 PORT 정보임
            ushort CasterPos = buf.Get16u();

            switch (TokId)
            {
                case TOKEN_ID.AUDIO:
                case TOKEN_ID.VIDEO:
#region Recv - Audio, Video 처리
                    {
                        // Rejects positions outside any of the three per-caster arrays before they
                        // are used as indexes.
                        if (CasterPos >= myVideoBitmap.Length || CasterPos >= myDecoders.Length || CasterPos >= CasterUserKeys.Length)
                        {
                            D.NeverHere(null);
                            return;
                        }

                        PACKET.AUDIO_VIDEO_CODE code = (PACKET.AUDIO_VIDEO_CODE)buf.Get16u();
                        if (code == PACKET.AUDIO_VIDEO_CODE.DATA)
                        {
                            ushort DataCode = buf.Get16u();
                            long ticks = buf.Get64();

                            // The payload starts here, for example at 2+2+2+8 = 14 if reading
                            // began at index 0. The handlers read the original array from this
                            // offset.
                            int AudioVideoByteArrayOffset = buf.BufferOffset;
                            // A packet with a header but no payload is rejected.
                            if (bytes.Length == AudioVideoByteArrayOffset)
                            {
                                D.NeverHere(null);
                                return;
                            }

                            if (TokId == TOKEN_ID.AUDIO)
                            {
                                ReceiveAudio(CasterPos, (PACKET.AUDIO_DATA_CODE)DataCode, ticks, bytes, AudioVideoByteArrayOffset);
                            }
                            else
                            {
                                ReceiveVideo(CasterPos, (PACKET.VIDEO_DATA_CODE)DataCode, ticks, bytes, AudioVideoByteArrayOffset);
                            }
                        }
                        else
                        {
                            D.NeverHere(null);
                        }
                    }
#endregion
                    break;

                case TOKEN_ID.SCREEN:
                    // The cache receives the whole packet, position field included.
                    myBitmapCache.Enqueue(bytes);
                    break;

                case TOKEN_ID.WHITEBOARD:
                    // The buffer has already consumed the position field, so whiteboard records
                    // are read from that point.
                    ReceiveWhiteBoard(buf);
                    break;

                default:
                    D.NeverHere(null);
                    return;
            }
        }

        /// <summary>
        /// Builds a bitmap for the caster at CasterPos and stores it with its ticks in that
        /// caster's slot, replacing any frame not yet collected. Packets for empty or disconnected
        /// positions are ignored.
        /// </summary>
        void ReceiveVideo(ushort CasterPos, PACKET.VIDEO_DATA_CODE DataCode, long ticks, byte[] video, int offset)
        {
            ClientCasterStruct cs = CasterUserKeys[CasterPos];
            if (cs.UserKey == uint.MaxValue || !cs.Connected)
            {
                return;
            }

            PortBitmap bmp = null;
            switch (DataCode)
            {
                case PACKET.VIDEO_DATA_CODE.JPG:
                    {
                        // A JPG packet carries a whole image. It replaces the cached frame, and
                        // the old frame is disposed only after the new one exists. A 32-bit ARGB
                        // clone is handed out, so the cached frame is never shared with the UI.
                        MemoryStream ms = new MemoryStream(video, offset, video.Length - offset);
                        PortBitmap old = myVideoBitmap[CasterPos];
                        myVideoBitmap[CasterPos] = PortBitmap.FromStream(ms);
                        Utils.SafeDispose(ref old);
                        bmp = PortBitmap.BitmapClone(myVideoBitmap[CasterPos], PortBitmap.PortPixelFormat.Format32bppArgb);
                    }
                    break;

                case PACKET.VIDEO_DATA_CODE.PART:
                    bmp = VideoPartMakeup(video, offset, CasterPos);
                    break;

                case PACKET.VIDEO_DATA_CODE.MP4:
                    bmp = VideoMP4Makeup(video, offset, CasterPos);
                    break;

                case PACKET.VIDEO_DATA_CODE.STOPPED:
                    // STOPPED stores a null bitmap, which replaces the caster's pending frame with
                    // an empty one.
                    bmp = null;
                    break;

                default:
                    D.NeverHere(null);
                    return;
            }

            CasterOutStruct cso = null;
            bool found;
            lock (LOCK_CASTER_OUT)
            {
                found = myCasterOut.TryGetValue(CasterPos, out cso);
            }

            if (found)
            {
                D.Assert(cso != null);

                if (cso != null)
                {
                    // Ownership of bmp passes to the slot, and clearing the local skips the
                    // dispose below; if no slot was found, the bitmap is disposed there instead.
                    cso.PutVideo(ticks, new BitmapOutStruct(bmp));
                    bmp = null;
                }
            }

            Utils.SafeDispose(ref bmp);
        }


        /// <summary>
        /// Patches tile images into the cached frame for this caster. The payload holds width and
        /// height as 32-bit ints, then records of index, length and bytes. Returns null when there
        /// is no cached frame, when its size differs from the sent size, or when a record length
        /// runs past the end; otherwise returns a clone of the patched frame.
        /// </summary>
        private PortBitmap VideoPartMakeup(byte[] video, int offset, int CasterPos)
        {

            if( myVideoBitmap[CasterPos] == null ) {              
                return null;
            }

            // A cached frame without an underlying bitmap cannot be patched.
            if (myVideoBitmap[CasterPos].ToBitmap() == null) return null;

            byte[] sizeBytes = new byte[sizeof(int)];

            int i = offset, nSplit, bytesSize;

            // width
            System.Array.Copy(video, i, sizeBytes, 0, sizeof(int));
            i += sizeof(int);
            int width = System.BitConverter.ToInt32(sizeBytes, 0);

            // height
            System.Array.Copy(video, i, sizeBytes, 0, sizeof(int));
            i += sizeof(int);
            int height = System.BitConverter.ToInt32(sizeBytes, 0);

            //크기 비교 
            bool sizeFlag = false;

            try {
                // Tiles sent for another frame size cannot be pasted; the caller then stores an
                // empty frame for this caster.
                if ((myVideoBitmap[CasterPos].Width != width) || (myVideoBitmap[CasterPos].Height != height))
                {
                    sizeFlag = true;
                }
            }

            catch (Exception)
            {                
                // Reading the size of an unusable bitmap is handled the same way as a size
                // mismatch.
                sizeFlag = true;
            }
            
            if (sizeFlag )
                return null;

            lock (myVideoBitmap)
            {

                byte[] imgBytes = new byte[0];

                // Each record is a 4-byte index, a 4-byte length, then that many bytes. For
                // example, index 5 with length 1200 advances i by 4+4+1200 = 1208.
                while (i < video.Length)
                {
                    // nSplit
                    System.Array.Copy(video, i, sizeBytes, 0, sizeof(int));
                    i += sizeof(int);
                    nSplit = System.BitConverter.ToInt32(sizeBytes, 0);

                    // size
                    System.Array.Copy(video, i, sizeBytes, 0, sizeof(int));
                    i += sizeof(int);
                    bytesSize = System.BitConverter.ToInt32(sizeBytes, 0);
                    // Bounds the length so the copy below stays inside the packet.
                    if (bytesSize < 0 || bytesSize > video.Length - i)
                    {
                        return null;
                    }
                    // bytes 
                    byte[] tempBytes = new byte[bytesSize];
                    System.Array.Copy(video, i, tempBytes, 0, bytesSize);
                    i += bytesSize;
                    MemoryStream ms = new MemoryStream(tempBytes);

                    //조각 Jpeg에 대한 처리.
                    if (nSplit == int.MaxValue) //새로운 이미지가 도착했음.
                    {
                        // The int.MaxValue record is not drawn; its bytes are kept as the prefix
                        // placed before every later record's bytes.
                        imgBytes = ms.ToArray();

                    }

                    else //이전에 들어온 이미지와 합쳐라.
                    {
                        // Joins the stored prefix with this record's bytes and decodes the result
                        // as one image.
                        byte[] b = ms.ToArray();
                        byte[] stream = new byte[b.Length + imgBytes.Length];

                        System.Buffer.BlockCopy(imgBytes, 0, stream, 0, imgBytes.Length);
                        System.Buffer.BlockCopy(b, 0, stream, imgBytes.Length, b.Length);

                        MemoryStream totalMs = new MemoryStream(stream);
                        PortBitmap rawTotalBmp = PortBitmap.FromStream(totalMs);
                        // IndexToPoint maps the record index to the top-left pixel at which the
                        // decoded tile is copied into the cached frame.
                        Point pt = VIDEO_CONST.IndexToPoint(nSplit);
                        PortBitmap.BitmapCopyTo(rawTotalBmp, myVideoBitmap[CasterPos], pt.X, pt.Y);
                        rawTotalBmp.Dispose();
                    }



                }

                // Cloned inside the lock, so the UI receives a copy that later tile updates cannot
                // alter.
                return PortBitmap.BitmapClone(myVideoBitmap[CasterPos], PortBitmap.PortPixelFormat.Format32bppArgb);
            }


        }//VideoPartMakeup

        /// <summary>
        /// Decodes one H.264 frame for the caster. The payload holds width and height as 32-bit
        /// ints, then the frame bytes. A packet whose width, height and frame length are all zero
        /// releases an existing decoder and returns null. Any exception also yields null, which
        /// reaches the caster slot as an empty frame.
        /// </summary>
        private PortBitmap VideoMP4Makeup(byte[] video, int offset, int CasterPos)
        {
            try
            {
                byte[] sizeBytes = new byte[sizeof(int)];

                int i = offset;

                // width
                System.Array.Copy(video, i, sizeBytes, 0, sizeof(int));
                int width = System.BitConverter.ToInt32(sizeBytes, 0);
                i += sizeof(int);

                // height
                System.Array.Copy(video, i, sizeBytes, 0, sizeof(int));
                int height = System.BitConverter.ToInt32(sizeBytes, 0);
                i += sizeof(int);

                // bytesSize
                int bytesSize = video.Length - i;

                // Example: width 0, height 0 and nothing after the header add up to 0, so the
                // decoder is released.
                if ((width + height + bytesSize == 0) && h264Decoders[CasterPos] != null)
                {
                    h264Decoders[CasterPos].Dispose();
                    h264Decoders[CasterPos] = null;
                    return null;
                }

                // mp4 bytes 
                byte[] frameBytes = new byte[bytesSize];
                System.Array.Copy(video, i, frameBytes, 0, bytesSize);

                Size newSize = new Size(width, height);

                // A new frame size needs a new decoder: the old one is disposed, the size is
                // recorded, and the check below builds a decoder for that size.
                if (!ffmpegFrameSizes[CasterPos].Equals(newSize))
                {
                    if (h264Decoders[CasterPos] != null)
                    {
                        h264Decoders[CasterPos].Dispose();
                        h264Decoders[CasterPos] = null;
                    }
                    ffmpegFrameSizes[CasterPos] = newSize;
                }

                if (h264Decoders[CasterPos] == null)
                {
                    h264Decoders[CasterPos] = new FFmpeg.H264Decoder(25, ffmpegFrameSizes[CasterPos]);
                }

                // When DecodeImage returns null, the cached frame is left as it was and is cloned
                // again below.
                Android.Graphics.Bitmap bmp = h264Decoders[CasterPos].DecodeImage(frameBytes);

                lock (myVideoBitmap)
                {
                    if (bmp != null)
                    {
                        Utils.SafeDispose(ref myVideoBitmap[CasterPos]);
                        myVideoBitmap[CasterPos] = PortBitmap.FromBitmap(bmp);
                    }
                }

                // A 32-bit ARGB clone is returned, so the UI never holds the cached frame.
                return PortBitmap.BitmapClone(myVideoBitmap[CasterPos], PortBitmap.PortPixelFormat.Format32bppArgb);
            }
            catch (Exception)
            {                
                return null;
            }
        }//VideoMP4Makeup

        /// <summary>
        /// Has no effect in this client.
        /// </summary>
        public void ResetEncoder()
        {
        }


        /// <summary>
        /// Copies the bytes after offset, decodes them according to the format code, and appends
        /// the result with its ticks to the caster's audio list. Packets for empty or disconnected
        /// positions, and packets with unknown formats, are dropped.
        /// </summary>
        void ReceiveAudio(ushort CasterPos, PACKET.AUDIO_DATA_CODE DataCode, long ticks, byte[] bytes, int offset)
        {
            ClientCasterStruct cs = CasterUserKeys[CasterPos];
            if (cs.UserKey == uint.MaxValue || !cs.Connected)
            {
                return;
            }

            byte[] AudioBytes = new byte[bytes.Length - offset];
            System.Array.Copy(bytes, offset, AudioBytes, 0, AudioBytes.Length);

            byte[] DecodedByteArray;
            switch (DataCode)
            {
                case PACKET.AUDIO_DATA_CODE.WAVE_48000_16_1:
                    // This format is queued as received, without decoding.
                    DecodedByteArray = AudioBytes;
                    break;

                case PACKET.AUDIO_DATA_CODE.OPUS_48000_16_1:
                    // Each position has its own decoder, so decoder state from one caster's stream
                    // never mixes with another's.
                    DecodedByteArray = myDecoders[CasterPos].Decode(AudioBytes);
                    break;

                default:
                    D.NeverHere(DataCode.ToString());
                    return;
            }


            CasterOutStruct outs = null;
            bool found;
            lock (LOCK_CASTER_OUT)
            {
                found = myCasterOut.TryGetValue(CasterPos, out outs);
            }

            if (found)
            {
                D.Assert(outs != null);

                if (outs != null)
                {
                    outs.PutAudio(ticks, DecodedByteArray);
                }
            }
        }


        /// <summary>
        /// Parses whiteboard records until the buffer is empty and appends each one to the shared
        /// queue. A type with the mouse-down flag carries a point, a dot size and a colour. Move
        /// and up carry a point; text lines carry text, font, size, colour and point; clear, undo
        /// and other types carry nothing more. An INVALID type stops parsing the rest of the
        /// buffer, but records already queued remain.
        /// </summary>
        void ReceiveWhiteBoard(GetBuffer buf)    
        {
            while (buf.Remain > 0)
            {
                MouseBoardFlagStruct whiteinfo = new MouseBoardFlagStruct();
                whiteinfo.type = (PACKET.WHITEBOARD_CODE)buf.Get16u();

                if ((whiteinfo.type & PACKET.WHITEBOARD_CODE.MOUSE_DOWN_FLAG) != 0)
                {
                    whiteinfo.pt.X = buf.Get16();
                    whiteinfo.pt.Y = buf.Get16();
                    whiteinfo.DotSize = buf.GetByte();
                    whiteinfo.color = buf.Get32();
                }
                else
                {
                    switch (whiteinfo.type)
                    {
                        case PACKET.WHITEBOARD_CODE.CLEAR_WHITEBOARD:
                        case PACKET.WHITEBOARD_CODE.UNDO_WHITEBOARD:
                            break;

                        case PACKET.WHITEBOARD_CODE.MOUSE_MOVE:
                        case PACKET.WHITEBOARD_CODE.MOUSE_UP:
                            whiteinfo.pt.X = buf.Get16();
                            whiteinfo.pt.Y = buf.Get16();
                            break;

                        case PACKET.WHITEBOARD_CODE.ADD_TEXT_LINE:
                            whiteinfo.txt = buf.GetStr16();
                            whiteinfo.FontName = buf.GetStr16();
                            whiteinfo.DotSize = buf.GetByte();
                            whiteinfo.color = buf.Get32();
                            whiteinfo.pt.X = buf.Get16();
                            whiteinfo.pt.Y = buf.Get16();
                            break;

                        case PACKET.WHITEBOARD_CODE.INVALID:
                            D.NeverHere(null);
                            return;

                        default:
                            break;
                    }
                }

                // Each record is queued under the lock, so the drain in WhiteBoardQueue2WhiteBoard
                // can take the whole list at any time; a new list is created lazily after each
                // take.
                lock (LOCK_WHITEBOARD)
                {
                    if (myWhiteBoardQueue == null)
                    {
                        myWhiteBoardQueue = new LinkedList<MouseBoardFlagStruct>();
                    }
                    myWhiteBoardQueue.AddLast(whiteinfo);
                }
            }
        }
        
        
        //
        // 로그인 정보
        //
        public bool IsReady
        {
            get
            {
                return myIsReady;
            }
        }

        public bool AmICaster
        {
            get
            {
                // myCasterPos is ushort.MaxValue whenever this user holds no caster position.
                return (myCasterPos != ushort.MaxValue);
            }
        }

        /// <summary>
        /// 캐스터 나의 방송 시간(분)을 나타냄. 캐스터가 아닌 경우는 0 임. 일반 사용자가 다른 캐스터의 방송 시간을 알 수는 없음
        /// </summary>
        public TimeSpan MyOnAirTime
        {
            get
            {
                // long.MaxValue means not on air. Otherwise the result is the elapsed application
                // time in milliseconds, for example 90000 becomes 1 minute 30 seconds.
                if (myOnAirTime != long.MaxValue)
                {
                    return Utils.MilliSec2TimeSpan(Utils.AppMilliSec - myOnAirTime);                    
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }
        }


        /// <summary>
        /// Hands the UI everything collected for one caster since the last call and empties that
        /// slot. Returns null for an empty position, for this user's own position, or on any
        /// exception. When the play speed is above 1, each audio chunk first goes through
        /// ApplyAudio16Speed, and chunks with null data are left out.
        /// </summary>
        public AudioVideoOutStruct GetAudioVideoOut(ushort CasterPos)
        {
            try
            {
                if (CasterUserKeys[CasterPos].UserKey != uint.MaxValue && CasterUserKeys[CasterPos].UserKey != MyUserKey)
                {
                    CasterOutStruct co = null;
                    bool found;
                    lock (LOCK_CASTER_OUT)
                    {
                        found = myCasterOut.TryGetValue(CasterPos, out co);
                    }

                    if (found)
                    {
                        D.Assert(co != null);
                        // A slot found with a null value is refused.
                        if (co == null)
                        {
                            return null;
                        }
                    }

                    uint UserKey = CasterUserKeys[CasterPos].UserKey;

                    TicksVideo Video;
                    LinkedList<TicksAudio> Audio;
                    co.GetAudioVideo(out Video, out Audio);

                    // Only speeds above 1 are processed; at speed 1 or below the audio is passed
                    // on as queued.
                    if (!Audio.IsListEmpty() && mySession.VodPlaySpeed > 1)
                    {
                        try
                        {
                            LinkedList<TicksAudio> newAudioSet = new LinkedList<TicksAudio>();
                            foreach (TicksAudio ta in Audio)
                            {
                                if (ta.Data != null)
                                {
                                    byte[] apply = Utils.ApplyAudio16Speed(ta.Data, this.mySession.VodPlaySpeed);
                                    newAudioSet.AddLast(new TicksAudio(ta.Ticks, apply));
                                }
                            }
                            Audio.Clear();
                            Audio = newAudioSet;
                        }
                        catch (Exception e)
                        {
                            // If the speed change fails part way, the error is logged and Audio
                            // still refers to the original list, so the unprocessed audio is
                            // returned.
                            D.Dump(D.LEVEL.ERROR, e);
                        }
                    }
                    return new AudioVideoOutStruct(UserKey, Video, Audio);
                }
            }
            catch (Exception e)
            {
                D.Dump(D.LEVEL.ERROR, e);
            }

            return null;
        }
        
        public WhiteBoard GetWhiteBoard
        {
            get
            {
                return myWhiteBoard;
            }
        }

        /// <summary>
        /// In this class, myWhiteBoard is created only by the first GetScreenOut call, so merging
        /// needs that call to have happened first.
        /// </summary>
        public void WhiteboardMerge(WhiteBoard whiteboard)
        {
            myWhiteBoard.MergeWhiteBoard(whiteboard);
        }

        //
        // 비디오와 캐비넷 정보 출력
        //
        public bool Need2Decode
        {
            get
            {
                return myBitmapCache.Need2Decode;
            }
        }
        
        public void Request2DecodeScreenOut()
        {
            myBitmapCache.Request2Decode();
        }
        
        /// <summary>
        /// Latest screen image, owned by this client; it is disposed and replaced whenever a newer
        /// frame comes from the cache.
        /// </summary>
        private PortBitmap myLastScreenBitmap;
        /// <summary>
        /// Returns a combined screen-and-whiteboard image when a new screen frame arrived, the
        /// whiteboard layer was redrawn, or force is set. Otherwise it returns null, so the UI
        /// keeps its current image. When no screen image exists, the result wraps a null bitmap.
        /// </summary>
        public BitmapOutStruct GetScreenOut(bool force)
        {
            BitmapOutStruct NewOut = myBitmapCache.GetBitmap();

            bool Screen = false;
            bool WhiteBoard = false;

            if (NewOut != null)
            {
                Screen = true;

                Utils.SafeDispose(ref myLastScreenBitmap);

                // A frame without a bitmap clears the screen, which also makes the whiteboard step
                // drop its layer.
                if (NewOut.Bitmap == null)
                {
                    myLastScreenBitmap = null;
                }
                else
                {
                    myLastScreenBitmap = NewOut.Bitmap;
                }
            }

            // Runs on every call, even without a new screen frame, so queued whiteboard records
            // are applied at once.
            WhiteBoard = WhiteBoardQueue2WhiteBoard();

            if (Screen || WhiteBoard || force)
            {
                PortBitmap bmp = CombineScreenOut();
                return new BitmapOutStruct(bmp);
            }

            return null;

        }

        /// <summary>
        /// Whiteboard state, created lazily by WhiteBoardQueue2WhiteBoard.
        /// </summary>
        public WhiteBoard myWhiteBoard;
        protected readonly object LOCK_WHITEBOARD = new object();
        /// <summary>
        /// Records parsed on the network side; taken whole under LOCK_WHITEBOARD and set to null
        /// when drained.
        /// </summary>
        LinkedList<MouseBoardFlagStruct> myWhiteBoardQueue;

        /// <summary>
        /// Layer the whiteboard draws into, sized to the current screen image and copied over it in
        /// CombineScreenOut.
        /// </summary>
        PortBitmap myLastWhiteBoardBitmap;

        /// <summary>
        /// Applies all queued records to the whiteboard and reports whether the layer was redrawn.
        /// It returns false whenever there is no screen image. It returns true when records were
        /// applied, when the layer was just rebuilt for a new screen size, or when IsCursorOut is
        /// true.
        /// </summary>
        private bool WhiteBoardQueue2WhiteBoard()
        {
            bool byBoardQueue = false;

            if (myWhiteBoard == null)
            {
                myWhiteBoard = new WhiteBoard(PortBitmap.FromBitmap(LansaLinCore.Instance().mouse_cursor)); //android
            }

            LinkedList<MouseBoardFlagStruct> wbq = null;

            lock (LOCK_WHITEBOARD)
            {
                if (myWhiteBoardQueue != null)
                {
                    wbq = myWhiteBoardQueue;
                    // Taking the list and nulling the field under the lock lets the network side
                    // keep queueing into a new list while this one is replayed outside the lock.
                    myWhiteBoardQueue = null;
                }
            }


            if (wbq != null)
            {
                foreach (MouseBoardFlagStruct whiteInfo in wbq)
                {
                    PACKET.WHITEBOARD_CODE WBCode = whiteInfo.type;

                    if ((WBCode & PACKET.WHITEBOARD_CODE.MOUSE_DOWN_FLAG) != 0)
                    {
                        // The mask clears bit 0x0100 and the byte cast keeps the low eight bits,
                        // which become the draw style; for example, 0x0103 becomes style value 3.
                        DrawStyleType st = (DrawStyleType)(byte)((ushort)WBCode & 0xFEFF);
                        myWhiteBoard.MouseDown(whiteInfo.pt, st, whiteInfo.DotSize, Color.FromArgb(whiteInfo.color));
                    }
                    else
                    {
                        switch (WBCode)
                        {
                            case PACKET.WHITEBOARD_CODE.CLEAR_WHITEBOARD:
                                myWhiteBoard.ClearWhiteBoard();
                                break;

                            case PACKET.WHITEBOARD_CODE.UNDO_WHITEBOARD:
                                myWhiteBoard.UndoWhiteBoard();
                                break;

                            case PACKET.WHITEBOARD_CODE.MOUSE_MOVE:
                                myWhiteBoard.MouseMove(whiteInfo.pt);
                                break;

                            case PACKET.WHITEBOARD_CODE.MOUSE_UP:
                                myWhiteBoard.MouseUp(whiteInfo.pt);
                                break;

                            case PACKET.WHITEBOARD_CODE.ADD_TEXT_LINE:
                                myWhiteBoard.AddTextLine(whiteInfo.txt, whiteInfo.FontName, whiteInfo.DotSize, System.Drawing.Color.FromArgb(whiteInfo.color), whiteInfo.pt);
                                break;

                            default:
                                D.NeverHere(null);
                                break;
                        }
                    }
                }

                byBoardQueue = true;
            }

            wbq = null;


            // Records were applied but there is no screen image to draw over, so the layer is left
            // as it is and no update is reported.
            if (byBoardQueue && myLastScreenBitmap == null)
            {
                return false;
            }

            if (myLastScreenBitmap == null || myLastScreenBitmap.Size.IsEmpty)
            {
                Utils.SafeDispose(ref myLastWhiteBoardBitmap);
                return false;
            }
            else if (myLastWhiteBoardBitmap == null || myLastWhiteBoardBitmap.Size.IsEmpty || !myLastWhiteBoardBitmap.Size.Equals(myLastScreenBitmap.Size))
            {
                // A layer of the wrong size cannot lie over the screen, so it is dropped and
                // rebuilt below; for example, a change from 1280x720 to 1920x1080 forces a new
                // layer.
                Utils.SafeDispose(ref myLastWhiteBoardBitmap);
            }

            if (myLastWhiteBoardBitmap == null)
            {
                myLastWhiteBoardBitmap = new PortBitmap(myLastScreenBitmap.Width, myLastScreenBitmap.Height, PortBitmap.PortPixelFormat.Format32bppArgb);
                // A new layer starts blank, so the whole whiteboard must be drawn into it.
                byBoardQueue = true;
            }

            if (!byBoardQueue)
            {
                // Without new records, a redraw is still needed when IsCursorOut is true.
                byBoardQueue = myWhiteBoard.IsCursorOut;
            }

            if (byBoardQueue)
            {
                // Redraws the whole whiteboard into the layer, passing true for the clear
                // argument, as WhiteBoardUpdate does by default.
                myWhiteBoard.UpdateBitmap(myLastWhiteBoardBitmap, true);
            }

            return byBoardQueue;
        }

        /// <summary>
        /// Clones the last screen image and copies the whiteboard layer over it at the origin.
        /// Returns null when there is no screen image, or on any error after disposing the partial
        /// result.
        /// </summary>
        private PortBitmap CombineScreenOut()
        {
            PortBitmap rv = null;

            try
            {
                if (myLastScreenBitmap == null || myLastScreenBitmap.Size.IsEmpty)
                {
                    return null;
                }

                rv = PortBitmap.BitmapClone(myLastScreenBitmap, PortBitmap.PortPixelFormat.Format32bppArgb);

                // 화이트 보드
                if (myLastWhiteBoardBitmap != null && !myLastWhiteBoardBitmap.Size.IsEmpty)
                {
                    PortBitmap.BitmapCopyTo(myLastWhiteBoardBitmap, rv, 0, 0);
                }

                return rv;
            }
            catch (Exception err)
            {
                D.Dump(D.LEVEL.ERROR, err);

                Utils.SafeDispose(ref rv);
            }

            return null;
        }


        /// <summary>
        /// Draws the whiteboard into a bitmap the caller supplies; clear defaults to true.
        /// </summary>
        public void WhiteBoardUpdate(PortBitmap bmp, bool clear=true)
        {
            myWhiteBoard.UpdateBitmap(bmp, clear);
        }

        /// <summary>
        /// 함수가 호출될 때마다 Queue 를 Clear 한다.
        /// 강사의 부강의자 설정/해제, 학생의 퇴실 등을 처리하기 위해 사용
        /// </summary>
        /// <returns>LinkedList</returns>
        public LinkedList<ChatOutputStruct> GetChats()
        {
            // Get New Buffer
            return myChatOutput.GetAll();
        }

        public int VodPlayLength
        {
            get
            {
                return mySession.VodPlayLength;
            }
        }
        public int VodPlayFullLength
        {
            get
            {
                return mySession.VodPlayFullLength;
            }
        }

        public int VodPlayBackTime
        {
            get
            {
                return mySession.VodPlayBackTime;
            }
            set
            {
                mySession.VodPlayBackTime = value;
            }
        }

        /// <summary>
        /// Play settings are read from and written to the session directly; VodPlaySpeed also
        /// drives the audio speed-up in GetAudioVideoOut.
        /// </summary>
        public float VodPlaySpeed
        {
            get
            {
                return mySession.VodPlaySpeed;
            }
            set
            {
                mySession.VodPlaySpeed = value;

            }
        }

        public bool VodPlayPause
        {
            get
            {
                return mySession.VodPlayPause;
            }
            set
            {
                mySession.VodPlayPause = value;
            }
        }

        public void SendChat(string str)
        {
            // Empty text is ignored, and text starting with //bitmap or //bmp is never sent.
            if (string.IsNullOrEmpty(str))
            {
                return;
            }

            if (StringLib.StrEqualsLeft(str, "//bitmap", false) || StringLib.StrEqualsLeft(str, "//bmp", false))
            {
                return;
            }

            mySession.SendChat(MyUserKey, StringLib.StrToBytes(str));
        }

        /// <summary>
        /// 서버로 명령을 전송
        /// </summary>
        /// <param name="cmd">전송할 명령</param>
        /// <param name="arg">전송할 명령의 옵션</param>
        public void SendCommand(CHAT_COMMAND cmd, string arg = null)
        {
            // The command keyword and the optional argument are joined with one space and sent as
            // an ordinary chat line, so SendChat's filters apply; for example, an argument "5"
            // gives the keyword followed by " 5".
            string command = CHAT_COMMAND_STR.GetStr(cmd);
            if (string.IsNullOrEmpty(arg))
            {
                SendChat(command);
            }
            else
            {
                SendChat(command + " " + arg);
            }
        }


        /// <summary>
        /// long.MaxValue is the not-on-air marker that MyOnAirTime checks.
        /// </summary>
        long myOnAirTime = long.MaxValue;

        int myNoSoundCount = 0;


        //음성 디코더를 음성 방송자에 따라 생성하고, 각 방송자에게로부터 받은 입력 정보를 각 디코더를 이용해 재생 출력.
        private OpusDecoder[] myDecoders = new OpusDecoder[GLOBAL_CONST.MAX_CASTER_COUNT];

        // 캐스터 제외
        DateTime mySendAudioLastTick = DateTime.MinValue;


        /// <summary>
        /// Per-caster handover point between the receive path and the UI. It keeps at most one
        /// pending video frame and a list of pending audio chunks, each in an untimed and a timed
        /// form. Put methods replace the frame or append audio, and GetAudioVideo hands both over
        /// and resets them, so the taker owns what it gets. Every member reads or writes the
        /// pending data only under LOCK_OBJ.
        /// </summary>
        class CasterOutStruct
        {
            readonly private object LOCK_OBJ;

            BitmapOutStruct myVideo;
            LinkedList<byte[]> myAudioQueue;

            TicksVideo myTicksVideo;
            LinkedList<TicksAudio> myTicksAudioQueue;

            public CasterOutStruct()
            {
                this.LOCK_OBJ = new object();

                myVideo = null;
                myAudioQueue = null;

                myTicksVideo = null;
                myTicksAudioQueue = null;
            }

            /// <summary>
            /// CASTER_ON 상태가 아닌 경우에 호출된다.
            /// </summary>
            public void Clear()
            {
                // Drops the pending frames and both audio lists; called when a caster position
                // becomes empty or disconnected.
                lock (LOCK_OBJ)
                {
                    ClearVideo();
                    Utils.SafeClear(ref myAudioQueue);
                    Utils.SafeClear(ref myTicksAudioQueue);
                }
            }

            public void GetAudioVideo(out BitmapOutStruct  Video, out LinkedList<byte[]> Audio)
            {
                lock (LOCK_OBJ)
                {
                    Video = myVideo;
                    Audio = myAudioQueue;

                    myVideo = null;
                    myAudioQueue = null;
                }
            }

            public void GetAudioVideo(out TicksVideo Video, out LinkedList<TicksAudio> Audio)
            {
                lock (LOCK_OBJ)
                {
                    // The timed pair is what GetAudioVideoOut uses; either value may be null when
                    // nothing arrived since the last take.
                    Video = myTicksVideo;
                    Audio = myTicksAudioQueue;

                    myTicksVideo = null;
                    myTicksAudioQueue = null;
                }
            }

            public void PutVideo(BitmapOutStruct Video)
            {
                lock (LOCK_OBJ)
                {
                    // ClearVideo disposes the bitmaps of both pending frames before the new frame
                    // is stored.
                    ClearVideo();
                    myVideo = Video;
                }
            }

            public void PutVideo(long Ticks, BitmapOutStruct Video)
            {
                lock (LOCK_OBJ)
                {
                    ClearVideo();
                    myTicksVideo = new TicksVideo(Ticks, Video);
                }
            }


            public void PutAudio(byte[] audio)
            {
                lock (LOCK_OBJ)
                {
                    // Lists are created on first use after each take, so a slot with no audio
                    // holds no list.
                    if (myAudioQueue == null)
                    {
                        myAudioQueue = new LinkedList<byte[]>();
                    }

                    myAudioQueue.AddLast(audio);
                }
            }

            public void PutAudio(long Ticks, byte[] audio)
            {
                lock (LOCK_OBJ)
                {
                    if (myTicksAudioQueue == null)
                    {
                        myTicksAudioQueue = new LinkedList<TicksAudio>();
                    }

                    myTicksAudioQueue.AddLast(new TicksAudio(Ticks, audio));
                }
            }

            /// <summary>
            /// Disposes the bitmaps of both pending frames without resetting the fields. Each
            /// disposal has its own try, so a failure in one is logged and the other still runs.
            /// </summary>
            private void ClearVideo()
            {
                try
                {
                    if (myVideo != null)
                    {
                        IDisposable Bitmap = myVideo.Bitmap;
                        Utils.SafeDispose(ref Bitmap);
                    }
                }
                catch (Exception err)
                {
                    D.Dump(D.LEVEL.ERROR, err);
                }

                try
                {
                    if (myTicksVideo != null)
                    {
                        IDisposable Bitmap = myTicksVideo.Data.Bitmap;
                        Utils.SafeDispose(ref Bitmap);
                    }
                }
                catch (Exception err)
                {
                    D.Dump(D.LEVEL.ERROR, err);
                }


            }
        }
    }
}
