/*
 * Declares the contracts between the client's receive side and its user-facing side. IBaseClient
 * has one callback per kind of incoming message: login, errors, chat, whisper, notices, system
 * commands, lecture, user and caster info, and raw audio/video/screen payloads tagged by TOKEN_ID.
 * IClient adds a callback for VOD user info. IUIClient is the surface a user interface drives:
 * start or reconnect to an endpoint, query lecture, user and caster state, pull audio, screen,
 * whiteboard and chat output, control VOD playback, and send chat or commands.
 */
using System;
using System.Collections.Generic;
using System.Net;
using LansaLin.Screen;

namespace LansaLin.Client
{
	/// <summary>
	/// NONE is 0, so an unassigned field of this type reads as NONE.
	/// </summary>
	internal enum CLIENT_CASTER_POS_TYPE : int
	{
		NONE = 0,
		MINE = 1,
		OTHERS = 2,
	}

	internal interface IBaseClient
	{
		void ClientRecv_UserLogin(uint UserKey, string UserLoginId, string UserNickName, USER_LEVEL_CODE UserLevel, uint LectureKey, string LectureTitle, string TeacherAlias);
		void ClientRecv_UserLoginFailed(LIVE_SAM_ERROR_CODE ErrorCode);
		/// <summary>
		/// Unlike ClientRecv_UserLoginFailed, which takes only the code, this carries the keys of
		/// the users the error is addressed to.
		/// </summary>
		void ClientRecv_ErrorCode(uint[] recipients, LIVE_SAM_ERROR_CODE ErrorCode);
		/// <summary>
		/// Chat text arrives as raw bytes with a tick timestamp; turning the bytes into a string is
		/// left to the implementer.
		/// </summary>
		void ClientRecv_Chat(uint UserKey, long Ticks, byte[] BytesStr);
		void ClientRecv_Whisper(uint Sender, uint Receiver, long Ticks, byte[] BytesStr);
		void ClientRecv_Notice(string msg);
		void ClientRecv_SysMsg(uint[] recipients, string msg);
		void ClientRecv_SysCmd(uint[] recipients, CHAT_COMMAND cmd);
		void ClientRecv_LectureInfo(LectureInfoStruct li);
		void ClientRecv_UserInfo(uint UserKey, string UserLoginId, string UserNickName, USER_LEVEL_CODE UserLevel, DateTime LoginTime, byte[] flags);
		void ClientRecv_CasterInfo(ClientCasterStruct[] Casters);
		void ClientRecv_AudioVideoScreen(TOKEN_ID TokId, byte[] bytes);
	}

	internal interface IClient : IBaseClient
	{
		void ClientRecv_VodUserInfo(uint UserKey, string UserLoginId, USER_LEVEL_CODE UserLevel, DateTime LoginTime, bool Connected);
	}

	internal interface IUIClient : IDisposable, IUIClient4Grabber
	{
		void Start();
		void Reconnect(IPEndPoint ep);
		string LectureTitle { get; }
		string TeacherAlias { get; }
		LectureInfoStruct LectureInfo { get; }
		uint MyUserKey { get; }
		string MyUserAlias { get; }
		ClientUserStruct FindUser(uint UserKey);
		bool IsUserCaster(uint UserKey);
		bool MutedAll { get; }
		bool ShowUserList { get; }
		string VideoDefaultUrl { get; }
		string GetUserLoginId(uint UserKey);
		bool GetUserMuted(uint UserKey);
		USER_LEVEL_CODE GetUserLevel(uint UserKey);
		bool IsReady { get; }
		bool AmICaster { get; }
		TimeSpan MyOnAirTime { get; }
		AudioVideoOutStruct GetAudioVideoOut(ushort CasterPos);
		bool Need2Decode { get; }
		void Request2DecodeScreenOut();
		BitmapOutStruct GetScreenOut(bool force);
		WhiteBoard GetWhiteBoard { get; }
		LinkedList<ChatOutputStruct> GetChats();
		int VodPlayLength { get; }
		int VodPlayFullLength { get; }
		/// <summary>
		/// VodPlayBackTime, VodPlaySpeed and VodPlayPause are settable, matching the same members
		/// on IClientSession.
		/// </summary>
		int VodPlayBackTime { get; set; }
		float VodPlaySpeed { get; set; }
		bool VodPlayPause { get; set; }
		void SendChat(string str);
		void SendCommand(CHAT_COMMAND cmd, string arg = null);
		void ScreenRefresh();
	}
}
