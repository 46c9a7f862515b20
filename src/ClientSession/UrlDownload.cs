/*
 * Streams an HTTP file to disk on a pool thread that the constructor starts. wait returns once the
 * local file is open or the download has failed, and disposing cancels the transfer through the
 * shared token.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LansaLin.ClientSession
{
    /// <summary>
    /// Downloads a recorded lecture into a local file in the background, so it can be played while it arrives.
    /// </summary>
    internal class UrlDownload : DisposableClass
    {
        readonly CancellationTokenSource myCancel = new CancellationTokenSource();
        readonly ManualResetEventSlim myFileReady = new ManualResetEventSlim(false);
        Exception myError;

        public UrlDownload(string httpfilepath, string localpath)
        {
            Task.Run(() => Download(httpfilepath, localpath));
        }

        protected override void FreeRessources()
        {
            // Cancelling ends Download at its next await; the exception is stored, but wait does
            // not rethrow it.
            myCancel.Cancel();
        }

        async Task Download(string httpfilepath, string localpath)
        {
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is read as a
                // stream instead of being buffered whole in memory.
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(httpfilepath, HttpCompletionOption.ResponseHeadersRead, myCancel.Token))
                {
                    response.EnsureSuccessStatusCode();
                    Utils.MakeDirPath(localpath);
                    // FileShare.ReadWrite lets a player open the file while it is still being
                    // written.
                    using (var input = await response.Content.ReadAsStreamAsync(myCancel.Token))
                    using (var output = new FileStream(localpath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        myFileReady.Set();
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, myCancel.Token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, myCancel.Token);
                            // Each chunk of up to 16 KB is flushed so a reader sees it right away.
                            await output.FlushAsync(myCancel.Token);
                        }
                    }
                }
                D.Write(D.LEVEL.NOTICE, "UrlDownload done: " + httpfilepath);
            }
            catch (Exception e)
            {
                myError = e;
                D.Dump(D.LEVEL.ERROR, e);
            }
            // Setting again after a failure releases a wait that began before the file was opened.
            myFileReady.Set();
        }

        /// <summary>
        /// Returns once the local file exists, while the download goes on; throws when it could not start.
        /// </summary>
        public void wait()
        {
            myFileReady.Wait();
            // Any stored error is thrown, including one from after the file opened, unless the
            // download was cancelled.
            if (myError != null && !myCancel.IsCancellationRequested)
                throw myError;
        }
    }
}
