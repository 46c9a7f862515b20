/*
 * Replays a recorded lecture file by feeding its packets back into an IClient as if they came from
 * a live session; the file is opened from a local path or downloaded from an HTTP URL. DoHeader
 * must run first: it opens the file, checks the magic string and version, loads the keyframe index
 * and user list, and reports a login. Each Play call then reads timed packet records up to a
 * playback time, buffering video, audio, screen, whiteboard, lecture and caster data in the
 * mySaved fields. It then flushes those buffers to the client in a fixed order. UpdatePlayLength
 * estimates from the keyframe index how much of a still-downloading file is playable.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.IO;
using LansaLin.Client;
using System.Linq;
using SR = System.Reflection;

namespace LansaLin.ClientSession
{   
    /// <summary>
    /// VOD를 위한 클래스
    /// </summary>
    class VodFileReader : DisposableClass
    {
        /// <summary>
        /// One entry of the header's keyframe index. It holds a playback time in milliseconds and
        /// the file offset of a packet record; the record starts with its 4-byte time, which
        /// DoVodKeyFrame skips with +4.
        /// </summary>
        private class KeyFrameStruct
        {
            public int elapsed;
            public uint FilePos1;
        }


        private IClient myClient;
        private readonly string myFileName;
        private System.IO.BinaryReader myReader;
        private UrlDownload myUrlDownload;
        private LinkedList<KeyFrameStruct> myKeyFrames;
        /// <summary>
        /// Total playback length read from the header, in the same milliseconds as the packet
        /// times.
        /// </summary>
        public int myFullPlayLength;
        /// <summary>
        /// Playable length so far, set by UpdatePlayLength.
        /// </summary>
        public int myCurrPlayLength;
        /// <summary>
        /// Sorted by user key, so the USER_CONNECT flag array is matched to users in ascending key
        /// order.
        /// </summary>
        private SortedDictionary<UInt32, ClientUserStruct> myUsers = new SortedDictionary<uint, ClientUserStruct>();

        // 파일 크기는 음수가 된 적은 없다
        private long myOldFileSize = Int64.MinValue;
        /// <summary>
        /// Expected complete file size from the header; once the stream reaches it,
        /// UpdatePlayLength reports the full length. myOldFileSize above starts at Int64.MinValue,
        /// so the first UpdatePlayLength call always computes.
        /// </summary>
        private uint myFileFullSize;

        // 마지막 패킷 저장
        private int myLastPacketTime = Int32.MinValue;
        /// <summary>
        /// Together with myLastPacketTime, where Int32.MinValue means no record is held, these keep
        /// one record read ahead. If that record's time is past the requested playback time, _Play
        /// keeps it for the next call instead of reading it again. myLastFilePos is the offset
        /// where the next unread record starts.
        /// </summary>
        private long myLastFilePos = Int64.MinValue;
        private byte[] myLastPacketBytes;

        // ExecPlay()를 수행중 저장
        private LectureInfoStruct mySavedLectureInfo;
        /// <summary>
        /// These collections fill during _Play and are emptied by Play after sending, so nothing
        /// carries over between Play calls.
        /// </summary>
        private ClientCasterStruct[] mySavedCasters;
        /// <summary>
        /// Video and audio packets grouped by caster position, each list in file order.
        /// </summary>
        private Dictionary<UInt16, LinkedList<byte[]>> mySavedVideos = new Dictionary<ushort, LinkedList<byte[]>>();
        private Dictionary<UInt16, LinkedList<byte[]>> mySavedAudios = new Dictionary<ushort, LinkedList<byte[]>>();
        /// <summary>
        /// Screen packets keyed so that sorted order is the sending order: 0 for the size or
        /// start/stop packet, 1 + part index for bitmap parts, and Int32.MaxValue for the end
        /// marker.
        /// </summary>
        private SortedDictionary<int, byte[]> mySavedScreen = new SortedDictionary<int, byte[]>();
        private LinkedList<byte[]> mySavedWhiteBoard = new LinkedList<byte[]>();

        public VodFileReader(IClient client, string Filename)
        {
            myClient = client; myFileName = Filename;
        }

        protected override void FreeRessources()
        {
            Utils.SafeDispose(ref myReader);
            Utils.SafeDispose(ref myUrlDownload);
        }

        /// <summary>
        /// Returns true when the end of the file was reached and false when playback stopped at
        /// PlayBackTime. UseKeyFrame marks a seek: playback restarts from the nearest keyframe, and
        /// audio collected on the way is dropped instead of played.
        /// </summary>
        public bool Play(int PlayBackTime, bool UseKeyFrame)
        {
            // 비디오, 오디오, 화면공유, 화이트보드 저장된 것을 모두 전송
            var result = _Play(PlayBackTime, UseKeyFrame);

            // 강의정보(반드시 첨 맨 앞에)
            if (mySavedLectureInfo != null)
            {
                // Lecture info and caster info come from DoChat and are sent first, so the client
                // has lecture settings and caster slots before any media arrives.
                myClient.ClientRecv_LectureInfo(mySavedLectureInfo); 
                mySavedLectureInfo = null;
            }

            // 캐스터정보(반드시 2번째로)
            if (mySavedCasters != null)
            {
                myClient.ClientRecv_CasterInfo(mySavedCasters); 
                mySavedCasters = null;
            }

            // 비디오(반드시 마지막 전에)
            if (UseKeyFrame)
            {
                // 키프레임 인 경우
                if (mySavedVideos.Count > 0)
                {
                    // For a seek, one extra packet is built and sent before all the saved video.
                    // It comes from the first saved packet of the first caster list that the
                    // dictionary enumerates.
                    var value = mySavedVideos.First().Value;
                    var bytes_old = value.First();
                    if (LansaLinPacket.VOD_VSERION == 4)
                    {
                        // A version 4 packet gets an 8-byte zero tick value inserted after its
                        // first 11 bytes, the same adjustment the loops below apply.
                        bytes_old = bytes_old.Take(11).Concat(BitConverter.GetBytes((Int64)0)).Concat(bytes_old.Skip(11)).ToArray();
                    }

                    // CASTER POS
                    Int32 CasterPos = 0;
                    byte[] bytes_caster = BitConverter.GetBytes(CasterPos);

                    // ADJST FRMS
                    Int32 ADJST_FRMS = 0;
                    // The result keeps the first 19 bytes and appends two zero Int32 values, so it
                    // is always 27 bytes long. For a version 4 packet, those 19 bytes are the
                    // first 11 original bytes plus the eight inserted zeros.
                    byte[] bytes_adjst = BitConverter.GetBytes(ADJST_FRMS);

                    // PACKET destroy ( PACKET TIME 과 PACKET KEY을 지운다(그래야 0으로 나간다))
                    var bytes = 
                        bytes_old.
                        Take(19).
                        Concat(bytes_adjst).
                        Concat(bytes_caster).
                        ToArray();

                    try
                    {
                        // If the client throws while handling one video packet, the error is
                        // logged and the remaining packets are still sent.
                        myClient.ClientRecv_AudioVideoScreen(TOKEN_ID.VIDEO, bytes); 
                    }
                    catch (Exception ex)
                    {
                        D.Write(D.LEVEL.CRITICAL, ex.ToString());
                    }
                }
            }

            // 저장된 비디오 모두 전송 ( for문 견고하게 짬)
            foreach (var map in mySavedVideos)
            {
                // Every saved video packet is replayed, caster by caster in file order, in both
                // seek and normal mode.
                foreach (var bytes_old in map.Value)
                {
                    var bytes = bytes_old;

                    if (LansaLinPacket.VOD_VSERION == 4)
                    {
                        // PACKET TICK (3)
                        Int64 ticks = 0;
                        byte[] bytes_ticks = BitConverter.GetBytes(ticks);
                        // Zero ticks are inserted after byte 11, and the rest of the packet is
                        // unchanged.
                        bytes = 
                            bytes_old.
                            Take(11).
                            Concat(bytes_ticks).
                            Concat(bytes_old.Skip(11)).
                            ToArray();
                    }

                    try
                    {
                        myClient.ClientRecv_AudioVideoScreen(TOKEN_ID.VIDEO, bytes); 
                    }
                    catch (Exception ex)
                    {
                        D.Write(D.LEVEL.CRITICAL, ex.ToString());
                    }
                }
            }

            
            // 비디오
            mySavedVideos.Clear();

            // 키프레임 아닌 경우 - 마지막 오디오 Clear (for문 견고하게 짬)
            if (!UseKeyFrame)
            {
                // Audio is replayed only during normal forward playback. After a seek, the audio
                // gathered between the keyframe and the target time is cleared without being sent.
                foreach (var map in mySavedAudios)
                {
                    foreach (var bytes_old in map.Value)
                    {
                        var bytes = bytes_old;

                        
                        // Audio packets get the same version 4 tick insertion as video.
                        if (LansaLinPacket.VOD_VSERION == 4)
                        {
                            // PACKET TICK (3)
                            Int64 ticks = 0;                            
                            byte[] bytes_ticks = BitConverter.GetBytes(ticks);
                            bytes = 
                                bytes_old.
                                Take(11).
                                Concat(bytes_ticks).
                                Concat(bytes_old.Skip(11)).
                                ToArray();
                        }

                        myClient.ClientRecv_AudioVideoScreen(TOKEN_ID.AUDIO, bytes);   
                    }
                }
            }

            // 오디오 키프레임 생략
            mySavedAudios.Clear();

            // 화면공유(반드시 첫것과 마지막것이 있어야지 사용가능)
            foreach (var kv in mySavedScreen)
            {
                // Sorted order sends the size or sharing-state packet first, then bitmap parts by
                // index, then the end marker. Only the latest packet for each slot remains.
                myClient.ClientRecv_AudioVideoScreen(TOKEN_ID.SCREEN, kv.Value);
            }

            // 화면공유
            mySavedScreen.Clear();

            // 화이트보드
            foreach (var bytes in mySavedWhiteBoard)
            {
                // Every whiteboard packet gathered since the last Play is resent in file order.
                myClient.ClientRecv_AudioVideoScreen(TOKEN_ID.WHITEBOARD, bytes);
            }

            // 화이트보드
            mySavedWhiteBoard.Clear();
           
            // 마친 시간
            return result;
        }

        /// <summary>
        /// Reads and dispatches records until one is later than PlayBackTime or the file ends. With
        /// UseKeyFrame it first seeks to the latest keyframe at or before the target, makes that
        /// the new read position and discards any held record.
        /// </summary>
        private bool _Play(int PlayBackTime, bool UseKeyFrame)
        {
            if (UseKeyFrame)
            {
                GoToPlayBackTime(PlayBackTime);
                ClearLastPacket();
            }
            try
            {
                for (; ; )
                {
                    // Reaching the exact end of the stream with no packet held means the whole
                    // recording has been replayed; a partly downloaded file also stops here until
                    // more bytes arrive.
                    if (myLastPacketTime == Int32.MinValue && myReader.BaseStream.Position == myReader.BaseStream.Length)
                    {
                        // 파일 재생 - 마쳤음
                        return true;
                    }

                    int packettime;
                    if (myLastPacketTime == Int32.MinValue)
                    {
                        // Seeking to myLastFilePos restores the position even if something else
                        // moved the stream. Because myLastFilePos only advances in
                        // ClearLastPacket, an EndOfStreamException on a partly written record
                        // makes the next call read that record again from its start.
                        myReader.BaseStream.Seek(myLastFilePos, SeekOrigin.Begin);

                        // 4byte = elapsed milli(재생초)
                        packettime = myReader.ReadInt32();

                        // 5byte ~ n byte 의 바이트들
                        var bytes = ReadPacket();

                        // The record is held before the time check, so a record beyond the target
                        // is kept for the next Play call.
                        myLastPacketTime = packettime;
                        myLastPacketBytes = bytes;
                    }
                    else
                    {
                        // A record held from the previous call is reused without rereading the
                        // file.
                        packettime = myLastPacketTime;
                    }

                    // Example: with a target of 30000 and a held record at 30500, this returns
                    // false and keeps the record; the next Play with 31000 dispatches it first.
                    if (packettime > PlayBackTime)
                    {
                        // 파일 재생 - 미완성, 시간 범위 넘었음
                        return false;
                    }

                    DoPacket(myLastPacketBytes, UseKeyFrame);
                    // Marks the record consumed and saves the current position as the start of the
                    // next record.
                    ClearLastPacket();
                }
            }
            catch (EndOfStreamException)
            {
                // 파일 재생 - 마쳤음
                return true;
            }
        }

        /// <summary>
        /// Keyframes are scanned in list order and the scan stops at the first one later than the
        /// target, so the index must be in ascending time order. Example: keyframes at 0, 10000 and
        /// 20000 with a target of 15000 seek to the offset of the 10000 entry. If no keyframe is at
        /// or before the target, the stream position is left unchanged.
        /// </summary>
        private void GoToPlayBackTime(int PlayBackTime)
        {
            var FilePos1 = UInt32.MaxValue;
            var elapsed = 0;
            for (LinkedListNode<KeyFrameStruct> p = myKeyFrames.First; p != null; p = p.Next)
            {
                if (p.Value.elapsed <= PlayBackTime)
                {
                    FilePos1 = p.Value.FilePos1;
                    elapsed = p.Value.elapsed;
                }
                else
                    break;
            }
            if (FilePos1 != UInt32.MaxValue)
            {              
                myReader.BaseStream.Seek(FilePos1, SeekOrigin.Begin);
            }
        }

        private void ClearLastPacket()
        {
            myLastPacketTime = Int32.MinValue;
            myLastPacketBytes = null;
            // Seek with offset 0 from Current returns the current position without moving it.
            myLastFilePos = myReader.BaseStream.Seek(0, SeekOrigin.Current);
        }

        /// <summary>
        /// Reads one packet starting at its header, not at the 4-byte time that precedes it in the
        /// file, and returns the header and payload in a single array.
        /// </summary>
        private byte[] ReadPacket()
        {
            int read;

            // 5byte(1byte + 4byte) 읽기
            var bytes1 = new Byte[SOCKET_CONST.PACKET_HEADER_LENGTH];
            read = myReader.Read(bytes1, 0, bytes1.Length);
            if (read != bytes1.Length)
            {
                throw new EndOfStreamException();
            }

            // 얼마나 큰 것을 읽을시 체크
            var count = Utils.Int32(bytes1, 1); 
            // The payload length is read from the header starting at byte 1. A negative length, or
            // one that would overflow when the header length is added, is treated as corrupt data.
            if (count < 0 || count > Int32.MaxValue - SOCKET_CONST.PACKET_HEADER_LENGTH)
            {
                throw new InvalidDataException();
            }
            // A length larger than the bytes left in the stream is reported as end of stream. That
            // is how a file still being downloaded appears, so the caller stops instead of reading
            // a short packet.
            if (count > myReader.BaseStream.Length - myReader.BaseStream.Position)
            {
                throw new EndOfStreamException();
            }

            // 모두 읽기
            var bytes = new Byte[SOCKET_CONST.PACKET_HEADER_LENGTH + count];
            Array.Copy(bytes1, bytes, SOCKET_CONST.PACKET_HEADER_LENGTH);
            read = myReader.Read(bytes, SOCKET_CONST.PACKET_HEADER_LENGTH, count);
            if (read != count)
            {
                throw new EndOfStreamException();
            }

            // 완성된 바이트들을 반환하기
            return bytes;
        }

        /// <summary>
        /// Sorts a packet into the mySaved buffers or handles it at once. KeyFrameEnabled decides
        /// whether VOD_KEYFRAME packets are acted on, so during normal playback keyframe records
        /// are skipped.
        /// </summary>
        private void DoPacket(byte[] bytes, bool KeyFrameEnabled)
        {
            LansaLinPacket lsp = LansaLinPacket.FromBytes(bytes);

            switch (lsp.TokenId)
            {
                case TOKEN_ID.CHAT: // CHAT토큰은 VoD에서 저장된 형태로 저장되지 용 않음
                    D.NeverHere();
                    return;

                case TOKEN_ID.VIDEO:

                    // KEY_FRAME만 필요한 경우
                    if (!mySavedVideos.ContainsKey(lsp.CasterPos))
                    {
                        mySavedVideos[lsp.CasterPos] = new LinkedList<byte[]>();
                    }

                    // 해당 CASTER 저장하기
                    mySavedVideos[lsp.CasterPos].AddLast(bytes);

                    return;

                case TOKEN_ID.AUDIO:

                    // KEY_FRAME 만 필요한 경우
                    if (!mySavedAudios.ContainsKey(lsp.CasterPos))
                    {
                        mySavedAudios[lsp.CasterPos] = new LinkedList<byte[]>();
                    }

                    // CASTER의 오디오 저장하기
                    mySavedAudios[lsp.CasterPos].AddLast(bytes);

                    return;

                case TOKEN_ID.SCREEN:
                    switch (lsp.ScreenCode)
                    {
                        case PACKET.SCREEN_CODE.BITMAP_SIZE:
                            // A later size packet replaces the earlier one in slot 0.
                            mySavedScreen[0] = bytes;
                            break;

                        case PACKET.SCREEN_CODE.BITMAP_PART_V2:
                            // Part index n goes to slot n + 1, so a repeated part replaces the
                            // older copy.
                            mySavedScreen[1 + lsp.BitmapPartIndex] = bytes;
                            break;

                        case PACKET.SCREEN_CODE.CONTROL:
                            switch (lsp.ScreenControlCode)
                            {
                                case PACKET.SCREEN_CONTROL_CODE.END_BITMAP_PART:
                                    mySavedScreen[Int32.MaxValue] = bytes;
                                    break;

                                case PACKET.SCREEN_CONTROL_CODE.SHARING_STARTED:
                                case PACKET.SCREEN_CONTROL_CODE.SHARING_STOPED:
                                    // Starting or stopping sharing discards all earlier saved
                                    // screen packets, so only the new state and the packets after
                                    // it are replayed.
                                    mySavedScreen.Clear();
                                    mySavedScreen[0] = bytes; // 가장 먼저 addFirst하고
                                    break;

                                default:
                                    // 저장 무시
                                    break;
                            }
                            break;

                        default:
                            break;
                    }
                    return;

                case TOKEN_ID.WHITEBOARD:
                    mySavedWhiteBoard.AddLast(bytes);
                    return;

                case TOKEN_ID.VOD_KEYFRAME:
                    // Outside a seek, these records are ignored.
                    if (!KeyFrameEnabled)
                        break;
                    DoVodKeyFrame(lsp);
                    return;

                case TOKEN_ID.VOD_CHAT:
                    DoChat(lsp);
                    return;

                case TOKEN_ID.VOD_CONTROL:
                    break;

                default:
                    D.NeverHere();
                    break;
            }
        }

        /// <summary>
        /// FILE_POSITIONS replays the packets stored at the listed offsets as keyframe data and
        /// then restores the read position. USER_CONNECT sets Connected4Vod on the reader's own
        /// user objects.
        /// </summary>
        private void DoVodKeyFrame(LansaLinPacket lsp)
        {
            switch (lsp.VodKeyFrameCode)
            {
                case PACKET.TOKEN_VOD_KEYFRAME_ID.FILE_POSITIONS:
                    var p = myReader.BaseStream.Position;
                    foreach (UInt32 FilePos1 in lsp.VodKeyFilePositions)
                    {
                        if (FilePos1 != 0) // 0인것은 파일 선두이므로 무시
                        {
                            // Skipping the 4-byte time lands on the packet header that ReadPacket
                            // expects.
                            myReader.BaseStream.Seek(FilePos1 + 4, SeekOrigin.Begin); // 4는 elapsed 시간 int(4byte) 을 넘어간다는 의미
                            var bytes = this.ReadPacket();
                            // Passing true means a referenced packet that is itself a keyframe
                            // record is also processed.
                            DoPacket(bytes, true); // true가 중요하다
                        }
                    }
                    // Restores the position, so the surrounding _Play loop continues with the
                    // record after the keyframe.
                    myReader.BaseStream.Seek(p, SeekOrigin.Begin);
                    break;

                case PACKET.TOKEN_VOD_KEYFRAME_ID.USER_CONNECT:
                    int index = 0;
                    foreach (var kv in myUsers)
                    {
                        var user = kv.Value;
                        // The flag array needs at least as many entries as myUsers; the i-th flag
                        // goes to the user with the i-th smallest key.
                        user.Connected4Vod = lsp.VodUserConnectedArray[index];
                        ++index;
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Chat and user info are delivered immediately, while lecture and caster info are only
        /// saved so that Play can send them ahead of media.
        /// </summary>
        private void DoChat(LansaLinPacket lsp)
        {
            switch (lsp.VodChatCode)
            {
                case PACKET.VOD_CHAT_CODE.CHAT:
                    myClient.ClientRecv_Chat(lsp.UserKey, lsp.Ticks, lsp.ChatBytes);
                    break;

                case PACKET.VOD_CHAT_CODE.USER_INFO:
                    myClient.ClientRecv_VodUserInfo
                    (
                        lsp.UserKey,
                        lsp.UserAlias,
                        lsp.UserLevel,
                        DateTime.Now,
                        lsp.connected
                    );
                    break;

                case PACKET.VOD_CHAT_CODE.LECTURE_INFO:
                    mySavedLectureInfo = lsp.LectureInfo;
                    break;

                case PACKET.VOD_CHAT_CODE.CASTER_INFO:
                    mySavedCasters = lsp.Casters;
                    break;

                default:
                    D.NeverHere();
                    break;
            }
        }

        /// <summary>
        /// Opens and validates the file, then reports a login and the recorded users to the client.
        /// A missing file, a wrong magic string or an unsupported version reports a login failure
        /// code and returns false; any other error while reading the header returns false without a
        /// report.
        /// </summary>
        public bool DoHeader()
        {
            // 파일 열기
            for (; ; )
            {
                try
                {
                    // An HTTP source is downloaded into the VOD folder under its own file name,
                    // and wait() is called before opening. The local file is then opened with
                    // ReadWrite sharing, and the header loop below retries only for such a
                    // download.
                    if (StringLib.StrEqualsLeft(myFileName, "HTTP://", true))
                    {
                        var directory = VodClientSession.GetVODPath();
                        var filename = Path.GetFileName(myFileName);
                        var localpath = Path.Combine(directory, filename);
                        myUrlDownload = 
                            new UrlDownload
                            (
                                httpfilepath:myFileName,
                                localpath:localpath
                            );
                        myUrlDownload.wait();
                        myReader = 
                            new System.IO.BinaryReader(
                            File.Open
                            (
                                localpath,
                                FileMode.Open,
                                FileAccess.ReadWrite,
                                FileShare.ReadWrite
                            ), 
                            Encoding.UTF8);
                    }
                    else
                    {
                        myReader = 
                            new System.IO.BinaryReader(File.Open(myFileName, FileMode.Open, FileAccess.Read), Encoding.UTF8);
                    }
                    break;
                }
                catch (Exception)
                {
                    // Open failures are not retried; any of them ends with NOT_FOUND_VOD_FILE.
                    myClient.ClientRecv_UserLoginFailed(LIVE_SAM_ERROR_CODE.NOT_FOUND_VOD_FILE);
                    return false;
                }
            }

            // 파일 검증
            string LectureTitle;
            string TeacherAlias;
            myKeyFrames = new LinkedList<KeyFrameStruct>();
            for (;;)
            {
                try
                {
                    // 1) Magic String : LANSALIN_VOD
                    // 2) Version : 
                    myReader.BaseStream.Seek(0, SeekOrigin.Begin);
                    // Each attempt rereads the header from offset 0, and strings use
                    // BinaryReader's length-prefixed format.
                    var magic = myReader.ReadString();

                    // File Header
                    var version = myReader.ReadInt32();
                    // The version is read before the magic check, so a file too short for both
                    // fails as end of stream rather than as a wrong magic.
                    if (!string.Equals(magic, "LANSALIN_VOD"))
                    {
                        myClient.ClientRecv_UserLoginFailed(LIVE_SAM_ERROR_CODE.NOT_VOD_FILE);
                        return false;
                    }
                    // Each file sets the static version that the packets it sends are adjusted to.
                    if (version == 4)
                    {
                        // 이전 버전 4
                        LansaLinPacket.VOD_VSERION = 4;
                    }
                    else if (version == GLOBAL_CONST.VOD_VERSION)
                    {
                        // 최신 버전 5
                        LansaLinPacket.VOD_VSERION = GLOBAL_CONST.VOD_VERSION;
                    }
                    else
                    {
                        // 다른 버전 = 4 이전 버전
                        myClient.ClientRecv_UserLoginFailed(LIVE_SAM_ERROR_CODE.VOD_OLD_VERSION);
                        return false;
                    }                                       

                    // The rest of the header follows in this order: lecture title, teacher alias,
                    // a DateTime in binary form, full play length and full file size. After these
                    // come the keyframe index and the user table, each preceded by an Int32 count.
                    LectureTitle = myReader.ReadString();
                    TeacherAlias = myReader.ReadString();
                    var dt = DateTime.FromBinary(myReader.ReadInt64());
                    myFullPlayLength = myReader.ReadInt32();
                    myFileFullSize = myReader.ReadUInt32();

                    {
                        // Cleared first because an earlier attempt may have read part of the list
                        // before running out of bytes.
                        myKeyFrames.Clear();
                        var N = myReader.ReadInt32();
                        for (var i = 0; i < N; ++i)
                        {
                            var keyframe = new KeyFrameStruct();
                            keyframe.elapsed = myReader.ReadInt32();
                            keyframe.FilePos1 = myReader.ReadUInt32();
                            myKeyFrames.AddLast(keyframe);
                        }
                    }

                    {
                        myUsers.Clear();
                        var N = myReader.ReadInt32();
                        for (var i = 0; i < N; ++i)
                        {
                            var UserKey = myReader.ReadUInt32();
                            var id = myReader.ReadString();
                            var level = (USER_LEVEL_CODE)myReader.ReadByte();
                            // Recorded users have only a login id, which also serves as the
                            // nickname; the level is stored as one byte.
                            var user = new ClientUserStruct(UserKey, id, id); // 닉네임은 그냥 id로 한다
                            user.UserLevel = level;
                            myUsers[UserKey] = user;
                        }
                    }
                    break;
                }
                catch (EndOfStreamException)
                {
                    // Only a download still coming in can hold more of the header later.
                    if (myUrlDownload == null)
                    {
                        // A local file that ends inside the header is not a valid VOD file. A
                        // download instead waits 250 ms and tries the whole header again.
                        myClient.ClientRecv_UserLoginFailed(LIVE_SAM_ERROR_CODE.NOT_VOD_FILE);
                        return false;
                    }
                    Thread.Sleep(250);
                }
                catch
                {
                    return false;
                }
            }

            // 아래는 Login Session에서 다 해주는 일이다.
            // UserKey 이상한 거로 로그인되었다고 알려주고
            myClient.ClientRecv_UserLogin
                (
                UInt32.MaxValue - 1, STOCK_USER_CONST.VOD_USER_LOGIN_ID, "VOD재생", 
                USER_LEVEL_CODE.STUDENT,
                STOCK_USER_CONST.VOD_LECTURE_KEY, LectureTitle, TeacherAlias
                );
            // 유저리스트도 추가해주고
            foreach (var kv in myUsers)
            {
                // The login above uses UInt32.MaxValue - 1, a key that
                // BaseClient.ClientRecv_UserInfo skips. Recorded users are added through
                // ClientRecv_VodUserInfo instead, which skips no key.
                myClient.ClientRecv_VodUserInfo(kv.Value.UserKey, kv.Value.UserAlias, kv.Value.UserLevel, kv.Value.LoginTime, kv.Value.connected);
            }

            // The position right after the header becomes the start of the first packet record.
            ClearLastPacket();
            return true;
        }

        /// <summary>
        /// Sets myCurrPlayLength from the current stream length, and does nothing if the length has
        /// not changed since the last call. A complete file gives the header's full length; a
        /// partial one gives the time of the last keyframe in list order whose offset lies within
        /// the file. Example: keyframes (0, 0), (10000, 5000) and (20000, 9000) with 7000 bytes
        /// give 10000. Exceptions are swallowed.
        /// </summary>
        public void UpdatePlayLength()
        {
            try
            {
                var fileSize = myReader.BaseStream.Length;
                if (myOldFileSize == fileSize)
                {
                    // 이전과 같으면 무시
                    return;
                }

                // Recorded before computing, so a later call with the same length returns early.
                myOldFileSize = fileSize;

                if (fileSize == myFileFullSize)
                {
                    myCurrPlayLength = myFullPlayLength;
                }
                else
                {
                    int length = 0;
                    foreach (var keyframe in myKeyFrames)
                    {
                        if (fileSize >= keyframe.FilePos1)
                        {
                            length = keyframe.elapsed;
                        }
                    }

                    myCurrPlayLength = length;
                }
            }
            catch
            {
            }
        }
    }
}
