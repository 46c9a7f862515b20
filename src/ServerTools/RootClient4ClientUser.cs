/*
 * Logs a user in to the root server through BaseClient's request-reply channel and returns the
 * endpoint to connect to and whether the user is a teacher; any command the server pushes is
 * rejected.
 */
using System.Net;

namespace LansaLin.ServerTools
{
    sealed class RootClient4ClientUser : BaseClient
    {
        public RootClient4ClientUser(IPEndPoint ep) : base(ep, VersionStr.ROOT_SERVER_VERSION)
        {
        }

        protected override void _Dispose()
        {
        }

        protected override void OnClientCommand(SERVER_TOOLS_CMD cmd, GetBuffer buf)
        {
            D.NeverHere();
        }
        public class ConnectionStruct
        {
            public readonly IPEndPoint ep;
            public readonly uint UserKey;
            public readonly bool IsTeacher;
            public ConnectionStruct(IPEndPoint ep, bool IsTeacher)
            {
                this.ep = ep;
                this.IsTeacher = IsTeacher;
            }
        }
        public ConnectionStruct UserLogin4Rent(string UserLoginId, string Password, int UserLevel, string UserNickName, string SiteCode, uint LectureReference, string LectureTitle)
        {
            // An empty login id, nickname or site code is refused before sending, and a null one
            // fails on the Length read; the password and lecture title may be empty.
            if (UserLoginId.Length == 0 || UserNickName.Length == 0 || SiteCode.Length == 0)
            {
                throw new LiveSamException(LIVE_SAM_ERROR_CODE.WRONG_EXECUTE_ARGUMENT);
            }

            PutBuffer req = new PutBuffer();
            // The body repeats the version and command code ahead of the fields, then a fixed
            // string, then the login fields in this order.
            req.Put32(VersionStr.ROOT_SERVER_VERSION);
            req.PutEnum(SERVER_TOOLS_CMD.ROOT_SERVER_USER_LOGIN_4_RENT);

            req.PutStr16("0.0.5");

            req.PutStr16(UserLoginId);
            req.PutStr16(Password);
            req.Put32(UserLevel);
            req.PutStr16(UserNickName);
            req.PutStr16(SiteCode);
            req.Put32(LectureReference);
            req.PutStr16(LectureTitle);

            return Private_RootServer_UserLogin(SERVER_TOOLS_CMD.ROOT_SERVER_USER_LOGIN_4_RENT, req);
        }
        /// <summary>
        /// The command's NEED_RETURN_FLAG bit decides whether Command waits for a reply. The reply
        /// begins with an error code, and any code other than NO_ERROR is thrown before the
        /// endpoint and teacher flag are read.
        /// </summary>
        ConnectionStruct Private_RootServer_UserLogin(SERVER_TOOLS_CMD cmd, PutBuffer req)
        {
            GetBuffer ret = Command(cmd, req);

            LIVE_SAM_ERROR_CODE code = ret.GetEnum<LIVE_SAM_ERROR_CODE>();
            if (code != LIVE_SAM_ERROR_CODE.NO_ERROR) { throw new LiveSamException(code); }

            IPEndPoint ep = ret.GetIPEndPoint();
            bool IsTeacher = ret.GetBool();
            return new ConnectionStruct(ep, IsTeacher);
        }
    }
}
