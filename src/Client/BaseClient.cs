/*
 * Holds one client's identity, lecture settings, user directory and the sixteen caster slots, and
 * acts as the receiving side that an IClientSession calls back into. A constructor picks either a
 * network session (login id, password, endpoint) or a VOD playback session. Start sends the login
 * and starts the session, and Reconnect swaps in a fresh network session. Each incoming
 * ClientRecv_ callback first updates the shared state here and then calls an abstract hook so a
 * subclass can react. The two user maps are read and written under LOCK_OBJ, while the caster
 * array and the scalar identity fields are not locked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using LansaLin.ClientSession;

namespace LansaLin.Client
{
    /// <summary>
    /// 클라이언트 - 세션과 사용자 정보 클래스
    /// </summary>
    abstract class BaseClient : DisposableClass, IClient, IBaseClient
    {
        /// <summary>
        /// Guards myUserKey2User and myUserAlias2User together, so NewUser keeps both maps in step.
        /// </summary>
        protected readonly object LOCK_OBJ = new object();
        LectureInfoStruct myLectureInfo = new LectureInfoStruct();
        /// <summary>
        /// Two indexes over the same ClientUserStruct objects, one by server user key and one by
        /// UserAlias. This class only adds entries and never removes them.
        /// </summary>
        private Dictionary<UInt32, ClientUserStruct> myUserKey2User = new Dictionary<uint, ClientUserStruct>();
        private Dictionary<string, ClientUserStruct> myUserAlias2User = new Dictionary<string, ClientUserStruct>();

        /// <summary>
        /// Fixed table of sixteen caster positions indexed by CasterPos (0 to 15). CasterUserKeys
        /// overwrites entries in place and never replaces the array, so a reference handed out by
        /// the getter stays current.
        /// </summary>
        private readonly ClientCasterStruct[] myCasterUserKeys =
        {
            new ClientCasterStruct(), new ClientCasterStruct(),
            new ClientCasterStruct(), new ClientCasterStruct(),
            new ClientCasterStruct(), new ClientCasterStruct(),
            new ClientCasterStruct(), new ClientCasterStruct(),
            new ClientCasterStruct(), new ClientCasterStruct(),
            new ClientCasterStruct(), new ClientCasterStruct(),
            new ClientCasterStruct(), new ClientCasterStruct(),
            new ClientCasterStruct(), new ClientCasterStruct(),
        };

        private BaseClientSession myClientSession;
        private readonly string myUserLoginId;
        private UInt32 myUserKey;
        private USER_LEVEL_CODE myUserLevel;
        private string myUserNickName;
        private string myLectureTitle;
        private string myTeacherAlias;
        /// <summary>
        /// Stays null for a VOD client, whose constructor sets no password.
        /// </summary>
        private string myPassword;
        private IPEndPoint myEndPoint;
        protected IClientSession mySession { get { return myClientSession; } }
        protected bool AmITeacher { get { return myUserLevel == USER_LEVEL_CODE.TEACHER; } }

        // ********************************************
        // 세션에 의존해서 구현하는 것들
        // ********************************************
        protected BaseClient(string UserLoginId, string Password, IPEndPoint ep)
        {
            myUserLoginId = UserLoginId;
            myPassword = Password;
            myEndPoint = ep;
            // The session is given this object so its receive path can call the ClientRecv_
            // methods below.
            myClientSession = new NetworkClientSession(this, myEndPoint);
        }

        protected BaseClient(string VodFileName) // VOD 파일명
        {
            // A VOD client logs in under a fixed stock id, so the login reply from the VOD session
            // passes the id check in ClientRecv_UserLogin.
            myUserLoginId = STOCK_USER_CONST.VOD_USER_LOGIN_ID;
            myClientSession = new VodClientSession(this, VodFileName);
        }

        public void Start()
        {
            // The login request is handed to the session before Start runs it.
            myClientSession.SendLogin(myUserLoginId, myPassword);
            myClientSession.Start();
        }

        /// <summary>
        /// Sealed so every subclass goes through the same teardown order: a best-effort logout,
        /// then FreeBeforeSession while the session still exists, then disposal of the session,
        /// then FreeAfterSession.
        /// </summary>
        protected sealed override void FreeRessources()
        {
            // A failed logout is swallowed so the rest of the teardown still runs.
            try
            {
                myClientSession.SendLogout(myUserKey);
            }
            catch
            { }
            FreeBeforeSession();
            Utils.SafeDispose(ref myClientSession);
            FreeAfterSession();
        }

        /// <summary>
        /// Replaces the stored endpoint before reconnecting, so later Reconnect calls without an
        /// argument also use the new address.
        /// </summary>
        public void Reconnect(IPEndPoint ep)
        {
            myEndPoint = ep;
            Reconnect();
        }

        /// <summary>
        /// Always builds a network session. The new session is logged in and started before it
        /// replaces the old one, and the old one is disposed only after the swap, so
        /// myClientSession is never left pointing at a disposed session.
        /// </summary>
        protected void Reconnect()
        {
            var oldSession = myClientSession;
            var newSession = new NetworkClientSession(this, myEndPoint);
            newSession.SendLogin(myUserLoginId, myPassword);
            newSession.Start();
            myClientSession = newSession;
            Utils.SafeDispose(ref oldSession);
        }

        protected abstract void FreeBeforeSession();
        protected abstract void FreeAfterSession();

        // ********************************************
        // 세션에서 사용하는 인터페이스
        // ********************************************
        public void ClientRecv_UserLogin(UInt32 UserKey, string UserLoginId, string UserNickName, USER_LEVEL_CODE UserLevel, UInt32 LectureKey, string LectureTitle, string TeacherAlias)
        {
            // A login reply for a different login id is ignored and leaves the stored identity
            // unchanged.
            if (!StringLib.StrEquals(UserLoginId, myUserLoginId, true))
            {
                D.NeverHere();
                return;
            }
            D.Write(D.LEVEL.NOTICE, "USER_LOGIN) LectureKey = " + LectureKey.ToString() + " UserLoginId = " + UserLoginId +
                "=>" + UserNickName + ":" + UserKey.ToString());

            // These fields are set before the hook runs, because subclasses read them through
            // MyUserKey, AmITeacher, LectureTitle and TeacherAlias.
            myUserKey = UserKey;
            myUserLevel = UserLevel;
            myUserNickName = UserNickName;
            myTeacherAlias = TeacherAlias;
            myLectureTitle = LectureTitle;
            ClientRecv_UserLogin();
        }
        protected abstract void ClientRecv_UserLogin();
        public abstract void ClientRecv_UserLoginFailed(LIVE_SAM_ERROR_CODE ErrorCode);

        /// <summary>
        /// The recipients list is not used; only the error code decides whether the logout hook or
        /// the normal hook runs.
        /// </summary>
        public void ClientRecv_ErrorCode(UInt32[] recipients, LIVE_SAM_ERROR_CODE ErrorCode)
        {
            if (ErrorCode.IsLogout())
            {
                ClientRecv_ErrorCodeLogout(ErrorCode);
            }
            else
            {
                ClientRecv_ErrorCodeNormal(ErrorCode);
            }
        }
        protected abstract void ClientRecv_ErrorCodeNormal(LIVE_SAM_ERROR_CODE ErrorCode);

        protected abstract void ClientRecv_ErrorCodeLogout(LIVE_SAM_ERROR_CODE ErrorCode);

        public abstract void ClientRecv_Chat(UInt32 UserKey, Int64 Ticks, byte[] BytesStr);

        public abstract void ClientRecv_Whisper(UInt32 Sender, UInt32 Receiver, Int64 Ticks, byte[] BytesStr);

        public abstract void ClientRecv_Notice(string msg);

        public void ClientRecv_LectureInfo(LectureInfoStruct li)
        {
            // Replaces the whole lecture info object; MutedAll, ShowUserList and VideoDefaultUrl
            // read from it afterwards.
            myLectureInfo = li;
            ClientRecv_LectureInfo();
        }
        protected abstract void ClientRecv_LectureInfo();

        public void ClientRecv_UserInfo(UInt32 UserKey, string UserLoginId, string UserNickName, USER_LEVEL_CODE UserLevel, DateTime LoginTime, byte[] flags)
        {
            // UInt32.MaxValue - 1 is the key that VodFileReader.DoHeader uses for the viewer's own
            // login.
            if (UserKey == UInt32.MaxValue - 1)
            {
                // VOD재생으로 들어온 것은 ADD_USER를 의미하지 않는다
                return;
            }

            var user = FindUser(UserKey);
            if (user == null)
            {
                // NewUser returns null when the key was added after FindUser ran, for example by
                // another thread, so the lookup is repeated to get the existing entry.
                user = NewUser(UserKey, UserLoginId, UserNickName) ?? FindUser(UserKey);
            }
            user.UserLevel = UserLevel;
            user.LoginTime = LoginTime;
            user.Bytes = flags;
            // 강사가 등장
            if (UserLevel == USER_LEVEL_CODE.TEACHER)
            {
                // The teacher alias follows the latest user info that carries the TEACHER level,
                // and it takes the nickname.
                myTeacherAlias = UserNickName;
            }
            ClientRecv_UserInfo(user);
        }

        // VOD플레이어 전용
        public void ClientRecv_VodUserInfo(UInt32 UserKey, string UserLoginId, USER_LEVEL_CODE UserLevel, DateTime LoginTime, bool Connected)
        {
            var user = FindUser(UserKey);
            if (user == null)
            {
                // Unlike ClientRecv_UserInfo, this path skips no key, and it uses the login id as
                // the nickname as well.
                user = NewUser(UserKey, UserLoginId, UserLoginId) ?? FindUser(UserKey);
            }
            user.UserLevel = UserLevel;
            user.LoginTime =  DateTime.Now; // 이전 강의 입장 시간 있어봐도 소용없으므로 무시함.
            user.Connected4Vod = Connected;
            ClientRecv_UserInfo(user);
        }
        protected abstract void ClientRecv_UserInfo(ClientUserStruct user);

        public void ClientRecv_CasterInfo(ClientCasterStruct[] Casters)
        {
            // Goes through the validating setter, so an invalid array is dropped but the
            // ClientRecv_CasterInfo hook still runs.
            CasterUserKeys = Casters;
            ClientRecv_CasterInfo();
        }
        protected abstract void ClientRecv_CasterInfo();

        public void ClientRecv_SysMsg(UInt32[] recipients, string msg)
        {
            ClientRecv_SysMsg(msg);
        }
        protected abstract void ClientRecv_SysMsg(string msg);

        public void ClientRecv_SysCmd(UInt32[] recipients, CHAT_COMMAND cmd)
        {
            // The client's own level switches on these commands, which changes AmITeacher without
            // a new login.
            if (cmd == CHAT_COMMAND.TEACHER_MOVE_ON)
            {
                myUserLevel = USER_LEVEL_CODE.TEACHER;
            }
            else if (cmd == CHAT_COMMAND.TEACHER_MOVE_OFF)
            {
                myUserLevel = USER_LEVEL_CODE.STUDENT;
            }
            ClientRecv_SysCmd(cmd);
        }
        protected abstract void ClientRecv_SysCmd(CHAT_COMMAND cmd);

        public abstract void ClientRecv_AudioVideoScreen(TOKEN_ID TokId, byte[] bytes);

        /// <summary>
        /// The getter returns the internal array itself, not a copy.
        /// </summary>
        public ClientCasterStruct[] CasterUserKeys
        {
            get
            {
                return myCasterUserKeys;
            }
            set
            {
                // Rejects null, more than sixteen entries or any null entry without touching a
                // slot. A shorter array overwrites only the leading slots: for example, 4 entries
                // replace slots 0 to 3, and slots 4 to 15 keep their previous casters.
                if (value == null || value.Length > myCasterUserKeys.Length)
                {
                    D.NeverHere();
                    return;
                }
                for (var i = 0; i < value.Length; ++i)
                    if (value[i] == null)
                    {
                        D.NeverHere();
                        return;
                    }

                Array.Copy(value, myCasterUserKeys, value.Length);
            }
        }

        public CLIENT_CASTER_POS_TYPE GetCasterPosType(UInt16 CasterPos)
        {
            // UInt16.MaxValue and any position past the table both mean no caster position.
            if (CasterPos == UInt16.MaxValue)
            {
                return CLIENT_CASTER_POS_TYPE.NONE;
            }
            if(CasterPos >= myCasterUserKeys.Length) //CasterPos range는 0~15
            {
                return CLIENT_CASTER_POS_TYPE.NONE;
            }

            var UserKey = myCasterUserKeys[CasterPos].UserKey;

            // uint.MaxValue in a slot marks it empty. Example: slot 2 holding MyUserKey gives
            // MINE, and slot 2 holding any other real key gives OTHERS.
            if (UserKey == uint.MaxValue)
            {
                return CLIENT_CASTER_POS_TYPE.NONE;
            }

            if (UserKey == MyUserKey)
            {
                return CLIENT_CASTER_POS_TYPE.MINE;
            }

            return CLIENT_CASTER_POS_TYPE.OTHERS;
        }


        public ClientUserStruct FindUser(UInt32 UserKey)
        {
            lock (LOCK_OBJ)
            {
                return Utils.GetValue(myUserKey2User, UserKey);
            }
        }

        /// <summary>
        /// Searches the alias map, which is keyed by UserAlias, so the argument must match that
        /// alias. A null argument returns null before any lookup.
        /// </summary>
        public ClientUserStruct FindUser(string UserLoginId)
        {
            if (UserLoginId == null)
            {
                return null;
            }
            lock(LOCK_OBJ)
            {
                return Utils.GetValue(myUserAlias2User, UserLoginId);
            }

        }

        /// <summary>
        /// Returns the new user, or null when the key already exists, in which case the existing
        /// entry is left untouched. If the alias is already present, the alias map entry is
        /// overwritten to point at the new user.
        /// </summary>
        public ClientUserStruct NewUser(UInt32 UserKey, string UserLoginId, string UserNickName)
        {
            lock (LOCK_OBJ)
            {
                if (myUserKey2User.ContainsKey(UserKey))
                {
                    return null;
                }
                var u = new ClientUserStruct(UserKey, UserLoginId, UserNickName);
                myUserKey2User[UserKey] = u;
                myUserAlias2User[u.UserAlias] = u;
                return u;
            }
        }
        /// <summary>
        /// Returns UserAlias, or an empty string for an unknown key.
        /// </summary>
        public string GetUserLoginId(UInt32 UserKey)
        {
            var user = FindUser(UserKey);
            if (user == null)
                return string.Empty;
            return user.UserAlias;
        }

        /// <summary>
        /// Unknown keys report GUEST.
        /// </summary>
        public USER_LEVEL_CODE GetUserLevel(UInt32 UserKey)
        {
            var user = FindUser(UserKey);
            if (user == null)
                return USER_LEVEL_CODE.GUEST;
            return user.UserLevel;
        }

        public bool GetUserMuted(UInt32 UserKey)
        {
            var user = FindUser(UserKey);
            if (user == null)
                return false;
            return user.muted;
        }

        /// <summary>
        /// Linear scan over all sixteen slots, done without taking LOCK_OBJ.
        /// </summary>
        public bool IsUserCaster(UInt32 UserKey)
        {
            for (var i = 0; i < myCasterUserKeys.Length; ++i)
            {
                if (myCasterUserKeys[i].UserKey == UserKey)
                    return true;
            }

            return false;
        }

        public UInt32 MyUserKey
        {
            get { return myUserKey; }
        }
        public string MyUserAlias
        {
            get { return COMMON_COMPILE_CONST.GetAlias(myUserLoginId, myUserNickName); }
        }
        public string LectureTitle
        {
            get { return myLectureTitle; }
        }
        public string TeacherAlias
        {
            get { return myTeacherAlias; }
        }
        public bool MutedAll
        {
            get
            {
                // Chat counts as muted for everyone exactly when the lecture info disallows chat.
                return !myLectureInfo.AllowChat;
            }
        }
        public bool ShowUserList
        {
            get
            {
                return myLectureInfo.ShowUserList;
            }
        }
        public LectureInfoStruct LectureInfo { get { return myLectureInfo; } }
        public string VideoDefaultUrl { get { return myLectureInfo.VideoDefaultUrl; } }
        public void ScreenRefresh()
        {
            myClientSession.ScreenRefesh();
        }
    }
}
