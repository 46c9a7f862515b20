// Stand-in for Android.Webkit: a WebView that fetches pages over HTTP and hands redirects to its client.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        /// <summary>
        /// Neither setting does anything in this stub, which runs no script and keeps no storage;
        /// on Android they turn on JavaScript and DOM storage, which are both off by default.
        /// </summary>
        public virtual bool JavaScriptEnabled { get; set; }
        public virtual bool DomStorageEnabled { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        /// <summary>True when the app takes the navigation itself; false lets the WebView load it.</summary>
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }
    }

    public class WebView : View
    {
        const int MaxRedirects = 20;
        static readonly HttpClient myHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        readonly WebSettings mySettings = new WebSettings();
        WebViewClient myClient;

        public WebView(Context context) : base(context) { }

        public virtual WebSettings Settings => mySettings;

        public virtual void SetWebViewClient(WebViewClient client) { myClient = client; }

        /// <summary>
        /// This returns at once and fetches the page on a pool thread, whatever thread calls it,
        /// where Android's WebView is to be used from the main thread.
        /// </summary>
        public virtual void LoadUrl(string url)
        {
            Console.WriteLine("WebView loads " + url);
            Task.Run(() => Navigate(url));
        }

        async Task Navigate(string url)
        {
            for (int hop = 0; hop <= MaxRedirects; hop++)
            {
                string target;
                try
                {
                    using (var response = await myHttp.GetAsync(url))
                    {
                        int code = (int)response.StatusCode;
                        string location = response.Headers.TryGetValues("Location", out var values) ? string.Join(",", values) : null;
                        if (code >= 300 && code < 400 && !string.IsNullOrEmpty(location))
                        {
                            target = Net.Uri.Parse(location).Scheme != null ? location : new System.Uri(new System.Uri(url), location).AbsoluteUri;
                        }
                        else if (response.IsSuccessStatusCode)
                        {
                            var body = await response.Content.ReadAsByteArrayAsync();
                            Console.WriteLine("WebView shows " + url + " (" + body.Length + " bytes)");
                            return;
                        }
                        else
                        {
                            Console.WriteLine("WebView error " + url + ": " + code + " " + response.ReasonPhrase);
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("WebView error " + url + ": " + e.Message);
                    return;
                }

                bool overridden = false;
                var client = myClient;
                if (client != null)
                    Looper.Send(() => overridden = client.ShouldOverrideUrlLoading(this, target));
                if (overridden)
                    return;
                var scheme = Net.Uri.Parse(target).Scheme;
                if (scheme != "http" && scheme != "https")
                {
                    Console.WriteLine("WebView error " + target + ": net::ERR_UNKNOWN_URL_SCHEME");
                    return;
                }
                url = target;
            }
            Console.WriteLine("WebView error " + url + ": net::ERR_TOO_MANY_REDIRECTS");
        }
    }
}
