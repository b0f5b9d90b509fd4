/*
 * Serves a directory tree on the local disk through the IFilesystem interface, so callers address
 * entries by paths relative to a share root and get integer status codes instead of exceptions.
 * The constructor fixes that root in FPath. Each method that takes a path string appends it to
 * FPath, converts it with Local and rejects it through IsInsideShare unless it resolves under the
 * root. Create hands out MyFileContext objects carrying the full local path and the open
 * FileStream (null for directories); Read, Write, Lock, Unlock, Flush, SetAttributes and
 * GetAttributes work on that stream or path, and Close releases it. Most methods catch System.IO
 * exceptions, trace them and map them to numeric codes.
 */
using System;
using System.Collections.Generic;
using Bramero.Interfaces;

namespace Bramero.Filesystem
{
    /// <summary>
    /// Pairs the base FileContext name and directory flag with the stream opened by DummyFS.Create;
    /// every DummyFS method that receives a FileContext casts it to this type, so a context of any
    /// other type fails with InvalidCastException.
    /// </summary>
    public class MyFileContext: FileContext
    {
        /// <summary>
        /// Create leaves this null for directories, and Read, Write, Lock and Unlock answer 6 when
        /// it is null.
        /// </summary>
        internal System.IO.FileStream FS = null;
        /// <summary>
        /// Internal, so only code in this assembly builds contexts; Name holds the full local path,
        /// not the share-relative one.
        /// </summary>
        internal MyFileContext(string Name, bool IsDirectory, System.IO.FileStream _FS)
            : base(Name, IsDirectory)
        {
            FS = _FS;
        }
    }

    /// <summary>
    /// Apart from FPath it keeps no state; open files live in the contexts handed back to callers,
    /// so one instance serves any number of open handles.
    /// </summary>
    public class DummyFS : Interfaces.IFilesystem
    {
        private const UInt16 Invalid = 0xffff;
        private const int NoError = 0;
        private const int InvalidParameter = 87;
        /// <summary>
        /// Share root that every relative path is appended to directly, so callers' paths start
        /// with a backslash: "\a.txt" gives c:\temp\a.txt, while "a.txt" would give c:\tempa.txt,
        /// which IsInsideShare rejects.
        /// </summary>
        private string FPath;

        #region constructor
        /// <summary>
        /// Without a share name the root is c:\temp.
        /// </summary>
        public DummyFS()
        {
            FPath = "c:\\temp";
        }

        public DummyFS(string ShareName)
        {
            // Share names match case-insensitively, so "ALL" and "all" both map to c:\, and any
            // unknown name falls back to c:\temp; a null ShareName throws on ToLower.
            switch (ShareName.ToLower())
            {
                case "all":
                    FPath = "c:\\";
                    break;
                case "test":
                    FPath = "c:\\test";
                    break;
                default:
                    FPath = "c:\\temp";
                    break;
            }
        } 
        #endregion

        #region IFilesystem-Members

        #region public int ReadDirectory(object UserContext, FileContext FileObject)
        /// <summary>
        /// Fills the context's Items with ".", "..", then every subdirectory and then every file of
        /// f.Name, each described by GetAttributes. The return value is the code from the last
        /// entry's lookup, or NoError for an empty directory; earlier failures are only traced.
        /// </summary>
        public int ReadDirectory(object UserContext, FileContext FileObject)
        {
            int Result = NoError;
            MyFileContext f = (MyFileContext)FileObject;
            // Only a directory context can be listed; a file context gets 6.
            if (f.IsDirectory == false)
            {
                System.Diagnostics.Debug.WriteLine("Warnung->Handle verweißt nicht auf ein Verzeichnis");
                return 6;//Error-ID für ein nicht gültiges Handle
            }
            // f.Name is the full local path stored by Create, so it is not rechecked against the
            // share here; a directory removed since it was opened returns 3.
            if (!System.IO.Directory.Exists(f.Name))
                return 3; //Pfad wurde nicht gefunden Fehler-ID 3

            // Listing the same context again clears and rebuilds the list rather than appending to
            // it.
            if (f.Items == null)
                f.Items = new List<Interfaces.DirData>();
            else
            {
                System.Diagnostics.Debug.WriteLine("Warnung->Verzeichnisliste war schon gefüllt, Cache einsetzen.");
                f.Items.Clear();
            }

            // The two pseudo entries carry only a name and the Directory attribute, no times or
            // size.
            f.Items.Add(new Interfaces.DirData(".", System.IO.FileAttributes.Directory));
            f.Items.Add(new Interfaces.DirData("..", System.IO.FileAttributes.Directory));
            Interfaces.DirData Item = null;
            string[] AllDirs = System.IO.Directory.GetDirectories(f.Name);
            for (int i = 0; i < AllDirs.Length; i++)
            {
                string p = AllDirs[i];
                // Stripping FPath.Length characters turns the full path back into a share-relative
                // one that GetAttributes prefixes again: with FPath c:\temp, "c:\temp\docs\old"
                // becomes "\docs\old". This relies on f.Name starting with the share root, as
                // Create builds it.
                Result = GetAttributes(UserContext, p.Substring(FPath.Length), out Item, Interfaces.SearchFlag.Directory);
                if (Result != NoError)
                    System.Diagnostics.Trace.WriteLine("Warning->Fehler: " + Result + " beim Lesen der Verzeichniseintrages: " + p);
                // The entry is added even when the lookup failed, and is then the blank DirData
                // that GetAttributes created before returning.
                f.Items.Add(Item);
            }
            string[] AllFiles = System.IO.Directory.GetFiles(f.Name);
            for (int i = 0; i < AllFiles.Length; i++)
            {
                string p = AllFiles[i];
                // Files are looked up with SearchFlag.File, so a name that became a directory
                // between listing and lookup yields 2 instead of data.
                Result = GetAttributes(UserContext, p.Substring(FPath.Length), out Item, Interfaces.SearchFlag.File);
                if (Result != NoError)
                    System.Diagnostics.Trace.WriteLine("Warning->Fehler: " + Result + " beim Lesen des Dateieintrages: " + p);
                f.Items.Add(Item);
            }
            return Result;
        } 
        #endregion
        #region public int DeleteDirectory(object UserContext, string Path)
        /// <summary>
        /// Removes one empty directory below the share; the empty path, which names the share root
        /// itself, is refused with 5 before any disk access.
        /// </summary>
        public int DeleteDirectory(object UserContext, string Path)
        {
            if (Path == "")
                return 5; //kein Löschen erlaubt Fehlercode 5
            // The containment check comes first, so a path outside the share gets the same 3 as a
            // missing one.
            if (!IsInsideShare(Local(FPath + Path)))
                return 3; //Pfad wurde nicht gefunden Fehler-ID 3
            if (!System.IO.Directory.Exists(Local(FPath + Path)))
                return 3; //Pfad wurde nicht gefunden Fehler-ID 3
            // Checked before deleting, so a read-only directory is always reported as 5, whatever
            // Directory.Delete would do with it.
            if ((new System.IO.DirectoryInfo(Local(FPath + Path)).Attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                    return 5; //kein Löschen erlaubt Fehlercode 5
            try
            {
                // recursive is false, so a directory that still has entries throws IOException,
                // which becomes 145 below; contents are never removed here.
                System.IO.Directory.Delete(Local(FPath + Path),false);
            }
            catch (System.UnauthorizedAccessException e)
            {
                System.Diagnostics.Trace.WriteLine("Warning->Fehler bei Löschen des Verzeichnisses '" + Path + "', es eine Exeption aufgetreten: " + e.Message);
                return 5; //kein Löschen erlaubt Fehlercode 5
            }
            catch (System.IO.IOException e) //wird geworfen wenn noch Dateien und Verzeichnisse im Ordner enthalten sind.
            {
                System.Diagnostics.Trace.WriteLine("Warning->Fehler bei Löschen des Verzeichnisses '" + Path + "', es eine Exeption aufgetreten: " + e.Message);
                return 145; //Ordner nicht Leer, Fehlercode 145 (0x91)
            }
            return NoError; //alles klar
        } 
        #endregion

        #region public int CreateDirectory(object UserContext, string Path, System.IO.FileAttributes Attributes)
        /// <summary>
        /// Creates a directory below the share and optionally applies attributes; returns 80 if a
        /// file or directory already has that name. Exceptions from creating it or setting
        /// attributes are not caught and reach the caller.
        /// </summary>
        public int CreateDirectory(object UserContext, string Path, System.IO.FileAttributes Attributes)
        {
            // A path without any backslash, such as "new", would not form a child path when
            // appended to FPath (c:\tempnew), so it is refused up front.
            if (Path.IndexOf("\\") == -1) //Pfad muss einen Backslash enthalten
                return 3; //Pfad wurde nicht gefunden Fehler-ID 3
            if (!IsInsideShare(Local(FPath + Path)))
                return 3; //Pfad wurde nicht gefunden Fehler-ID 3
            if (System.IO.Directory.Exists(Local(FPath + Path)) || System.IO.File.Exists(Local(FPath + Path)))
                return 80; //Datei/Ordner existiert bereits, Fehler-ID 80
            // Directory.CreateDirectory also creates missing parents, so "\a\b" succeeds even when
            // \a does not exist yet.
            System.IO.Directory.CreateDirectory(Local(FPath + Path));
            // Attributes are written only when they differ from Normal, so passing Normal keeps
            // whatever the new directory got by default.
            if (Attributes != System.IO.FileAttributes.Normal)
            {
                System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(Local(FPath + Path));
                d.Attributes = Attributes;
            }
            return NoError; //no Errors
        } 
        #endregion

        #region public int FSInfo(object UserContext, out Interfaces.fsattr data)
        /// <summary>
        /// Reports fixed geometry, 1000 sectors of one unit, under the name DummyFS, while free and
        /// total bytes come from the real drive holding the share.
        /// </summary>
        public int FSInfo(object UserContext, out Interfaces.fsattr data)
        {
            data = new Interfaces.fsattr();
            data.FSName = "DummyFS";
            data.SectorUnit = 1;
            data.Sectors = 1000;
            // On Windows the drive is named by the first two characters of FPath, "c:" for
            // c:\temp; elsewhere DriveInfo gets the full local path of the root. DriveInfo errors
            // are not caught.
            System.IO.DriveInfo d = new System.IO.DriveInfo(System.IO.Path.DirectorySeparatorChar == '\\' ? FPath.Substring(0, 2) : System.IO.Path.GetFullPath(Local(FPath)));
            data.FreeBytes = d.TotalFreeSpace;
            data.TotalBytes = d.TotalSize;
            return NoError;
        } 
        #endregion

        /// <summary>
        /// Takes the function code from the first four bytes of Input, so Input needs at least four
        /// bytes; the code is only traced, Output is left untouched and the fixed status 0x00020001
        /// is returned for every function.
        /// </summary>
        public int Ioctl(object UserContext, byte[] Input, ref byte[] Output)
        {
            int function = BitConverter.ToInt32(Input, 0);
            System.Diagnostics.Trace.WriteLine("Warning->Die Funktion IOCTL ist noch nicht implementiert, aufgerufene Funktion: 0x" + function.ToString("X8"));
            return 0x00020001;
        }

        #region public int Close(object UserContext, FileContext FileObject, DateTime LastWriteTime)
        /// <summary>
        /// Closes the stream, if any, before setting LastWriteTime, so data written out while
        /// closing cannot move the write time after it has been set. A failure to set the time is
        /// traced but the method still returns NoError.
        /// </summary>
        public int Close(object UserContext, FileContext FileObject, DateTime LastWriteTime)
        {
            MyFileContext f = (MyFileContext)FileObject;
            if (f.FS != null)
                f.FS.Close();
            try
            {
                // The stored full path is used directly, so directory contexts, which have no
                // stream, still get their time set.
                if (f.IsDirectory)
                    System.IO.Directory.SetLastWriteTime(f.Name, LastWriteTime);
                else
                    System.IO.File.SetLastWriteTime(f.Name, LastWriteTime);

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Warning->Beim Setzen der LastWriteTime für '" + f.Name + "' ist in Close eine Exeption aufgetreten: " + e.Message);
            }
            return NoError;
        } 
        #endregion

        #region public int Close(object UserContext, FileContext FileObject)
        /// <summary>
        /// Releases only the stream and leaves timestamps as the system set them; a directory
        /// context has nothing to close and succeeds.
        /// </summary>
        public int Close(object UserContext, FileContext FileObject)
        {
            MyFileContext f = (MyFileContext)FileObject;
            if (f.FS != null)
                f.FS.Close();
            return NoError;
        } 
        #endregion

        /// <summary>
        /// Returns fixed identification strings; only Comment depends on the instance, naming the
        /// share root.
        /// </summary>
        public int GetService(out string Service, out string NativeFileSystem, out string Comment)
        {
            Service = "A:";
            NativeFileSystem = "FAT";
            Comment = "Dummy Implementierung für das Verzeichnis " + FPath;
            return NoError;
        }

        #region public int Create(object UserContext, string Name, Interfaces.SearchFlag Flags, System.IO.FileMode Mode, System.IO.FileAccess Access, System.IO.FileShare Share, out FileContext FileObject)
        /// <summary>
        /// Opens or creates a file, or opens a directory, at the share-relative Name and returns a
        /// context with the full local path and stream. Mode picks the branch; Flags matters only
        /// for Open and Truncate, where it decides whether files, directories or either are
        /// accepted. Any exception from opening is traced and reported as 2.
        /// </summary>
        public int Create(object UserContext, string Name, Interfaces.SearchFlag Flags, System.IO.FileMode Mode, System.IO.FileAccess Access, System.IO.FileShare Share, out FileContext FileObject)
        {
            // Assigned only right before each NoError return, so FileObject stays null on every
            // failure path.
            FileObject = null;
            string Pfad = Local(FPath + Name);
            if (!IsInsideShare(Pfad))
                return 2;
            try
            {
                switch (Mode)
                {
                    case System.IO.FileMode.CreateNew:
                        // Checking first returns 80 instead of letting File.Open throw, which the
                        // catch would turn into 2.
                        if (System.IO.File.Exists(Pfad))
                            return 80;
                        FileObject = new MyFileContext(Pfad, false, System.IO.File.Open(Pfad, Mode, Access, Share));
                        return NoError;
                    // Create and OpenOrCreate always yield a file context; Flags is ignored, and a
                    // directory with this name makes File.Open throw, giving 2.
                    case System.IO.FileMode.Create:
                    case System.IO.FileMode.OpenOrCreate:
                        FileObject = new MyFileContext(Pfad, false, System.IO.File.Open(Pfad, Mode, Access, Share));
                        return NoError;
                    case System.IO.FileMode.Open:
                    case System.IO.FileMode.Truncate:
                        switch (Flags)
                        {
                            // With Any a file wins over a directory of the same name; a directory
                            // context is returned without opening anything, even for Truncate.
                            case Interfaces.SearchFlag.Any:
                                if (System.IO.File.Exists(Pfad))
                                {
                                    FileObject = new MyFileContext(Pfad, false, System.IO.File.Open(Pfad, Mode, Access, Share));
                                    return NoError;
                                }
                                else if (System.IO.Directory.Exists(Pfad))
                                {
                                    FileObject = new MyFileContext(Pfad, true, null);
                                    return NoError;
                                }
                                else
                                    return 2;
                            case Interfaces.SearchFlag.File:
                                if (System.IO.File.Exists(Pfad))
                                {
                                    FileObject = new MyFileContext(Pfad, false, System.IO.File.Open(Pfad, Mode, Access, Share));
                                    return NoError;
                                }
                                return 2;
                            case Interfaces.SearchFlag.Directory:
                                if (System.IO.Directory.Exists(Pfad))
                                {
                                    FileObject = new MyFileContext(Pfad, true, null);
                                    return NoError;
                                }
                                // A missing directory gives 3, whereas a missing entry under the
                                // other flags gives 2.
                                return 3;
                            default:
                                return InvalidParameter;//Fehler
                        }
                    // Append and any other mode are refused with InvalidParameter.
                    default:
                        return InvalidParameter;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Warning->Exception beim Öffnen des FileStreams: " + e.Message);
                return 2;
            }
        } 
        #endregion

        #region public int Rename(object UserContext, string OldName, string NewName)
        /// <summary>
        /// Moves a file or directory to a new share-relative name; both names must lie inside the
        /// share, else 2. Existing targets are refused with -1073741771 before any move; a failed
        /// move becomes 3 for directories and 2 for files.
        /// </summary>
        public int Rename(object UserContext, string OldName, string NewName)
        {
            int Result = NoError;
            if (!IsInsideShare(Local(FPath + OldName)) || !IsInsideShare(Local(FPath + NewName)))
                return 2;
            // Whether OldName is a directory decides the branch; anything else is treated as a
            // file and must exist, else 2.
            if (System.IO.Directory.Exists(Local(FPath + OldName)))
            {       //Verzeichnis
                if (System.IO.Directory.Exists(Local(FPath + NewName)))
                    return -1073741771; //objekt existiert bereits
                if (System.IO.File.Exists(Local(FPath + NewName)))
                    return -1073741771; //objekt existiert bereits
                try
                {
                    System.IO.Directory.Move(Local(FPath + OldName), Local(FPath + NewName));
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Rename von Verzeichnissen: " + e.Message);
                    Result = 3;
                }
            }
            else
            {      //Datei
                if (System.IO.File.Exists(Local(FPath + OldName)) == false)
                    return 2;
                // Only an existing file at the target is checked here; a directory there is left
                // to File.Move, whose exception becomes 2.
                if (System.IO.File.Exists(Local(FPath + NewName)))
                    return -1073741771; //objekt Existiert schon FehlerCode -1073741771 oder 0xc0000035
                try
                {
                    System.IO.File.Move(Local(FPath + OldName), Local(FPath + NewName));
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Rename von Datei: " + e.Message);
                    Result = 2;
                }
            }
            return Result;
        } 
        #endregion

        #region public int Delete(object UserContext, string FileName)
        /// <summary>
        /// Deletes a single file; File.Exists is false for a directory, so naming one returns 2.
        /// </summary>
        public int Delete(object UserContext, string FileName)
        {
            int Result = NoError;
            string Path = Local(FPath + FileName);
            if (!IsInsideShare(Path))
                return 2;
            System.Diagnostics.Debug.WriteLine("Info->Datei '" + FileName + "' wird als '" + Path + "' von der Platte gelöscht.");
            try
            {
                if (System.IO.File.Exists(Path) == false)
                    return 2;
                System.IO.File.Delete(Path);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Read: " + e.Message);
                Result = 2;
            }
            return Result;
        } 
        #endregion

        #region public int Flush(object UserContext, FileContext FileObject)
        /// <summary>
        /// A directory context or one without a stream succeeds without doing anything; otherwise
        /// buffered stream data is written out, and a failure becomes 29.
        /// </summary>
        public int Flush(object UserContext, FileContext FileObject)
        {
            MyFileContext f = (MyFileContext)FileObject;
            if ((f.IsDirectory) || (f.FS == null))
                return NoError;
            #region try...catch
            try
            {
                f.FS.Flush();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Flush: " + e.Message);
                return 29;
            }
            #endregion
            return NoError;
        } 
        #endregion

        #region public int ShutDown()
        /// <summary>
        /// Nothing is held at instance level, so there is nothing to release.
        /// </summary>
        public int ShutDown()
        {
            return NoError;
        }
        #endregion

        #region public int Write(object UserContext, FileContext FileObject, long Offset, ref int Count, ref byte[] Buffer, int Start)
        /// <summary>
        /// Writes Count bytes from Buffer, starting at index Start, into the file at byte Offset.
        /// On success Count keeps the requested value as the number written; every failure sets it
        /// to 0. A directory context or one without a stream gets 6.
        /// </summary>
        public int Write(object UserContext, FileContext FileObject, long Offset, ref int Count, ref byte[] Buffer, int Start)
        {
            int Result = NoError;
            MyFileContext f = (MyFileContext)FileObject;
            long actualPosition;
            System.IO.BinaryWriter bw;
            if ((!f.IsDirectory) && (f.FS != null))
            {
                // The stream must allow writing and seeking, which follows from the FileAccess
                // given to Create; a read-only open is refused with InvalidParameter.
                if ((f.FS.CanWrite == false) || (f.FS.CanSeek == false))
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Das der Datei kann nicht geschrieben werden.");
                    Count = 0;
                    return InvalidParameter;
                }
                // Requests above 0x0FFFFFFF (268,435,455) bytes are refused before the stream is
                // touched.
                if (Count > 0x0FFFFFFF)
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Anzahl der zu schreibenen Bytes ist zu groß.");
                    Count = 0;
                    return InvalidParameter;
                }
                #region try...catch
                try
                {
                    // Each call seeks from the start of the file, so the position left by earlier
                    // calls does not matter; landing anywhere but Offset returns 0x84.
                    actualPosition = f.FS.Seek(Offset, System.IO.SeekOrigin.Begin);
                    if (actualPosition != Offset)
                    {
                        System.Diagnostics.Debug.WriteLine("Warnung->Von der angegebenen Position kann nicht geschrieben werden.");
                        Count = 0;
                        return 0x84;
                    }
                    // The writer is not disposed, since disposing a BinaryWriter closes the stream
                    // it wraps, which the context still needs.
                    bw = new System.IO.BinaryWriter(f.FS);
                    bw.Write(Buffer, Start, Count);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Write: " + e.Message);
                    Count = 0;
                    // Exceptions, such as Start plus Count running past Buffer or a range locked
                    // through another handle, become 29.
                    Result = 29;
                }
                #endregion
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Warnung->Aus einem Verzeichnis kann nicht gelesen werden");
                Count = 0;
                return 6;
            }
            return Result;
        } 
        #endregion

        #region public int Lock(object UserContext, FileContext FileObject, long Offset, long Count)
        /// <summary>
        /// Locks Count bytes at Offset through FileStream.Lock; Count must be at least 1 and Offset
        /// not negative, else InvalidParameter. A directory context or one without a stream gets 6,
        /// and a lock the system refuses, such as one overlapping an existing lock, becomes 33.
        /// </summary>
        public int Lock(object UserContext, FileContext FileObject, long Offset, long Count)
        {
            int Result = NoError;
            MyFileContext f = (MyFileContext)FileObject;
            if ((!f.IsDirectory) && (f.FS != null))
            {
                if (!(Count >= 1))
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Anzahl der zu lesenden Bytes ist zu groß.");
                    return InvalidParameter;
                }
                if (Offset > long.MaxValue || Offset < 0)
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Anzahl der zu lesenden Bytes ist zu groß.");
                    return InvalidParameter;
                }
                #region try...catch
                try
                {
                    f.FS.Lock(Offset, Count);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Lock/Unlock: " + e.Message);
                    return 33;
                }
                #endregion
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Warnung->Aus einem Verzeichnis kann nicht gelesen werden");
                return 6;
            }
            return Result;
        } 
        #endregion

        #region public int Unlock(object UserContext, FileContext FileObject, long Offset, long Count)
        /// <summary>
        /// Same checks and codes as Lock, but releases the range with FileStream.Unlock, which
        /// throws, giving 33, unless that exact range was locked on this stream before.
        /// </summary>
        public int Unlock(object UserContext, FileContext FileObject, long Offset, long Count)
        {
            MyFileContext f = (MyFileContext)FileObject;
            if ((!f.IsDirectory) && (f.FS != null))
            {
                if (!(Count >= 1))
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Anzahl der zu lesenden Bytes ist zu groß.");
                    return InvalidParameter;
                }
                if (Offset > long.MaxValue || Offset < 0)
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Anzahl der zu lesenden Bytes ist zu groß.");
                    return InvalidParameter;
                }
                #region try...catch
                try
                {
                    f.FS.Unlock(Offset, Count);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Lock/Unlock: " + e.Message);
                    return 33;
                }
                #endregion
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Warnung->Aus einem Verzeichnis kann nicht gelesen werden");
                return 6;
            }
            return NoError;
        } 
        #endregion

        #region public int Read(object UserContext, FileContext FileObject, long Offset, ref int Count, ref byte[] Buffer, int Start)
        /// <summary>
        /// Reads up to Count bytes from byte Offset into Buffer at index Start and replaces Count
        /// with the number actually read; preconditions and failure codes match Write, except that
        /// the stream must be readable and an exception gives 30.
        /// </summary>
        public int Read(object UserContext, FileContext FileObject, long Offset, ref int Count, ref byte[] Buffer, int Start)
        {
            int Result = NoError;
            MyFileContext f = (MyFileContext)FileObject;
            long actualPosition;
            System.IO.BinaryReader br;
            if ((!f.IsDirectory) && (f.FS != null))
            {
                if ((f.FS.CanRead == false) || (f.FS.CanSeek == false))
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Das der Datei kann nicht gelesen werden.");
                    Count = 0;
                    return InvalidParameter;
                }
                if (Count > 0x0FFFFFFF)
                {
                    System.Diagnostics.Debug.WriteLine("Warnung->Anzahl der zu lesenden Bytes ist zu groß.");
                    Count = 0;
                    return InvalidParameter;
                }
                #region try...catch
                try
                {
                    actualPosition = f.FS.Seek(Offset, System.IO.SeekOrigin.Begin);
                    if (actualPosition != Offset)
                    {
                        System.Diagnostics.Debug.WriteLine("Warnung->Von der angegebenen Position kann nicht gelesen werden.");
                        Count = 0;
                        return 0x84;
                    }
                    // Left undisposed for the same reason as the writer in Write: disposing it
                    // would close f.FS.
                    br = new System.IO.BinaryReader(f.FS);
                    // The read may return fewer bytes than asked near the end of the file and 0 at
                    // or past it: with Offset 100 in a 120-byte file and Count 50, Count comes
                    // back as at most 20.
                    Count = br.Read(Buffer, Start, Count);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Warnung->Exception bei Read: " + e.Message);
                    Count = 0;
                    Result = 30;
                }
                #endregion
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Warnung->Aus einem Verzeichnis kann nicht gelesen werden");
                Count = 0;
                return 6;
            }
            return Result;
        } 
        #endregion

        #region public int SetAttributes(object UserContext, FileContext FileObject, Interfaces.DirData data, bool DeleteFlag)
        /// <summary>
        /// Applies only the fields of data that differ from their no-change markers: Attrib equal
        /// to (FileAttributes)(-1), a time equal to DirData.DateTimeFileStart, and Size equal to -1
        /// are skipped. For a file, DeleteFlag instead closes the stream and deletes the file,
        /// ignoring data. Every exception is traced and returned as 1.
        /// </summary>
        public int SetAttributes(object UserContext, FileContext FileObject, Interfaces.DirData data, bool DeleteFlag)
        {
            int Result = NoError;
            System.IO.FileInfo fi;
            System.IO.DirectoryInfo di;
            MyFileContext f = (MyFileContext)FileObject;
            try
            {
                if (f.IsDirectory)
                {
                    di = new System.IO.DirectoryInfo(f.Name);
                    if (data.Attrib != ((System.IO.FileAttributes)(-1)))
                        di.Attributes = data.Attrib | System.IO.FileAttributes.Directory;
                    if (data.CreationTime != Interfaces.DirData.DateTimeFileStart)
                        di.CreationTime = data.CreationTime;
                    if (data.LastAccessTime != Interfaces.DirData.DateTimeFileStart)
                        di.LastAccessTime = data.LastAccessTime;
                    if (data.LastWriteTime != Interfaces.DirData.DateTimeFileStart)
                        di.LastWriteTime = data.LastWriteTime;
                }
                else
                {
                    // DeleteFlag is only acted on for files; a directory context ignores it.
                    if (DeleteFlag)
                    {
                        // The file is still open through this stream, so it is closed before
                        // File.Delete.
                        if (f.FS != null)
                            f.FS.Close();
                        System.IO.File.Delete(f.Name);
                        return Result;
                    }
                    fi = new System.IO.FileInfo(f.Name);
                    if (data.Attrib != ((System.IO.FileAttributes)(-1)))
                        fi.Attributes = data.Attrib;
                    if (data.CreationTime != Interfaces.DirData.DateTimeFileStart)
                        fi.CreationTime = data.CreationTime;
                    if (data.LastAccessTime != Interfaces.DirData.DateTimeFileStart)
                        fi.LastAccessTime = data.LastAccessTime;
                    if (data.LastWriteTime != Interfaces.DirData.DateTimeFileStart)
                        fi.LastWriteTime = data.LastWriteTime;
                    // The new length goes through the context's open stream: SetLength truncates
                    // or extends the file, so Size 0 empties it.
                    if (data.Size != -1)
                    {
                        // Attribute and time changes above are already applied when this check
                        // refuses the size change.
                        if ((f.FS != null) && ((f.FS.CanWrite == false) || (f.FS.CanSeek == false)))
                        {
                            System.Diagnostics.Debug.WriteLine("Warnung->Das der Datei kann nicht geschrieben werden.");
                            return InvalidParameter;
                        }
                        f.FS.SetLength(data.Size);
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Warning->Exception beim Setzen der FileAttribute: " + e.Message);
                Result = 1;
            }
            return Result;
        } 
        #endregion

        #region public int GetAttributes(object UserContext, FileContext FileObject, out Interfaces.DirData data)
        /// <summary>
        /// Describes the entry behind a context from the disk by its full local path, not from the
        /// stream; directories report Size 0, and Name is only the last path component. Errors from
        /// FileInfo or DirectoryInfo are not caught here.
        /// </summary>
        public int GetAttributes(object UserContext, FileContext FileObject, out Interfaces.DirData data)
        {
            System.IO.FileInfo fi;
            MyFileContext f = (MyFileContext)FileObject;
            data = new Interfaces.DirData();
            if (f.IsDirectory)
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(f.Name);
                data.Attrib = di.Attributes;
                data.CreationTime = di.CreationTime;
                data.LastAccessTime = di.LastAccessTime;
                data.LastWriteTime = di.LastWriteTime;
                data.Size = 0;
                data.Name = di.Name;
                return NoError;
            }
            fi = new System.IO.FileInfo(f.Name);
            data.Attrib = fi.Attributes;
            data.CreationTime = fi.CreationTime;
            data.LastAccessTime = fi.LastAccessTime;
            data.LastWriteTime = fi.LastWriteTime;
            data.Size = fi.Length;
            data.Name = fi.Name;
            return NoError;
        } 
        #endregion

        #region public int GetAttributes(object UserContext, string PathName, out Interfaces.DirData data, Interfaces.SearchFlag SF)
        /// <summary>
        /// Looks up a share-relative path and fills data as the context overload does, with SF
        /// choosing files, directories or either. Misses give 3 for Directory and 2 otherwise; data
        /// is always a fresh DirData and stays blank on failure.
        /// </summary>
        public int GetAttributes(object UserContext, string PathName, out Interfaces.DirData data, Interfaces.SearchFlag SF)
        {
            string Path = Local(FPath + PathName);
            data = new Interfaces.DirData();
            if (!IsInsideShare(Path))
                return SF == Interfaces.SearchFlag.Directory ? 3 : 2;
            if (SF == Interfaces.SearchFlag.Any)
            {
                // Any tries a file first, then a directory.
                if (System.IO.File.Exists(Path))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(Path);
                    data.Attrib = fi.Attributes;
                    data.CreationTime = fi.CreationTime;
                    data.LastAccessTime = fi.LastAccessTime;
                    data.LastWriteTime = fi.LastWriteTime;
                    data.Size = fi.Length;
                    data.Name = fi.Name;
                    return NoError;
                }
                else if (System.IO.Directory.Exists(Path))
                {
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(Path);
                    data.Attrib = di.Attributes;
                    data.CreationTime = di.CreationTime;
                    data.LastAccessTime = di.LastAccessTime;
                    data.LastWriteTime = di.LastWriteTime;
                    data.Size = 0;
                    data.Name = di.Name;
                    return NoError;
                }
                else
                    return 2;
            }
            else if (SF == Interfaces.SearchFlag.File)
            {
                if (System.IO.File.Exists(Path) == false)
                    return 2;
                System.IO.FileInfo fi = new System.IO.FileInfo(Path);
                data.Attrib = fi.Attributes;
                data.CreationTime = fi.CreationTime;
                data.LastAccessTime = fi.LastAccessTime;
                data.LastWriteTime = fi.LastWriteTime;
                data.Size = fi.Length;
                data.Name = fi.Name;
                return NoError;
            }
            else if (SF == Interfaces.SearchFlag.Directory)
            {
                if (System.IO.Directory.Exists(Path) == false)
                    return 3;
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(Path);
                data.Attrib = di.Attributes;
                data.CreationTime = di.CreationTime;
                data.LastAccessTime = di.LastAccessTime;
                data.LastWriteTime = di.LastWriteTime;
                data.Size = 0;
                data.Name = di.Name;
                return NoError;
            }
            // Reached only for a SearchFlag other than Any, File or Directory.
            return 2;
        } 
        #endregion

        #endregion

        // Die Pfade sind Windows-Pfade (c:\test\a.txt); wo der Trenner '/' ist, wird daraus hier
        // die lokale Form (c:/test/a.txt, also der Ordner "c:" im Arbeitsverzeichnis des Programms).
        private static string Local(string WinPath)
        {
            return System.IO.Path.DirectorySeparatorChar == '\\' ? WinPath : WinPath.Replace('\\', '/');
        }

        /// <summary>
        /// Decides whether FullPath resolves under the share root. Both paths are made absolute,
        /// which collapses "..", and stripped of trailing separators before a case-insensitive
        /// compare: the root itself matches, otherwise the target must start with the root plus a
        /// separator, so c:\temp2\x is outside c:\temp. For the "all" share c:\ trims to "c:" and
        /// the prefix becomes "c:\". Any exception from an unusable path yields false.
        /// </summary>
        private bool IsInsideShare(string FullPath)
        {
            try
            {
                string Root = System.IO.Path.GetFullPath(Local(FPath)).TrimEnd('\\', '/');
                string Target = System.IO.Path.GetFullPath(FullPath).TrimEnd('\\', '/');
                return Target.Equals(Root, StringComparison.OrdinalIgnoreCase)
                    || Target.StartsWith(Root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    
}
