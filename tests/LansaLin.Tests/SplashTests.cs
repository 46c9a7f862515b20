/*
 * Drives the splash screen when the app starts without a link. A first start with no config file
 * must store the default web-login address and open it almost at once. A later start with a stored
 * address opens it only after about two seconds and then goes on into the lecture. The config file
 * and the in-memory dictionary are reset so that each start sees the intended state.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LansaLin.Tests
{
    public class SplashTests : IDisposable
    {
        static readonly string ConfigFile = Path.Combine(App.Dir, "home", "Documents", "Config", "config.xml");

        public void Dispose()
        {
            // xUnit builds a new instance for each test, so this closes the app after every test.
            App.Close();
        }

        [Fact]
        public void NoLink_FirstStart_StoresTheDefaultAddressAndOpensTheWebLoginAtOnce()
        {
            if (File.Exists(ConfigFile))
                File.Delete(ConfigFile);
            // Clearing the dictionary as well keeps values read earlier from standing in for the
            // deleted file.
            Config.dicUserConfig.Clear();

            var watch = Stopwatch.StartNew();
            App.Launch(null);
            App.WaitFor("Activity started: WebLoginActivity");
            // The under-1500 ms bound sets the first start apart from a later start, which must
            // take at least 1900 ms.
            Assert.True(watch.ElapsedMilliseconds < 1500, "opened after " + watch.ElapsedMilliseconds + " ms");
            App.WaitFor("WebView loads " + Config.WebLoginDefaultUrl);
            App.WaitFor("Activity finished: SplashActivity");
            Assert.Contains("<WebLoginUrl>" + Config.WebLoginDefaultUrl + "</WebLoginUrl>", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void NoLink_LaterStart_OpensTheStoredWebLoginWhichStartsTheLecture()
        {
            using (var servers = new Servers())
            {
                // The address is written, cleared and read back so that it reaches the app through
                // the file, as on a real later start.
                Config.Set("WebLoginUrl", "http://127.0.0.1:" + servers.Web + "/");
                Config.Write();
                Config.dicUserConfig.Clear();
                Config.Read();

                var watch = Stopwatch.StartNew();
                App.Launch(null);
                App.WaitFor("Activity started: WebLoginActivity");
                Assert.True(watch.ElapsedMilliseconds >= 1900, "opened after " + watch.ElapsedMilliseconds + " ms");
                App.WaitFor("WebView loads http://127.0.0.1:" + servers.Web + "/");
                App.WaitFor("Activity finished: WebLoginActivity");
                App.WaitFor("Activity started: MainActivity");
                App.WaitFor("title_text: Math 101");
                // Closes the app while the servers still run; they are disposed at the end of the
                // using block.
                App.Close();
            }
        }
    }
}
