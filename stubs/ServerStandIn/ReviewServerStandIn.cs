// Stand-in for the review server, which can't be had here: it signs clients in and out and
// answers their heartbeats, in SocketInterface's frames (three little-endian ushorts: body
// length, message id, version 1; then the UTF-8 XML body).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace ServerStandIn
{
    public static class ReviewServerStandIn
    {
        private static int lastClientId = 0;

        /// <summary>
        /// The registered clients: client id to user id.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> Clients = new ConcurrentDictionary<string, string>();

        public static TcpListener Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient connection = listener.AcceptTcpClient();
                    Thread serving = new Thread(() => Serve(connection));
                    serving.IsBackground = true;
                    serving.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Serve(TcpClient connection)
        {
            using (connection)
            {
                NetworkStream stream = connection.GetStream();
                byte[] header;
                while ((header = Read(stream, 6)) != null)
                {
                    int messageId = header[2] | (header[3] << 8);
                    byte[] body = Read(stream, header[0] | (header[1] << 8));
                    if (body == null)
                    {
                        return;
                    }
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(Encoding.UTF8.GetString(body));
                    XmlNode clientNode = doc.SelectSingleNode("//body/client_id");
                    string clientId = clientNode == null ? "" : clientNode.InnerText;
                    string userId;
                    if (messageId == 1)
                    {
                        clientId = Interlocked.Increment(ref lastClientId).ToString();
                        userId = doc.SelectSingleNode("//body/user_id").InnerText;
                        Clients[clientId] = userId;
                        Console.WriteLine("review RegisterReq client_id=" + clientId + " user_id=" + userId);
                        Send(stream, 1, "<RegisterRsp version=\"1.0\"><body><client_id>" + clientId + "</client_id><result_code>1</result_code></body></RegisterRsp>");
                    }
                    else if (messageId == 4)
                    {
                        bool known = Clients.TryGetValue(clientId, out userId);
                        Console.WriteLine("review HeartbeatReq client_id=" + clientId + " user_id=" + userId);
                        Send(stream, 4, "<HeartbeatRsp version=\"1.0\"><body><client_id>" + clientId + "</client_id><result_code>" + (known ? 1 : 0) + "</result_code></body></HeartbeatRsp>");
                    }
                    else if (messageId == 2)
                    {
                        Clients.TryRemove(clientId, out userId);
                        Console.WriteLine("review UnregisterReq client_id=" + clientId + " user_id=" + userId);
                    }
                }
            }
        }

        /// <summary>
        /// Reads exactly count bytes, or gives null when the client closes first.
        /// </summary>
        private static byte[] Read(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0, got; done < count; done += got)
            {
                try
                {
                    got = stream.Read(bytes, done, count - done);
                }
                catch (IOException)
                {
                    return null;
                }
                if (got == 0)
                {
                    return null;
                }
            }
            return bytes;
        }

        private static void Send(Stream stream, int messageId, string xml)
        {
            byte[] body = Encoding.UTF8.GetBytes(xml);
            byte[] frame = new byte[6 + body.Length];
            frame[0] = (byte)body.Length;
            frame[1] = (byte)(body.Length >> 8);
            frame[2] = (byte)messageId;
            frame[4] = 1;
            body.CopyTo(frame, 6);
            stream.Write(frame, 0, frame.Length);
        }
    }
}
