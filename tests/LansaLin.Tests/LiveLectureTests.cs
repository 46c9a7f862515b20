/*
 * Runs whole lecture sessions. A teacher logs in through the stub's front end with the app's own
 * network client, and the app launches from the login link as the student Kim. The tests check the
 * lines the app shows for chat, notices, whispers, a kick, a lost server and a bad link. Dispose
 * closes the app, then the teacher client, then the stub process.
 */
using System;
using System.Net;
using LansaLin.Client;
using LansaLin.ServerTools;
using ValdeBex;
using Xunit;

namespace LansaLin.Tests
{
    public class LiveLectureTests : IDisposable
    {
        readonly Servers myServers = new Servers();
        UIClient myTeacher;

        public void Dispose()
        {
            App.Close();
            Utils.SafeDispose(ref myTeacher);
            myServers.Dispose();
        }

        /// <summary>The teacher joins through the front-end with the app's own client.</summary>
        uint TeacherJoins()
        {
            // Logs in through the front end as teacher Lee with the same site code, lecture id and
            // title as the student link, then starts a UIClient on the lecture endpoint from the
            // answer.
            RootClient4ClientUser.ConnectionStruct cs;
            using (var root = new RootClient4ClientUser(new IPEndPoint(IPAddress.Loopback, myServers.Front)))
                cs = root.UserLogin4Rent("lee", "5678", (int)USER_LEVEL_CODE.TEACHER, "Lee", "test", 7, "Math 101");
            Assert.True(cs.IsTeacher);
            myTeacher = new UIClient("lee", "5678", cs.ep);
            myTeacher.Start();
            // Polls up to 200 times at 20 ms (4 s) for IsReady. If it never becomes ready, the key
            // is still returned and the later waits fail instead.
            for (int i = 0; i < 200 && !myTeacher.IsReady; i++)
                System.Threading.Thread.Sleep(20);
            return myTeacher.MyUserKey;
        }

        [Fact]
        public void Join_ShowsTitleAndLecturer_ChatsAndLeaves()
        {
            TeacherJoins();
            App.Launch(myServers.Link());
            App.WaitFor("title_text: Math 101");
            App.WaitFor("lecturer_text: Lee");

            var edit = App.View<Android.Widget.EditText>(Resource.Id.chat_edit);
            var send = App.View<Android.Widget.Button>(Resource.Id.chat_send);
            // This first click with an empty box must send nothing; the Single check below finds
            // exactly one Kim chat line that is not a join notice.
            send.PerformClick();
            edit.Text = "hello";
            send.PerformClick();
            App.WaitFor("chat_list + Kim(kim): hello");
            // Lines ending in "is here" are Kim's join notice and are left out of the count.
            Assert.Single(App.Screen.Split('\n'), l => l.StartsWith("chat_list + Kim(kim): ") && !l.EndsWith("is here"));

            myTeacher.SendChat("welcome");
            App.WaitFor("chat_list + Lee(lee): welcome");

            App.Close();
            // Closing the activity the way the user does must set UserClosing, and the stub must
            // then log Kim's logout.
            Assert.True(Config.UserClosing);
            myServers.WaitFor(": kim (user 2) logged out");
        }

        [Fact]
        public void TeacherSide_ShowsEachMessageWithItsSender()
        {
            uint teacher = TeacherJoins();
            App.Launch(myServers.Link());
            App.WaitFor("title_text: Math 101");
            // The app's own user key, used as the whisper's receiver below.
            uint me = ClientVar.myClient.MyUserKey;

            // All six commands travel in one CHAT packet, and each must become its own chat line.
            myServers.Send(Packets.Chat(buf =>
            {
                buf.PutEnum(CHAT_PACKET_CODE.NOTICE);
                buf.PutStr16("exam on friday");
                buf.PutEnum(CHAT_PACKET_CODE.SYS_MSG);
                buf.PutStr16("recording");
                buf.PutEnum(CHAT_PACKET_CODE.WHISPER);
                buf.Put32(teacher);
                buf.Put32(me);
                buf.Put64(DateTime.Now.Ticks);
                buf.PutStr16("psst");
                buf.PutEnum(CHAT_PACKET_CODE.SYS_COMMAND);
                buf.PutStr16(CHAT_COMMAND_STR.GetStr(CHAT_COMMAND.WHITEBOARD_OWNER_SET));
                buf.PutEnum(CHAT_PACKET_CODE.ERROR_CODE);
                buf.PutEnum(LIVE_SAM_ERROR_CODE.CHAT_NOT_ALLOWED);
                Packets.UserInfo(buf, 77, "park", "Park", USER_LEVEL_CODE.STUDENT, false);
            }));
            App.WaitFor("chat_list + [Notice]: exam on friday");
            App.WaitFor("chat_list + [System]: recording");
            App.WaitFor("chat_list + Lee(lee) > Kim(kim): psst");
            App.WaitFor("chat_list + [System]: WHITEBOARD_OWNER_SET");
            // Error codes appear as their Enum2String text.
            App.WaitFor("chat_list + [System]: " + LIVE_SAM_ERROR_CODE.CHAT_NOT_ALLOWED.Enum2String());
            // A USER_INFO for a new student is shown as a join line with the level in brackets.
            App.WaitFor("chat_list + Park(park): (STUDENT) is here");
        }

        [Fact]
        public void Kicked_EndsTheLecture()
        {
            TeacherJoins();
            App.Launch(myServers.Link());
            App.WaitFor("title_text: Math 101");

            // A USER_INFO for the app's own key, with the kicked flag set.
            myServers.Send(Packets.Chat(buf => Packets.UserInfo(buf, ClientVar.myClient.MyUserKey, "kim", "Kim", USER_LEVEL_CODE.STUDENT, true)));
            App.WaitFor("Toast: ");
            App.WaitFor("Activity finished: MainActivity");
            // Ending the lecture also turns LansaLinCore off, so App.Close in Dispose skips
            // finishing.
            Assert.False(LansaLinCore.On);
        }

        [Fact]
        public void LostServer_RetriesThenEndsTheLecture()
        {
            App.Launch(myServers.Link());
            App.WaitFor("title_text: Math 101");

            // Kills the stub process while the app is connected; no teacher joins in this test.
            myServers.Dispose();
            App.WaitFor("Toast: ");
            App.WaitFor("Activity finished: MainActivity");
        }

        [Fact]
        public void BadLink_ShowsWrongArgumentAndCloses()
        {
            // "teacher" is not a number, so the link's level is refused.
            App.Launch(myServers.Link(level: "teacher"));
            App.WaitFor("Toast: " + LIVE_SAM_ERROR_CODE.WRONG_EXECUTE_ARGUMENT.Enum2String());
            App.WaitFor("Activity finished: MainActivity");
        }
    }
}
