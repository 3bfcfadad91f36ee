/*
 * Keeps one TCP connection to a server and exchanges framed XML messages with it for register,
 * heartbeat and unregister. Each frame is three 16-bit values written through ByteBuffer, followed
 * by the UTF-8 XML body. The three values are the body's byte length, a message id (1 register, 2
 * unregister, 4 heartbeat) and 1. Replies are read into the shared 1024-byte receiveBuffer.
 * loginClient connects when needed, registers, keeps the client_id from the reply and starts a
 * background heartbeat thread that uses the same socket, so each send and its reply are taken
 * under a lock on the instance. loginOutClient sends the unregister message and then closes the
 * socket, and socketConn records the last address so later reconnects go there.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;



namespace lornetec.HisInfoPostNet2
{
    public class SocketInterface
    {
        private readonly ManualResetEvent TimeoutObject = new ManualResetEvent(false);
        /// <summary>
        /// Set true only by a successful Connect in socketConn, and cleared by each failure path
        /// and by loginOutClient. It decides whether a call reconnects before sending.
        /// </summary>
        private bool connStatus = false;
        private Socket clientSocket = null;
        /// <summary>
        /// These defaults are used by loginOutClient and heartBeat until socketConn records another
        /// address.
        /// </summary>
        private string socketIp = "127.0.0.1";
        private int socketPort = 30099;

        /// <summary>
        /// Holds the value from the last register reply, and the unregister and heartbeat messages
        /// carry it. Before any successful login, "1" is sent.
        /// </summary>
        public string client_id = "1";
        private Thread heartBeatThread = null;

        /// <summary>
        /// On success, returns the raw register reply XML. On any failure, returns a text starting
        /// with 连接服务器失败 or 请求失败 instead of throwing, so callers must look at the content. It
        /// connects only while connStatus is false, so a second login reuses the open socket.
        /// </summary>
        public string loginClient(string serviceIp, int port, string hospitalCode, string deptId, string inpatientArea, string groupId, string docId, string docName)
        {
            if (connStatus == false)
            {
                try
                {
                    this.socketConn(serviceIp, port);
                }
                catch (Exception ex)
                {
                    this.connStatus = false;

                    // socketConn stores the address before parsing or connecting it, so socketIp
                    // and socketPort here name the address that failed.
                    return "连接服务器失败，host=" + this.socketIp + "  port=" + this.socketPort + " 原因：" + ex.Message;
                }
            }

            try
            {
                string loginXmlStr = this.getLoginXml(hospitalCode, deptId, inpatientArea, groupId, docId, docName);

                // 转换数据位（char）
                ByteBuffer msgSend = ByteBuffer.Allocate(350);
                byte[] msgBytes = System.Text.Encoding.UTF8.GetBytes(loginXmlStr);
                
                Console.WriteLine("send msg length : " + msgBytes.Length);
                
                // The length header is the UTF-8 byte count, not the character count. Chinese
                // characters take three bytes each.
                ushort length = (ushort)msgBytes.Length;
                msgSend.WriteUshort(length);
                msgSend.WriteUshort(1);
                msgSend.WriteUshort(1);

                msgSend.WriteBytes(msgBytes);
                string xmlMsg;
                // The heartbeat thread sends and reads on the same socket and buffer, so a request
                // and its reply are taken under one lock.
                lock (this)
                {
                    clientSocket.Send(msgSend.ToArray());
                    // The pause gives the server time to reply before the reads.
                    Thread.Sleep(300);

                    int returnBytes = this.receiveFully(6);
                    // The reply header is read low byte first: bytes 0x2A and 0x01 give a length
                    // of 0x012A, which is 298. The values are parsed before the check, which
                    // throws when fewer than 6 bytes arrived or when the body would not fit in
                    // receiveBuffer.
                    ushort msgLength = (ushort)((receiveBuffer[1] << 8) | receiveBuffer[0]);
                    ushort messageId = (ushort)((receiveBuffer[3] << 8) | receiveBuffer[2]);
                    ushort messageVer = (ushort)((receiveBuffer[5] << 8) | receiveBuffer[4]);

                    if (returnBytes < 6 || msgLength > receiveBuffer.Length)
                    {
                        throw new InvalidDataException("报文长度无效：" + msgLength);
                    }
                    // The body is read over the header at the start of receiveBuffer and decoded
                    // from offset 0 for as many bytes as actually arrived.
                    returnBytes = this.receiveFully(msgLength);
                    xmlMsg = Encoding.UTF8.GetString(receiveBuffer, 0, returnBytes);
                }
                // Every NUL becomes a space, and trailing ones are then cut by TrimEnd before
                // parsing.
                xmlMsg = xmlMsg.Replace("\0", " ");
                XmlDocument xmlDoc = new XmlDocument();
                // With XmlResolver set to null, no external resources are resolved while the reply
                // is parsed.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xmlMsg.TrimEnd());
                XmlElement newRoot = xmlDoc.DocumentElement;
                // If a reply lacks either path, the lookup returns a null node and throws
                // NullReferenceException. The outer catch turns that into the 请求失败 text and clears
                // connStatus.
                this.client_id = newRoot.SelectSingleNode("//RegisterRsp//body//client_id").InnerText;
                String result_code = newRoot.SelectSingleNode("//RegisterRsp//body//result_code").InnerText;

                // One heartbeat thread runs per instance; once it has ended, a later login starts
                // another.
                if (this.heartBeatThread == null || !this.heartBeatThread.IsAlive)
                {
                    // IsBackground keeps this thread from holding the process open. A new Thread
                    // is Unstarted, so the state check always lets Start run.
                    heartBeatThread = new Thread(heartBeat);
                    heartBeatThread.IsBackground = true;
                    if (heartBeatThread.ThreadState != System.Threading.ThreadState.Running)
                    {
                        heartBeatThread.Start();
                    }
                }
                
                return xmlMsg;
            }
            catch (Exception ex)
            {
                this.connStatus = false;

                return "请求失败，host=" + this.socketIp + "  port=" + this.socketPort + " 原因：" + ex.Message;
            }
        }

        /// <summary>
        /// Unlike loginClient, this method waits for no reply. It sends message id 2, pauses one
        /// second and returns a fixed result_code 1 text. The finally clears connStatus and closes
        /// the socket on every path that reaches the send, success included.
        /// </summary>
        public string loginOutClient()
        {
            if (connStatus == false)
            {
                try
                {
                    this.socketConn(socketIp, socketPort);
                }
                catch (Exception ex)
                {
                    this.connStatus = false;

                    return "连接服务器失败，host=" + this.socketIp + "  port=" + this.socketPort + " 原因：" + ex.Message;
                }
            }

            if (connStatus == false)
            {
                return "<UnregisterRsp><body><result_code>1</result_code></body></UnregisterRsp>";
            }

            try
            {
                string loginOutXmlStr = this.getLoginOutXml(this.client_id);

                // 转换数据位（char）
                ByteBuffer msgSend = ByteBuffer.Allocate(250);
                byte[] msgBytes = System.Text.Encoding.UTF8.GetBytes(loginOutXmlStr);                
                
                Console.WriteLine("send msg length : " + msgBytes.Length);
                
                ushort length = (ushort)msgBytes.Length;
                msgSend.WriteUshort(length);
                msgSend.WriteUshort(2);
                msgSend.WriteUshort(1);

                msgSend.WriteBytes(msgBytes);
                clientSocket.Send(msgSend.ToArray());
                Thread.Sleep(1000);

                return "<UnregisterRsp><body><result_code>1</result_code></body></UnregisterRsp>";

            }
            catch (Exception ex)
            {
                this.connStatus = false;

                return "请求失败，host=" + this.socketIp + "  port=" + this.socketPort + " 原因：" + ex.Message;
            }
            finally { this.connStatus = false; closeSocket(this.clientSocket); }
        }

        /// <summary>
        /// Both SocketException and ObjectDisposedException count as disconnected. The second is
        /// what a socket already closed by closeSocket raises, so closing the socket stops the
        /// heartbeat loop at its next check.
        /// </summary>
        private bool SocketConnected()
        {
            try
            {
                // The connection counts as dead only when a 1 µs read poll shows it readable with no
                // bytes waiting, which is how a closed peer shows; waiting bytes keep it alive.
                return !(this.clientSocket.Poll(1, SelectMode.SelectRead) && this.clientSocket.Available == 0);
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }

        /// <summary>
        /// Runs on the background thread started by loginClient. It first reconnects if connStatus
        /// is false and ignores a failed attempt. Each round of the loop then sends message id 4
        /// and reads the reply, then discards it.
        /// </summary>
        private void heartBeat()
        {
            if (connStatus == false)
            {
                try
                {
                    this.socketConn(socketIp, socketPort);
                }
                catch (Exception ex)
                {
                    this.connStatus = false;
                }
            }

            // The loop stops at the first check that finds the socket closed by either side;
            // errors inside the loop only clear connStatus.
            while (this.SocketConnected())
            {
                try
                {

                    // The message is rebuilt every round, so it carries the client_id from the
                    // latest login.
                    string heartBeatXmlStr = this.getHeartBeatXml(this.client_id);

                    // 转换数据位（char）
                    ByteBuffer msgSend = ByteBuffer.Allocate(250);
                    byte[] msgBytes = System.Text.Encoding.UTF8.GetBytes(heartBeatXmlStr);

                    Console.WriteLine("send msg length : " + msgBytes.Length);
                    
                    ushort length = (ushort)msgBytes.Length;
                    msgSend.WriteUshort(length);
                    msgSend.WriteUshort(4);
                    msgSend.WriteUshort(1);
                                    
                    msgSend.WriteBytes(msgBytes);
                    lock (this)
                    {
                        clientSocket.Send(msgSend.ToArray());
                        // This wait sits inside the lock, so a loginClient call can be held up by
                        // it. Together with the 5 s sleep after the lock, beats are at least 6 s
                        // apart.
                        Thread.Sleep(1000);

                        int returnBytes = this.receiveFully(6);
                        ushort msgLength = (ushort)((receiveBuffer[1] << 8) | receiveBuffer[0]);
                        ushort messageId = (ushort)((receiveBuffer[3] << 8) | receiveBuffer[2]);
                        ushort messageVer = (ushort)((receiveBuffer[5] << 8) | receiveBuffer[4]);

                        if (returnBytes < 6 || msgLength > receiveBuffer.Length)
                        {
                            throw new InvalidDataException("报文长度无效：" + msgLength);
                        }
                        returnBytes = this.receiveFully(msgLength);
                    }
                }
                catch (Exception ex)
                {
                    this.connStatus = false;
                }
                Thread.Sleep(5000);
            }//while结束
        }

        /// <summary>
        /// 关闭socket
        /// </summary>
        /// <param name="socket"></param>
        private void closeSocket(Socket socket)
        {
            // Null is allowed, and then nothing is shut down or closed. A failing Shutdown also
            // clears connStatus.
            try
            {
                if (socket !=null)
                {
                    // Shutdown throws on a socket that never connected or that the peer reset;
                    // Close runs in the finally either way.
                    socket.Shutdown(SocketShutdown.Both);
                }

            }
            catch (Exception ex) { this.connStatus = false; }
            finally { if (socket != null) socket.Close(); }
        }

        /// <summary>
        /// Reads count bytes into receiveBuffer, with as many Receives as the reply's TCP segments
        /// take; fewer come back only when the server closes the connection.
        /// </summary>
        private int receiveFully(int count)
        {
            // bytes starts at 1 so the loop runs at least once. Example: for count 6, a first
            // Receive of 4 bytes leads to a second one asking for 2 bytes at offset 4. count must
            // not exceed receiveBuffer.Length, which callers check before reading a body, and a
            // SocketException from Receive passes to the caller.
            int returnBytes = 0;
            int bytes = 1;
            while (returnBytes < count && bytes > 0)
            {
                bytes = clientSocket.Receive(receiveBuffer, returnBytes, count - returnBytes, SocketFlags.None);
                returnBytes += bytes;
            }
            return returnBytes;
        }


        /// <summary>
        /// 登录客服端
        /// </summary>
        /// <param name="organizationCode"></param>
        /// <param name="deptId"></param>
        /// <param name="inpatientArea"></param>
        /// <param name="groupId"></param>
        /// <param name="docId"></param>
        /// <param name="docName"></param>
        /// <returns></returns>
        private string getLoginXml(string organizationCode, string deptId, string inpatientArea, string groupId, string docId, string docName)
        {
            // Values are escaped for XML as they are put in, so a name may hold '<' or '&'.
            string xmlReq = "<?xml version=\"1.0\" encoding=\"utf-8\"?><RegisterReq version=\"1.0\"><body><organization_code>%organizationCode</organization_code><dept_id>%deptId</dept_id><inpatient_area>%inpatientArea</inpatient_area><group_id>%groupId</group_id><user_id>%userId</user_id><user_name>%userName</user_name></body></RegisterReq>";
            // docId fills user_id and docName fills user_name. The six placeholders are distinct,
            // and none of them is a prefix of another.
            xmlReq = xmlReq.Replace("%organizationCode", SecurityElement.Escape(organizationCode));
            xmlReq = xmlReq.Replace("%deptId", SecurityElement.Escape(deptId));
            xmlReq = xmlReq.Replace("%inpatientArea", SecurityElement.Escape(inpatientArea));
            xmlReq = xmlReq.Replace("%groupId", SecurityElement.Escape(groupId));
            xmlReq = xmlReq.Replace("%userId", SecurityElement.Escape(docId));
            xmlReq = xmlReq.Replace("%userName", SecurityElement.Escape(docName));

            return xmlReq;
        }

        private string loginXml(string organizationCode, string deptId, string inpatientArea, string groupId, string docId, string docName)
        {
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding(false));

            writer.Formatting = Formatting.None;

            // <?xml version="1.0" encoding="utf-8"?>
            writer.WriteStartDocument();

            // <RegisterReq version="1.0">
            writer.WriteStartElement("RegisterReq");
            writer.WriteAttributeString("version", "1.0");

            // <body>
            writer.WriteStartElement("body");

            // <organization_code>1010010</organization_code>
            writer.WriteStartElement("organization_code");
            writer.WriteString(organizationCode);
            writer.WriteEndElement();

            // <dept_id>2421</dept_id>
            writer.WriteStartElement("dept_id");
            writer.WriteString(deptId);
            writer.WriteEndElement();

            // <inpatient_area>2</inpatient_area>
            writer.WriteStartElement("inpatient_area");
            writer.WriteString(inpatientArea);
            writer.WriteEndElement();

            // <group_id>1005</group_id>
            writer.WriteStartElement("group_id");
            writer.WriteString(groupId);
            writer.WriteEndElement();

            // <user_id>DR_4</user_id>
            writer.WriteStartElement("user_id");
            writer.WriteString(docId);
            writer.WriteEndElement();

            // <user_name>多位医生_4</user_name>
            writer.WriteStartElement("user_name");
            writer.WriteString(docName);
            writer.WriteEndElement();

            // </body>
            writer.WriteEndElement();

            // </RegisterReq>
            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Close();
            byte[] b = stream.ToArray();
            string xmlString = System.Text.Encoding.Default.GetString(b);

            

            return xmlString;
        }

        /// <summary>
        /// 用于外键退出客服端
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private string getLoginOutXml(string clientId)
        {
            string xmlReq = "<?xml version=\"1.0\" encoding=\"utf-8\"?><UnregisterReq version=\"1.0\"><body><client_id>%clientId</client_id></body></UnregisterReq>";
            // clientId is the value stored from the register reply, or "1" before any login.
            xmlReq = xmlReq.Replace("%clientId", clientId);
            return xmlReq;
        }

        private string loginOutXml(string clientId)
        {
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding(false));

            writer.Formatting = Formatting.None;

            // <?xml version="1.0" encoding="utf-8"?>
            writer.WriteStartDocument();

            // <UnregisterReq version="1.0">
            writer.WriteStartElement("UnregisterReq");
            writer.WriteAttributeString("version", "1.0");

            // <body>
            writer.WriteStartElement("body");

            // <client_id>102</client_id>
            writer.WriteStartElement("client_id");
            writer.WriteString(clientId);
            writer.WriteEndElement();

            // </body>
            writer.WriteEndElement();

            // </UnregisterReq>
            writer.WriteEndElement();

            writer.WriteEndDocument();

            writer.Close();
            byte[] b = stream.ToArray();
            string xmlString = System.Text.Encoding.Default.GetString(b);

            return xmlString;
        }

        /// <summary>
        /// 发送心跳
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private string getHeartBeatXml(string clientId)
        {
            string xmlReq = "<?xml version=\"1.0\" encoding=\"utf-8\"?><HeartbeatReq version=\"1.0\"><body><client_id>%clientId</client_id></body></HeartbeatReq>";
            xmlReq = xmlReq.Replace("%clientId", clientId);
            return xmlReq;
        }

        private string heartBeatXml(string clientId)
        {
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding(false));

            writer.Formatting = Formatting.None;

            // <?xml version="1.0" encoding="utf-8"?>
            writer.WriteStartDocument();

            // <HeartbeatReq version="1.0">
            writer.WriteStartElement("HeartbeatReq");
            writer.WriteAttributeString("version", "1.0");

            // <body>
            writer.WriteStartElement("body");

            // <client_id>3545649856211</client_id>
            writer.WriteStartElement("client_id");
            writer.WriteString(clientId);
            writer.WriteEndElement();

            // </body>
            writer.WriteEndElement();

            // </HeartbeatReq>
            writer.WriteEndElement();

            writer.WriteEndDocument();

            writer.Close();
            byte[] b = stream.ToArray();
            string xmlString = System.Text.Encoding.Default.GetString(b);
            return xmlString;
        }

        private string readXml(string xmlmsg)
        {
            XmlTextReader textReader = new XmlTextReader(xmlmsg);
            while (textReader.Read())
            {
                if (textReader.NodeType == XmlNodeType.Element)
                {
                    if (textReader.Name == "RegisterRsp")
                    {
                        start = textReader.GetAttribute(0);
                    }
                    if (textReader.Name == "body")
                    {
                        body = textReader.ReadElementString();
                    }
                    if (textReader.Name == "client_id")
                    {
                        client_id = textReader.ReadElementString();
                    }
                }
            }
            textReader.Close();
            return xmlmsg;
        }

        /// <summary>
        /// Records the address before IPAddress.Parse runs. Parse takes only a literal address, and
        /// the FormatException it throws for a host name leaves this method unwrapped because it
        /// comes before the try. A failed Connect closes the new socket and rethrows with the
        /// address in the message, and success returns true.
        /// </summary>
        private bool socketConn(string serviceIp, int port)
        {
            this.socketIp = serviceIp;
            this.socketPort = port;
            IPAddress ipAddress = IPAddress.Parse(serviceIp);
            this.closeSocket(this.clientSocket);
            this.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A new socket is made on every connect; the old one is closed first.
            this.clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            try
            {
                this.clientSocket.Connect(new IPEndPoint(ipAddress, port));
                this.connStatus = true;
                return this.connStatus;
            }
            catch (Exception ex) { this.connStatus = false; this.closeSocket(this.clientSocket); throw new Exception("连接服务器失败，host=" + serviceIp + "  port=" + port + " 原因：" + ex.Message); }
        }

        private string start;

        /// <summary>
        /// Shared by all reply reads. A body longer than its 1024 bytes is refused by the length
        /// checks before it is read.
        /// </summary>
        private byte[] receiveBuffer = new byte[1024];

        private string body;

        /// <summary>
        /// 构造函数
        /// </summary>
        public SocketInterface()
        {
        }
    }
}
