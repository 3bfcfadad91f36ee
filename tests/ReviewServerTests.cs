using lornetec.HisInfoPostNet2;
using ServerStandIn;
using Xunit;

public class ReviewServerTests
{
    private static string SignIn(SocketInterface socket, int port)
    {
        return socket.loginClient("127.0.0.1", port, "H001", "2421", "2", "1005", "DR_4", "多位医生_4");
    }

    [Fact]
    public void SignInKeepsTheClientIdTheServerGave()
    {
        SocketInterface socket = new SocketInterface();
        string answer = SignIn(socket, StandIn.ReviewPort);
        try
        {
            Assert.Contains("<client_id>" + socket.client_id + "</client_id><result_code>1</result_code>", answer);
            Assert.Equal("DR_4", ReviewServerStandIn.Clients[socket.client_id]);
        }
        finally
        {
            socket.loginOutClient();
        }
    }

    [Fact]
    public void SignOutUnregistersTheClient()
    {
        SocketInterface socket = new SocketInterface();
        SignIn(socket, StandIn.ReviewPort);
        Assert.True(ReviewServerStandIn.Clients.ContainsKey(socket.client_id));

        Assert.Equal("<UnregisterRsp><body><result_code>1</result_code></body></UnregisterRsp>", socket.loginOutClient());
        Assert.False(ReviewServerStandIn.Clients.ContainsKey(socket.client_id));
    }

    [Fact]
    public void SignInWithNoServerNamesThePort()
    {
        int port = StandIn.FreePort();
        Assert.StartsWith("连接服务器失败，host=127.0.0.1  port=" + port + " 原因：", SignIn(new SocketInterface(), port));
    }
}
