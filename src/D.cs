/*
 * Acts as a static file logger. OpenLogFile opens a writer and starts one background queue thread.
 * Write, Dump, Assert and NeverHere format a timestamped entry on the caller's thread and enqueue
 * it, and the queue thread's callback writes the entries and flushes in batches. Each public
 * writer returns at once while no file is open. CloseLogFile drains the queue and closes the
 * writer. The shared lock covers opening, closing and the day-divider state, so that a divider is
 * queued just before the entry that triggered it.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace LansaLin {
	internal static class D {

		public static void					OpenLogFile(string Filename, bool LogAppend) {
			lock (LOCK_OBJ) {
                if (myWriter != null) {
					// A second open is reported and the first writer is kept.
					NeverHere();
					return;
				}

                try {
					myLastWrittenDay = DateTime.MinValue;
					Utils.MakeDirPath(Filename);

					// If the base name cannot be opened, the loop tries name_1, name_2 and so on
					// up to name_999, and the first success wins.
					for (int i = 0; i < MAX_LOG_FILENAME_NUMBER; i++) {
						Stream s = null;
						TextWriter w = null;
						try {
							string FN = Filename;
							if (i != 0) {
								FN += "_" + i.ToString();
							}
							s = File.Open(FN, LogAppend ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
							// Synchronized, as CloseLogFile flushes it while the queue thread may still write.
							w = TextWriter.Synchronized(new StreamWriter(s, Encoding.UTF8));
							myWriter = w;
						} catch {
							Utils.SafeDispose(ref w);
							Utils.SafeDispose(ref s);
						}

						if (myWriter != null) {
							break;
						}
					}
					if (myWriter == null) {
						// Throwing here lands in the outer catch, which disposes everything, so a
						// failed open leaves logging off without raising to the caller.
						throw new Exception();
					}

					// MAX_NO_FLUSH_WAIT goes to the queue thread. The callback treats a null item
					// as a request to flush pending writes.
					myEventQueueThread = new EventQueueThread<string>(_WriteLogCallback, 1, null, MAX_NO_FLUSH_WAIT, "LogWriteThread");

					string VERSION = "ANDROID";

					//IPv4 ADDR
					string ip = string.Empty;
					var host = Dns.GetHostEntry(Dns.GetHostName());
					foreach (var addr in host.AddressList.Where(o => o.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)) {
						ip += addr.ToString() + " ";
					}

					// The banner goes straight to _WriteLog, bypassing LogLevel and the date
					// divider. _DO_NOT_USE_TOP sets the whole top byte, so the value 0xFF000001
					// passes the DEBUG threshold.
					_WriteLog(LEVEL._DO_NOT_USE_TOP | LEVEL.DO_NOT_CONSOLE_WRITE, "[#START] " + System.AppDomain.CurrentDomain.FriendlyName + "\r\n\tVERSION  " + VERSION + "\r\n\tIP       " + ip + "\r\n\tPID      " + Process.GetCurrentProcess().Id.ToString() + "\r\n\tTIME     " + Utils.GetNowString(true) + "\r\n");
				} catch {
					Utils.SafeDispose(ref myWriter);
					Utils.SafeDispose(ref myEventQueueThread);
				}
			}
		}

		public static void					CloseLogFile(int Timeout) {
			lock (LOCK_OBJ) {
                if (myWriter == null) {
					return;
				}

                // The flush, stop and flush order comes first: it lets the thread drain its queue
                // and then pushes out whatever it wrote. Only after that is the writer closed, so
                // that the callback does not write to a closed writer.
                myWriter.Flush();
				myEventQueueThread.Stop(Timeout);
                myWriter.Flush();

				myWriter.Close();
				myWriter = null;

				Utils.SafeDispose(ref myEventQueueThread);
			}
		}

		public static void					Write(LEVEL Level, string LogBody) {
            if (myWriter == null) {
				return;
			}
			// Levels compare as unsigned with the level in the top byte. With the default INFO
			// (3<<24), a DEBUG entry (2<<24) is dropped.
			if((uint)Level < (uint)LogLevel) {
				return;
			}

			if(string.IsNullOrEmpty(LogBody)) {
				return;
			}

			_Write(Level, null, LogBody);
		}

		public static void					Write(LEVEL Level, string LogHeader, string LogBody) {
            if (myWriter == null) {
				return;
			}
			if((uint)Level < (uint)LogLevel) {
				return;
			}

			if (string.IsNullOrEmpty(LogBody)) {
				return;
			}

			_Write(Level, LogHeader, LogBody);
		}

		public static void					Write(LEVEL Level, string LogHeader, string[] arr) {
            if (myWriter == null) {
				return;
			}
			if((uint)Level < (uint)LogLevel) {
				return;
			}

			// A null or empty array still logs a placeholder line rather than nothing.
			if(Utils.IsArrayEmpty(arr)) {
				_Write(Level, LogHeader, "StringArray is null or empty");
				return;
			}

			var sb = new StringBuilder();
			for(int i=0; i<arr.Length; i++) {
				sb.Append("   " + i.ToString() + " - " + ((arr[i] == null) ? "null" : "\"" + arr[i] + "\"") + "\r\n");
			}
			_Write(Level, LogHeader, sb.ToString());
		}

		public static void					Dump(LEVEL Level, Exception e, string Header = null, int SkipFrames = 0) {
            if (myWriter == null) {
				return;
			}
			if ((uint)Level < (uint)LogLevel) {
				return;
			}

			// Frame 1+SkipFrames is the caller of Dump, so the trace shows where the exception was
			// caught, while e.ToString() shows where it was thrown.
			var st = new StackTrace(new StackFrame(1 + SkipFrames, true));
			_WriteHeader(Level, "EXCEPTION_DUMP", Header, "CATCHED AT\r\n" + st.ToString() + "OCCURED AT\r\n" + ((e == null) ? "null" : e.ToString()));
		}

		public static void					Assert(bool value, string Header = null) {
			if(value) {
				return;
			}

            if (myWriter == null) {
				return;
			}

			// s0 is the single calling frame with file and line info, and s1 is the full stack
			// above this method.
			var s0 = new StackTrace(new StackFrame(1, true));
			var s1 = new StackTrace(1);

			var str = s0.ToString() + s1.ToString();

			_WriteHeader(LEVEL.CRITICAL, "ASSERT", Header, str);
		}


		public static void					NeverHere(string Header = null) {
            if (myWriter == null) {
				return;
			}

			var s0 = new StackTrace(new StackFrame(1, true));
			var s1 = new StackTrace(1);

			var str = s0.ToString() + s1.ToString();

			_WriteHeader(LEVEL.CRITICAL, "NEVER_HERE", Header, str);
		}

		private static void					_WriteHeader(LEVEL Level, string HeaderText, string HeaderData, string LogBody) {
			var thisThreadName = Thread.CurrentThread.Name;

			var sb = new StringBuilder();
			bool HaveEtcHeader = false;
			if (!string.IsNullOrEmpty(thisThreadName) || !string.IsNullOrEmpty(HeaderData)) {
				sb.Append(HeaderText + " (");
				HaveEtcHeader = true;
			} else {
				sb.Append(HeaderText);
			}

			if(!string.IsNullOrEmpty(HeaderData)) {
				sb.Append("@STR:");
				sb.Append(HeaderData);
			}

			if(!string.IsNullOrEmpty(thisThreadName)) {
				sb.Append("@T:");
				sb.Append(thisThreadName);
			}

			if (HaveEtcHeader) {
				sb.Append(")");
			}

			_Write(Level, sb.ToString(), LogBody);
		}

		private static void					_Write(LEVEL Level, string FullHeader, string LogBody) {
			var now = DateTime.Now;

			string str = string.Empty;
			var sb = new StringBuilder();

			int FirstLF = LogBody.IndexOf('\n');
			// A body whose only newline is its last character counts as a single line and stays on
			// the header line.
			bool HaveMultiLines = (FirstLF >= 0) && (FirstLF < LogBody.Length - 1);

			//ENCODE STRING
			sb.Append("[%LOG ");
			sb.Append(Utils.GetDateTimeString(now, false));
			sb.Append(" ");
			// Masking drops the low flag bits, so only the level value is formatted.
			sb.Append((Level & LEVEL._DO_NOT_USE_TOP).ToString());

			if (!string.IsNullOrEmpty(FullHeader)) {
				sb.Append("+] ");
				sb.Append(FullHeader);
				sb.Append("\r\n");
			} else if (HaveMultiLines) {
				sb.Append("+]\r\n");
			} else {
				sb.Append("] ");
			}

			sb.Append(LogBody);

			// Every caller passes a non-empty body, so indexing the last character is in range.
			if (LogBody[LogBody.Length - 1] != '\n') {
				sb.Append("\r\n");
			}

			str = sb.ToString();

			lock (LOCK_OBJ) {
				//MAKE NEW DAY DIVIDER
				bool DayChanged = false;
				// The first entry after opening gets a date divider, and so does the first entry
				// on each new calendar day.
				if (myLastWrittenDay == DateTime.MinValue) {
					myLastWrittenDay = now;
					DayChanged = true;
				}

				if (myLastWrittenDay.Year != now.Year || myLastWrittenDay.Month != now.Month || myLastWrittenDay.Day != now.Day) {
					myLastWrittenDay = now;
					DayChanged = true;
				}

				if(DayChanged) {
					_WriteLog(LEVEL._DO_NOT_USE_TOP | LEVEL.DO_NOT_CONSOLE_WRITE, "[#DATE " + now.ToString("yyyy-MM-dd") + "]\r\n");
				}

				//LOG TO FILE
				_WriteLog(Level, str);
			}
		}

		private static void					_WriteLog(LEVEL Level, string str) {
			try {
				// Entries below DEBUG, such as NO_FILE, are never queued, and any exception is
				// swallowed so that logging does not throw into callers.
				if (myEventQueueThread != null && (uint)Level >= (uint)LEVEL.DEBUG) {
					myEventQueueThread.Enqueue(str);
				}
			} catch {
				//THIS MUST BE COME NEVER RETURN EXCEPTION
			}
		}

		private static void					_WriteLogCallback(string str, int remain) {
			try {
				if (myWriter != null) {
					if (str == null) {
						// A null item flushes only when writes are pending.
						if (myNoFlushCount > 0) {
							myWriter.Flush();
							myNoFlushCount = 0;
						}
					} else {
						myWriter.Write(str);
						myNoFlushCount++;

						// Flushes after every 10 written entries.
						if (myNoFlushCount >= MAX_NO_FLUSH_COUNT) {
							myWriter.Flush();
							myNoFlushCount = 0;
						}
					}
				}

			} catch {
			}
		}

		public static string				LOG_DIR_PREFIX {
			get {
				var ret = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/log/";
				return ret;
			}
		}

		public static string				GetDefaultLogFilename() {
			return MakeLogFilename(null, true);
		}

		public static string				GetFixedLogFilename(string str) {
			return MakeLogFilename(str, false);
		}

		public static string				GetTimedLogFilename(string str) {
			return MakeLogFilename(str, true);
		}

		private static string				MakeLogFilename(string str, bool AddDateTime) {
			// The name is the prefix, the exe name without ".exe", " vANDROID", an optional "
			// str", an optional timestamp and ".log". GetFixedLogFilename omits the timestamp.
			var ret = ((CUSTOM_LOG_DIR_PREFIX != null) ? CUSTOM_LOG_DIR_PREFIX : LOG_DIR_PREFIX);
			ret += StringLib.ReplaceRightString(Utils.GetExeName(), ".exe", "", false);
			string VERSION = "ANDROID";
			ret += " v" + VERSION;
			ret += (string.IsNullOrEmpty(str) ? "" : " " + str);
			ret += ((AddDateTime) ? (DateTime.Now.ToString(" yyyy년 MM월 dd일 HH시 mm분 ss초")) : "");
			ret += ".log";
			return ret;
		}

		#region VARIABLES
		public static LEVEL					LogLevel = DEFAULT_LOG_LEVEL;

		private static TextWriter			myWriter = null;
		private static EventQueueThread<string> myEventQueueThread = null;

		private static DateTime				myLastWrittenDay = DateTime.MinValue;
		
		//MULTITHREAD PROTECTION
		private static readonly object		LOCK_OBJ = new object();
		private static int					myNoFlushCount = 0;

		/// <summary>
		/// The level sits in the top byte and flags sit in the low bits. DEBUG_AND_CONSOLE shares
		/// DEBUG's value.
		/// </summary>
		public enum LEVEL : uint {
			_DO_NOT_USE_TOP			= 0xFF000000,

			EMERG					= 9 << 24,
			ALERT					= 8 << 24,
			CRITICAL				= 7 << 24,
			ERROR					= 6 << 24,
			WARNING					= 5 << 24,
			NOTICE					= 4 << 24,
			INFO					= 3 << 24,
			DEBUG					= 2 << 24,
			DEBUG_AND_CONSOLE		= 2 << 24,

			NO_FILE					= 1 << 24,
			DO_NOT_CONSOLE_WRITE	= 1 << 0,
			START					= 1 << 1,
		}

		private const LEVEL					DEFAULT_LOG_LEVEL = LEVEL.INFO;
		private const int					MAX_LOG_FILENAME_NUMBER = 1000;
		private const int					MAX_NO_FLUSH_COUNT = 10;
		private const int					MAX_NO_FLUSH_WAIT = 2000;

		//CUSTOM USE
		public static string				CUSTOM_LOG_DIR_PREFIX = null;
		#endregion VARIABLES
	}
}
