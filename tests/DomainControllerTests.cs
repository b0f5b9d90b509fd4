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
    }
}
