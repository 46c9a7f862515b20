/*
 * Drives the teacher's screen share and whiteboard end to end. Tests send SCREEN packets of block
 * parts and controls, or WHITEBOARD packets of drawing steps, through the feed port. They then
 * poll the PNG the screen view writes for the colours these should produce. Each part fills one
 * 32x32 block of the picture whose size BITMAP_SIZE set, and each batch of parts is closed with
 * END_BITMAP_PART. A part the client refuses leaves its block as it was.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using LansaLin.Screen;
using SkiaSharp;
using Xunit;

namespace LansaLin.Tests
{
    public class ScreenTests : IDisposable
    {
        readonly Servers myServers = new Servers();

        public ScreenTests()
        {
            App.Launch(myServers.Link());
            App.WaitFor("title_text: Math 101");
        }

        public void Dispose()
        {
            App.Close();
            myServers.Dispose();
        }

        /// <summary>
        /// Sets the picture size in pixels; 64x32 holds two 32x32 blocks side by side.
        /// </summary>
        static byte[] Size(short w, short h)
        {
            return Packets.Screen(buf => { buf.PutEnum(PACKET.SCREEN_CODE.BITMAP_SIZE); buf.Put16(w); buf.Put16(h); });
        }

        /// <summary>
        /// pos is the block index, and flag holds the SC_TYPE bits that describe the data.
        /// </summary>
        static byte[] Part(ushort pos, uint flag, byte[] data)
        {
            return Packets.Screen(buf => { buf.PutEnum(PACKET.SCREEN_CODE.BITMAP_PART_V2); buf.Put16(pos); buf.Put32(flag); buf.PutRawBytes(data); });
        }

        static byte[] Control(PACKET.SCREEN_CONTROL_CODE code)
        {
            return Packets.Screen(buf => { buf.PutEnum(PACKET.SCREEN_CODE.CONTROL); buf.PutEnum(code); });
        }

        /// <summary>
        /// Makes a whole picture of one ARGB colour; for example, 0xFF0000FF gives opaque blue.
        /// </summary>
        static byte[] SingleColor(ushort w, ushort h, int argb)
        {
            return Packets.Screen(buf =>
            {
                buf.PutEnum(PACKET.SCREEN_CODE.CONTROL);
                buf.PutEnum(PACKET.SCREEN_CONTROL_CODE.SINGLE_IMAGE);
                buf.PutEnum(PACKET.SCREEN_CONTROL_SINGLE_IMAGE_CODE.COLOR);
                buf.Put16(w);
                buf.Put16(h);
                buf.Put32(argb);
            });
        }

        /// <summary>
        /// Produces raw deflate data with no zlib header, as DeflateStream writes it.
        /// </summary>
        static byte[] Deflate(byte[] data)
        {
            var ms = new MemoryStream();
            using (var d = new DeflateStream(ms, CompressionLevel.Optimal))
                d.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// The thresholds are loose because 16-bit colours such as 0xF800 expand to 248, not 255.
        /// </summary>
        static bool IsRed(SKColor c) { return c.Red > 200 && c.Green < 60 && c.Blue < 60; }
        static bool IsGreen(SKColor c) { return c.Green > 200 && c.Red < 60 && c.Blue < 60; }
        static bool IsBlue(SKColor c) { return c.Blue > 200 && c.Red < 60 && c.Green < 60; }
        static bool IsWhite(SKColor c) { return c.Red > 200 && c.Green > 200 && c.Blue > 200; }

        [Fact]
        public void Screen_PartsMakeOnePicture_LaterPartsChangeTheirBlocks_BadPartsAreDropped()
        {
            // Block 0: raw 16-bit red. Block 1: a deflated 24-bit two-colour 256 palette (B, G, R order) with its MD5.
            byte[] red565 = Enumerable.Repeat(new byte[] { 0x00, 0xF8 }, 32 * 32).SelectMany(b => b).ToArray();
            // The leading 1, then blue and green as B,G,R triples, then 1024 indices: 512 of index
            // 0 for the top 16 rows and 512 of index 1 for the bottom 16.
            byte[] indexed = new byte[] { 1, 255, 0, 0, 0, 255, 0 }.Concat(Enumerable.Range(0, 1024).Select(i => (byte)(i < 512 ? 0 : 1))).ToArray();
            // The expanded 24-bit pixels in the same B,G,R order; their MD5 follows the deflated
            // data in the part.
            byte[] pixels = Enumerable.Range(0, 1024).SelectMany(i => i < 512 ? new byte[] { 255, 0, 0 } : new byte[] { 0, 255, 0 }).ToArray();
            myServers.Send(Size(64, 32),
                Part(0, SCREEN_CONST.SC_TYPE_16BIT | SCREEN_CONST.SC_TYPE_RAW, red565),
                Part(1, SCREEN_CONST.SC_TYPE_C_DEFLATE | SCREEN_CONST.SC_TYPE_MD5 | SCREEN_CONST.SC_TYPE_256COLOR_INDEX, Deflate(indexed).Concat(MD5.HashData(pixels)).ToArray()),
                Control(PACKET.SCREEN_CONTROL_CODE.END_BITMAP_PART));
            App.WaitFor("screen_image: image 64x32");
            // (5,5) lies in block 0, while (40,5) and (40,25) lie in block 1's blue top half and
            // green bottom half.
            App.WaitForPixel("screen_image", 5, 5, IsRed);
            App.WaitForPixel("screen_image", 40, 5, IsBlue);
            App.WaitForPixel("screen_image", 40, 25, IsGreen);

            // A one-colour part fills block 0 with 0xFFFF white and leaves block 1 untouched.
            myServers.Send(Part(0, SCREEN_CONST.SC_TYPE_16BIT | SCREEN_CONST.SC_TYPE_1COLOR, new byte[] { 0xFF, 0xFF }),
                Control(PACKET.SCREEN_CONTROL_CODE.END_BITMAP_PART));
            App.WaitForPixel("screen_image", 5, 5, IsWhite);
            App.WaitForPixel("screen_image", 40, 5, IsBlue);

            // A palette index past the palette, and a raw part of the wrong length: both dropped.
            byte[] badIndex = new byte[] { 0, 0x1F, 0x00 }.Concat(Enumerable.Repeat((byte)0x55, 512)).ToArray();
            // After the two bad parts, a two-colour part with entries 0xF800 red and 0x07E0 green
            // and every index bit set turns block 1 green, so parts sent after a dropped one still
            // apply.
            myServers.Send(Part(0, SCREEN_CONST.SC_TYPE_16BIT | SCREEN_CONST.SC_TYPE_16COLOR_INDEX, badIndex),
                Part(1, SCREEN_CONST.SC_TYPE_16BIT | SCREEN_CONST.SC_TYPE_RAW, new byte[10]),
                Control(PACKET.SCREEN_CONTROL_CODE.END_BITMAP_PART),
                Part(1, SCREEN_CONST.SC_TYPE_16BIT | SCREEN_CONST.SC_TYPE_2COLOR_INDEX, new byte[] { 0x00, 0xF8, 0xE0, 0x07 }.Concat(Enumerable.Repeat((byte)0xFF, 128)).ToArray()),
                Control(PACKET.SCREEN_CONTROL_CODE.END_BITMAP_PART));
            App.WaitForPixel("screen_image", 40, 5, IsGreen);
            // Block 0 stays white because its bad part was dropped.
            App.WaitForPixel("screen_image", 5, 5, IsWhite);

            myServers.Send(Control(PACKET.SCREEN_CONTROL_CODE.CLEAR));
            App.WaitFor("screen_image: image cleared");
            myServers.Send(SingleColor(20, 10, unchecked((int)0xFF0000FF)));
            App.WaitFor("screen_image: image 20x10");
            App.WaitForPixel("screen_image", 10, 5, IsBlue);
        }

        /// <summary>
        /// One whiteboard step: its code, then a 16-bit x and y.
        /// </summary>
        static void Point(PutBuffer buf, PACKET.WHITEBOARD_CODE code, short x, short y)
        {
            buf.PutEnum(code);
            buf.Put16(x);
            buf.Put16(y);
        }

        /// <summary>
        /// Starts a shape: the point, then the byte 2, then the ARGB colour.
        /// </summary>
        static void Down(PutBuffer buf, PACKET.WHITEBOARD_CODE code, short x, short y, int argb)
        {
            Point(buf, code, x, y);
            buf.PutByte(2);
            buf.Put32(argb);
        }

        [Fact]
        public void WhiteBoard_DrawsShapesTextArrowAndPointerOverTheScreen()
        {
            // A white 64x64 background, so every colour drawn over it stands out.
            myServers.Send(SingleColor(64, 64, unchecked((int)0xFFFFFFFF)));
            App.WaitFor("screen_image: image 64x64");

            myServers.Send(Packets.WhiteBoard(buf =>
            {
                // A filled red rectangle from (2,2) to (20,20), closed by the MOUSE_UP.
                Down(buf, PACKET.WHITEBOARD_CODE.MOUSE_DOWN_F_RECT, 2, 2, unchecked((int)0xFFFF0000));
                Point(buf, PACKET.WHITEBOARD_CODE.MOUSE_UP, 20, 20);
                // The text "##" in Sans at size 24, blue, placed at (26,2); hence the blue search
                // over x 26..55 and y 2..25.
                buf.PutEnum(PACKET.WHITEBOARD_CODE.ADD_TEXT_LINE);
                buf.PutStr16("##");
                buf.PutStr16("Sans");
                buf.PutByte(24);
                buf.Put32(unchecked((int)0xFF0000FF));
                buf.Put16(26);
                buf.Put16(2);
                // An arrow from (2,50) toward (50,50) that stays open, since only a move follows
                // in this packet.
                Down(buf, PACKET.WHITEBOARD_CODE.MOUSE_DOWN_ARROW, 2, 50, unchecked((int)0xFF00FF00));
                Point(buf, PACKET.WHITEBOARD_CODE.MOUSE_MOVE, 50, 50);
            }));
            App.WaitForPixel("screen_image", 10, 10, IsRed);
            // (44,46) lies four pixels above the shaft, near its end at (50,50), so green there
            // comes from the arrow's head.
            App.WaitForPixel("screen_image", 44, 46, IsGreen);
            // The reddish pixel just below and right of (50,50) is the teacher's pointer.
            App.WaitForPixel("screen_image", 52, 54, c => c.Red > 150 && c.Green < 100);
            Assert.Contains(Enumerable.Range(26, 30).SelectMany(x => Enumerable.Range(2, 24).Select(y => App.Image("screen_image").GetPixel(x, y))), IsBlue);

            // The pointer rests: after a second it is no longer drawn.
            App.WaitForPixel("screen_image", 52, 54, IsWhite, 5000);

            // MOUSE_UP ends the arrow. The two undos then remove the arrow and then the text,
            // leaving the rectangle.
            myServers.Send(Packets.WhiteBoard(buf =>
            {
                Point(buf, PACKET.WHITEBOARD_CODE.MOUSE_UP, 50, 50);
                buf.PutEnum(PACKET.WHITEBOARD_CODE.UNDO_WHITEBOARD);
                buf.PutEnum(PACKET.WHITEBOARD_CODE.UNDO_WHITEBOARD);
            }));
            App.WaitForPixel("screen_image", 44, 46, IsWhite);
            Assert.DoesNotContain(Enumerable.Range(26, 30).SelectMany(x => Enumerable.Range(2, 24).Select(y => App.Image("screen_image").GetPixel(x, y))), IsBlue);
            App.WaitForPixel("screen_image", 10, 10, IsRed);
            // CLEAR_WHITEBOARD also removes the rectangle, leaving the white screen.
            myServers.Send(Packets.WhiteBoard(buf => buf.PutEnum(PACKET.WHITEBOARD_CODE.CLEAR_WHITEBOARD)));
            App.WaitForPixel("screen_image", 10, 10, IsWhite);
        }
    }
}
