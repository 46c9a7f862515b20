/*
 * Implements client sessions behind one abstract contract. A live network session writes login,
 * logout, chat and refresh packets to a socket send queue and turns incoming chat payloads into
 * client callbacks. A file-playback session sends nothing and drives a file reader from a worker
 * loop. The network socket is built and its echo thread started in the constructor, but receiving
 * begins only after Start. The playback session's setters only enqueue control requests; its
 * worker thread drains them and recomputes playback time as an offset plus scaled stopwatch time.
 */
using System;
using System.Net;
using System.Threading;

using Android.Media;
using Android.Graphics;

using LansaLin.Client;
using LansaLin.Sock;

namespace LansaLin.ClientSession {
	/// <summary>
	/// Concrete network session that supplies the client receiving every decoded callback; the
	/// endpoint goes to the base constructor, which builds the socket before myClient is assigned.
	/// </summary>
	internal sealed class NetworkClientSession : NetworkBaseClientSession {
		private IClient myClient;
		public NetworkClientSession(IClient client, IPEndPoint ep) : base(ep) {
			myClient = client;
		}
		protected override IBaseClient BaseClient {
			get {
				return myClient;
			}
		}
    }

	/// <summary>
	/// Owns the socket, encodes outgoing packets and decodes incoming chat payloads, reporting
	/// results through the BaseClient that the subclass supplies.
	/// </summary>
	internal abstract class NetworkBaseClientSession : BaseClientSession {
		private SingleSocket<ClientSendQueue> mySocket;
		/// <summary>
		/// Serializes sends that read and advance myLocalSeq, so two threads cannot put the same
		/// sequence number into chat packets.
		/// </summary>
		protected readonly object LOCK_OBJ = new object();
		/// <summary>
		/// Next sequence number written into an outgoing chat packet; advanced after each enqueue
		/// while LOCK_OBJ is held.
		/// </summary>
		private uint myLocalSeq = CHAT_CONST.START_SEND_SEQ_NUM;
		/// <summary>
		/// Highest nonzero server counter accepted by ChatReceived. It is echoed in the login
		/// packet, and payloads whose counter is not greater than it are dropped.
		/// </summary>
		private ulong myServerRecvCounter;
        protected abstract IBaseClient BaseClient { get; }

        public long SocketTotalSend {
            get {
                return mySocket.SocketTotalSend;
            }
        }
      
        public long SocketTotalRecv {
            get {
                return mySocket.SocketTotalRecv;
            }
        }

        /// <summary>
        /// Passes a null local address and routes the socket's error and receive delegates to this
        /// session's callbacks.
        /// </summary>
        public NetworkBaseClientSession(IPEndPoint ep) {
			IPAddress localIPAddress = null;
			mySocket = new SingleSocket<ClientSendQueue>(
				"NetworkClientSession",
				ep,
				localIPAddress,
				new SingleSocket<ClientSendQueue>.DelegateOnError(OnErrorCallback), 
				new SingleSocket<ClientSendQueue>.DelegateOnRecv(OnRecvCallback)
				);
			// The echo thread runs from construction, while incoming data is delivered only after
			// Start calls StartReceive.
			mySocket.StartEchoThread();
		}
		/// <summary>
		/// Stops the send queue's thread before disposing the socket; any exception in either step
		/// is logged and not rethrown.
		/// </summary>
		protected override void FreeRessources() {
			try {
				mySocket.SendQueue.StopThread();
				Utils.SafeDispose<SingleSocket<ClientSendQueue>>(ref mySocket);
			} catch(Exception err) {
				D.Dump(D.LEVEL.ERROR, err, null);
			}
		}
		//*******************************************************************//
		//*******************************************************************//
		//*******************************************************************//
		public override ClientSendQueue SendQueue {
			get {
				return mySocket.SendQueue;
			}
		}

		/// <summary>
		/// After this call, incoming tokens arrive on OnRecvCallback.
		/// </summary>
		public override void Start() {
			mySocket.StartReceive();
		}

		/// <summary>
		/// Login packet layout: login code, a fixed string, login id, password, the last accepted
		/// server counter, then END, all wrapped as a chat token.
		/// </summary>
		public override void SendLogin(string UserLoginId, string Password) {
            PutBuffer buffer = new PutBuffer();
			buffer.PutEnum(CHAT_PACKET_CODE.USER_LOGIN);
            buffer.PutStr16("0.0.5");
            buffer.PutStr16(UserLoginId);
			buffer.PutStr16(Password);
			// Holds 0 until a HEADER_NORMAL payload with a nonzero counter has been accepted.
			buffer.Put64(myServerRecvCounter);
			buffer.Put16((ushort)CHAT_PACKET_CODE.END);
			mySocket.SendQueue.EnqueueChat(buffer.ToByteArray(TOKEN_ID.CHAT));
		}

		public override void SendLogout(uint UserKey) {
			// uint.MaxValue is treated as no valid key: it only triggers the never-here assertion,
			// and nothing is sent.
			if(UserKey == uint.MaxValue) {
				D.NeverHere();
				return;
			}
			PutBuffer buffer = new PutBuffer();
			buffer.Put16((ushort)CHAT_PACKET_CODE.USER_LOGOUT);
			buffer.Put32(UserKey);
			buffer.Put16((ushort)CHAT_PACKET_CODE.END);
			mySocket.SendQueue.EnqueueChat(buffer.ToByteArray(TOKEN_ID.CHAT));
		}

		/// <summary>
		/// Chat packet layout: CHAT code, user key, sequence number, local send ticks, message
		/// bytes, END. The lock makes reading the sequence, enqueuing and incrementing it one step.
		/// </summary>
		public override void SendChat(uint UserKey, byte[] BytesStr) {
			lock(LOCK_OBJ) {
				PutBuffer buffer = new PutBuffer();
				buffer.Put16((ushort)CHAT_PACKET_CODE.CHAT);
				buffer.Put32(UserKey);
				buffer.Put32(myLocalSeq);
				buffer.Put64(DateTime.Now.Ticks);
				buffer.PutStr16(BytesStr);

				buffer.Put16((ushort)CHAT_PACKET_CODE.END);
				mySocket.SendQueue.EnqueueChat(buffer.ToByteArray(TOKEN_ID.CHAT));
				// Incremented only after the packet is queued, so if encoding or enqueuing throws,
				// the same number is used by the next call.
				myLocalSeq++;
			}
		}
		public override int VodPlayLength {
			get {
				// VOD를 사용하지 않음
				return 0;
			}
		}
		public override int VodPlayFullLength {
			get {
				// VOD를 사용하지 않음
				return 0;
			}
		}
		public override int VodPlayBackTime {
			get {
				// VOD를 사용하지 않음
				return 0;
			}
			set {
				// VOD를 사용하지 않음
			}
		}
		public override float VodPlaySpeed {
			get {
				// VOD를 사용하지 않음
				return 1;
			}
			set {
				// VOD를 사용하지 않음
			}
		}
		public override bool VodPlayPause {
			get {
				// VOD를 사용하지 않음
				return false;
			}
			set {
				// VOD를 사용하지 않음
			}
		}

		//*******************************************************************//
		//*******************************************************************//
		//*******************************************************************//
		// errors
		//*******************************************************************//
		private void OnErrorCallback(Exception e) {
			// Every socket error, whatever the exception, is reported to the client as a local
			// disconnect with null user keys.
			BaseClient.ClientRecv_ErrorCode(null, LIVE_SAM_ERROR_CODE.LOGOUT_LOCAL_DISCONNECTED);
		}
		//*******************************************************************//
		private void OnRecvCallback(TOKEN_ID TokId, byte[] bytes) {
			// Thread-abort and disposed-object exceptions are swallowed silently and all others
			// are logged, so a bad payload never propagates back into the socket.
			try {
				// Only chat tokens are decoded here; audio, video, screen and whiteboard tokens go
				// to the client as raw bytes.
				switch(TokId) {
				case TOKEN_ID.CHAT:
					ChatReceived(bytes);
					break;
				case TOKEN_ID.AUDIO:
				case TOKEN_ID.VIDEO:
				case TOKEN_ID.SCREEN:
				case TOKEN_ID.WHITEBOARD:
					BaseClient.ClientRecv_AudioVideoScreen(TokId, bytes);
					break;
				default:
					// Unknown token ids are asserted on and dropped.
					D.NeverHere();
					break;
				}
            } catch (ThreadAbortException) {
            } catch (ObjectDisposedException) {
            } catch (Exception err) {
                D.Dump(D.LEVEL.ERROR, err, null);
            }

		}
		//*******************************************************************//
		private void ChatReceived(byte[] data) {
			// 데이터 풀기
			GetBuffer buffer = new GetBuffer(data);
			// Stays null for NO_HEADER payloads, so the error, system message and system command
			// callbacks then receive null keys.
			uint[] userKeys = null;
			// Payload layout: a header code, an optional header, then commands read in sequence
			// until END.
			switch(buffer.GetEnum<CHAT_PACKET_HEADER_CODE>()) {
			case CHAT_PACKET_HEADER_CODE.NO_HEADER:
				// no processing.
				break;
			case CHAT_PACKET_HEADER_CODE.HEADER_NORMAL: {
					// A counter of 0 skips the ordering check. Otherwise it must exceed the stored
					// value: holding 10, an incoming 10 or 9 drops the whole payload, while 11 is
					// accepted and stored.
					ulong ServerSentCounter = buffer.Get64u();
					if (ServerSentCounter!= 0) {
						if(myServerRecvCounter >= ServerSentCounter) {
							// Client must be patience until the server be re-synchronized.
							D.Write(
								D.LEVEL.WARNING,
								"CLIENT_CHAT) OLD SERVER SEQUENCE : CUR=" +
								myServerRecvCounter.ToString() +
								" RECV=" +
								ServerSentCounter.ToString());
							return;
						}
						myServerRecvCounter = ServerSentCounter;
					}

					// The header ends with a 16-bit count and that many 32-bit user keys; a count
					// of 0 gives an empty array rather than null.
					int size = buffer.Get16u();
					userKeys = new uint[size];
					for(int i = 0; i < size; i++) {
						userKeys[i] = buffer.Get32u();
					}
					break;
				}
			default:
				// With an unknown header code the rest of the payload cannot be located, so no
				// commands are read.
				D.NeverHere();
				return;
			}
			CHAT_PACKET_CODE command;
			// Each case must consume exactly its own fields, because the next command code is read
			// straight after them.
			do {
				command = (CHAT_PACKET_CODE)buffer.Get16u();
				switch(command) {
				case CHAT_PACKET_CODE.END:
					break;
                case CHAT_PACKET_CODE.USER_LOGIN: {
                        string UserLoginId = buffer.GetStr16();
                        LIVE_SAM_ERROR_CODE errCode = buffer.GetEnum<LIVE_SAM_ERROR_CODE>();
                        // On a failure code the client is told and decoding stops, so any commands
                        // after this one in the payload are ignored.
                        if(errCode != LIVE_SAM_ERROR_CODE.NONE) {
							BaseClient.ClientRecv_UserLoginFailed(errCode);
							return;
						}
						uint UserKey = buffer.Get32u();
						string UserNickName = buffer.GetStr16();
						USER_LEVEL_CODE UserLevel = buffer.GetEnum<USER_LEVEL_CODE>();
						uint LectureKey = buffer.Get32u();
						string LectureTitle = buffer.GetStr16();
						string TeacherAlias = buffer.GetStr16();
						BaseClient.ClientRecv_UserLogin(
							UserKey, UserLoginId, UserNickName, UserLevel, LectureKey, LectureTitle, TeacherAlias);
						break;
					}
				case CHAT_PACKET_CODE.ERROR_CODE: {
						LIVE_SAM_ERROR_CODE errCode = buffer.GetEnum<LIVE_SAM_ERROR_CODE>();
						// Error codes are reported together with the header's target keys.
						BaseClient.ClientRecv_ErrorCode(userKeys, errCode);
						break;
					}
				case CHAT_PACKET_CODE.CHAT: {
						uint senderKey = buffer.Get32u();
						long ticks = buffer.Get64();
						byte[] bytes = buffer.GetBytes16();
						// The ticks are the ones carried in the packet, not the local receive
						// time.
						BaseClient.ClientRecv_Chat(senderKey, ticks, bytes);
						break;
					}
				case CHAT_PACKET_CODE.WHISPER: {
						uint senderKey = buffer.Get32u();
						uint receiverKey = buffer.Get32u();
						long ticks = buffer.Get64();
						byte[] bytes = buffer.GetBytes16();
						BaseClient.ClientRecv_Whisper(senderKey, receiverKey, ticks, bytes);
						break;
					}
				case CHAT_PACKET_CODE.NOTICE: {
						string r = buffer.GetStr16();
						BaseClient.ClientRecv_Notice(r);
						break;
					}
				case CHAT_PACKET_CODE.SYS_MSG: {
						string r = buffer.GetStr16();
						BaseClient.ClientRecv_SysMsg(userKeys, r);
						break;
					}
				case CHAT_PACKET_CODE.SYS_COMMAND: {
						string r = buffer.GetStr16();
						CHAT_COMMAND cmd = CHAT_COMMAND_STR.GetCommand(r);
						BaseClient.ClientRecv_SysCmd(userKeys, cmd);
						break;
					}
				case CHAT_PACKET_CODE.USER_INFO: {
						uint UserKey = buffer.Get32u();
						string UserLoginId = buffer.GetStr16();
						string UserNickName = buffer.GetStr16();
						// Level is read as a single byte here, whereas USER_LOGIN reads it with
						// GetEnum; flags are a fixed block of USER_FLAGS_COUNT bytes.
						USER_LEVEL_CODE level = (USER_LEVEL_CODE)buffer.GetByte();
						DateTime LoginTime = buffer.GetDateTime();
						byte[] flags = buffer.Get(GLOBAL_CONST.USER_FLAGS_COUNT);
						BaseClient.ClientRecv_UserInfo(UserKey, UserLoginId, UserNickName, level, LoginTime, flags);
						break;
					}
				case CHAT_PACKET_CODE.LECTURE_INFO:
					// The struct reads its own fields from the buffer, so the buffer position
					// depends on its layout.
					LectureInfoStruct	LectureInfo = LectureInfoStruct.GetFromBuffer(buffer);
					BaseClient.ClientRecv_LectureInfo(LectureInfo);
					break;
				//*******************************************************************
				case CHAT_PACKET_CODE.CASTER_INFO: {
						ushort count= buffer.Get16u();
						// The count must equal MAX_CASTER_COUNT exactly; any other value abandons
						// the payload instead of filling the fixed-size array.
						if (GLOBAL_CONST.MAX_CASTER_COUNT != count) {
							// 개수가 맞지 않으면 크러시 위험때문에
							D.NeverHere();
							return;
						}
						ClientCasterStruct[] CasterInfos
							= new ClientCasterStruct[GLOBAL_CONST.MAX_CASTER_COUNT];
						for (int i = 0; i < GLOBAL_CONST.MAX_CASTER_COUNT; i++)
							CasterInfos[i] = ClientCasterStruct.GetFromBuffer(buffer);
						BaseClient.ClientRecv_CasterInfo(CasterInfos);
						break;
				}
				//*******************************************************************
				default:
					// An unknown command has no known length; after the assertion, the loop reads
					// the next 16 bits as a command code.
					D.NeverHere();
					break;
				}
			} while(command != CHAT_PACKET_CODE.END);
			// Bytes left after END are only asserted on, not processed.
			if(buffer.Remain != 0)
				D.NeverHere();
		}

		/// <summary>
		/// Sends a body-less SCREEN_REFRESH command followed by END. It takes the same lock as
		/// SendChat and also advances myLocalSeq, so the next chat's sequence number skips one.
		/// </summary>
		public override void ScreenRefesh()
        {
            lock (LOCK_OBJ)
            {
                PutBuffer buffer = new PutBuffer();
                buffer.Put16((ushort)CHAT_PACKET_CODE.SCREEN_REFRESH);
                buffer.Put16((ushort)CHAT_PACKET_CODE.END);
                mySocket.SendQueue.EnqueueChat(buffer.ToByteArray(TOKEN_ID.CHAT));
                myLocalSeq++;
            }
        }
    }

	/// <summary>
	/// The common contract lets callers use one session type whether talking to a server or
	/// replaying a file; each implementation stubs the members it does not use.
	/// </summary>
	internal abstract class BaseClientSession  : DisposableClass,  IClientSession {
		public abstract ClientSendQueue SendQueue {
			get;
		}

		public abstract void Start();

		public abstract void SendLogin(string UserLoginId, string Password);
		public abstract void SendLogout(uint UserKey);
		public abstract void SendChat(uint UserKey, byte[] BytesStr);

		public abstract int VodPlayLength { get; }
		public abstract int VodPlayFullLength { get; }
		public abstract int VodPlayBackTime { get; set; }
		public abstract float VodPlaySpeed { get; set; }
		public abstract bool VodPlayPause { get; set; }
		public abstract void ScreenRefesh();
    }

	/// <summary>
	/// Replays a recorded file: every send is a no-op, and seek and speed requests reach a worker
	/// thread through a concurrent queue.
	/// </summary>
	internal class VodClientSession : BaseClientSession {
		private enum CONTROL_TYPE {
			TIME,
			PLAY_SPEED,
		}
		/// <summary>
		/// Immutable control request; only the value field matching Control is meaningful, and the
		/// other is 0.
		/// </summary>
		private class ControlStruct {
			public readonly CONTROL_TYPE Control;
			public readonly int IntValue;
			public readonly float FloatValue;
			private ControlStruct(CONTROL_TYPE control, int IntValue, float FloatValue) {
				this.Control = control;
				this.IntValue = IntValue;
				this.FloatValue = FloatValue;
			}
			public static ControlStruct MakeTime(int NewTime) {
				return new ControlStruct(CONTROL_TYPE.TIME, NewTime, 0);
			}
			public static ControlStruct MakePlaySpeed(float NewSpeed) {
				return new ControlStruct(CONTROL_TYPE.PLAY_SPEED, 0, NewSpeed);
			}
		}

		private PortThread			myThread;
		/// <summary>
		/// Filled by property setters on any thread and drained only by ThreadFunc, so setters
		/// never touch playback state directly.
		/// </summary>
		private System.Collections.Concurrent.ConcurrentQueue<ControlStruct>
									myControlQueue;
		/// <summary>
		/// Multiplier applied to elapsed stopwatch milliseconds; it stays 0 until ThreadFunc sets
		/// it to 1 after reading the header.
		/// </summary>
		private float				myPlaySpeed;
		/// <summary>
		/// Playback time at which the stopwatch was last reset or restarted.
		/// </summary>
		private int					myPlayBackTimeOffset;
		private System.Diagnostics.Stopwatch myPlayBackTimeStopWatch;
		/// <summary>
		/// Offset plus scaled elapsed time, recomputed on every loop pass; the getter returns the
		/// last computed value.
		/// </summary>
		private int					myPlayBackTime;
		#region VOD 재생 정보
		private VodFileReader		myVodFileReader;
		#endregion
		/// <summary>
		/// Creates the worker thread but does not start it; Start does.
		/// </summary>
		public VodClientSession(IClient client, string FileName) {
			myVodFileReader = new VodFileReader(client, FileName);
			myControlQueue = new System.Collections.Concurrent.ConcurrentQueue<ControlStruct>();
			myThread = new PortThread(PORT_THREAD_PRIORITY.BELOW_NORMAL, "VodClientSessoinThread", ThreadFunc);
		}
		/// <summary>
		/// The thread is disposed before the reader; the loop also checks IsDisposed at the top of
		/// each pass.
		/// </summary>
		protected override void FreeRessources() {
			Utils.SafeDispose<PortThread>(ref myThread);
			Utils.SafeDispose<VodFileReader>(ref myVodFileReader);
		}
		//*******************************************************************//
		//*******************************************************************//
		//*******************************************************************//
		public override ClientSendQueue SendQueue {
			get {
				// A file session has no send queue, so callers receive null.
				return null;
			}
		}

		public override void Start() {
			myThread.Start();
		}

		public override void SendLogin(string UserLoginId, string Password) {
		}
		public override void SendLogout(uint UserKey) {
		}
		public override void SendChat(uint UserKey, byte[] BytesStr) {
		}
		public override int VodPlayLength {
			get {
				// Current length is refreshed by UpdatePlayLength on each loop pass, while full
				// length is read directly from the reader.
				return myVodFileReader.myCurrPlayLength;
			}
		}
		public override int VodPlayFullLength {
			get {
				return myVodFileReader.myFullPlayLength;
			}
		}
		public override int VodPlayBackTime {
			get {
				return myPlayBackTime;
			}
			set {
				// Negative times clamp to 0. The seek takes effect on the worker's next pass, and
				// the getter returns the old time until then.
				myControlQueue.Enqueue(ControlStruct.MakeTime(Math.Max(value, 0)));
			}
		}
		public override float VodPlaySpeed {
			get {
				return myPlaySpeed;
			}
			set {
				// The speed is queued unchecked and applied on the worker's next pass unless a
				// seek is queued in the same pass.
				myControlQueue.Enqueue(ControlStruct.MakePlaySpeed(value));
			}
		}
		public override bool VodPlayPause {
			get {
				// Paused means the playback stopwatch is not running; before playback starts
				// there is no stopwatch and nothing is paused.
				return myPlayBackTimeStopWatch != null && !myPlayBackTimeStopWatch.IsRunning;
			}
			set {
				// Pausing before ThreadFunc has created the stopwatch is ignored; stopping the
				// stopwatch freezes the computed time.
				if(myPlayBackTimeStopWatch == null)
					return;
				if(value)
					myPlayBackTimeStopWatch.Stop();
				else
					myPlayBackTimeStopWatch.Start();
			}
		}
		private void ThreadFunc() {
			// If the header cannot be read, the thread ends with no stopwatch, so pause reads
			// false and the playback time stays 0.
			if(false == myVodFileReader.DoHeader())
				return;
			myPlaySpeed = 1;
			myPlayBackTimeStopWatch = System.Diagnostics.Stopwatch.StartNew();
			while(true) {
				try {
					if(IsDisposed)
						break;
					// 메세지 처리
					int	NewTime = int.MinValue;
					float NewSpeed = float.MinValue;
					while(myControlQueue.TryDequeue(out ControlStruct data)) {
						switch(data.Control) {
						case CONTROL_TYPE.TIME:
							NewTime = data.IntValue;
							break;
						case CONTROL_TYPE.PLAY_SPEED:
							NewSpeed = data.FloatValue;
							break;
						}
					}
					// 새로운 PlayBackTime 구하기
					bool IsForce = false;
					// A seek wins over a speed change drained in the same pass, and that speed
					// request is discarded.
					if(NewTime != int.MinValue) { // 시간이 강제로 변경
						SetPlayTimeOffset(NewTime);
						IsForce = true;
					} else if(NewSpeed != float.MinValue) { // 시간은 변하지 않고 재생속도만 변경
						// Rebasing at the current time keeps playback continuous: at 5000 ms with
						// new speed 2, time becomes 5000 + 2 × elapsed instead of doubling the
						// time already played.
						myPlaySpeed = NewSpeed;
						SetPlayTimeOffset(myPlayBackTime);
					}
					// Example: offset 3000, 1500 ms elapsed, speed 1.5 gives 3000 + 2250 = 5250.
					myPlayBackTime
						= myPlayBackTimeOffset
						+ (int)(myPlayBackTimeStopWatch.ElapsedMilliseconds * myPlaySpeed);
					myVodFileReader.UpdatePlayLength();
					// Time past the length read so far is pulled back to that length and the
					// stopwatch restarts from there.
					if(myPlayBackTime > myVodFileReader.myCurrPlayLength)
						SetPlayTimeOffset(myVodFileReader.myCurrPlayLength);
					// Loop 동작 또는 강제 시간 변경이 오면 새로 전송
					if(myVodFileReader.Play(myPlayBackTime, IsForce)) {
						System.Threading.Thread.Sleep(250);
					} else {
						System.Threading.Thread.Sleep(20);
					}
				} catch(Exception e) {
					// Any exception ends the loop, and playback stops for good.
					D.Dump(D.LEVEL.ERROR, e);
					break;
				}
			}
		}
		/// <summary>
		/// Restarting the stopwatch makes the elapsed time count from the new offset; a paused one
		/// stays paused.
		/// </summary>
		private void SetPlayTimeOffset(int offset) {
			// Setting the playback time along with the offset lets the getter show the new time
			// before the next recompute. This is called only from ThreadFunc, after the stopwatch
			// exists.
			myPlayBackTimeOffset = offset;
			myPlayBackTime = offset;
			if(VodPlayPause)
				myPlayBackTimeStopWatch.Reset();
			else
				myPlayBackTimeStopWatch.Restart();
		}

        /// <summary>
        /// Uses Config.vodUrl with no subfolder when all three checks pass, otherwise a VOD folder
        /// under the personal folder, joined with '/'.
        /// </summary>
        public static string GetVODPath()
        {
			bool externalStorage = Android.OS.Environment.ExternalStorageDirectory.Exists();
			bool internalAppStorage = Android.OS.Environment.ExternalStorageDirectory.Exists();
			bool internalStorage = Android.OS.Environment.ExternalStorageDirectory.Exists();
			string baseDir;
			string appDir;

			if (externalStorage && internalAppStorage && internalStorage)
			{
                baseDir = Config.vodUrl;
                appDir = "";
            }
			else
			{
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                appDir = "VOD";
            }
            return Utils.MakePath(baseDir, appDir, '/');
        }

        public override void ScreenRefesh()
        {
        }
    }
}
