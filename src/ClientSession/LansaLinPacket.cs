/*
 * Decodes one recorded packet's header fields into a flat record: FromBytes takes the token from
 * the first byte, then reads through a GetBuffer only the fields that belong to that token and its
 * sub-code. Fields of other kinds keep their defaults, so a reader must check TokenId and the
 * sub-code before using any field.
 */
using System.Collections.Generic;

namespace LansaLin
{
    /// <summary>
    /// One packet of a recorded lecture (token, length, payload), read for what VodFileReader needs.
    /// AUDIO, VIDEO and SCREEN are live packets; VOD_CHAT, VOD_KEYFRAME and VOD_CONTROL start with their code.
    /// </summary>
    internal class LansaLinPacket
    {
        /// <summary>
        /// Version of the file being played: 4 files lack the ticks of AUDIO and VIDEO packets.
        /// </summary>
        public static int VOD_VSERION = GLOBAL_CONST.VOD_VERSION;

        /// <summary>
        /// Each field below is set only for its packet kind; a token not listed in the switch
        /// leaves every field but TokenId at its default.
        /// </summary>
        public TOKEN_ID TokenId;
        public ushort CasterPos;
        public PACKET.SCREEN_CODE ScreenCode;
        public int BitmapPartIndex;
        public PACKET.SCREEN_CONTROL_CODE ScreenControlCode;
        public PACKET.TOKEN_VOD_KEYFRAME_ID VodKeyFrameCode;
        public uint[] VodKeyFilePositions;
        public bool[] VodUserConnectedArray;
        public PACKET.VOD_CHAT_CODE VodChatCode;
        public uint UserKey;
        public long Ticks;
        public byte[] ChatBytes;
        public string UserAlias;
        public USER_LEVEL_CODE UserLevel;
        public bool connected;
        public LectureInfoStruct LectureInfo;
        public ClientCasterStruct[] Casters;

        public static LansaLinPacket FromBytes(byte[] bytes)
        {
            var p = new LansaLinPacket();
            var buf = new GetBuffer(bytes);
            p.TokenId = (TOKEN_ID)bytes[0];
            switch (p.TokenId)
            {
                case TOKEN_ID.AUDIO:
                case TOKEN_ID.VIDEO:
                    // Live audio and video give only the caster position here; their payload is
                    // not decoded.
                    p.CasterPos = buf.Get16u();
                    break;
                case TOKEN_ID.SCREEN:
                    p.CasterPos = buf.Get16u();
                    p.ScreenCode = (PACKET.SCREEN_CODE)buf.Get16u();
                    // A third 16-bit value follows only for BITMAP_PART_V2 (the part index) and
                    // CONTROL (the control code); other screen codes stop after two values.
                    // Packets from PacketMaker are read back along the CONTROL path.
                    if (p.ScreenCode == PACKET.SCREEN_CODE.BITMAP_PART_V2)
                        p.BitmapPartIndex = buf.Get16u();
                    else if (p.ScreenCode == PACKET.SCREEN_CODE.CONTROL)
                        p.ScreenControlCode = (PACKET.SCREEN_CONTROL_CODE)buf.Get16u();
                    break;
                case TOKEN_ID.VOD_KEYFRAME:
                    p.VodKeyFrameCode = (PACKET.TOKEN_VOD_KEYFRAME_ID)buf.Get16u();
                    // A signed 32-bit count comes first, then that many entries: a count of 3
                    // reads three 32-bit positions, or three bools.
                    if (p.VodKeyFrameCode == PACKET.TOKEN_VOD_KEYFRAME_ID.FILE_POSITIONS)
                        p.VodKeyFilePositions = buf.Get32uArray(buf.Get32());
                    else if (p.VodKeyFrameCode == PACKET.TOKEN_VOD_KEYFRAME_ID.USER_CONNECT)
                    {
                        p.VodUserConnectedArray = new bool[buf.Get32()];
                        for (int i = 0; i < p.VodUserConnectedArray.Length; i++)
                            p.VodUserConnectedArray[i] = buf.GetBool();
                    }
                    break;
                case TOKEN_ID.VOD_CHAT:
                    p.VodChatCode = (PACKET.VOD_CHAT_CODE)buf.Get16u();
                    // The chat sub-code picks the layout; an unknown one leaves every chat field
                    // unset.
                    switch (p.VodChatCode)
                    {
                        case PACKET.VOD_CHAT_CODE.CHAT:
                            p.UserKey = buf.Get32u();
                            p.Ticks = buf.Get64();
                            p.ChatBytes = buf.GetBytes16();
                            break;
                        case PACKET.VOD_CHAT_CODE.USER_INFO:
                            p.UserKey = buf.Get32u();
                            p.UserAlias = buf.GetStr16();
                            p.UserLevel = (USER_LEVEL_CODE)buf.GetByte();
                            p.connected = buf.GetBool();
                            break;
                        case PACKET.VOD_CHAT_CODE.LECTURE_INFO:
                            p.LectureInfo = LectureInfoStruct.GetFromBuffer(buf);
                            break;
                        case PACKET.VOD_CHAT_CODE.CASTER_INFO:
                            var casters = new List<ClientCasterStruct>();
                            // The 16-bit count is read once as the loop start; a count of 0 gives
                            // an empty array, not null, and 2 reads two casters back to back.
                            for (int i = buf.Get16u(); i > 0; i--)
                                casters.Add(ClientCasterStruct.GetFromBuffer(buf));
                            p.Casters = casters.ToArray();
                            break;
                    }
                    break;
            }
            return p;
        }
    }
}
