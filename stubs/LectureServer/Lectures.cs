// Stand-in for the front-end server, the lecture server and the web login page, so the LansaLin client can be run without them.
using System;
using System.Collections.Generic;
using LansaLin;

namespace LectureServer {
	/// <summary>
	/// A login as the front-end received it.
	/// </summary>
	class Login {
		public string LoginId, Password, NickName, SiteCode, LectureTitle;
		public int Level;
		public uint LectureId;
	}

	/// <summary>
	/// A user logged in to the lecture server.
	/// </summary>
	class User {
		public uint Key;
		public Login Login;
		public DateTime LoginTime;
		public Peer Peer;
	}

	/// <summary>
	/// The lecture server: logins, user lists, caster slot 0 and chat for every lecture, plus the
	/// feed port that relays packets to all logged-in clients.
	/// </summary>
	class Lectures {
		readonly object myLock = new object();
		readonly Dictionary<string, Login> myLogins = new Dictionary<string, Login>();
		readonly List<User> myUsers = new List<User>();
		uint myLastKey;

		public void Remember(Login login) {
			lock(myLock) {
				myLogins[login.LoginId] = login;
			}
		}

		public void Serve(Peer peer) {
			User me = null;
			string why = "disconnected";
			try {
				byte[] packet;
				while((packet = peer.Read()) != null) {
					if((TOKEN_ID)packet[0] != TOKEN_ID.CHAT) {
						Program.Log("lecture " + peer.myName + ": ignored " + (TOKEN_ID)packet[0] + " packet");
						continue;
					}
					var buf = new GetBuffer(packet);
					var code = buf.GetEnum<CHAT_PACKET_CODE>();
					while(code != CHAT_PACKET_CODE.END) {
						switch(code) {
						case CHAT_PACKET_CODE.USER_LOGIN: {
								buf.GetStr16(); // client version
								string loginId = buf.GetStr16();
								string password = buf.GetStr16();
								buf.Get64u(); // last server counter; this server sends no counters
								var user = LogIn(peer, loginId, password);
								if(user == null) { return; }
								me = user;
								break;
							}
						case CHAT_PACKET_CODE.CHAT: {
								buf.Get32u(); // sender key; the connection's own user is used
								buf.Get32u(); // client sequence
								long ticks = buf.Get64();
								byte[] text = buf.GetBytes16() ?? new byte[0];
								if(me != null) { Chat(me, ticks, text); }
								break;
							}
						case CHAT_PACKET_CODE.USER_LOGOUT:
							buf.Get32u();
							why = "logged out";
							return;
						case CHAT_PACKET_CODE.SCREEN_REFRESH:
							break;
						default:
							Program.Log("lecture " + peer.myName + ": unknown command " + (ushort)code + ", rest of packet skipped");
							code = CHAT_PACKET_CODE.END;
							continue;
						}
						code = buf.GetEnum<CHAT_PACKET_CODE>();
					}
				}
			} finally {
				if(me != null) { Drop(me, why); }
			}
		}

		User LogIn(Peer peer, string loginId, string password) {
			Login login;
			lock(myLock) {
				myLogins.TryGetValue(loginId, out login);
			}
			if(login == null || login.Password != password) {
				Program.Log("lecture " + peer.myName + ": login refused for " + loginId);
				var no = new PutBuffer();
				no.PutEnum(CHAT_PACKET_HEADER_CODE.NO_HEADER);
				no.PutEnum(CHAT_PACKET_CODE.USER_LOGIN);
				no.PutStr16(loginId);
				no.PutEnum(LIVE_SAM_ERROR_CODE.LOGIN_UNKNOWN_ERROR);
				no.PutEnum(CHAT_PACKET_CODE.END);
				peer.SendAndClose(no.ToByteArray(TOKEN_ID.CHAT));
				return null;
			}

			lock(myLock) {
				// The same login id logging in again (a reconnect) takes over its user and key.
				var old = myUsers.Find(u => u.Login.LoginId == loginId);
				var me = new User();
				me.Key = (old != null) ? old.Key : ++myLastKey;
				me.Login = login;
				me.LoginTime = DateTime.Now;
				me.Peer = peer;
				myUsers.Remove(old);
				myUsers.Add(me);

				bool isTeacher = login.Level == (int)USER_LEVEL_CODE.TEACHER;
				var teacher = Teacher(login.LectureId);
				Program.Log("lecture " + login.LectureId + ": " + loginId + " (" + login.NickName + ") logged in as user " + me.Key
					+ (isTeacher ? ", teacher" : "") + (old != null ? ", taking over its old connection" : ""));

				var b = new PutBuffer();
				b.PutEnum(CHAT_PACKET_HEADER_CODE.NO_HEADER);
				b.PutEnum(CHAT_PACKET_CODE.USER_LOGIN);
				b.PutStr16(login.LoginId);
				b.PutEnum(LIVE_SAM_ERROR_CODE.OK);
				b.Put32(me.Key);
				b.PutStr16(login.NickName);
				b.PutByte((byte)login.Level);
				b.Put32(login.LectureId);
				b.PutStr16(login.LectureTitle);
				b.PutStr16(teacher != null ? teacher.Login.NickName : string.Empty);

				b.PutEnum(CHAT_PACKET_CODE.LECTURE_INFO);
				var flags = new byte[GLOBAL_CONST.LECTURE_FLAGS_COUNT];
				flags[0] = 0x80 | 0x40; // AllowChat, ShowUserList
				b.PutRawBytes(flags);
				b.PutStr16(string.Empty); // VideoDefaultUrl

				PutCasterInfo(b, teacher);
				foreach(var u in InLecture(login.LectureId)) {
					PutUserInfo(b, u);
				}
				b.PutEnum(CHAT_PACKET_CODE.END);
				peer.Send(b.ToByteArray(TOKEN_ID.CHAT));

				var news = new PutBuffer();
				news.PutEnum(CHAT_PACKET_HEADER_CODE.NO_HEADER);
				PutUserInfo(news, me);
				if(isTeacher) { PutCasterInfo(news, teacher); }
				news.PutEnum(CHAT_PACKET_CODE.END);
				SendToOthers(me, news);
				return me;
			}
		}

		void Drop(User me, string why) {
			lock(myLock) {
				if(!myUsers.Remove(me)) { return; } // taken over by a newer connection
				Program.Log("lecture " + me.Login.LectureId + ": " + me.Login.LoginId + " (user " + me.Key + ") " + why);
				if(me.Login.Level == (int)USER_LEVEL_CODE.TEACHER) {
					var b = new PutBuffer();
					b.PutEnum(CHAT_PACKET_HEADER_CODE.NO_HEADER);
					PutCasterInfo(b, Teacher(me.Login.LectureId));
					b.PutEnum(CHAT_PACKET_CODE.END);
					SendToOthers(me, b);
				}
			}
		}

		void Chat(User me, long ticks, byte[] text) {
			lock(myLock) {
				var b = new PutBuffer();
				b.PutEnum(CHAT_PACKET_HEADER_CODE.NO_HEADER);
				b.PutEnum(CHAT_PACKET_CODE.CHAT);
				b.Put32(me.Key);
				b.Put64(ticks);
				b.PutStr16(text);
				b.PutEnum(CHAT_PACKET_CODE.END);
				var packet = b.ToByteArray(TOKEN_ID.CHAT);
				var users = InLecture(me.Login.LectureId);
				foreach(var u in users) {
					u.Peer.Send(packet);
				}
				Program.Log("lecture " + me.Login.LectureId + ": chat from " + me.Login.NickName + " relayed to "
					+ users.Count + ": " + StringLib.BytesToStr(text));
			}
		}

		/// <summary>
		/// Relays every packet a feed connection sends, unchanged, to every logged-in client.
		/// </summary>
		public void Feed(Peer peer) {
			Program.Log("feed " + peer.myName + ": connected");
			int count = 0;
			byte[] packet;
			while((packet = peer.Read()) != null) {
				int users;
				lock(myLock) {
					users = myUsers.Count;
					foreach(var u in myUsers.ToArray()) {
						u.Peer.Send(packet);
					}
				}
				count++;
				if((TOKEN_ID)packet[0] == TOKEN_ID.CHAT) {
					Program.Log("feed " + peer.myName + ": relayed a CHAT packet to " + users + " clients");
				}
			}
			Program.Log("feed " + peer.myName + ": closed, relayed " + count + " packets");
		}

		User Teacher(uint lectureId) {
			return myUsers.Find(u => u.Login.LectureId == lectureId && u.Login.Level == (int)USER_LEVEL_CODE.TEACHER);
		}

		List<User> InLecture(uint lectureId) {
			return myUsers.FindAll(u => u.Login.LectureId == lectureId);
		}

		void SendToOthers(User me, PutBuffer b) {
			var packet = b.ToByteArray(TOKEN_ID.CHAT);
			foreach(var u in InLecture(me.Login.LectureId)) {
				if(u != me) { u.Peer.Send(packet); }
			}
		}

		/// <summary>
		/// Slot 0 is the lecture's teacher; the other 15 are empty.
		/// </summary>
		static void PutCasterInfo(PutBuffer b, User teacher) {
			b.PutEnum(CHAT_PACKET_CODE.CASTER_INFO);
			b.Put16(GLOBAL_CONST.MAX_CASTER_COUNT);
			for(int i = 0; i < GLOBAL_CONST.MAX_CASTER_COUNT; i++) {
				var flags = new byte[GLOBAL_CONST.CASTER_FLAGS_COUNT];
				if(i == GLOBAL_CONST.TEACHER_CASTER_POS && teacher != null) {
					b.Put32(teacher.Key);
					flags[0] = 0x80; // Connected
				} else {
					b.Put32(STOCK_USER_CONST.INVALID_USER_KEY);
				}
				b.PutRawBytes(flags);
			}
		}

		static void PutUserInfo(PutBuffer b, User u) {
			b.PutEnum(CHAT_PACKET_CODE.USER_INFO);
			b.Put32(u.Key);
			b.PutStr16(u.Login.LoginId);
			b.PutStr16(u.Login.NickName);
			b.PutByte((byte)u.Login.Level);
			b.PutDateTime(u.LoginTime);
			b.PutRawBytes(new byte[GLOBAL_CONST.USER_FLAGS_COUNT]); // not kicked, not muted
		}
	}
}
