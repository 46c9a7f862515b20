/*
 * Gathers the shared enums and constants used across client, session and server code: chat
 * commands and output codes, packet codes, token IDs, user levels, error codes with the bases that
 * group them, audio figures, thread priorities and reserved user keys. Several constants are
 * derived from others, as traced below, so changing one value can require changing its partners.
 * Some enums give two names to one value, and then Enum.ToString may report either name.
 */
namespace LansaLin
{
	/// <summary>
	/// INVALID is 0, so default(CHAT_COMMAND) and any unset field of this type read as INVALID.
	/// </summary>
	internal enum CHAT_COMMAND : int
	{
		INVALID = 0,
		LOGOUT = 1,
		WHISPER = 2,
		KICK = 3,
		ALL_STUDENT_SEND_CHAT_ALLOWED_ON = 4,
		ALL_STUDENT_SEND_CHAT_ALLOWED_OFF = 5,
		USER_SEND_CHAT_ALLOWED_ON = 6,
		USER_SEND_CHAT_ALLOWED_OFF = 7,
		USER_RECV_WHISPER_ENABLER_ON = 8,
		USER_RECV_WHISPER_ENABLER_OFF = 9,
		CASTER_ON = 10,
		CASTER_OFF = 11,
		CASTER_OFF_SELF = 12,
		CASTER_CONFIRM = 13,
		RECORDER_ENABLE_ON = 14,
		RECORDER_ENABLE_OFF = 15,
		RECORDER_SAVING_ON = 16,
		RECORDER_SAVING_OFF = 17,
		RECORDER_SIZE = 18,
		RECORDER_QUIT = 19,
		CLOSE_LECTURE = 20,
		CLEAR_CHAT = 21,
		VIDEO_DEFAULT_URL = 22,
		TEACHER_MOVE = 23,
		TEACHER_CONFIRM = 24,
		TEACHER_MOVE_OFF = 25,
		TEACHER_MOVE_ON = 26,
		TEACHER_SUB_SET = 27,
		TEACHER_SUB_OFF = 28,
		WHITEBOARD_OWNER_SET = 29,
		WHITEBOARD_OWNER_OFF = 30,
		NOTICE = 31,
		SCREEN_REFRESH = 32,
	}

	internal static class CHAT_CONST
	{
		public const uint START_RECV_SEQ_NUM = 0u;
		public const uint START_SEND_SEQ_NUM = 1u;
	}

	/// <summary>
	/// DISCONNECT and EXIT take uint.MaxValue - 1 and uint.MaxValue, far above every other code.
	/// </summary>
	internal enum CHAT_OUTPUT_CODE : uint
	{
		CHAT = 1u,
		WHISPER = 2u,
		NOTICE = 3u,
		SYS_MSG = 10u,
		USER_INFO = 20u,
		/// <summary>
		/// NO_ARG_START (10000) and NO_ARG_END (19999) bound a range that holds every code from
		/// LECTURE_INFO to WHITEBOARD_OWNER_OFF, while CHAT through USER_INFO fall below it;
		/// NO_ARG_START shares its value with LECTURE_INFO.
		/// </summary>
		NO_ARG_START = 10000u,
		LECTURE_INFO = 10000u,
		CASTER_INFO = 10001u,
		TEACHER_MOVE_ON = 10011u,
		TEACHER_MOVE_OFF = 10012u,
		TEACHER_SUB_SET = 10013u,
		TEACHER_SUB_OFF = 10014u,
		WHITEBOARD_OWNER_SET = 10015u,
		WHITEBOARD_OWNER_OFF = 10016u,
		NO_ARG_END = 19999u,
		DISCONNECT = 4294967294u,
		EXIT = 4294967295u,
	}

	internal enum CHAT_PACKET_CODE : ushort
	{
		USER_LOGIN = 1,
		ERROR_CODE = 4,
		USER_LOGOUT = 5,
		CHAT = 30,
		WHISPER = 31,
		NOTICE = 32,
		USER_INFO = 40,
		LECTURE_INFO = 41,
		SYS_MSG = 42,
		SYS_COMMAND = 43,
		CASTER_INFO = 44,
		SCREEN_REFRESH = 101,
		END = 65535,
	}

	internal enum CHAT_PACKET_HEADER_CODE : ushort
	{
		NO_HEADER = 1,
		HEADER_NORMAL = 2,
	}

	/// <summary>
	/// These numbers depend on each other: 48000 samples/s × 2 bytes × 1 channel = 96000 bytes/s,
	/// and at 20 packets per second each packet is 96000 / 20 = 4800 bytes, matching
	/// WAVEIN_BUFFER_SIZE (50 ms). WAVEOUT_MAX_BUFFER_SIZE 288000 is 3 × 96000 and
	/// AUDIO_MAX_PACKET_COUNT 60 is 3 × 20, both three seconds of audio.
	/// </summary>
	internal static class CLIENT_AUDIO_CONST
	{
		public const int SAMPLE_RATE = 48000;
		public const int BITS_PER_SAMPLE = 16;
		public const int BYTES_PER_SAMPLE = 2;
		public const int CHANNELS = 1;
		public const int SAMPLE_BYTES_PER_SEC = 96000;
		public const int AUDIO_PACKET_PER_SECOND = 20;
		public const int WAVEIN_BUFFER_SIZE = 4800;
		public const int WAVEOUT_MAX_BUFFER_SIZE = 288000;
		public const int AUDIO_MAX_PACKET_COUNT = 60;
	}

	/// <summary>
	/// As const bools, these are fixed at compile time, so every branch they guard is decided when
	/// the code is built.
	/// </summary>
	internal static class CLIENT_COMPILE_CONST
	{
		public const bool SCREEN_PACK_DISABLE_MULTI_THREAD = false;
		public const bool SCREEN_PACK_DONT_PACKING = false;
		public const bool SCREEN_PACK_ADD_MD5 = false;
		public const bool SCREEN_PACK_CHECK_MD5_WHEN_PACKING = false;
	}

	internal static class CLIENT_TUNING_CONST
	{
		public const int SCREEN_SENDER_MOUSE_MOVE_DRAW_SKIP_COUNT = 3;
		public const int SCREEN_SENDER_MOUSE_MOVE_SEND_SKIP_COUNT = 5;
		public const bool CHECK_MUTED_MIC = true;
	}

	/// <summary>
	/// A single static, mutable reference shared by every thread; it is null until something
	/// assigns it.
	/// </summary>
	internal static class ClientVar
	{
		public static LansaLin.Client.UIClient myClient;
	}

	internal static class GLOBAL_CONST
	{
		public const string APP_NAME = "PaxLive";
		/// <summary>
		/// With 16 positions the valid range is 0 to 15; the teacher holds position 0, and
		/// NO_CASTER_POS is ushort.MaxValue, outside that range.
		/// </summary>
		public const ushort MAX_CASTER_COUNT = 16;
		public const ushort TEACHER_CASTER_POS = 0;
		public const ushort NO_CASTER_POS = 65535;
		public const int LECTURE_FLAGS_COUNT = 64;
		public const int CASTER_FLAGS_COUNT = 16;
		public const int USER_FLAGS_COUNT = 32;
		/// <summary>
		/// 16 bytes is the size of an MD5 digest.
		/// </summary>
		public const int MD5_LENGTH = 16;
		public const int VOD_VERSION = 5;
	}

	/// <summary>
	/// OK, NO_ERROR and NONE all equal 0, and WHISPER_SEND_START shares 4000000000 with
	/// CHAT_ENABLED, so these names compare equal.
	/// </summary>
	public enum LIVE_SAM_ERROR_CODE : uint
	{
		OK = 0u,
		NO_ERROR = 0u,
		NONE = 0u,
		UNKNOWN_ERROR = 1u,
		NOT_FOR_EXCEPTION = 2u,
		WRONG_EXECUTE_ARGUMENT = 1000u,
		WRONG_VERSION = 1001u,
		CONNECT_FAILED = 1002u,
		UPDATE_EXECUTE_ERROR = 1003u,
		AFTER_INSTALL_NO_ARGUMENT = 1004u,
		MANAGER_UNKNOWN_ERROR = 2000u,
		MANAGER_INVALID_COMMAND = 2001u,
		LECTURE_NOT_OPENED = 2002u,
		LECTURE_ALREADY_OPENED = 2003u,
		FAILED_TO_OPEN_LECTURE = 2004u,
		FAILED_TO_CLOSE_LECTURE_NO_LECTURE = 2005u,
		FAILED_TO_START_RECORD = 2006u,
		CANNOT_MAKE_NEW_LECTURE_SERVER = 2007u,
		CANNOT_FIND_LECTURE_SERVER = 2008u,
		LECTURE_OPEN_UNKNOWN_ERROR = 2009u,
		CANNOT_MAKE_NEW_RECORDER = 2010u,
		LECTURE_OPEN_FAILED_BY_PORT_FULL = 2011u,
		LECTURE_OPEN_FAILED_BY_KEY_FULL = 2012u,
		SERVER_HAS_NO_SEAT = 2013u,
		LECTURE_OPEN_FAILED_BY_NO_TITLE = 2014u,
		LECTURE_OPEN_FAILED_BY_ID_NONE = 2015u,
		LECTURE_OPEN_FAILED_BY_NICK_NONE = 2016u,
		LECTURE_UNACTIVE = 2017u,
		MANAGER_SOCKET_CLOSED = 2999u,
		MANAGER_NOT_CONNECTED = 3002u,
		RECORDER_DISABLED = 3003u,
		LOGIN_UNKNOWN_ERROR = 3004u,
		DB_UNKNOWN_ERROR = 4000u,
		DB_NOT_REGISTERED_LECTURE = 4002u,
		DB_WRONG_USER_PASSWORD = 4004u,
		DB_PARSING_FAILED = 4005u,
		DB_LECTURE_REGISTER_FAILED = 4006u,
		DB_USER_LOG_REGISTER_FAILED = 4007u,
		DB_INVALID_LECTURE_RECORD = 4008u,
		DB_INVALID_USER_RECORD = 4009u,
		DB_FAIL_VOD_RECORD = 4010u,
		DB_QUERY_ERROR = 4011u,
		DB_LECTURE_REGIST_FAILED = 4012u,
		DB_USER_REGIST_FAILED = 4013u,
		DB_USER_GETINFO_FAILED = 4014u,
		DB_LECTURE_OPEN_FAILED = 4015u,
		DB_LECTURE_CLOSE_FAILED = 4016u,
		DB_USER_GETIN_FAILED = 4017u,
		DB_USER_GETOUT_FAILED = 4018u,
		DB_LECTURE_COUNT_OVER = 4020u,
		DB_USER_COUNT_OVER = 4021u,
		DB_USER_IN_LECTURE_OVER = 4022u,
		LOGOUT_NO_MSG = 5002u,
		LOGOUT_KICKED = 5003u,
		LOGOUT_DUPLICATED = 5004u,
		LOGOUT_CLOSED = 5005u,
		LOGOUT_INVALID_TEACHER = 5006u,
		LOGOUT_LOCAL_DISCONNECTED = 5999u,
		CHAT_UNKNOWN_ERROR = 10000u,
		CHAT_INVALID_FORMAT = 10001u,
		NOT_TO_SELF = 10002u,
		TARGET_NOT_CONNECTED = 10100u,
		TARGET_ALREADY_CASTER = 10101u,
		TARGET_NOT_CASTER = 10102u,
		CHAT_DISABLED = 10200u,
		WHISPER_DISABLED = 10201u,
		CHAT_NOT_ALLOWED = 10202u,
		WHISPER_NOT_ALLOWED = 10203u,
		WHISPER_REFUSED = 10204u,
		CASTER_IS_FULL = 10205u,
		AUDIO_DEVICE_LOST = 12001u,
		NUM_GEN_FULL = 100000000u,
		NOT_VOD_FILE = 200000000u,
		VOD_OLD_VERSION = 200000001u,
		NOT_FOUND_VOD_FILE = 200000002u,
		WHISPER_SEND_START = 4000000000u,
		CHAT_ENABLED = 4000000000u,
		WHISPER_RECVING_START = 4000000001u,
		TEACHER_INVAILD_USER = 300000000u,
	}

	/// <summary>
	/// Each base is where a group of LIVE_SAM_ERROR_CODE values starts: CHAT_BASE equals
	/// CHAT_UNKNOWN_ERROR, LIB_BASE equals NUM_GEN_FULL, VOD_BASE equals NOT_VOD_FILE and
	/// STATUS_BASE equals CHAT_ENABLED. LOGOUT_LAST equals LOGOUT_LOCAL_DISCONNECTED, so a code
	/// such as 5004 lies between LOGOUT_BASE and LOGOUT_LAST.
	/// </summary>
	internal static class LIVE_SAM_ERROR_CODE_RANGE
	{
		public const uint GENERAL_BASE = 1000u;
		public const uint MANAGER_BASE = 2000u;
		public const uint LECTURE_BASE = 3000u;
		public const uint DB_BASE = 4000u;
		public const uint LOGOUT_BASE = 5000u;
		public const uint LOGOUT_LAST = 5999u;
		public const uint CHAT_BASE = 10000u;
		public const uint VIDEO_BASE = 11000u;
		public const uint AUDIO_BASE = 12000u;
		public const uint LIB_BASE = 100000000u;
		public const uint VOD_BASE = 200000000u;
		public const uint TEACHR_BASE = 300000000u;
		public const uint STATUS_BASE = 4000000000u;
		public const uint STATUS_LAST = 4290000000u;
	}

	internal static class PACKET
	{
		public enum AUDIO_DATA_CODE : ushort
		{
			WAVE_48000_16_1 = 0,
			OPUS_48000_16_1 = 1,
		}

		public enum AUDIO_VIDEO_CODE : ushort
		{
			DATA = 2,
		}

		public enum SCREEN_CODE : ushort
		{
			CONTROL = 1,
			BITMAP_SIZE = 2,
			BITMAP_PART_V2 = 4,
		}

		public enum SCREEN_CONTROL_CODE : ushort
		{
			END_BITMAP_PART = 1,
			CLEAR = 2,
			SINGLE_IMAGE = 3,
			SHARING_STARTED = 4,
			SHARING_STOPED = 5,
		}

		public enum SCREEN_CONTROL_SINGLE_IMAGE_CODE : ushort
		{
			COLOR = 1,
			MEMORY_STREAM = 2,
		}

		public enum TOKEN_VOD_KEYFRAME_ID : ushort
		{
			FILE_POSITIONS = 3001,
			USER_CONNECT = 3002,
			KEYFRAME_END = 3999,
		}

		public enum VIDEO_DATA_CODE : ushort
		{
			INVALID = 0,
			STOPPED = 1,
			JPG = 2,
			PART = 3,
			MP4 = 4,
		}

		public enum VOD_CHAT_CODE : ushort
		{
			CHAT = 2001,
			USER_INFO = 2002,
			LECTURE_INFO = 2003,
			CASTER_INFO = 2004,
		}

		public enum VOD_CONTROL_CODE : ushort
		{
			REC_ON = 1001,
			REC_OFF = 1002,
		}

		/// <summary>
		/// MOUSE_DOWN_FLAG and MOUSE_DOWN_NONE are both 256, and each MOUSE_DOWN_* value is 256
		/// plus the DrawStyleType of the same name: MOUSE_DOWN_RECT is 256 + 3 = 259 and
		/// MOUSE_DOWN_ARROW is 256 + 8 = 264. ERASER has no MOUSE_DOWN_* counterpart.
		/// </summary>
		public enum WHITEBOARD_CODE : ushort
		{
			INVALID = 0,
			CLEAR_WHITEBOARD = 1,
			MOUSE_MOVE = 3,
			MOUSE_UP = 4,
			ADD_TEXT_LINE = 5,
			UNDO_WHITEBOARD = 6,
			MOUSE_DOWN_FLAG = 256,
			MOUSE_DOWN_NONE = 256,
			MOUSE_DOWN_FOLLOW = 257,
			MOUSE_DOWN_LINE = 258,
			MOUSE_DOWN_ARROW = 264,
			MOUSE_DOWN_RECT = 259,
			MOUSE_DOWN_ELLIPSE = 260,
			MOUSE_DOWN_F_RECT = 261,
			MOUSE_DOWN_F_ELLIPSE = 262,
			MOUSE_DOWN_TEXT = 263,
		}
	}

	internal static class PORT_THREAD_POOL_COUNT
	{
		public const byte ABOVE_NORMAL_COUNT = 2;
		public const byte LOWEST_COUNT = 0;
	}

	/// <summary>
	/// Each value is a PTPSET base plus an optional WITH_HIGH: 1025 is ABOVE_NORMAL + WITH_HIGH and
	/// 257 is LOWEST + WITH_HIGH. WAVE_IN_DEVICE and WAVE_OUT_DEVICE share 1025, so they cannot be
	/// told apart by value.
	/// </summary>
	internal enum PORT_THREAD_POOL_PRIORITY : int
	{
		SOCKET_EVENT = 1024,
		WAVE_IN_DEVICE = 1025,
		WAVE_OUT_DEVICE = 1025,
		WAVE_IN_ENCODE = 1024,
		BITMAP_CACHE_THREAD = 257,
		MSG_BOX = 257,
		WAVE_OUT_WRITE = 256,
		BITMAP_PACK = 256,
		BITMAP_UNPACK = 256,
		TEST_CONNECT = 256,
		TEST_ETC = 256,
	}

	internal enum PORT_THREAD_PRIORITY : int
	{
		HIGHEST = 0,
		ABOVE_NORMAL = 1,
		NORMAL = 2,
		BELOW_NORMAL = 3,
		LOWEST = 4,
	}

	internal static class PTPSET
	{
		public const int ABOVE_NORMAL = 1024;
		public const int LOWEST = 256;
		public const int WITH_HIGH = 1;
	}

	internal static class SOCKET_CONST
	{
		public const int PACKET_HEADER_LENGTH = 5;
	}

	/// <summary>
	/// INVALID_USER_KEY is uint.MaxValue and RECORDER_USER_KEY is uint.MaxValue - 1;
	/// VOD_LECTURE_KEY reuses 4294967294 as a lecture key.
	/// </summary>
	internal static class STOCK_USER_CONST
	{
		public const uint INVALID_USER_KEY = 4294967295u;
		public const uint RECORDER_USER_KEY = 4294967294u;
		public const string RECORDER_USER_LOGIN_ID = "녹화기";
		public const string VOD_USER_LOGIN_ID = "VOD재생";
		public const uint VOD_LECTURE_KEY = 4294967294u;
	}

	internal enum TOKEN_ID : byte
	{
		ECHO = 0,
		CHAT = 10,
		AUDIO = 15,
		VIDEO = 20,
		SCREEN = 25,
		WHITEBOARD = 30,
		VOD_CONTROL = 150,
		VOD_KEYFRAME = 160,
		VOD_CHAT = 170,
		MANAGER = 210,
		MANAGER_ACK = 211,
		UNKNOWN = 255,
	}

	/// <summary>
	/// No member is 0, so default(USER_LEVEL_CODE) matches no name.
	/// </summary>
	internal enum USER_LEVEL_CODE : byte
	{
		SYSTEM = 1,
		TEACHER = 10,
		SUB_TEACHER = 11,
		WATCHER = 50,
		STUDENT = 100,
		STUDENT_PRIMARY = 101,
		STUDENT_VIP = 102,
		MOBILE = 110,
		STUDENT_WITHOUT_CAST = 200,
		GUEST = 254,
		INVALID = 255,
	}

	/// <summary>
	/// Both server versions come from one private constant, so HOST_SERVER_VERSION is always
	/// ROOT_SERVER_VERSION plus 1.
	/// </summary>
	internal static class VersionStr
	{
		private const int SERVER_TOOL_MAGIC_CODE = 2053046304;
		public const int ROOT_SERVER_VERSION = SERVER_TOOL_MAGIC_CODE;
		public const int HOST_SERVER_VERSION = SERVER_TOOL_MAGIC_CODE + 1;
		public const string BASIC_VERSION = "0.0.5";
		public const string FULL_VERSION = "0.0.5";
		public const string CLIENT_VERSION = "2.0.0.(220405A)";
		public const string REALSE_VERSION = "2.0.0.(220405A)";
	}
}
