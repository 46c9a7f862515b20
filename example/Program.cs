using System;
using Android.App;
using Android.Content;
using Android.OS;

/// <summary>
/// Android's launcher part: example [URI] [SECONDS] opens the URI (or nothing) with SplashActivity and
/// runs the main looper until the last activity finishes or the seconds (60 by default) run out.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        Intent intent = new Intent();
        int seconds = 60;
        foreach (string arg in args)
        {
            int n;
            if (int.TryParse(arg, out n))
                seconds = n;
            else
                intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(arg));
        }
        Application.Launch(typeof(ValdeBex.SplashActivity), intent);
        Looper.Loop(TimeSpan.FromSeconds(seconds));
        System.Environment.Exit(0);
    }
}
