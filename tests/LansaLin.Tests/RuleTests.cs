/*
 * Checks two client rules directly, with no app or server: how PackLib.Unpack maps palette indices
 * to 16-bit colours, and how chat command text is parsed.
 */
using System.Linq;
using LansaLin.Screen;
using Xunit;

namespace LansaLin.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ScreenPalettes_PickEachPixelsColour_AndRefuseShortOrBadParts()
        {
            // After the leading byte come four two-byte entries: 1,1 2,2 3,3 4,4. The index byte
            // 0xE4 read as two-bit fields from the low end gives 0, 1, 2, 3, hence the expected
            // output.
            byte[] palette = { 3, 1, 1, 2, 2, 3, 3, 4, 4 };
            uint bit16 = SCREEN_CONST.SC_TYPE_16BIT;
            byte[] four = PackLib.Unpack(new PackLib.UnpackStruct(bit16 | SCREEN_CONST.SC_TYPE_4COLOR_INDEX, palette.Concat(new byte[] { 0xE4 }).ToArray(), null), 4);
            Assert.Equal(new byte[] { 1, 1, 2, 2, 3, 3, 4, 4 }, four);
            // Four-bit indices, low nibble first: 0x21 gives entries 1 then 2, and 0x03 gives
            // entry 3; only 3 pixels are asked for.
            byte[] sixteen = PackLib.Unpack(new PackLib.UnpackStruct(bit16 | SCREEN_CONST.SC_TYPE_16COLOR_INDEX, palette.Concat(new byte[] { 0x21, 0x03 }).ToArray(), null), 3);
            Assert.Equal(new byte[] { 2, 2, 3, 3, 4, 4 }, sixteen);
            // Two colours with no leading byte: the bits of 0x02 from the low end are 0, 1, 0,
            // which give 9,9 then 7,7 then 9,9.
            byte[] two = PackLib.Unpack(new PackLib.UnpackStruct(bit16 | SCREEN_CONST.SC_TYPE_2COLOR_INDEX, new byte[] { 9, 9, 7, 7, 0x02 }, null), 3);
            Assert.Equal(new byte[] { 9, 9, 7, 7, 9, 9 }, two);

            // A 256-colour part with no index bytes and a one-colour part with one byte both give
            // null, and so does type value 17 with eight bytes.
            Assert.Null(PackLib.Unpack(new PackLib.UnpackStruct(bit16 | SCREEN_CONST.SC_TYPE_256COLOR_INDEX, palette, null), 4));
            Assert.Null(PackLib.Unpack(new PackLib.UnpackStruct(bit16 | SCREEN_CONST.SC_TYPE_1COLOR, new byte[] { 1 }, null), 4));
            Assert.Null(PackLib.Unpack(new PackLib.UnpackStruct(bit16 | 17, new byte[8], null), 4));
        }

        [Fact]
        public void ChatCommands_RoundTripTheirText_AndUnknownTextIsInvalid()
        {
            // Every command except INVALID must round-trip through its text.
            foreach (CHAT_COMMAND cmd in System.Enum.GetValues(typeof(CHAT_COMMAND)).Cast<CHAT_COMMAND>().Where(c => c != CHAT_COMMAND.INVALID))
                Assert.Equal(cmd, CHAT_COMMAND_STR.GetCommand(CHAT_COMMAND_STR.GetStr(cmd)));
            // Text after a command does not stop it from matching.
            Assert.Equal(CHAT_COMMAND.KICK, CHAT_COMMAND_STR.GetCommand(CHAT_COMMAND_STR.GetStr(CHAT_COMMAND.KICK) + " kim"));
            Assert.Equal(CHAT_COMMAND.INVALID, CHAT_COMMAND_STR.GetCommand("//dance"));
            Assert.Equal(CHAT_COMMAND.INVALID, CHAT_COMMAND_STR.GetCommand("//3"));
            Assert.Equal(CHAT_COMMAND.INVALID, CHAT_COMMAND_STR.GetCommand("kick"));
        }
    }
}
