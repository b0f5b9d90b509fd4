using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Bramero.Interfaces;
using Bramero.Portal.SMB;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds one Server for all tests of this class and disposes it after the last one.
    /// </summary>
    public class SessionTests : IClassFixture<Server>
    {
        readonly Server server;
        public SessionTests(Server server) { this.server = server; }

        [Fact]
        public void SmbclientLogsOnAndConnectsToAShare()
        {
            string output;
            // Commands are empty, so each run only logs on and connects; standard error is part of
            // output, which is where the status names appear.
            Assert.True(server.SmbClient("test", "user%password", "", out output) == 0, output);
            Assert.NotEqual(0, server.SmbClient("test", "user%wrong", "", out output));
            Assert.Contains("NT_STATUS_LOGON_FAILURE", output);
            Assert.NotEqual(0, server.SmbClient("test", "nobody%password", "", out output));
            Assert.Contains("NT_STATUS_LOGON_FAILURE", output);
            Assert.True(server.SmbClient("test", null, "", out output) == 0, output);
            Assert.NotEqual(0, server.SmbClient("nosuch", "user%password", "", out output));
            Assert.Contains("NT_STATUS_BAD_NETWORK_NAME", output);
        }

        [Fact]
        public void SMBSendLogsOnAndConnectsToAShare()
        {
            SMBSend client = new SMBSend(server.Address, true);
            client.NBCall("TESTCLIENT", false);
            Assert.Equal(0, client.Negotiate());
            ushort uid, tid;
            bool authenticated;
            Assert.Equal(0, client.SessionSetupAndX13("", "user", "password", out uid, out authenticated));
            Assert.True(authenticated);
            Assert.Equal(0, client.TreeConnectAndX(uid, "test", "", "?????", out tid));
            Assert.Equal(0, client.TreeDisconnect(uid, tid));
            Assert.Equal(0, client.LogOffAndX(uid));

            Assert.Equal(0, client.SessionSetupAndX13("", "", "", out uid, out authenticated));
            Assert.False(authenticated);
            Assert.Equal(0, client.SessionSetupAndX10("", "user", "password", out uid, out authenticated));
            Assert.True(authenticated);
            Assert.Equal(0, client.SessionSetupAndX13TreeConnect("", "user", "password", "temp", "A:", out uid, out authenticated, out tid));
            Assert.True(authenticated);
            Assert.NotEqual(0xFFFF, tid);
            ushort fid;
            Assert.Equal(0, client.NT_CreateAndX(uid, tid, "fid.txt", out fid));
            Assert.NotEqual(0xFFFF, fid);
            Assert.NotEqual(0, client.SessionSetupAndX13("", "user", "wrong", out uid, out authenticated));
            Assert.NotEqual(0, client.TreeConnectAndX(uid, "nosuch", "", "?????", out tid));
            client.NBHangup();
        }

        // a server that asks for a clear text password does not get it
        [Fact]
        public void SMBSendSendsNoClearTextPassword()
        {
            // Security mode 1 without a challenge: user-level security with the encrypted-password
            // bit clear. Peer answers only this negotiate, so whatever SMBSend sends next is
            // captured instead of answered.
            var peer = Peer("127.0.0.11", NegotiateAnswer(1, new byte[0]));
            SMBSend client = new SMBSend("127.0.0.11", true);
            client.NBCall("TESTCLIENT", false);
            Assert.Equal(0, client.Negotiate());
            ushort uid;
            bool authenticated;
            Assert.ThrowsAny<ApplicationException>(() => client.SessionSetupAndX13("", "user", "secret", out uid, out authenticated));
            client.NBHangup();
            // peer.Result waits until the hangup ends Peer; each captured message is checked as
            // ASCII.
            Assert.DoesNotContain(peer.Result, m => Encoding.ASCII.GetString(m).Contains("secret"));
        }

        // the tree connect's answer starts past byte 255 of the chain (a long native OS name)
        [Fact]
        public void SMBSendFollowsTheAndXOffsetOfTheAnswer()
        {
            byte[] names = Encoding.Unicode.GetBytes("\0" + new string('x', 128) + "\0");
            // names is 2 × 130 = 260 bytes, so the tree connect block starts at 32 + 9 + 260 =
            // 301, whose high byte 1 must be used.
            int next = 32 + 9 + names.Length;
            // Session setup reply words: count 3, next command 0x75, reserved, the offset low byte
            // first, action 0, then the byte count 260.
            var chain = new List<byte>(new byte[] { 3, 0x75, 0, (byte)next, (byte)(next >> 8), 0, 0, (byte)names.Length, (byte)(names.Length >> 8) });
            chain.AddRange(names);
            // The tree connect reply ends the chain with 0xFF, has optional support 1 and three
            // bytes: "A:" plus a terminating zero.
            chain.AddRange(new byte[] { 3, 0xFF, 0, 0, 0, 1, 0, 3, 0, (byte)'A', (byte)':', 0 });
            var peer = Peer("127.0.0.12", NegotiateAnswer(3, new byte[8]), Smb(0x73, 7, 5, chain.ToArray()));
            SMBSend client = new SMBSend("127.0.0.12", true);
            client.NBCall("TESTCLIENT", false);
            Assert.Equal(0, client.Negotiate());
            ushort uid, tid;
            bool authenticated;
            Assert.Equal(0, client.SessionSetupAndX13TreeConnect("", "user", "secret", "test", "A:", out uid, out authenticated, out tid));
            Assert.Equal(7, tid);
            client.NBHangup();
            peer.Wait();
        }

        // Stop ends the threads, a second Start serves again (on the NetBIOS.Address of the tests' config)
        [Fact]
        public void ServerAnswersAgainAfterARestart()
        {
            var smb = new SMB();
            for (int i = 0; i < 2; i++)
            {
                smb.Start("RESTART", 16644, NetFlag.Announce, 2, "");
                try
                {
                    // Waits up to about five seconds; on the 51st failure the filter no longer
                    // matches and the exception fails the test.
                    for (int t = 0; ; t++)   // until it listens
                        try { new TcpClient("127.0.0.10", 139).Close(); break; }
                        catch (SocketException) when (t < 50) { System.Threading.Thread.Sleep(100); }
                    for (int n = 0; n < 3; n++)
                        using (var c = new TcpClient("127.0.0.10", 139) { ReceiveTimeout = 10000 })
                        {
                            NetworkStream s = c.GetStream();
                            SessionRequest(s, "*SMBSERVER");
                            Assert.Equal(0x82, Read(s, 4)[0]);
                            // Echo with word count 1 and echo count 1, then byte count 1 and the
                            // byte 'x'; status 0 at offset 5 shows the session works.
                            byte[] echo = Request(s, 0x2B, 0x4000, new byte[] { 1, 1, 0 }, 1, 0, (byte)'x');
                            Assert.Equal(0u, BitConverter.ToUInt32(echo, 5));
                        }
                }
                finally
                {
                    smb.Stop(1000);
                }
            }
        }

        // MS-NLMP 4.2.2: password "Password", server challenge 0123456789abcdef
        [Fact]
        public void SecurityMatchesThePublishedTestVectors()
        {
            byte[] challenge = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xab, 0xcd, 0xef };
            // Lowercase password has to give the same LanMan hash as Password, so the LanMan hash
            // ignores case.
            Assert.Equal("e50ad92fe673450930a80f8c0a5b027b", Hex(Security.MakeHash("password", AuthenticaionType.LanManHashedPwd)));
            Assert.Equal("a46ecfd7d3e5be03630ec990b6f5164d", Hex(Security.MakeHash("Password", AuthenticaionType.NTLMHashedPwd)));
            // Each hash is 16 bytes, or 32 hex digits; each response to the 8-byte challenge is 24
            // bytes, or 48 hex digits.
            Assert.Equal("67c43011f30298a2ad35ece64f16331c44bdbed927841f94",
                Hex(Security.LMResponse(Security.MakeHash("Password", AuthenticaionType.NTLMHashedPwd), challenge)));
            Assert.Equal("98def7b87f88aa5dafe2df779688a172def11c7d5ccdef13",
                Hex(Security.LMResponse(Security.MakeHash("Password", AuthenticaionType.LanManHashedPwd), challenge)));
        }

        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLower(); }

        [Fact]
        public void SessionRequestForAnotherNameIsRefused()
        {
            using (var c = new TcpClient(server.Address, 139) { ReceiveTimeout = 10000 })
            {
                NetworkStream s = c.GetStream();
                SessionRequest(s, "OTHER");
                byte[] answer = Read(s, 5);
                // A negative session response: type 0x83, length 1, and one error byte 0x82.
                Assert.Equal(new byte[] { 0x83, 0, 0, 1, 0x82 }, answer);
            }
        }

        [Fact]
        public void UnknownCommandGetsAnErrorAndTheConnectionStays()
        {
            using (var c = new TcpClient(server.Address, 139) { ReceiveTimeout = 10000 })
            {
                NetworkStream s = c.GetStream();
                SessionRequest(s, "*SMBSERVER");
                Assert.Equal(0x82, Read(s, 4)[0]);
                // Word count 0 and byte count 0; with the NT status flag in Flags2, the error
                // comes back as a 32-bit status at offset 5.
                byte[] nt = Request(s, 0x0E, 0x4000, new byte[] { 0 }, 0, 0);   // CREATE_TEMPORARY, NT status codes
                Assert.Equal(0xC0000002u, BitConverter.ToUInt32(nt, 5));
                byte[] dos = Request(s, 0x0E, 0, new byte[] { 0 }, 0, 0);       // DOS errors
                // Without that flag the error is in DOS form: class at offset 5, code at offsets 7
                // and 8.
                Assert.Equal(2, dos[5]);
                Assert.Equal(0x40, BitConverter.ToUInt16(dos, 7));
                byte[] echo = Request(s, 0x2B, 0x4000, new byte[] { 1, 1, 0 }, 2, 0, (byte)'x', (byte)'y');
                Assert.Equal(0u, BitConverter.ToUInt32(echo, 5));
                // The echoed data starts after the 32-byte header, the word count and one word (3
                // bytes) and the byte count (2 bytes), at 37.
                Assert.Equal("xy", Encoding.ASCII.GetString(echo, 32 + 3 + 2, 2));
            }
        }

        // session request from TESTCLIENT to name (type 0x20)
        internal static void SessionRequest(NetworkStream s, string name)
        {
            // A 4-byte header with type 0x81 and length 68, then the called and the calling name,
            // each 34 bytes encoded.
            byte[] req = new byte[4 + 68];
            req[0] = 0x81;
            req[3] = 68;
            Encode(name, 0x20).CopyTo(req, 4);
            Encode("TESTCLIENT", 0).CopyTo(req, 38);
            s.Write(req, 0, req.Length);
        }

        static byte[] Encode(string name, byte type)
        {
            // 15 characters padded with spaces, then the type byte; each of the 16 bytes becomes
            // two letters, 'A' plus a nibble, so 'T' (0x54) gives "FE". r[0] is the length 32, and
            // r[33] stays 0 to end the name.
            byte[] n = Encoding.ASCII.GetBytes(name.PadRight(15).Substring(0, 15) + (char)type);
            byte[] r = new byte[34];
            r[0] = 32;
            for (int i = 0; i < 16; i++)
            {
                r[1 + 2 * i] = (byte)('A' + (n[i] >> 4));
                r[2 + 2 * i] = (byte)('A' + (n[i] & 15));
            }
            return r;
        }

        internal static byte[] Read(NetworkStream s, int count)
        {
            byte[] b = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = s.Read(b, done, count - done);
                // Read returns 0 once the peer closes, which would otherwise loop forever.
                if (n <= 0) throw new Exception("connection closed");
                done += n;
            }
            return b;
        }

        // sends one SMB (header, then words and bytes as given) and returns the answer's SMB
        internal static byte[] Request(NetworkStream s, byte command, ushort flags2, byte[] words, params byte[] data)
        {
            return Request(s, command, flags2, 0, 0, words, data);
        }

        internal static byte[] Request(NetworkStream s, byte command, ushort flags2, ushort uid, ushort tid, byte[] words, byte[] data)
        {
            byte[] smb = new byte[32 + words.Length + data.Length];
            new byte[] { 0xFF, (byte)'S', (byte)'M', (byte)'B', command }.CopyTo(smb, 0);
            // Flags2 goes at 10, TID at 24 and UID at 28, in host byte order; the rest of the
            // header, flags and status included, stays 0.
            BitConverter.GetBytes(flags2).CopyTo(smb, 10);
            BitConverter.GetBytes(tid).CopyTo(smb, 24);
            BitConverter.GetBytes(uid).CopyTo(smb, 28);
            words.CopyTo(smb, 32);
            data.CopyTo(smb, 32 + words.Length);
            // Session message header: type 0, then the length in two bytes, high byte first, so an
            // SMB must stay under 65536 bytes.
            s.Write(new byte[] { 0, 0, (byte)(smb.Length >> 8), (byte)smb.Length }, 0, 4);
            s.Write(smb, 0, smb.Length);
            return Message(s);
        }

        // the next NetBIOS session packet's data
        static byte[] Message(NetworkStream s)
        {
            byte[] h = Read(s, 4);
            // The length comes from bytes 2 and 3 only; a positive session response with length 0
            // gives an empty array.
            return Read(s, (h[2] << 8) | h[3]);
        }

        // another SMB server on its own address: takes one session, answers its requests in turn with answers
        // and returns them once they are used up and one more has come, or the client hangs up
        static Task<List<byte[]>> Peer(string address, params byte[][] answers)
        {
            var listener = new TcpListener(IPAddress.Parse(address), 139);
            // Started before the task, so the client's connect cannot come before the listener
            // exists.
            listener.Start();
            return Task.Run(() =>
            {
                var got = new List<byte[]>();
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    listener.Stop();
                    c.ReceiveTimeout = 10000;
                    NetworkStream s = c.GetStream();
                    Message(s);
                    s.Write(new byte[] { 0x82, 0, 0, 0 }, 0, 4);
                    // A hangup or read timeout ends the exchange early; what was received so far
                    // is still returned.
                    try
                    {
                        foreach (byte[] a in answers)
                        {
                            got.Add(Message(s));
                            s.Write(new byte[] { 0, 0, (byte)(a.Length >> 8), (byte)a.Length }, 0, 4);
                            s.Write(a, 0, a.Length);
                        }
                        got.Add(Message(s));
                    }
                    catch (Exception) { }
                }
                return got;
            });
        }

        static byte[] Smb(byte command, ushort tid, ushort uid, byte[] body)
        {
            byte[] smb = new byte[32 + body.Length];
            new byte[] { 0xFF, (byte)'S', (byte)'M', (byte)'B', command, 0, 0, 0, 0, 0x80, 0x01, 0xC0 }.CopyTo(smb, 0);
            BitConverter.GetBytes(tid).CopyTo(smb, 24);
            BitConverter.GetBytes(uid).CopyTo(smb, 28);
            body.CopyTo(smb, 32);
            return smb;
        }

        // NT LM 0.12 with the security mode (1: user level, 2: encrypted passwords), Unicode and NT status codes
        static byte[] NegotiateAnswer(byte securityMode, byte[] challenge)
        {
            byte[] words = new byte[1 + 34 + 2 + challenge.Length];
            // Word count 17, dialect index 0, security mode at 3, max buffer size 16644 at 8,
            // capabilities 0x54 at 20 and the challenge length at 34; after the 34 word bytes come
            // the byte count, its low byte only, and the challenge.
            words[0] = 17;
            words[3] = securityMode;
            BitConverter.GetBytes(16644).CopyTo(words, 8);
            BitConverter.GetBytes(0x54).CopyTo(words, 20);
            words[34] = (byte)challenge.Length;
            words[35] = (byte)challenge.Length;
            challenge.CopyTo(words, 37);
            return Smb(0x72, 0, 0, words);
        }
    }
}
