using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Bramero.Portal.SMB;
using Xunit;

namespace Tests
{
    public class DomainControllerTests
    {
        // the second server has no account of its own: the first, its domain controller, decides
        [Fact]
        public void LogonGoesThroughTheDomainController()
        {
            using (var controller = new Server("", "key=\"Logon.boss\" value=\"secret\""))
            using (var server = new Server(controller.Address, "key=\"Unused\" value=\"\""))
            {
                string output;
                Assert.True(server.SmbClient("test", "boss%secret", "", out output) == 0, output);
                Assert.NotEqual(0, server.SmbClient("test", "boss%wrong", "", out output));
                Assert.Contains("NT_STATUS_LOGON_FAILURE", output);
                Assert.NotEqual(0, server.SmbClient("test", "user%password", "", out output));

                SMBSend client = new SMBSend(server.Address, true);
                client.NBCall("TESTCLIENT", false);
                Assert.Equal(0, client.Negotiate());
                ushort uid, tid;
                bool authenticated;
                Assert.Equal(0, client.SessionSetupAndX13TreeConnect("", "boss", "secret", "test", "A:", out uid, out authenticated, out tid));
                Assert.True(authenticated);
                client.NBHangup();
            }
        }

        // a controller that answers NEGOTIATE with no SMB is hung up, and the server's own account decides
        [Fact]
        public void ABrokenDomainControllerIsHungUp()
        {
            var listener = new TcpListener(IPAddress.Parse("127.0.0.19"), 139);
            listener.Start();
            try
            {
                using (var server = new Server("127.0.0.19", null))
                {
                    var logon = Task.Run(() => { string output; return server.SmbClient("test", "user%password", "", out output); });
                    using (TcpClient controller = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = controller.GetStream();
                        stream.ReadTimeout = 10000;
                        byte[] buffer = new byte[1024];
                        stream.Read(buffer, 0, buffer.Length);
                        stream.Write(new byte[] { 0x82, 0, 0, 0 }, 0, 4);
                        stream.Read(buffer, 0, buffer.Length);
                        stream.Write(new byte[] { 0, 0, 0, 4, 1, 2, 3, 4 }, 0, 8);
                        Assert.Equal(0, stream.Read(buffer, 0, buffer.Length));
                    }
                    Assert.Equal(0, logon.Result);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
