// Stand-in for the front-end server, the lecture server and the web login page, so the LansaLin client can be run without them.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace LectureServer {
	/// <summary>
	/// The web login page: GET / sends the browser to the app with the front-end address and the
	/// login query; GET /NAME serves a file of the files folder (recorded lectures).
	/// </summary>
	class WebLogin {
		readonly int myPort;
		readonly string myAppUrl;
		readonly string myFiles;

		public WebLogin(int port, int frontPort, string loginQuery, string files) {
			myPort = port;
			myAppUrl = "livesam://app.mediahost.example/?logip=127.0.0.1&logport=" + frontPort;
			loginQuery = (loginQuery ?? string.Empty).TrimStart('?', '&');
			if(loginQuery.Length != 0) { myAppUrl += "&" + loginQuery; }
			myFiles = files;
		}

		public void Start() {
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + myPort + "/");
			listener.Start();
			Program.Log("web listening on http://127.0.0.1:" + myPort + "/ (login link " + myAppUrl + ")");
			new Thread(() => {
				for(;;) {
					var ctx = listener.GetContext();
					ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
				}
			}) { IsBackground = true }.Start();
		}

		void Answer(HttpListenerContext ctx) {
			var res = ctx.Response;
			string path = ctx.Request.Url.AbsolutePath;
			try {
				if(path == "/") {
					res.StatusCode = 302;
					res.RedirectLocation = myAppUrl;
				} else {
					string name = Uri.UnescapeDataString(path.Substring(1));
					string file = (myFiles == null || name != Path.GetFileName(name) || name == "..")
						? null : Path.Combine(myFiles, name);
					if(file != null && File.Exists(file)) {
						using(var fs = File.OpenRead(file)) {
							res.ContentType = "application/octet-stream";
							res.ContentLength64 = fs.Length;
							fs.CopyTo(res.OutputStream);
						}
					} else {
						res.StatusCode = 404;
					}
				}
				Program.Log("web " + ctx.Request.RemoteEndPoint + ": " + ctx.Request.HttpMethod + " " + path + " -> " + res.StatusCode);
			} catch(Exception e) {
				Program.Log("web " + ctx.Request.RemoteEndPoint + ": " + ctx.Request.HttpMethod + " " + path + " failed: " + e.Message);
			} finally {
				try { res.Close(); } catch(Exception) { }
			}
		}
	}
}
