/*
 * Runs the built program as a separate process for the SMB tests. The constructor copies the build
 * output into a fresh temporary folder, patches the copied config, starts the program under mono
 * with piped input and polls port 139 on its address until it accepts. SmbClient runs smbclient
 * against that address. Dispose, called once the tests are done, sends Enter, waits, deletes the
 * folder and only then asserts that the program stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // A started S3Drive: its output copied to a temporary folder, listening on its own loopback address.
    public class Server : IDisposable
    {
        public readonly string Address;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly Process process;
        static int next = 20;

        public Server() : this("", null) { }

        internal Server(string domainController, string account, string netFlags = "Announce")
        {
            Address = "127.0.0." + next++;
            // Example: a base directory of <root>/tests/bin/Debug/net48/ climbs four levels to
            // <root> and yields <root>/S3Drive/bin/Debug/net48.
            string output = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../S3Drive/bin",
                new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));
            Copy(output, Folder);
            string config = Path.Combine(Folder, "S3Drive.exe.config");
            string text = File.ReadAllText(config).Replace("\"127.0.0.1\"", "\"" + Address + "\"");
            text = Regex.Replace(text, "key=\"DomainController\" value=\"[^\"]*\"", "key=\"DomainController\" value=\"" + domainController + "\"");
            text = text.Replace("key=\"NetFlags\" value=\"Announce\"", "key=\"NetFlags\" value=\"" + netFlags + "\"");
            if (account != null)
                text = Regex.Replace(text, "key=\"Logon.user\" value=\"[^\"]*\"", account);
            File.WriteAllText(config, text);

            process = Process.Start(new ProcessStartInfo("mono", "S3Drive.exe")
            {
                WorkingDirectory = Folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true
            });
            for (int i = 0; i < 100; i++)
            {
                // Up to 100 tries 200 ms apart, about 20 seconds; the connection is closed at once
                // and only proves the port is open.
                try { using (new TcpClient(Address, 139)) return; }
                catch (SocketException) { System.Threading.Thread.Sleep(200); }
            }
            throw new Exception("S3Drive did not start");
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public string Local(string path) { return Path.Combine(Folder, "c:", path); }

        // smbclient over the NetBIOS session service; returns exit code and output
        public int SmbClient(string share, string user, string commands, out string output)
        {
            // commands goes inside double quotes, so it must not contain one; a null user gives
            // -N, otherwise user is name%password.
            var info = new ProcessStartInfo("smbclient", "//S3DRIVE/" + share + " -p 139 -I " + Address
                + " -m NT1 --option=\"client min protocol=NT1\" --option=\"client ntlmv2 auth=no\" "
                + (user == null ? "-N" : "-U " + user) + " -c \"" + commands + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            using (Process p = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read, so
                // neither pipe can fill and stall the client.
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output += err.Result;
                return p.ExitCode;
            }
        }

        // ends the program as a user does (Enter): it must stop by itself
        public void Dispose()
        {
            process.StandardInput.WriteLine();
            bool stopped = process.WaitForExit(20000);
            if (!stopped)
                process.Kill();
            // The folder is deleted before the assertion, so a program that had to be killed still
            // leaves nothing behind.
            Directory.Delete(Folder, true);
            Assert.True(stopped, "S3Drive did not stop");
        }
    }
}
