/*
 * Identifies a connection by its remote IP endpoint plus an optional display name. OTHER_SOCK_ID
 * is a shared placeholder with no socket, IPAddress.None and port 0. ToString prints the endpoint,
 * followed by "(Name)" when a name is set.
 */
using System.Net;
using System.Net.Sockets;

namespace LansaLin {
    class SOCK_ID {
        public static readonly SOCK_ID OTHER_SOCK_ID = new SOCK_ID(0);

        public SOCK_ID(Socket SocketHandle) {
            mySocketHandle = SocketHandle;
            // The cast assumes an IP endpoint; on an unconnected socket RemoteEndPoint is null,
            // and RemoteAddress would then throw.
            RemoteEndPoint = (IPEndPoint)SocketHandle.RemoteEndPoint;
            Name = null;
        }
        private SOCK_ID(int dummy) {
            mySocketHandle = null;
            RemoteEndPoint = new IPEndPoint(IPAddress.None, 0);
            Name = null;
        }

        private readonly Socket mySocketHandle;

        public readonly IPEndPoint RemoteEndPoint;
 
        public IPAddress RemoteAddress {
            get { return RemoteEndPoint.Address; }
        }

        public string Name;

        public override string ToString() {
            if (string.IsNullOrEmpty(Name))
                return RemoteEndPoint.ToString();
            else {
                return RemoteEndPoint.ToString()+"("+Name+")";
            }
        }
    }
}
