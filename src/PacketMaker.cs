/*
 * Builds screen control packets from the teacher's caster position, SCREEN_CODE.CONTROL and the
 * given control code, wrapped as TOKEN_ID.SCREEN.
 */
namespace LansaLin
{
    /// <summary>
    /// Builds SCREEN packets laid out as BitmapCache.DoScreenPacket reads them.
    /// </summary>
    internal static class PacketMaker
    {
        public static byte[] MakeScreenControlEndBitmapPart()
        {
            return MakeScreenControl(PACKET.SCREEN_CONTROL_CODE.END_BITMAP_PART);
        }

        public static byte[] MakeScreenControlClear()
        {
            return MakeScreenControl(PACKET.SCREEN_CONTROL_CODE.CLEAR);
        }

        static byte[] MakeScreenControl(PACKET.SCREEN_CONTROL_CODE code)
        {
            var buf = new PutBuffer();
            // Field order matches what LansaLinPacket.FromBytes reads for a CONTROL screen packet.
            buf.Put16(GLOBAL_CONST.TEACHER_CASTER_POS);
            buf.PutEnum(PACKET.SCREEN_CODE.CONTROL);
            buf.PutEnum(code);
            return buf.ToByteArray(TOKEN_ID.SCREEN);
        }
    }
}
