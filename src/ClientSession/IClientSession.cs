/*
 * Session contract: start, send login, logout and byte-encoded chat, expose a send queue, and read
 * or set VOD playback position, speed and pause.
 */
namespace LansaLin.ClientSession
{
	internal interface IClientSession
	{
		ClientSendQueue SendQueue { get; }
		void Start();
		void SendLogin(string UserLoginId, string Password);
		void SendLogout(uint UserKey);
		void SendChat(uint UserKey, byte[] BytesStr);
		int VodPlayLength { get; }
		int VodPlayFullLength { get; }
		int VodPlayBackTime { get; set; }
		float VodPlaySpeed { get; set; }
		bool VodPlayPause { get; set; }
	}
}
