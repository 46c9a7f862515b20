/*
 * Routes the app at launch. When it is opened through a link or a file, it copies the link's query
 * pairs or the file path into extras, starts MainActivity with web login mode off, and never shows
 * its own layout. On a plain launch it turns web login mode on, stores a default login address if
 * none is saved, and shows the splash layout. OnStart then runs a 100 ms timer that opens
 * WebLoginActivity once the delay has passed.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Media;
using FFmpeg.AutoGen;
using Android.Views;
using Android.Content.Res;
using LansaLin;

namespace ValdeBex
{
    /// <summary>
    /// The first filter accepts the custom scheme with one host. The second accepts file URIs whose
    /// path matches the lansalin pattern, with any MIME type.
    /// </summary>
    [Activity (Name = "com.LiveSam.PaxLiveAnd.SplashActivity", Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]

    [IntentFilter(new[] { global::Android.Content.Intent.ActionView }, Categories = new[]
    {
              global::Android.Content.Intent.CategoryDefault,
              global::Android.Content.Intent.CategoryBrowsable
     },
    DataScheme = "livesam", DataHost = "app.mediahost.example")]

    [IntentFilter(new[] { global::Android.Content.Intent.ActionView }, Categories = new[]
    {
                        global::Android.Content.Intent.CategoryDefault,
                        global::Android.Content.Intent.CategoryBrowsable,
                    },
               DataScheme = "file",
               DataHost = "*",
               DataPathPattern = @".*\\.lansalin",
               DataMimeType = "*/*")]

    public class SplashActivity : Activity
    {
        System.Timers.Timer myTimer;

        // Delay before the web login screen, in DateTime ticks of 100 ns, so 20,000,000 is 2
        // seconds. OnCreate sets it to 0 when no address was saved.
        long webUrlSelectTime = 20000000;
        long startTime;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Intent intent = base.Intent;
            Android.Net.Uri data = intent.Data;

            if (data != null)
            {
                Intent nextIntent = new Intent(this, typeof(MainActivity));

                string scheme = data.Scheme;
                string host = data.Authority;
                // Query pairs are copied only when the authority matches the host. Any other link
                // with these schemes reaches MainActivity with no extras.
                if(scheme.Equals("livesam") || scheme.Equals("intent"))
                {
                    if (host.Equals("app.mediahost.example"))
                    {
                        string path = data.Host;

                        var d = GetQueryParameters(data);
                        if (d != null)
                        {
                            foreach (var p in d)
                            {
                                nextIntent.PutExtra(p.Key, p.Value);
                            }
                        }
                    }
                }

                // The encoded path is passed as is, so percent escapes stay in the extra.
                if (scheme == "file")
                {
                    string path = data.EncodedPath;
                    nextIntent.PutExtra("file", path);
                }


                // Clearing the flag keeps OnStart and the timer from opening the login screen over
                // MainActivity.
                Config.WebLoginMode = false;

                System.Threading.Thread.Sleep(500);
                StartActivity(nextIntent);

                return;
            }

            Config.WebLoginMode = true;


            string weburl = Config.Get("WebLoginUrl", string.Empty);
            if (weburl.Equals(string.Empty))
            {
                Config.Set("WebLoginUrl", Config.WebLoginDefaultUrl);
                weburl = Config.WebLoginDefaultUrl;
                // With no saved address the wait is skipped, so the first tick, about 100 ms after
                // OnStart, opens the login screen.
                webUrlSelectTime = 0;
            }

            SetContentView(Resource.Layout.splash);
        }




        protected override void OnStart()
        {
            base.OnStart();
            if (Config.WebLoginMode)
            {
                startTime = System.DateTime.Now.Ticks;

                myTimer = new System.Timers.Timer();

                myTimer.Interval = 100;
                myTimer.Elapsed += myTimer_tick;

                myTimer.Start();
            }


        }

        protected override void OnStop()
        {
            // Writing on stop persists the default login address stored in OnCreate. The timer
            // is made again by OnStart.
            if (myTimer != null)
                myTimer.Dispose();
            Config.Write();
            base.OnStop();
        }

        void myTimer_tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Config.WebLoginMode)
            {
                // With the default 20,000,000 ticks, this holds from roughly the twentieth 100 ms
                // tick on.
                if (System.DateTime.Now.Ticks - startTime > webUrlSelectTime)
                {
                    // Stopping first keeps later ticks from starting the activity again.
                    myTimer.Stop();
                    StartActivity(typeof(WebLoginActivity));
                }
            }
        }

        void baseLayout_Click(object sender, System.EventArgs e)
        {
            Finish();
        }

        // Walks the query pair by pair on '&' and takes each name up to the first '=' inside its
        // pair, or the whole pair when it has none. Names are decoded and duplicates kept. For
        // example, "a=1&b&c=2" gives a, b and c; for b the next '=' lies past the '&', so the pair
        // end is used. An empty query yields one empty name.
        public static List<string> getQueryParameterNames(Android.Net.Uri uri)
        {
            if (uri.IsOpaque)
                return null;

            string query = uri.EncodedQuery;
            if (query == null)
                return null;

            List<string> names = new List<string>();
            int start = 0;
            do
            {
                int next = query.IndexOf('&', start);
                int end = (next == -1) ? query.Length : next;

                int separator = query.IndexOf('=', start);
                if (separator > end || separator == -1)
                {
                    separator = end;
                }

                String name = query.Substring(start, separator - start);
                names.Add(Android.Net.Uri.Decode(name));

                start = end + 1;
            } while (start < query.Length);

            return names;
        }

        // Splits on '&' and then on the first '=', so "a=1&b&c=x=y" gives a→1 and c→x=y, while b,
        // having no '=', is dropped. Keys and values stay percent-encoded, unlike the names from
        // getQueryParameterNames.
        public static Dictionary<string, string> GetQueryParameters(Android.Net.Uri uri)
        {
            if (uri.IsOpaque)
                return null;

            string query = uri.EncodedQuery;
            if (query == null)
                return null;

            Dictionary<string, string> map = new Dictionary<string, string>();

            string[] pairs = query.Split('&');
            foreach (var pair in pairs)
            {
                var arr = pair.Split('=', 2);
                if (arr.Length == 2)
                {
                    string key = arr[0];
                    string value = arr[1];
                    // A key that appears twice keeps its first value.
                    map.TryAdd(key, value);
                }
            }

            return map;
        }

    }
}
