// STAND-IN for the third-party library Trinet.Networking (share enumeration of a server).
// Only what FilesystemTest calls. Enumerating a server's shares needs the server service's
// RPC interface, which is not part of this stand-in: GetShares returns an empty collection.
using System;
using System.Collections;
using System.IO;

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
        public static ShareCollection GetShares(string Server) {
            return new ShareCollection();
        }

        // UNC paths stay as they are, other paths become their full local form.
        public static string PathToUnc(string FileName) {
            if (FileName == null || FileName.StartsWith(@"\\"))
                return FileName;
            return System.IO.Path.GetFullPath(FileName);
        }
    }
}
