using System;
using System.Collections.Generic;
using System.IO;

namespace Bramero.Interfaces
{
    #region Filesystem
    /// <summary>
    /// Welche Art von Eintrag gesucht oder geöffnet wird.
    /// </summary>
    public enum SearchFlag
    {
        Any,
        File,
        Directory
    }

    /// <summary>
    /// Ein Verzeichniseintrag (Datei oder Verzeichnis) mit seinen Attributen.
    /// Attrib = -1, Size = -1 und Zeiten = DateTimeFileStart bedeuten bei SetAttributes "nicht ändern".
    /// </summary>
    public class DirData
    {
        public static readonly DateTime DateTimeFileStart = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string Name = "";
        public FileAttributes Attrib = (FileAttributes)(-1);
        public DateTime CreationTime = DateTimeFileStart;
        public DateTime LastAccessTime = DateTimeFileStart;
        public DateTime LastWriteTime = DateTimeFileStart;
        public long Size = -1;

        public DirData()
        {
        }

        public DirData(string Name, FileAttributes Attrib)
        {
            this.Name = Name;
            this.Attrib = Attrib;
            Size = 0;
        }
    }

    /// <summary>
    /// Ein geöffnetes Objekt (Datei oder Verzeichnis) eines Filesystems.
    /// </summary>
    public class FileContext
    {
        public readonly string Name;
        public readonly bool IsDirectory;
        public List<DirData> Items = null;

        public FileContext(string Name, bool IsDirectory)
        {
            this.Name = Name;
            this.IsDirectory = IsDirectory;
        }
    }

    /// <summary>
    /// Angaben eines Filesystems über seinen Platz.
    /// </summary>
    public class fsattr
    {
        public string FSName;
        public int SectorUnit;
        public int Sectors;
        public long FreeBytes;
        public long TotalBytes;
    }

    /// <summary>
    /// Ein Filesystem, das als Share angeboten wird. Alle Methoden liefern 0 oder einen Windows-Fehlercode.
    /// </summary>
    public interface IFilesystem
    {
        int Create(object UserContext, string Name, SearchFlag Flags, FileMode Mode, FileAccess Access, FileShare Share, out FileContext FileObject);
        int Close(object UserContext, FileContext FileObject);
        int Close(object UserContext, FileContext FileObject, DateTime LastWriteTime);
        int Read(object UserContext, FileContext FileObject, long Offset, ref int Count, ref byte[] Buffer, int Start);
        int Write(object UserContext, FileContext FileObject, long Offset, ref int Count, ref byte[] Buffer, int Start);
        int Flush(object UserContext, FileContext FileObject);
        int Lock(object UserContext, FileContext FileObject, long Offset, long Count);
        int Unlock(object UserContext, FileContext FileObject, long Offset, long Count);
        int Delete(object UserContext, string FileName);
        int Rename(object UserContext, string OldName, string NewName);
        int CreateDirectory(object UserContext, string Path, FileAttributes Attributes);
        int DeleteDirectory(object UserContext, string Path);
        int ReadDirectory(object UserContext, FileContext FileObject);
        int GetAttributes(object UserContext, FileContext FileObject, out DirData data);
        int GetAttributes(object UserContext, string PathName, out DirData data, SearchFlag SF);
        int SetAttributes(object UserContext, FileContext FileObject, DirData data, bool DeleteFlag);
        int FSInfo(object UserContext, out fsattr data);
        int Ioctl(object UserContext, byte[] Input, ref byte[] Output);
        int GetService(out string Service, out string NativeFileSystem, out string Comment);
        int ShutDown();
    }
    #endregion

    #region SMB-Portal
    [Flags]
    public enum NetFlag
    {
        None = 0,
        /// <summary>Strings ohne Unicode (CIFS-Offset)</summary>
        CIFSOffset = 1,
        /// <summary>Server im Netz per Host Announcement anmelden</summary>
        Server = 2,
        /// <summary>Verbindungen von jedem Rechner annehmen</summary>
        Announce = 4
    }

    public interface ISMBPortal
    {
        void Start(string SName, ushort BSize, NetFlag NFlags, ushort WThreads, string domainController);
        void Stop(int KillWaitTime);
    }
    #endregion

    #region Authentication
    public enum AuthenticaionType
    {
        LanManHashedPwd,
        NTLMHashedPwd
    }

    /// <summary>
    /// Anmeldung eines Benutzers beim Session Setup.
    /// </summary>
    public interface IAuth
    {
        /// <summary>
        /// Prüft die Antworten des Clients (LM und NT, je 24 Byte, eine darf leer sein) auf die Challenge.
        /// </summary>
        bool Logon(string Domain, string UserName, byte[] Challenge, byte[] LMResponse, byte[] NTResponse);
    }
    #endregion
}
