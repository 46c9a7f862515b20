/*
 * Binds the lecture layout's views, hooks them to LansaLinCore and the shared client in ClientVar,
 * then starts the core with the launch intent's extras as a query string. Core events write title,
 * images and chat lines into the views. A 100 ms timer posts each tick onto the UI thread, where
 * the core advances and the playback bar is refreshed. Closing the activity stops the timer and
 * closes the core.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using LansaLin;

namespace ValdeBex
{
    /// <summary>
    /// The lecture screen: title and lecturer, the teacher's camera, the shared screen, the chat, and the
    /// playback controls of a recorded lecture.
    /// </summary>
    [Activity(Label = "PaxLive", ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : Activity
    {
        TextView myTitle;
        TextView myLecturer;
        ImageView myCamImage;
        ImageView myScreenImage;
        ArrayAdapter<string> myChatAdapter;
        EditText myChatEdit;
        View myVodPanel;
        SeekBar myVodProgress;
        TextView myVodTime;
        Button myVodSpeed;
        float myVodSpeedValue = 1;
        System.Timers.Timer myTimer;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.main);

            myTitle = FindViewById<TextView>(Resource.Id.title_text);
            myLecturer = FindViewById<TextView>(Resource.Id.lecturer_text);
            myCamImage = FindViewById<ImageView>(Resource.Id.cam_image);
            myScreenImage = FindViewById<ImageView>(Resource.Id.screen_image);
            myChatAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1);
            FindViewById<ListView>(Resource.Id.chat_list).Adapter = myChatAdapter;
            myChatEdit = FindViewById<EditText>(Resource.Id.chat_edit);
            FindViewById<Button>(Resource.Id.chat_send).Click += ChatSend_Click;
            myVodPanel = FindViewById<View>(Resource.Id.vod_panel);
            myVodProgress = FindViewById<SeekBar>(Resource.Id.vod_progress);
            // The seek is sent only when the finger lifts, not on every drag step.
            myVodProgress.StopTrackingTouch += (s, e) => LansaLinCore.Instance().VodProgressMove(myVodProgress.Progress);
            myVodTime = FindViewById<TextView>(Resource.Id.vod_time);
            FindViewById<Button>(Resource.Id.vod_pause).Click += (s, e) =>
            {
                // Toggles only once the client is ready; earlier taps are ignored.
                if (ClientVar.myClient != null && ClientVar.myClient.IsReady)
                    ClientVar.myClient.VodPlayPause = !ClientVar.myClient.VodPlayPause;
            };
            myVodSpeed = FindViewById<Button>(Resource.Id.vod_speed);
            myVodSpeed.Click += VodSpeed_Click;

            LansaLinCore core = LansaLinCore.Instance();
            core.MainActivity = this;
            core.mouse_cursor = BitmapFactory.DecodeResource(Resources, Resource.Drawable.mouse_cursor);
            core.setTitleNLecturer += (title, lecturer) => { myTitle.Text = title; myLecturer.Text = lecturer; };
            core.setCamImage += bitmap => myCamImage.SetImageBitmap(bitmap);
            core.setScreenImage += bitmap => myScreenImage.SetImageBitmap(bitmap);
            core.setChatMessage += c => myChatAdapter.Add(c.ToString());

            Bundle extras = Intent.Extras;
            // Extras become "key=value" pairs joined by "&": keys a and b with values 1 and 2 give
            // "a=1&b=2", in key-set order and without escaping.
            string query = extras == null ? string.Empty : string.Join("&", extras.KeySet().Select(key => key + "=" + extras.GetString(key)));
            try
            {
                core.Start(query);
            }
            catch (Exception e)
            {
                var lse = e as LiveSamException;
                // A LiveSamException shows its error code as text, and any other failure shows its
                // message. Returning here skips the timer, so Tick never runs.
                Toast.MakeText(this, lse != null ? lse.ErrorCode.Enum2String() : e.Message, ToastLength.Long).Show();
                core.Close();
                return;
            }
            myVodPanel.Visibility = Config.VodMode ? ViewStates.Visible : ViewStates.Gone;

            myTimer = new System.Timers.Timer(100);
            // Elapsed fires on a pool thread, so the work is posted to the UI thread, where views
            // may be touched.
            myTimer.Elapsed += (s, e) => RunOnUiThread(Tick);
            myTimer.Start();
        }

        void Tick()
        {
            // Ticks still queued after Close, or while finishing, are dropped.
            if (!LansaLinCore.On || IsFinishing)
                return;
            LansaLinCore.Instance().Tick();
            if (Config.VodMode && ClientVar.myClient != null && ClientVar.myClient.IsReady)
            {
                myVodProgress.Max = ClientVar.myClient.VodPlayFullLength;
                myVodProgress.Progress = ClientVar.myClient.VodPlayBackTime;
                string time = TimeString(ClientVar.myClient.VodPlayBackTime) + " / " + TimeString(ClientVar.myClient.VodPlayLength);
                // The text is set only when it changes, which avoids needless redraws every 100
                // ms.
                if (myVodTime.Text != time)
                    myVodTime.Text = time;
            }
        }

        static string TimeString(int ms)
        {
            // Hours are not shown: 3,723,000 ms gives "02:03".
            return TimeSpan.FromMilliseconds(ms).ToString(@"mm\:ss");
        }

        void ChatSend_Click(object sender, EventArgs e)
        {
            if (ClientVar.myClient == null || string.IsNullOrEmpty(myChatEdit.Text))
                return;
            ClientVar.myClient.SendChat(myChatEdit.Text);
            myChatEdit.Text = string.Empty;
        }

        void VodSpeed_Click(object sender, EventArgs e)
        {
            // Speed cycles through 1, 1.5 and 2, then back to 1.
            myVodSpeedValue = myVodSpeedValue >= 2 ? 1 : myVodSpeedValue + 0.5f;
            ClientVar.myClient.VodPlaySpeed = myVodSpeedValue;
            myVodSpeed.Text = "x" + myVodSpeedValue;
        }

        protected override void OnDestroy()
        {
            // UserClosing is raised first, so it already holds while Close runs.
            Config.UserClosing = true;
            // myTimer is null when Start failed, because OnCreate returned early.
            if (myTimer != null)
                myTimer.Stop();
            if (LansaLinCore.On)
                LansaLinCore.Instance().Close();
            base.OnDestroy();
        }
    }
}
