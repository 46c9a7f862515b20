/*
 * Single shared controller for a live or recorded lecture session on Android. Start reads the
 * launch query. For a lone ".lansalin" argument it starts VOD playback; otherwise it logs in
 * through a front-end server and starts a UIClient at the endpoint that server returns. Tick is
 * the periodic entry point. Once the client is ready it pulls the teacher's audio/video, the
 * shared screen and the chat, and raises events for UI subscribers. It also times each tick to
 * switch a low-power mode that throttles and shrinks images. A disconnect triggers a re-login, and
 * exit conditions call Close, which tears everything down and clears the singleton.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using LansaLin.Client;
using LansaLin.ServerTools;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Threading;
using static Android.Widget.AdapterView;
using static Android.Widget.ProgressBar;
using static Android.Widget.TabHost;
using static Android.Widget.TextView;
using Activity = Android.App.Activity;

namespace LansaLin
{
    class LansaLinCore
    {
        /// <summary>
        /// The singleton; Close sets it back to null, so On turns false and the next Instance call
        /// builds a new core.
        /// </summary>
        static LansaLinCore myLansaLin;
        string ServerIP = string.Empty;
        string ServerPort = string.Empty;
        string UserLoginId = string.Empty;
        string Password = string.Empty;
        string UserNickName = string.Empty;
        /// <summary>
        /// MaxValue marks "not yet parsed" until Start reads the level argument; LectureKey uses
        /// the same sentinel.
        /// </summary>
        int userLevel = int.MaxValue;
        string SiteCode = string.Empty;
        uint LectureKey = uint.MaxValue;
        string LectureTitle = string.Empty;

        public Activity MainActivity;
        public ActionBar MainActionBar;
        public TabWidget MainTabWidget;

        /// <summary>
        /// Passed to GetScreenOut on every UpdateScreen call.
        /// </summary>
        bool myScreenAutoOpen = true;

        private string myLastDefaultVideoUrl = string.Empty;

        /// <summary>
        /// Times one Tick body for the low-power check.
        /// </summary>
        System.Diagnostics.Stopwatch myStopwatch = new Stopwatch();
        /// <summary>
        /// Throttles screen updates to roughly once per second while low-power mode is on.
        /// </summary>
        System.Diagnostics.Stopwatch myDelayStopwatch = new Stopwatch();

        public static bool On
        {
            get { return myLansaLin != null; }
        }
        /// <summary>
        /// Kept from Start so ReLogin can log in again at the same front-end server.
        /// </summary>
        IPEndPoint FrontEndEp;

        /// <summary>
        /// Creates the core lazily on first use, and again after Close has cleared it.
        /// </summary>
        public static LansaLinCore Instance()
        {
            if (myLansaLin == null)
                myLansaLin = new LansaLinCore();
            return myLansaLin;
        }
        /// <summary>
        /// Builds one output per caster slot, each with its own AVPanel; UpdateAudioVideo only
        /// feeds the teacher slot.
        /// </summary>
        protected LansaLinCore() {
            myVideoAudioOut = new NewVideoAudioOut[GLOBAL_CONST.MAX_CASTER_COUNT];

            for (int i = 0; i < GLOBAL_CONST.MAX_CASTER_COUNT; i++)
            {
                myVideoAudioOut[i] = new NewVideoAudioOut(new AVPanel());
            }
        }

        public Bitmap mouse_cursor;

        public int UserLevel { get { return userLevel; } }
        /// <summary>
        /// VodMode and IsTeacher are reset on every call, so a previous session's mode does not
        /// carry over.
        /// </summary>
        public void Start(string query)
        {
            Config.VodMode = false;
            Config.IsTeacher = false;

            NameValueCollection APP_ARGS = Helper.QueryStringToDic(query);
            // A single argument ending in ".lansalin" means recorded-lecture playback, with no
            // login.
            if (APP_ARGS.Count == 1 && StringLib.StrEqualsRight(APP_ARGS[0], ".lansalin", false))
            {
                Config.VodMode = true;
                ClientVar.myClient = new UIClient(APP_ARGS[0]);
                ClientVar.myClient.Start();
            }
            else
            {
                // A missing key makes the NameValueCollection return null. The string fields then
                // just stay null, but int.Parse or uint.Parse on a missing or non-numeric level or
                // lectureid throws, and that surfaces as WRONG_EXECUTE_ARGUMENT.
                try
                {
                    ServerIP = APP_ARGS["logip"];
                    ServerPort = APP_ARGS["logport"];
                    UserLoginId = APP_ARGS["id"];
                    Password = APP_ARGS["pw"];
                    UserNickName = APP_ARGS["nickname"];

                    userLevel = int.Parse(APP_ARGS["level"]);

                    SiteCode = APP_ARGS["sitecode"];

                    LectureKey = uint.Parse(APP_ARGS["lectureid"]);

                    LectureTitle = APP_ARGS["lecturetitle"];
                }
                catch
                {
                    throw new LiveSamException(LIVE_SAM_ERROR_CODE.WRONG_EXECUTE_ARGUMENT);
                }
                // Set before the branch below, so the UserLogin4Rent path is the one taken here.
                Config.RentMode = true;

                // Outside the try, so a malformed IP or port throws FormatException instead of
                // LiveSamException.
                FrontEndEp = new IPEndPoint(IPAddress.Parse(ServerIP), int.Parse(ServerPort));
                IPEndPoint LogInEp;
                RootClient4ClientUser.ConnectionStruct newCS;
                // The root client is used only to obtain the login endpoint and teacher flag, and
                // is disposed once the UIClient has started.
                using (var rootClient = new RootClient4ClientUser(FrontEndEp))
                {
                    rootClient.Start();
                    if (Config.RentMode)
                    {
                        newCS = rootClient.UserLogin4Rent(UserLoginId, Password, UserLevel, UserNickName, SiteCode, LectureKey, LectureTitle);
                    }
                    else
                    {
                        newCS = null;
                    }
                    Config.IsTeacher = newCS.IsTeacher;
                    LogInEp = newCS.ep;

                    ClientVar.myClient = new UIClient(UserLoginId, Password, LogInEp);
                    ClientVar.myClient.Start();
                }
            }
            // Makes the next ready Tick raise the title event again for the new session.
            myLastIsReady = false;

        }

        /// <summary>
        /// Called from PutChat on the Tick thread, so the 500 ms sleep and the login round trip
        /// block screen and chat updates. Any failure during re-login exits with the original
        /// disconnect code instead of the new error.
        /// </summary>
        private void ReLogin(LIVE_SAM_ERROR_CODE errorCode)
        {
            if (Config.UserClosing)
            {
                AppExit(errorCode);
                return;
            }
            try
            {
                Thread.Sleep(500);

                using (var rootClient = new RootClient4ClientUser(FrontEndEp))
                {
                    rootClient.Start();
                    RootClient4ClientUser.ConnectionStruct conStruct;
                    if (Config.RentMode)
                    {
                         conStruct = rootClient.UserLogin4Rent(UserLoginId, Password, userLevel, UserNickName, SiteCode, LectureKey, LectureTitle);
                    }
                    else
                    {
                        conStruct = null;
                    }
                    Config.IsTeacher = conStruct.IsTeacher;

                    // Reuses the existing UIClient and points it at the new login endpoint instead
                    // of creating a new client.
                    ClientVar.myClient.Reconnect(conStruct.ep);
                }
            }
            catch
            {
                AppExit(errorCode);
            }
        }


        public delegate void TitleNLecturer(string title, string lecutrer);
        public event TitleNLecturer setTitleNLecturer;
        /// <summary>
        /// Each raiser checks for subscribers first; with none attached, the value is dropped.
        /// </summary>
        public void onTitleNLecturer(string title, string lecturer)
        {
            if(setTitleNLecturer != null)
            {
                setTitleNLecturer(title, lecturer);
            }
        }

        public delegate void CamImage(Bitmap bitmap);
        public event CamImage setCamImage;
        public void onCamImage(Bitmap bitmap)
        {
            if(setCamImage != null)
            {
                // In low-power mode subscribers get the result of
                // PortBitmap.BitmapScaleDown(bitmap, 360) instead of the original.
                if(myLowPower)
                    setCamImage(PortBitmap.BitmapScaleDown(bitmap, 360));
                else
                    setCamImage(bitmap);
            }
        }

        public delegate void ScreenImage(Bitmap bitmap);
        public event ScreenImage setScreenImage;
        public void onScreenImage(Bitmap bitmap)
        {
            if(setScreenImage != null)
            {
                setScreenImage(bitmap);
            }
        }

        public delegate void ChatMessage(ChatOutputStruct c);
        public event ChatMessage setChatMessage;
        public void onChatMessgae(ChatOutputStruct c)
        {
            if(setChatMessage != null)
            {
                setChatMessage(c);
            }
        }

        NewVideoAudioOut[] myVideoAudioOut;
        long myLastUpdateTicks = 0;
        /// <summary>
        /// diff is the tick count since the previous call, 0 on the first; calls 33 ms apart give
        /// 330000 ticks of 100 ns.
        /// </summary>
        public void UpdateAudioVideo()
        {
            long diff = myLastUpdateTicks > 0 ? DateTime.Now.Ticks - myLastUpdateTicks : 0;
            myLastUpdateTicks = DateTime.Now.Ticks;

            ushort index = GLOBAL_CONST.TEACHER_CASTER_POS; //강사 비디오만 수신, 출력
            {
                AudioVideoOutStruct p = ClientVar.myClient.GetAudioVideoOut(index);

                var avo = myVideoAudioOut[index];
                avo.Update(p, diff);
            }
        }


        // 강사 화면공유 수신
        public void UpdateScreen()
        {
            // On the first low-power call the stopwatch starts and the update runs. Later calls
            // return until more than 1000 ms have passed, then the stopwatch restarts and the
            // update runs.
            if (myLowPower)
            {
                if (myDelayStopwatch.IsRunning)
                {
                    if (myDelayStopwatch.ElapsedMilliseconds > 1000)
                        myDelayStopwatch.Restart();
                    else
                        return;
                }
                else
                    myDelayStopwatch.Start();
            }

            // Decoding is requested before fetching, so GetScreenOut can return a frame in the
            // same tick.
            bool need2Decode = ClientVar.myClient.Need2Decode;
            if (need2Decode)
            {
                ClientVar.myClient.Request2DecodeScreenOut();
            }

            BitmapOutStruct p = ClientVar.myClient.GetScreenOut(myScreenAutoOpen);
            if (p != null)
            {
                // UpdateStudentScreen keeps the bitmap and disposes it when the next one comes.
                UpdateStudentScreen(p.Bitmap);
            }
        }

        /// <summary>
        /// Latest shared-screen bitmap. This class owns it and disposes it when the next one
        /// replaces it.
        /// </summary>
        PortBitmap myWorking = null;

        // 강사의 화면을 공유받아서  화면에 redraw 해줌. 
        public void UpdateStudentScreen(PortBitmap bmp)
        {
            // The old bitmap is disposed before the new one is stored. Passing null clears the
            // screen and raises onScreenImage(null).
            if (myWorking != null)
            {
                myWorking.Dispose();
            }
            myWorking = bmp;

            UpdateScreenBitmap();
        }

        private void UpdateScreenBitmap()
        {
            if (myWorking != null)
            {
                // Converted again through ToBitmap on every update.
                onScreenImage(myWorking.ToBitmap());
            }
            else
            {
                onScreenImage(null);
            }
        }

        /// <summary>
        /// NO_ARG_START entries are skipped. DISCONNECT re-logs in, and stops the loop if that
        /// ended the session: AppExit → Close clears the singleton, so On is false. EXIT closes and
        /// stops. Every other entry is forwarded as a chat message, and msg carries the error code
        /// for the two control types.
        /// </summary>
        public void PutChat(LinkedList<ChatOutputStruct> chats)
        {
            foreach (var c in chats)
            {
                switch (c.type)
                {
                    case CHAT_OUTPUT_CODE.NO_ARG_START:
                        break;
                    case CHAT_OUTPUT_CODE.DISCONNECT:
                        ReLogin((LIVE_SAM_ERROR_CODE)c.msg);
                        if (!On)
                            return;
                        break;
                    case CHAT_OUTPUT_CODE.EXIT:
                        AppExit((LIVE_SAM_ERROR_CODE)c.msg);
                        return;
                    default:
                        onChatMessgae(c);
                        break;
                }
            }
        }

        // 자동화면공유 off 옵션에 대한 fps 연산 및 타이머 usage 연산
        private bool myLowPower = false;
        /// <summary>
        /// Ticks that took more than 80 ms.
        /// </summary>
        private int myLowPowerCount = 0;
        /// <summary>
        /// Ticks that took 80 ms or less.
        /// </summary>
        private int myLowPowerDeCout = 0;
        private void LowPowerCheckStart()
        {
            myStopwatch.Restart();
        }

        /// <summary>
        /// Hysteresis between modes. In normal mode, the third slow tick turns low power on if at
        /// most 10 fast ticks came before it; either way both counters reset. For example, 11 fast
        /// ticks and then 3 slow ones resets the counters without switching. In low power, the 50th
        /// fast tick turns the mode off if at most 2 slow ticks occurred, then resets the counters.
        /// </summary>
        private void LowPowerCheckEnd()
        {
            myStopwatch.Stop();
            if (myStopwatch.ElapsedMilliseconds > 80)
                myLowPowerCount++;
            else
                myLowPowerDeCout++;

            if (myLowPower)
            {
                if (myLowPowerDeCout >= 50)
                {
                    if (myLowPowerCount <= 2)
                        myLowPower = false;
                    myLowPowerCount = myLowPowerDeCout = 0;
                }
            }
            else
            {
                if (myLowPowerCount > 2)
                {
                    if (myLowPowerDeCout <= 10)
                        myLowPower = true;
                    myLowPowerCount = myLowPowerDeCout = 0;
                }
            }
        }

        // 강의 종료조건 발생시 (연결끊김, 강제퇴장 등) handling
        private void AppExit(LIVE_SAM_ERROR_CODE ErrorCode)
        {
            // LOGOUT_NO_MSG and NO_ERROR give empty text, so no toast is shown; every other code
            // gives non-empty text.
            if (ErrorCode == LIVE_SAM_ERROR_CODE.LOGOUT_NO_MSG || ErrorCode == LIVE_SAM_ERROR_CODE.NO_ERROR)
                _AppExit(string.Empty);
            else
                _AppExit((ErrorCode.Enum2String()));
        }

        private void _AppExit(string text)
        {
            // The toast shows a fixed end-of-lecture message rather than the error text. It uses
            // MainActivity, so it has to appear before Close clears that field.
            if (!string.IsNullOrEmpty(text))
            {
                Toast.MakeText(MainActivity, "강의가 종료되었습니다.", ToastLength.Long).Show();
            }
            Close();
        }

        bool myLastIsReady = false;
        public void Tick()
        {
            // 화면표시 쓰레드
            if (ClientVar.myClient == null || !ClientVar.myClient.IsReady)
                return;
            // Raised once per session, on the first tick after the client reports ready.
            if (!myLastIsReady)
            {
                
                myLastIsReady = true;
                onTitleNLecturer(ClientVar.myClient.LectureTitle, ClientVar.myClient.TeacherAlias);
            }

            // Tick returns early before this point while the client is not ready, so only ready
            // ticks count toward low-power mode.
            LowPowerCheckStart();

            UpdateAudioVideo();

            UpdateScreen();

            LinkedList<ChatOutputStruct> newOut = ClientVar.myClient.GetChats();
            if (!Utils.IsListEmpty(newOut))
            {
                PutChat(newOut);
            }

            LowPowerCheckEnd();
        }

        public void VodProgressMove(int value)
        {
            // After setting the playback position, it flushes the teacher slot's audio output.
            ClientVar.myClient.VodPlayBackTime = value;
            AudioFlush();
        }

        public void AudioFlush()
        {
            myVideoAudioOut[GLOBAL_CONST.TEACHER_CASTER_POS].AudioFlush();
        }

        // 강의 종료 및 close 
        public void Close()
        {
            // Cleared after Finish, so a second Close does not finish the activity again.
            if (MainActivity != null)
            {
                MainActivity.Finish();
                MainActivity = null;
            }

            Utils.SafeDispose(ref ClientVar.myClient);

            
            // Update(null, 0) is sent to every caster slot, not only the teacher's.
            for (int i = 0; i < GLOBAL_CONST.MAX_CASTER_COUNT; i++)
            {
                if (myVideoAudioOut[i] != null)
                {
                    myVideoAudioOut[i].Update(null, 0);
                }
            }
            
            // Cleared last; after this On is false, and PutChat uses that to stop processing.
            myLansaLin = null;
        }
    }
}
