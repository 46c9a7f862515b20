/*
 * Command codes for server tools, plus timing and count constants. INVALID is 0, so an unset
 * SERVER_TOOLS_CMD reads as INVALID.
 */
namespace LansaLin.ServerTools
{
	internal enum SERVER_TOOLS_CMD : uint
	{
		NEED_RETURN_FLAG = 29u,
		INVALID = 0u,
		ROOT_SERVER_USER_LOGIN_4_RENT = 100029u,
	}

	internal static class SERVER_TOOLS_CONST
	{
		public const int SEND_2_ALL_MILLI_SEC = 2000;
		public const int THREAD_SLEEP_MILLI_SEC = 100;
		public const int LECTURE_SERVER_KEY_MULTIPY = 1000;
		public const int MAX_TERMINATED_COUNT = 2;
		public const int TERMINATED_COUNT_RESET_MILLI_SEC = 10000;
		public const int PROCESS_RESTART_WAIT_UNDER = 2000;
		public const int PROCESS_RESTART_WAIT_OVER = 20000;
	}
}
