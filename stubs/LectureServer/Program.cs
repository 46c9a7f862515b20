// Stand-in for the front-end server, the lecture server and the web login page, so the LansaLin client can be run without them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LansaLin;

namespace LectureServer {
	static class Program {
		static int Main(string[] args) {
			var opts = new Dictionary<string, string>();
			for(int i = 0; i < args.Length; i += 2) {
				if(!args[i].StartsWith("--") || i + 1 == args.Length) { return Usage(); }
				opts[args[i].Substring(2)] = args[i + 1];
			}
			int front, lecture, feed, web = 0;
			if(!Port(opts, "front", out front) || !Port(opts, "lecture", out lecture) || !Port(opts, "feed", out feed)) { return Usage(); }
			if(opts.ContainsKey("web") && !Port(opts, "web", out web)) { return Usage(); }

			var lectures = new Lectures();
			var frontEnd = new FrontEnd(lectures, new IPEndPoint(IPAddress.Loopback, lecture));
			Listen("front-end", front, frontEnd.Serve);
			Listen("lecture", lecture, lectures.Serve);
			Listen("feed", feed, lectures.Feed);
			if(web != 0) {
				opts.TryGetValue("login", out string login);
				opts.TryGetValue("files", out string files);
				new WebLogin(web, front, login, files).Start();
			}
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		static bool Port(Dictionary<string, string> opts, string name, out int port) {
			port = 0;
			return opts.TryGetValue(name, out string s) && int.TryParse(s, out port) && port > 0 && port < 65536;
		}

		static int Usage() {
			Console.Error.WriteLine("usage: LectureServer --front PORT --lecture PORT --feed PORT [--web PORT --login QUERY] [--files DIR]");
			return 2;
		}

		public static void Log(string line) {
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line);
		}

		/// <summary>
		/// Accepts on 127.0.0.1:port and runs serve on its own thread for each connection.
		/// </summary>
		static void Listen(string name, int port, Action<Peer> serve) {
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Log(name + " listening on 127.0.0.1:" + port);
			new Thread(() => {
				for(;;) {
					var peer = new Peer(listener.AcceptSocket());
					new Thread(() => {
						try {
							serve(peer);
						} catch(Exception e) {
							Log(name + " " + peer.myName + ": " + e.GetType().Name + " " + e.Message);
						} finally {
							peer.Close();
						}
					}) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}
	}

	/// <summary>
	/// One connection speaking the client's framing: token byte, int32 payload length, payload.
	/// </summary>
	class Peer {
		readonly Socket mySocket;
		readonly object mySendLock = new object();
		public readonly string myName;

		public Peer(Socket socket) {
			mySocket = socket;
			mySocket.NoDelay = true;
			mySocket.SendTimeout = 10000;
			myName = socket.RemoteEndPoint.ToString();
		}

		/// <summary>
		/// The next whole packet, header included, skipping ECHO keep-alives; null once the peer is gone.
		/// </summary>
		public byte[] Read() {
			try {
				for(;;) {
					var head = new byte[SOCKET_CONST.PACKET_HEADER_LENGTH];
					if(!Fill(head, 0, head.Length)) { return null; }
					int len = new GetBuffer(head, 1).Get32();
					if(len < 0 || len > 64 * 1024 * 1024) { throw new ProtocolViolationException("bad packet length " + len); }
					var packet = new byte[head.Length + len];
					Array.Copy(head, packet, head.Length);
					if(!Fill(packet, head.Length, len)) { return null; }
					if((TOKEN_ID)packet[0] != TOKEN_ID.ECHO) { return packet; }
				}
			} catch(SocketException) {
				return null;
			} catch(ObjectDisposedException) {
				return null;
			}
		}

		bool Fill(byte[] buf, int offset, int count) {
			while(count > 0) {
				int n = mySocket.Receive(buf, offset, count, SocketFlags.None);
				if(n == 0) { return false; }
				offset += n;
				count -= n;
			}
			return true;
		}

		/// <summary>
		/// Sends one whole packet; packets from different threads never interleave. A peer that
		/// fails to take it is closed.
		/// </summary>
		public void Send(byte[] packet) {
			lock(mySendLock) {
				try {
					for(int sent = 0; sent < packet.Length; ) {
						sent += mySocket.Send(packet, sent, packet.Length - sent, SocketFlags.None);
					}
				} catch(SocketException) {
					Close();
				} catch(ObjectDisposedException) {
				}
			}
		}

		/// <summary>
		/// Sends a last packet and lets the peer read it before the connection goes.
		/// </summary>
		public void SendAndClose(byte[] packet) {
			Send(packet);
			try {
				mySocket.Shutdown(SocketShutdown.Send);
				// Closing with unread input would reset the connection, so drain it for up to 2 s.
				var until = DateTime.UtcNow.AddSeconds(2);
				var junk = new byte[4096];
				while(DateTime.UtcNow < until) {
					if(mySocket.Poll(100000, SelectMode.SelectRead) && mySocket.Receive(junk) == 0) { break; }
				}
			} catch(Exception) {
			}
			Close();
		}

		public void Close() {
			try { mySocket.Shutdown(SocketShutdown.Both); } catch(Exception) { }
			mySocket.Close();
		}
	}
}
