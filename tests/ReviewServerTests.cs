/*
 * Tests SocketInterface's sign-in and sign-out against ReviewServerStandIn and against a one-off
 * listener. SignIn always sends the same hospital, department, area, group and doctor values. The
 * tests check the reply and the client_id the socket keeps, the entry added to and removed from
 * ReviewServerStandIn.Clients, and that a later sign-in starts heartbeats again. They also check a
 * reply delivered in two pieces and the error text returned when nothing listens on the port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lornetec.HisInfoPostNet2;
using ServerStandIn;
using Xunit;

public class ReviewServerTests
{
    private static string SignIn(SocketInterface socket, int port)
    {
        // The argument order follows the example's usage: ip, port, hospitalCode, deptId,
        // inpatientArea, groupId, docId, docName. ReviewServerStandIn records the docId, DR_4, as
        // the user id.
        return socket.loginClient("127.0.0.1", port, "H001", "2421", "2", "1005", "DR_4", "多位医生_4");
    }

    [Fact]
    public void SignInKeepsTheClientIdTheServerGave()
    {
        SocketInterface socket = new SocketInterface();
        string answer = SignIn(socket, StandIn.ReviewPort);
        try
        {
            // The client_id the socket keeps must be the one in the server's reply, and
            // result_code must be 1.
            Assert.Contains("<client_id>" + socket.client_id + "</client_id><result_code>1</result_code>", answer);
            Assert.Equal("DR_4", ReviewServerStandIn.Clients[socket.client_id]);
        }
        finally
        {
            // Signing out in finally keeps the client registration and its heartbeats from
            // carrying into other tests.
            socket.loginOutClient();
        }
    }

    [Fact]
    public void SignOutUnregistersTheClient()
    {
        SocketInterface socket = new SocketInterface();
        SignIn(socket, StandIn.ReviewPort);
        Assert.True(ReviewServerStandIn.Clients.ContainsKey(socket.client_id));

        // ReviewServerStandIn sends nothing back for an unregister, so this reply text is produced
        // by SocketInterface itself.
        Assert.Equal("<UnregisterRsp><body><result_code>1</result_code></body></UnregisterRsp>", socket.loginOutClient());
        Assert.False(ReviewServerStandIn.Clients.ContainsKey(socket.client_id));

        // Signing in again once the first heartbeat thread has ended starts another.
        Thread.Sleep(6000);
        // ReviewServerStandIn runs in the same process and prints each heartbeat to Console, so
        // the output is captured in order to see them.
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            SignIn(socket, StandIn.ReviewPort);
            Thread.Sleep(1500);
            // The trailing space keeps client id 1 from matching a line for client 12.
            Assert.Contains("review HeartbeatReq client_id=" + socket.client_id + " ", printed.ToString());
        }
        finally
        {
            Console.SetOut(console);
            socket.loginOutClient();
        }
    }

    [Fact]
    public void SignInReadsAReplySentInSegments()
    {
        // Port 0 lets the operating system choose a free port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        byte[] reply = Encoding.UTF8.GetBytes("<RegisterRsp version=\"1.0\"><body><client_id>7</client_id><result_code>1</result_code><message>登录成功</message></body></RegisterRsp>");
        Thread server = new Thread(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                // The register request is read once, up to 1024 bytes, and not parsed.
                stream.Read(new byte[1024], 0, 1024);
                // The header is three little-endian ushorts: body length in two bytes, message id
                // 1 and version 1.
                stream.Write(new byte[] { (byte)reply.Length, (byte)(reply.Length >> 8), 1, 0, 1, 0 }, 0, 6);
                // Sending the first 20 bytes of the body, pausing 600 ms and then sending the rest
                // makes loginClient keep reading until it has as many bytes as the header's
                // length.
                stream.Write(reply, 0, 20);
                Thread.Sleep(600);
                stream.Write(reply, 20, reply.Length - 20);
            }
        });
        server.Start();

        SocketInterface socket = new SocketInterface();
        string answer = SignIn(socket, ((IPEndPoint)listener.LocalEndpoint).Port);
        server.Join();
        listener.Stop();
        Assert.Equal(Encoding.UTF8.GetString(reply), answer);
        // The client id 7 is taken from the split reply.
        Assert.Equal("7", socket.client_id);
    }

    [Fact]
    public void SignInWithNoServerNamesThePort()
    {
        int port = StandIn.FreePort();
        // When nothing listens, loginClient returns the failure text instead of throwing. That
        // text has two spaces before "port=".
        Assert.StartsWith("连接服务器失败，host=127.0.0.1  port=" + port + " 原因：", SignIn(new SocketInterface(), port));
    }
}
