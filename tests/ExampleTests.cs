using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ExampleTests : IClassFixture<Server>
    {
        readonly Server server;
        public ExampleTests(Server server) { this.server = server; }

        int Example(string password, out string output)
        {
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../SMBSendExample/bin",
                new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48/SMBSendExample.exe"));
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + server.Address + " test user " + password + " info.txt made.txt")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void ExampleCallsEachPublicCallOfSMBSend()
        {
            string local = server.Local("test/info.txt");
            File.WriteAllText(local, "1234567");
            string output;
            Assert.True(Example("password", out output) == 0, output);
            Assert.Contains("VolumeLabel = DummyFS", output);
            Assert.Contains("FileSystemName = FAT", output);
            Assert.Contains("EndOfFile = 7", output);
            Assert.Contains("DataSize = 7", output);
            Assert.Contains("LastWriteTime = " + File.GetLastWriteTime(local).ToString(), output);
            Assert.Contains("SessionSetupAndX13 (responses): 0x00000000", output);
            Assert.Contains("TreeDisconnect: 0x00000000", output);
            Assert.Contains("LogOffAndX: 0x00000000", output);
            Assert.True(File.Exists(server.Local("test/made.txt")), output);

            Assert.Equal(1, Example("wrong", out output));
            Assert.Contains("SessionSetupAndX10: 0xC000006D", output);
            Assert.DoesNotContain("TreeConnectAndX", output);
        }
    }
}
