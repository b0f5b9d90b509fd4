// STAND-IN for the third-party library Trinet.Networking (share enumeration of a server).
// Only what FilesystemTest calls, done with the Windows calls NetShareEnum (netapi32) and
// WNetGetConnection (mpr): it needs Windows, as FilesystemTest itself does.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Trinet.Networking {
    [Flags]
    public enum ShareType {
        Disk = 0,
        Printer = 1,
        Device = 2,
        IPC = 3,
        Special = unchecked((int)0x80000000)
    }

    public class Share {
        readonly string server;
        readonly string netName;

        public Share(string Server, string NetName, string Path, ShareType Type) {
            server = Server;
            netName = NetName;
            this.Path = Path;
            ShareType = Type;
        }

        public ShareType ShareType { get; private set; }

        public string Path { get; private set; }

        public bool IsFileSystem {
            get { return (ShareType & ~ShareType.Special) == ShareType.Disk; }
        }

        public DirectoryInfo Root {
            get { return IsFileSystem ? new DirectoryInfo(ToString()) : null; }
        }

        public override string ToString() {
            return @"\\" + server + @"\" + netName;
        }
    }

    public class ShareCollection : CollectionBase {
        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_MORE_DATA = 234;
        const int MAX_PREFERRED_LENGTH = -1;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetShareEnum(string ServerName, int Level, out IntPtr Buffer, int PrefMaxLen,
            out int EntriesRead, out int TotalEntries, IntPtr ResumeHandle);

        [DllImport("netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetGetConnection(string LocalName, StringBuilder RemoteName, ref int Length);

        // SHARE_INFO_2; SHARE_INFO_1 is its first three fields
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ShareInfo2 {
            public string NetName;
            public int Type;
            public IntPtr Remark;
            public int Permissions, MaxUses, CurrentUses;
            public string Path;
            public IntPtr Password;
        }

        // The server's shares (level 2 with their paths, level 1 without where level 2 is refused); null when it cannot be reached.
        public static ShareCollection GetShares(string Server) {
            int Level = 2;
            IntPtr Buffer;
            int Read, Total;
            int Result = NetShareEnum(Server, Level, out Buffer, MAX_PREFERRED_LENGTH, out Read, out Total, IntPtr.Zero);
            if (Result == ERROR_ACCESS_DENIED) {
                Level = 1;
                Result = NetShareEnum(Server, Level, out Buffer, MAX_PREFERRED_LENGTH, out Read, out Total, IntPtr.Zero);
            }
            if (Result != 0 && Result != ERROR_MORE_DATA)
                return null;
            try {
                ShareCollection Shares = new ShareCollection();
                int Size = Level == 2 ? Marshal.SizeOf(typeof(ShareInfo2)) : 3 * IntPtr.Size;
                for (int i = 0; i < Read; i++) {
                    IntPtr Entry = new IntPtr(Buffer.ToInt64() + i * Size);
                    ShareInfo2 Info = Level == 2 ? Marshal.PtrToStructure<ShareInfo2>(Entry) : new ShareInfo2 {
                        NetName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(Entry)),
                        Type = Marshal.ReadInt32(Entry, IntPtr.Size),
                        Path = string.Empty
                    };
                    Shares.InnerList.Add(new Share(Server, Info.NetName, Info.Path, (ShareType)Info.Type));
                }
                return Shares;
            }
            finally {
                NetApiBufferFree(Buffer);
            }
        }

        // UNC paths stay as they are, a path on a mapped drive becomes \\server\share\rest, other paths their full local form.
        public static string PathToUnc(string FileName) {
            if (FileName == null || FileName.StartsWith(@"\\"))
                return FileName;
            string Full = System.IO.Path.GetFullPath(FileName);
            if (Full.Length < 2 || Full[1] != ':')
                return Full;
            int Length = 260;
            StringBuilder Remote = new StringBuilder(Length);
            int Result = WNetGetConnection(Full.Substring(0, 2), Remote, ref Length);
            if (Result == ERROR_MORE_DATA) {
                Remote = new StringBuilder(Length);
                Result = WNetGetConnection(Full.Substring(0, 2), Remote, ref Length);
            }
            return Result == 0 ? Remote.ToString().TrimEnd('\\') + Full.Substring(2) : Full;
        }
    }
}
