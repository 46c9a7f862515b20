/*
 * Shows the login page in a WebView with JavaScript on. LoginClient catches navigation to a
 * livesam: link and passes it to SplashActivity as a view intent, then closes this screen.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using LansaLin;

namespace ValdeBex
{
    /// <summary>
    /// The web page where the student logs in; it hands the app its livesam:// link.
    /// </summary>
    [Activity(Label = "PaxLive")]
    public class WebLoginActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.weblogin);

            WebView web = FindViewById<WebView>(Resource.Id.web_login);
            web.Settings.JavaScriptEnabled = true;
            web.SetWebViewClient(new LoginClient(this));
            web.LoadUrl(Config.Get("WebLoginUrl", Config.WebLoginDefaultUrl));
        }

        class LoginClient : WebViewClient
        {
            readonly Activity myActivity;

            public LoginClient(Activity activity)
            {
                myActivity = activity;
            }

            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // The match is case-sensitive; any other URL returns false so the WebView loads it
                // itself.
                if (!url.StartsWith("livesam:"))
                    return false;
                // The link becomes the intent's data, the same form Program passes to
                // SplashActivity at launch.
                Intent intent = new Intent(myActivity, typeof(SplashActivity));
                intent.SetAction(Intent.ActionView);
                intent.SetData(Android.Net.Uri.Parse(url));
                myActivity.StartActivity(intent);
                // Finishing takes the login page off the back stack.
                myActivity.Finish();
                return true;
            }
        }
    }
}
