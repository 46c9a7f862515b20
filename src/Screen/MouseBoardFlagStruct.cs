/*
 * Carries one whiteboard action: its code, point, dot size, color, text and font name.
 */
using System.Drawing;

namespace LansaLin.Screen
{
    class MouseBoardFlagStruct
    {
        public PACKET.WHITEBOARD_CODE type;

        public Point pt;
        public byte DotSize;
        public int color;
        public string txt;
        public string FontName;
    }
}
