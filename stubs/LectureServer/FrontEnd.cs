// Stand-in for the front-end server, the lecture server and the web login page, so the LansaLin client can be run without them.
using System.Net;
using LansaLin;
using LansaLin.ServerTools;

namespace LectureServer {
	/// <summary>
	/// The front-end (root) server: takes the login of RootClient4ClientUser.UserLogin4Rent,
	/// remembers it for the lecture server and tells the client where the lecture server is.
	/// </summary>
	class FrontEnd {
		readonly Lectures myLectures;
		readonly IPEndPoint myLectureEp;

		public FrontEnd(Lectures lectures, IPEndPoint lectureEp) {
			myLectures = lectures;
			myLectureEp = lectureEp;
		}

		public void Serve(Peer peer) {
			byte[] packet;
			while((packet = peer.Read()) != null) {
				if((TOKEN_ID)packet[0] != TOKEN_ID.MANAGER) {
					Program.Log("front-end " + peer.myName + ": ignored " + (TOKEN_ID)packet[0] + " packet");
					continue;
				}
				var req = new GetBuffer(packet);
				var ack = new PutBuffer();
				int version = req.Get32();
				var cmd = req.GetEnum<SERVER_TOOLS_CMD>();
				if(version != VersionStr.ROOT_SERVER_VERSION) {
					Program.Log("front-end " + peer.myName + ": wrong version 0x" + version.ToString("X8"));
					ack.PutEnum(LIVE_SAM_ERROR_CODE.WRONG_VERSION);
				} else if(cmd != SERVER_TOOLS_CMD.ROOT_SERVER_USER_LOGIN_4_RENT) {
					Program.Log("front-end " + peer.myName + ": unknown command " + (uint)cmd);
					ack.PutEnum(LIVE_SAM_ERROR_CODE.MANAGER_INVALID_COMMAND);
				} else {
					string clientVersion = req.GetStr16();
					var login = new Login();
					login.LoginId = req.GetStr16();
					login.Password = req.GetStr16();
					login.Level = req.Get32();
					login.NickName = req.GetStr16();
					login.SiteCode = req.GetStr16();
					login.LectureId = req.Get32u();
					login.LectureTitle = req.GetStr16();
					bool isTeacher = login.Level == (int)USER_LEVEL_CODE.TEACHER;
					myLectures.Remember(login);
					Program.Log("front-end: login " + login.LoginId + " (" + login.NickName + ", level " + login.Level
						+ (isTeacher ? ", teacher" : "") + ", site " + login.SiteCode + ", client " + clientVersion
						+ ") for lecture " + login.LectureId + " \"" + login.LectureTitle + "\"");
					ack.PutEnum(LIVE_SAM_ERROR_CODE.OK);
					ack.PutIPEndPoint(myLectureEp);
					ack.PutBool(isTeacher);
				}
				peer.Send(ack.ToByteArray(TOKEN_ID.MANAGER_ACK));
			}
		}
	}
}
