/*
 * Holds the client's plain records of users, casters, lecture settings and chat lines, and turns
 * chat command text to and from CHAT_COMMAND values. Casters and lecture settings are read from a
 * GetBuffer field by field, with BitFields filling the one-bit flag fields, so their read order
 * must match how the bytes were written. ChatOutputStruct is built only through its static
 * factories, which resolve user keys to names through an IUIClient and decode chat bytes with
 * StringLib.
 */
using System;
using LansaLin.Client;
using static LansaLin.BitFields;

namespace LansaLin
{
    internal interface IUIClient4Grabber
    {
    }

    internal static class COMMON_COMPILE_CONST
    {
        /// <summary>
        /// The name a user is shown and found by: "Kim(kim)", or the login id alone when there is no nickname.
        /// </summary>
        public static string GetAlias(string UserLoginId, string UserNickName)
        {
            // The nickname is compared case-sensitively: ("kim", "KIM") gives "KIM(kim)", while a
            // null or empty nickname gives the login id as it is.
            if (string.IsNullOrEmpty(UserNickName) || UserNickName == UserLoginId)
                return UserLoginId;
            return UserNickName + "(" + UserLoginId + ")";
        }
    }

    internal static class CHAT_COMMAND_STR
    {
        const string PREFIX = "//";

        /// <summary>
        /// The enum name is lowercased after the prefix, and GetCommand reads it back because it
        /// parses without case.
        /// </summary>
        public static string GetStr(CHAT_COMMAND cmd)
        {
            return PREFIX + cmd.ToString().ToLowerInvariant();
        }

        public static CHAT_COMMAND GetCommand(string str)
        {
            if (!StringLib.StrEqualsLeft(str, PREFIX, false))
                return CHAT_COMMAND.INVALID;
            // The command name runs from after the prefix to the first space, and any words after
            // it are not looked at here; "//" alone or "// x" gives an empty name.
            string name = str.Substring(PREFIX.Length).Split(' ')[0];
            CHAT_COMMAND cmd;
            // Order matters: TryParse fails on an empty name before name[0] is read. TryParse also
            // accepts numbers, so IsDefined drops undefined values and the digit test drops a
            // defined one written as "//1".
            if (!Enum.TryParse(name, true, out cmd) || !Enum.IsDefined(typeof(CHAT_COMMAND), cmd) || char.IsDigit(name[0]))
                return CHAT_COMMAND.INVALID;
            return cmd;
        }
    }

    internal class ClientUserStruct
    {
        public readonly uint UserKey;
        public readonly string UserAlias;
        public USER_LEVEL_CODE UserLevel;
        public DateTime LoginTime;
        [BitFieldLength(1)] public bool kicked;
        [BitFieldLength(1)] public bool muted;
        public bool connected;
        byte[] myBytes;

        public ClientUserStruct(uint UserKey, string UserLoginId, string UserNickName)
        {
            this.UserKey = UserKey;
            UserAlias = COMMON_COMPILE_CONST.GetAlias(UserLoginId, UserNickName);
            UserLevel = USER_LEVEL_CODE.GUEST;
        }

        /// <summary>
        /// The USER_FLAGS_COUNT flag bytes of USER_INFO; kicked and muted are read from them.
        /// </summary>
        public byte[] Bytes
        {
            get { return myBytes; }
            set
            {
                // The array is kept even when null or empty, but then no flags are decoded, so
                // kicked and muted keep their earlier values.
                myBytes = value;
                if (!Utils.IsArrayEmpty(value))
                    FromByteArray(this, value);
            }
        }

        public bool Connected4Vod
        {
            get { return connected; }
            set { connected = value; }
        }
    }

    internal class ClientCasterStruct
    {
        /// <summary>
        /// Stays uint.MaxValue unless GetFromBuffer overwrites it.
        /// </summary>
        public uint UserKey = uint.MaxValue;
        [BitFieldLength(1)] public bool Connected;

        public static ClientCasterStruct GetFromBuffer(GetBuffer buf)
        {
            var cs = new ClientCasterStruct();
            // Read order is the 32-bit user key, then the flag fields sized by CASTER_FLAGS_COUNT,
            // so a writer must put them in this order.
            cs.UserKey = buf.Get32u();
            BitFields.GetFromBuffer(cs, buf, GLOBAL_CONST.CASTER_FLAGS_COUNT);
            return cs;
        }
    }

    internal class LectureInfoStruct
    {
        [BitFieldLength(1)] public bool AllowChat;
        [BitFieldLength(1)] public bool ShowUserList;
        public string VideoDefaultUrl = string.Empty;

        public static LectureInfoStruct GetFromBuffer(GetBuffer buf)
        {
            var li = new LectureInfoStruct();
            // Here the flags come first, then the URL read by GetStr16.
            BitFields.GetFromBuffer(li, buf, GLOBAL_CONST.LECTURE_FLAGS_COUNT);
            li.VideoDefaultUrl = buf.GetStr16();
            return li;
        }
    }

    /// <summary>
    /// One line for the chat list, or a signal (EXIT, DISCONNECT) whose msg is the error code.
    /// </summary>
    internal class ChatOutputStruct
    {
        public readonly CHAT_OUTPUT_CODE type;
        public readonly uint msg;
        public readonly string Sender;
        public readonly string Text;

        ChatOutputStruct(CHAT_OUTPUT_CODE type, uint msg, string Sender, string Text)
        {
            this.type = type;
            this.msg = msg;
            this.Sender = Sender;
            this.Text = Text;
        }

        /// <summary>
        /// What the chat list shows: "Kim(kim): hello".
        /// </summary>
        public override string ToString()
        {
            // Signals from NewExit and NewDisconnect have null Sender and Text, so they give null
            // here.
            return string.IsNullOrEmpty(Sender) ? Text : Sender + ": " + Text;
        }

        static string BytesToText(byte[] bytes)
        {
            // A null payload becomes an empty line instead of an exception from the decoder.
            return bytes == null ? string.Empty : StringLib.BytesToStr(bytes);
        }

        public static ChatOutputStruct NewChat(IUIClient client, uint UserKey, long Ticks, byte[] bytes)
        {
            return new ChatOutputStruct(CHAT_OUTPUT_CODE.CHAT, 0, client.GetUserLoginId(UserKey), BytesToText(bytes));
        }

        public static ChatOutputStruct NewWhisper(IUIClient client, uint Sender, uint Receiver, long Ticks, byte[] bytes)
        {
            // The sender column names both users, as "kim > lee".
            return new ChatOutputStruct(CHAT_OUTPUT_CODE.WHISPER, 0, client.GetUserLoginId(Sender) + " > " + client.GetUserLoginId(Receiver), BytesToText(bytes));
        }

        public static ChatOutputStruct NewNoitce(string text)
        {
            return new ChatOutputStruct(CHAT_OUTPUT_CODE.NOTICE, 0, "[Notice]", text);
        }

        public static ChatOutputStruct NewSysMsg(string text)
        {
            return new ChatOutputStruct(CHAT_OUTPUT_CODE.SYS_MSG, 0, "[System]", text);
        }

        public static ChatOutputStruct NewUserInfo(IUIClient client, uint UserKey)
        {
            var user = client.FindUser(UserKey);
            // An unknown key gives an empty level, so the line reads "() is here".
            string level = user == null ? string.Empty : user.UserLevel.ToString();
            return new ChatOutputStruct(CHAT_OUTPUT_CODE.USER_INFO, 0, client.GetUserLoginId(UserKey), "(" + level + ") is here");
        }

        public static ChatOutputStruct NewOnlyType(CHAT_OUTPUT_CODE code)
        {
            // The text is just the enum name of code.
            return new ChatOutputStruct(code, 0, "[System]", code.ToString());
        }

        public static ChatOutputStruct NewExit(LIVE_SAM_ERROR_CODE code)
        {
            // The error code is kept in msg as its numeric value.
            return new ChatOutputStruct(CHAT_OUTPUT_CODE.EXIT, (uint)code, null, null);
        }

        public static ChatOutputStruct NewDisconnect(LIVE_SAM_ERROR_CODE code)
        {
            return new ChatOutputStruct(CHAT_OUTPUT_CODE.DISCONNECT, (uint)code, null, null);
        }
    }
}
