/*
 * Probes a mapped network drive and the server behind it from a console program. Main lists the
 * server's shares and then sends two file-system control codes to a test file. It opens one file
 * through two streams, waits for change notifications, and then runs the drive, root, directory
 * and file checks in that order. Most results are reported through Debug.Assert, Debug.Fail and
 * Debug.WriteLine, which only run in builds with DEBUG defined. The Check methods return false
 * only when their starting condition fails. Several checks look for German or English wording in
 * exception messages, so their outcome depends on the system's UI language.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Security;

using Trinet.Networking;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace FilesystemTest {
    class Program {
        /// <summary>
        /// Runs the probes in a fixed order and ignores their return values. ChangeNotifyTest
        /// blocks until 30 seconds pass with no change, so the checks after it only start then.
        /// ParallelAccess and ChangeNotifyTest need the test directory to exist already, because
        /// CheckDirectory only deletes and recreates it afterwards.
        /// </summary>
        static void Main(string[] args) {
            string TalvotraDrive = "S3Drive";
            // The second argument is a path on a mapped drive letter, which TestShares turns into
            // its UNC form after listing the server's shares.
            TestShares(TalvotraDrive, @"u:\test1.txt");
            string Drive = "s:";
            string RootDir = "TestDirectory";

            // The control-code test runs on a file in the drive root, not inside the test
            // directory.
            DeviceIOTest(Drive + @"\test.txt");
            ParallelAccess(Drive + @"\" + RootDir + @"\SharedFile.txt");
            ChangeNotifyTest(Drive + @"\" + RootDir);
            
            CheckFilesystem(Drive);
            CheckRootDirectory(Drive);
            CheckDirectory(Drive + @"\" + RootDir);
            CheckFile(Drive + @"\" + RootDir);
        }

        /// <summary>
        /// Prints every share of the server with its type and path, plus up to five subdirectory
        /// names for each file-system share. An error while listing one share is printed and the
        /// loop moves on to the next share. The file name is checked only after the listing, so an
        /// empty name still lists all shares before the method returns false.
        /// </summary>
        private static bool TestShares(string Server, string FileName) {
            // Trim makes a name made only of spaces count as blank, the same as null or empty.
            if ((null == Server) || (0 == Server.Trim().Length)) {
                Debug.Fail("Server name not valid.");
                return false;
            }
            // A null collection is treated as an unreachable server and ends the method before any
            // output.
            ShareCollection sc = ShareCollection.GetShares(Server);
            if (null == sc) {
                Debug.Fail("Server cound not be found.");
                return false;
            }

            foreach (Share s in sc) {
                Console.WriteLine("{0}: {1} [{2}]", s.ShareType, s, s.Path);
                if (s.IsFileSystem) {
                    try {
                        DirectoryInfo Root = s.Root;
                        DirectoryInfo[] Directories = Root.GetDirectories();
                        // Both bounds are needed: the loop stops at the fifth entry or at the end
                        // of a shorter array.
                        for (int i = 0; i < Directories.Length && i < 5; i++) {
                            Console.WriteLine("\t{0} - {1}", i, Directories[i].FullName);
                        }
                        Console.WriteLine();
                    }
                    catch (Exception e) {
                        // A share whose root cannot be listed, for example for lack of rights, is
                        // reported here instead of ending the whole listing.
                        Console.WriteLine("\tError listing {0}:\n\t{1}\n",
                            s.ToString(), e.Message);
                    }
                }
            }
            if (null == FileName || 0 == FileName.Length) {
                Debug.Fail("No Filename was given.");
                return false;
            }
            // Prints the given path next to what ShareCollection.PathToUnc returns for it.
            Console.WriteLine("{0} = {1}", FileName, ShareCollection.PathToUnc(FileName));
            return true;
        }
        
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/fs/defining_an_sis_copy_file_fsctl.asp
        private static bool DeviceIOTest(string FileName) {
            // Creates an empty file when none exists, so the FileMode.Open below can succeed.
            // Close releases the stream File.Create returns; left open, its exclusive sharing
            // would make the next open fail.
            if (!File.Exists(FileName))
                File.Create(FileName).Close();

            // Opens the file read-only for the control calls, sharing read and write with other
            // handles, and fails rather than creates when the file is missing.
            SafeFileHandle FileHandle = DeviceIO.CreateFile(
                FileName, // pointer to name of the file
                FileAccess.Read,
                FileShare.ReadWrite,
                IntPtr.Zero, // pointer to security attributes
                FileMode.Open, // how to create
                0, // file attributes
                IntPtr.Zero); // handle to file with attributes to copy
            // When the open fails, no control code is sent and nothing needs closing.
            if (FileHandle.IsInvalid)
                return false;

            // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/fs/file_object_id_query.asp
            byte[] input = new byte[0];
            // output2 receives the reply of each call in turn, so after the second call it holds
            // only that call's reply.
            byte[] output2;
            // Sends the first control code with an empty input and room for up to 64 reply bytes.
            // SendDeviceIOCommand passes a length of 0 for the empty input.
            bool Result = SendDeviceIOCommand(FileHandle, 
                DeviceIO.EIOControlCode.FsctlCreateOrGetObjectId,
                ref input,
                out output2, 
                64);

            // Packs the long into the 8-byte input buffer with BitConverter, in the machine's byte
            // order.
            byte[] input2 = new byte[8];
            long status = 1800000;
            System.BitConverter.GetBytes(status).CopyTo(input2, 0);
            // Sends the second control code with the 8-byte input and room for up to 400 reply
            // bytes.
            Result = SendDeviceIOCommand(FileHandle,
                DeviceIO.EIOControlCode.FsctlSisCopyFile,
                ref input2,
                out output2,
                400);
            // Widens each reply byte to one char without any text decoding, so the string has
            // exactly output2.Length chars. When the call failed, output2 is empty and the string
            // is empty too.
            StringBuilder sb = new StringBuilder(output2.Length);
            for (int i = 0; i < output2.Length; i++)
                sb.Append((char)output2[i]);
            string S = sb.ToString();

            // Once the handle opened, the method returns true whatever the two control calls
            // returned.
            DeviceIO.CloseHandle(FileHandle);
            return true;
        }

        /// <summary>
        /// Pins the input and output arrays and passes their addresses to DeviceIO.DeviceIoControl.
        /// It then copies the first BytesReturned reply bytes into an Output of exactly that size.
        /// Output starts as an empty array, so the caller gets a non-null array even when the call
        /// fails, and in that case it stays empty.
        /// </summary>
        private static unsafe bool SendDeviceIOCommand(
            SafeFileHandle Handle,
            DeviceIO.EIOControlCode command,
            ref byte[] Input,
            out byte[] Output,
            int MaxOutputLength) {
            int BytesReturned = 0;
            Output = new byte[0];
                         
            // Taking &input[0] on an empty array throws, so an empty input is swapped for a 1-byte
            // buffer only to have an address to pin. The length passed below is still
            // Input.Length, so the call sees 0 bytes.
            byte[] input = Input;
            if (Input.Length == 0)
                input = new byte[1];
            byte[] output;
            // Same reason as for the input: a zero reply size still needs a non-empty array to
            // pin. The length passed stays MaxOutputLength, so the call sees 0.
            if (MaxOutputLength == 0)
                output = new byte[4];
            else
                output = new byte[MaxOutputLength];

            bool Result;
            // fixed keeps the garbage collector from moving either array while native code writes
            // through the pointers, and unpins them when the block ends.
            fixed (byte* p = &input[0], p2 = &output[0]) {
                Result = DeviceIO.DeviceIoControl(Handle, command,
                    new IntPtr(p), Input.Length,
                    new IntPtr(p2), MaxOutputLength,
                    ref BytesReturned, IntPtr.Zero);
            }
            if (!Result) {
                // The error code is read straight after the failed call, before any other call
                // could replace the thread's last error.
                int Error = Marshal.GetLastWin32Error();
                return false;
            }

            // Trims the reply to what was actually written. For example, with MaxOutputLength 64
            // and BytesReturned 16, Output gets output[0] to output[15] and the other 48 bytes are
            // dropped.
            Output = new byte[BytesReturned];
            for (int i = 0; i < BytesReturned; i++)
                Output[i] = output[i];

            return Result;
        }

        /// <summary>
        /// Opens the same file through two streams at once, writes 'A' through the first and reads
        /// one byte through the second. An IOException from opening, writing or reading is caught,
        /// both streams are closed, and the method returns true after a single pass of the loop.
        /// </summary>
        private static bool ParallelAccess(string FileName) {
            FileStream fs1 = null, fs2 = null;
            while (true) {
                try {
                    // OpenOrCreate creates the file when missing, but the folder must exist.
                    // FileShare.ReadWrite on both opens is what lets the second open succeed while
                    // the first is still held.
                    fs1 = File.Open(FileName, FileMode.OpenOrCreate,
                        FileAccess.Write, FileShare.ReadWrite);
                    fs2 = File.Open(FileName, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.ReadWrite);

                    fs1.WriteByte((byte)'A');
                    // Flush moves the byte out of fs1's buffer into the file; without it, fs2
                    // would not see the byte.
                    fs1.Flush();

                    // Both streams start at position 0, so fs2 reads the byte fs1 just wrote
                    // there, normally 'A'.
                    int value = fs2.ReadByte();
                }
                catch (IOException Ex) {
                    string Message = Ex.Message;
                }
                // A stream stays null when its open threw. For example, if the second open fails,
                // only fs1 is closed.
                if (fs1 != null)
                    fs1.Close();
                if (fs2 != null)
                    fs2.Close();
                return true;
            }
        }

        /// <summary>
        /// Blocks on the directory tree and prints each change it sees: the change type, the name
        /// and, for renames, the old name. It returns true the first time 30 seconds go by with no
        /// change, so a steady stream of changes keeps it running.
        /// </summary>
        private static bool ChangeNotifyTest(string DirName) {
            FileSystemWatcher watcher = new FileSystemWatcher(DirName);
            // Includes changes in subfolders, not just in the top directory.
            watcher.IncludeSubdirectories = true;
            // This filter covers names, attributes, all three timestamps, size and security, so
            // almost any change to an entry wakes the wait.
            watcher.NotifyFilter = NotifyFilters.FileName
                | NotifyFilters.DirectoryName
                | NotifyFilters.Attributes
                | NotifyFilters.LastWrite
                | NotifyFilters.LastAccess
                | NotifyFilters.CreationTime
                | NotifyFilters.Size
                | NotifyFilters.Security;
            while (true) {
                // WaitForChanged watches on its own for one call; the timeout is in milliseconds,
                // so 30000 is 30 seconds.
                WaitForChangedResult result = watcher.WaitForChanged(
                    WatcherChangeTypes.All, 30000);
                if (result.TimedOut)
                    return true;
                // Skips results that carry no change type, so only real changes are printed.
                if (result.ChangeType != 0) {
                    Console.WriteLine("Aktion: " + result.ChangeType);
                    Console.WriteLine("Datei:  " + result.Name);
                    // OldName is set only for renames, so this line prints only for those.
                    if (result.OldName != null)
                        Console.WriteLine("Oldname:" + result.OldName);
                }
            }
        }

        /// <summary>
        /// Requires the drive to be ready and of network type. It then checks the format name and
        /// how a volume label change behaves. It also checks the root path and the free-space
        /// figures before and after writing and deleting a 10,000-byte file. Other writes on the
        /// drive while this runs would change the space figures it compares.
        /// </summary>
        private static bool CheckFilesystem(string Drive) {
            DriveInfo di = new DriveInfo(Drive);
            if (!di.IsReady) {
                Debug.Fail("Drive is not ready.");
                return false;
            }

            DriveType dt = di.DriveType;
            // Every check below relies on the drive being a network drive, so a local drive ends
            // the method here.
            if (dt != DriveType.Network) {
                Debug.Fail("Is not a network drive.");
                return false;
            }
            // The format name must match this exact string; case and spelling count.
            Debug.Assert(di.DriveFormat == "Talvotra-FS", "FileFormat is not standard value Talvotra-FS.");
            Debug.WriteLine("Info->VolumeName is:" + di.VolumeLabel);
            try {
                // A label change is expected not to take effect. An IOException is only logged,
                // while an UnauthorizedAccessException is reported through Debug.Fail along with
                // its message.
                di.VolumeLabel = "TEST";
                Debug.Assert(di.VolumeLabel != "TEST", "Change of volume label is working, but not implemented.");
            }
            catch (IOException E) {
                Debug.WriteLine(E.Message);
            }
            catch (UnauthorizedAccessException ae) {
                Debug.Fail("Correct exception when setting the volume label, but not implemented yet.");
                Debug.WriteLine(ae.Message);
            }
            // For drive "s:" the root FullName must be "s:\", that is the drive plus one
            // backslash.
            Debug.Assert(di.RootDirectory.FullName == Drive + @"\", "Root directory is wrong.");

            // Takes three readings before the write. Available and total free space must match, so
            // no per-user quota is expected, and the total size must not be below the free space.
            long AvalSpaceBeforePut = di.AvailableFreeSpace;
            long SpaceBeforePut = di.TotalFreeSpace;
            long DiskSizeBefore = di.TotalSize;
            Debug.Assert(AvalSpaceBeforePut == SpaceBeforePut, "TotalFreeSpace does not match AvailableFreeSpace.");
            Debug.Assert(DiskSizeBefore >= AvalSpaceBeforePut, "FreeSpace is larger than Total space.");

            // 1000 copies of 10 digits give 10,000 characters. WriteAllText writes them as UTF-8
            // without a byte-order mark, so the file is 10,000 bytes.
            StringBuilder sb = new StringBuilder(10000);
            for (int i = 0; i < 1000; i++)
                sb.Append("0123456789");
            File.WriteAllText(Drive + @"\" + @"DriveSize.test", sb.ToString());

            // Writing must leave the total size alone and strictly lower both free-space figures.
            Debug.Assert(DiskSizeBefore == di.TotalSize, "DriveSize change by creating new files.");
            Debug.Assert(di.TotalFreeSpace < SpaceBeforePut, "TotalFreeSpace is not reduce even when space is used.");
            Debug.Assert(di.AvailableFreeSpace < AvalSpaceBeforePut, "AvailableFreeSpace is not reduce even when space is used.");
            // Logs the real drop when it is not exactly 10,000. For example, if TotalFreeSpace
            // goes from 1,000,000 to 987,712, the message reports 12288 bytes.
            Debug.WriteLineIf(di.TotalFreeSpace + 10000 != SpaceBeforePut, "Info->File increased by 10.000 results in " + (SpaceBeforePut - di.TotalFreeSpace) + " byte consume of TotalFreeSpace.");
            Debug.WriteLineIf(di.AvailableFreeSpace + 10000 != AvalSpaceBeforePut, "Info->File increased by 10.000 results in " + (AvalSpaceBeforePut - di.AvailableFreeSpace) + " byte consume of AvailavbleFreeSpace.");

            // After the delete, both free-space figures must return exactly to their values before
            // the write.
            File.Delete(Drive + @"\" + @"DriveSize.test");
            Debug.Assert(di.TotalFreeSpace == SpaceBeforePut, "Warning->" + (SpaceBeforePut - di.TotalFreeSpace) + " bytes less are release in TotalFreeSapce after deleting the test file.");
            Debug.Assert(di.AvailableFreeSpace == AvalSpaceBeforePut, "Warning->" + (AvalSpaceBeforePut - di.AvailableFreeSpace) + " bytes less are release in AvailableFreeSpace after deleting the test file.");

            return true;
        }

        /// <summary>
        /// Checks the directory for the given drive path: it must exist and carry the Directory
        /// attribute, must refuse deletion, and must allow its listings and access control to be
        /// read. The security it reads is then written back unchanged.
        /// </summary>
        private static bool CheckRootDirectory(string DriveLetter) {
            DirectoryInfo di = new System.IO.DirectoryInfo(DriveLetter);
            if (!di.Exists) {
                Debug.Fail("Root directory is not existing.");
                return false;
            }

            Debug.Assert((di.Attributes & FileAttributes.Directory) == FileAttributes.Directory,
                "Root directory is not marked as a directory.");
            Debug.WriteLine("Attributes of the root directory: " + di.Attributes.ToString());
            // Create on a directory that already exists does nothing, so this call must not throw.
            di.Create();
            try {
                // Deleting the root must throw an IOException whose message mentions access, in
                // German ("Zugriff") or English. Reaching the next line or any other exception
                // type is reported as a failure.
                di.Delete();
                Debug.Fail("Root directory must not be deleted.");
            }
            catch (IOException Ex) {
                int Error = Marshal.GetHRForException(Ex);
                Debug.Assert(Ex.Message.IndexOf("Zugriff") != -1 || Ex.Message.IndexOf("access") != -1,
                    "Correct exception, but wrong error message by deleting root directory.");
            } catch {
                Debug.Fail("Wrong exception by deleting root directory.");
            }
            
            DirectorySecurity dirsec = null;
            try {
                // Reading the access control must succeed. If it fails, a DirectorySecurity
                // holding only the owner section is built from the path, so the write-back below
                // still has something to set.
                dirsec = di.GetAccessControl();
            }
            catch {
                Debug.Fail("We got a expection by reading AccessControl");
            }
            if (dirsec == null)
                dirsec = new DirectorySecurity(di.FullName, AccessControlSections.Owner);

            // The listings only show that enumerating the root does not throw; their content is
            // not checked.
            DirectoryInfo[] Directories = di.GetDirectories();
            FileInfo[] Files = di.GetFiles();

            // Writes back the security read above, so this is a round trip that should change
            // nothing.
            di.SetAccessControl(dirsec);
            return true;
        }

        /// <summary>
        /// ORs one flag into the directory's current attributes. When OK is true, the result must
        /// be exactly the old value plus the flag, and the flag is then cleared again. When OK is
        /// false, the result must differ from that value, which means the flag did not stick, and
        /// nothing is undone.
        /// </summary>
        private static void CheckDirectoryAttributes(string DirName, FileAttributes Attrib, bool OK) {
            DirectoryInfo di = new System.IO.DirectoryInfo(DirName);
            FileAttributes InitAttrib = di.Attributes;
            di.Attributes |= Attrib;
            if (OK) {
                Debug.Assert((InitAttrib | Attrib) == di.Attributes, "Setting of " + Attrib.ToString() + " Flag failed.");
                // Builds a mask of 0xFFFF minus the flag, which only works because each flag is a
                // single bit. For example, ReadOnly is 1, giving 0xFFFE, so the AND clears
                // ReadOnly and keeps every other bit below 0x10000.
                di.Attributes &= (FileAttributes)((int)ushort.MaxValue - (int)Attrib);
            }
            else {
                Debug.Assert((InitAttrib | Attrib) != di.Attributes, "Setting of " + Attrib.ToString() + " was success, that not possible.");
            }
        }
        
        /// <summary>
        /// Deletes and recreates the test directory, then checks its attributes and timestamps.
        /// Next it checks how each listing, file or subfolder operation moves the directory's
        /// last-access and last-write times, then the error cases of create, delete and move, and
        /// finally deleting a folder that holds an open file. Before most operations both times are
        /// reset to tSet, so any value other than tSet afterwards shows that the operation touched
        /// that time.
        /// </summary>
        private static bool CheckDirectory(string DirName) {
            try {
                // A recursive delete removes whatever earlier probes or runs left there, so every
                // check starts from an empty folder.
                if (Directory.Exists(DirName))
                    Directory.Delete(DirName, true);
            }
            catch (Exception E) {
                Debug.Fail("Could not set standard environment: " + E.Message);
                return false;
            }
            Debug.Assert(!Directory.Exists(DirName), "Test directory exists already.");

            // tBefore is taken before the create, which bounds the creation time: it must be
            // strictly later and less than 30 seconds later.
            DateTime tBefore = DateTime.Now;
            Directory.CreateDirectory(DirName);
            DateTime tCreate = Directory.GetCreationTime(DirName);
            Debug.Assert(Directory.Exists(DirName), "Failed to create test directory.");
            DirectoryInfo di = new System.IO.DirectoryInfo(DirName);

            FileAttributes fatrib = di.Attributes;
            // A fresh directory must carry exactly the Directory attribute and nothing else.
            Debug.Assert(fatrib == FileAttributes.Directory, "New created directory do not have standard file attributes.");
            // Archive, Hidden, ReadOnly and System are expected to stick on a directory; the other
            // flags are expected to be refused.
            CheckDirectoryAttributes(DirName, FileAttributes.Archive, true);
            CheckDirectoryAttributes(DirName, FileAttributes.Compressed, false);
            CheckDirectoryAttributes(DirName, FileAttributes.Encrypted, false);
            CheckDirectoryAttributes(DirName, FileAttributes.Hidden, true);
            CheckDirectoryAttributes(DirName, FileAttributes.Normal, false);
            CheckDirectoryAttributes(DirName, FileAttributes.NotContentIndexed, false);
            CheckDirectoryAttributes(DirName, FileAttributes.Offline, false);
            CheckDirectoryAttributes(DirName, FileAttributes.ReadOnly, true);
            CheckDirectoryAttributes(DirName, FileAttributes.ReparsePoint, false);
            CheckDirectoryAttributes(DirName, FileAttributes.SparseFile, false);
            CheckDirectoryAttributes(DirName, FileAttributes.System, true);

            // Assigning Normal must not remove the Directory bit, so the attributes must read back
            // as Directory alone.
            di.Attributes = FileAttributes.Normal;
            Debug.Assert(di.Attributes == FileAttributes.Directory, "We can delete the Directory Attribute on a directory.");
            di = null;

            Debug.Assert(tCreate == Directory.GetCreationTime(DirName), "CreationTime has been changed later.");
            // The comparison is strict, so a creation time rounded down to or below tBefore fails
            // this check.
            Debug.Assert(tCreate > tBefore, "CreationTime was set in the past.");
            Debug.Assert(tCreate > tBefore && tCreate - tBefore < new TimeSpan(0, 0, 30), "CreationTime was set too far in the future: " + (tCreate - tBefore) + " Ticks.");
            // Only attributes have changed so far, so the creation, write and access times must
            // all still be equal.
            Debug.Assert(Directory.GetCreationTime(DirName) == Directory.GetLastWriteTime(DirName),
                "CreationTime and LastWriteTime are not the same, even we have not written to the folder.");
            Debug.Assert(Directory.GetLastAccessTime(DirName) == Directory.GetLastWriteTime(DirName),
                "LastAccessTime and LastWriteTime are not the same, even we have only changed attributes on the folder.");

            // The fixed timestamp includes milliseconds, so the read-backs below also check that
            // milliseconds are kept.
            DateTime tSet = new DateTime(2005, 11, 7, 10, 20, 30, 40);
            Directory.SetCreationTime(DirName, tSet);
            Debug.Assert(Directory.GetCreationTime(DirName) == tSet, "Setting of CreationTime was not successful.");
            Directory.SetLastWriteTime(DirName, tSet);
            Debug.Assert(Directory.GetLastWriteTime(DirName) == tSet, "Setting of LastWriteTime was not successful.");
            Directory.SetLastAccessTime(DirName, tSet);
            Debug.Assert(Directory.GetLastAccessTime(DirName) == tSet, "Setting of LastAccessTime was not successful.");

            // Listing files must move the directory's access time but not its write time. The
            // access time is then reset for the next step.
            Directory.GetFiles(DirName);
            Debug.Assert(Directory.GetLastAccessTime(DirName) != tSet,
                "Reading of file list didn't change LastAccessTime.");
            Debug.Assert(Directory.GetLastWriteTime(DirName) == tSet,
                "Reading of file list changed LastWriteTime.");
            Directory.SetLastAccessTime(DirName, tSet);

            Directory.GetDirectories(DirName);
            Debug.Assert(Directory.GetLastAccessTime(DirName) != tSet,
                "Reading of directory list didn't change LastAccessTime.");
            Debug.Assert(Directory.GetLastWriteTime(DirName) == tSet,
                "Reading of directory list changed LastWriteTime.");
            Directory.SetLastAccessTime(DirName, tSet);
            // Both times are reset before the next step, because the file write below is expected
            // to move both.
            Directory.SetLastWriteTime(DirName, tSet);

            // Creating a file inside the directory must change both of the directory's times.
            File.WriteAllText(DirName + @"\Test.test", "Das ist ein Text");
            Debug.Assert(Directory.GetLastAccessTime(DirName) != tSet,
                "Writing a file didn't change LastAccessTime.");
            Debug.Assert(Directory.GetLastWriteTime(DirName) != tSet,
                "Writing a file didn't change LastWriteTime.");
            Directory.SetLastAccessTime(DirName, tSet);
            Directory.SetLastWriteTime(DirName, tSet);

            // Reading a file inside must leave both of the directory's own times unchanged.
            File.ReadAllText(DirName + @"\Test.test");
            Debug.Assert(Directory.GetLastAccessTime(DirName) == tSet,
                "Reading a file did change LastAccessTime.");
            Debug.Assert(Directory.GetLastWriteTime(DirName) == tSet,
                "Reading a file did change LastWriteTime.");
            Directory.SetLastAccessTime(DirName, tSet);
            Directory.SetLastWriteTime(DirName, tSet);

            // Deleting the file must change both times, just as creating it did.
            File.Delete(DirName + @"\Test.test");
            Debug.Assert(Directory.GetLastAccessTime(DirName) != tSet,
                "Deleting a file didn't change LastAccessTime.");
            Debug.Assert(Directory.GetLastWriteTime(DirName) != tSet,
                "Deleting a file didn't change LastWriteTime.");
            Directory.SetLastAccessTime(DirName, tSet);
            Directory.SetLastWriteTime(DirName, tSet);

            // Creating and then deleting a subfolder must each change both of the parent's times.
            Directory.CreateDirectory(DirName + @"\TestDirectory2");
            Debug.Assert(Directory.GetLastAccessTime(DirName) != tSet,
                "Creating a sub directory didn't change LastAccessTime.");
            Debug.Assert(Directory.GetLastWriteTime(DirName) != tSet,
                "Creating a sub directory didn't change LastWriteTime.");
            Directory.SetLastAccessTime(DirName, tSet);
            Directory.SetLastWriteTime(DirName, tSet);

            Directory.Delete(DirName + @"\TestDirectory2");
            Debug.Assert(Directory.GetLastAccessTime(DirName) != tSet,
                "Deleting a sub directory didn't change LastAccessTime.");
            Debug.Assert(Directory.GetLastWriteTime(DirName) != tSet,
                "Deleting a sub directory didn't change LastWriteTime.");
            // CreateDirectory on a folder that already exists does nothing, so TestDirectory2
            // exists once after these two calls.
            Directory.CreateDirectory(DirName + @"\TestDirectory2");

            Directory.CreateDirectory(DirName + @"\TestDirectory2");
            File.WriteAllText(DirName + @"\Test.test", "Das ist ein Text");
            try {
                // A folder may not take the name of an existing file. The expected IOException
                // must carry the German wording for a name already in use.
                Directory.CreateDirectory(DirName + @"\Test.test");
                Debug.Fail("Creation of a directory with the name of a existing file must fail.");
            }
            catch (IOException Ex) {
                Debug.Assert(Ex.Message.IndexOf(@"da eine Datei oder ein Verzeichnis mit demselben") != -1,
                    "Correct exception, but wrong error message.");
            }
            catch {
                Debug.Fail("Failed with wrong exception.");
            }

            // Putting a file in TestDirectory2 makes it non-empty, so a delete without recursion
            // must fail with the German "not empty" message.
            File.WriteAllText(DirName + @"\TestDirectory2\Test.test", "Das ist ein Text");
            try {
                Directory.Delete(DirName + @"\TestDirectory2");
                Debug.Fail("Deleting a noempty directory must fail.");
            }
            catch (IOException Ex) {
                Debug.Assert(Ex.Message.IndexOf(@"Verzeichnis ist nicht leer") != -1,
                    "Correct exception, but wrong error message by deleting non-empty directory.");
            }
            catch {
                Debug.Fail("Deleting a non-empty directory fails with wrong exception.");
            }
            try {
                // With recursion turned on, the same delete must remove the folder together with
                // its file.
                Directory.Delete(DirName + @"\TestDirectory2", true);
            }
            catch {
                Debug.Fail("Deleting a non-empty directory with recurvis on must not fail.");
            }
            try {
                // TestDirectory2 was just removed, so this delete must throw
                // DirectoryNotFoundException; the empty catch accepts it.
                Directory.Delete(DirName + @"\TestDirectory2");
                Debug.Fail("Deleting a non-existing directory was successful.");
            }
            catch (DirectoryNotFoundException) {
            }
            catch {
                Debug.Fail("Failed with wrong exception.");
            }

            // Traced: TestDirectory2 becomes Moved1, then a new TestDirectory2 is made and Moved1
            // goes into it as Moved2. Then a new Moved1 is made, and moving it onto the existing
            // Moved2 must fail.
            Directory.CreateDirectory(DirName + @"\TestDirectory2");
            Directory.Move(DirName + @"\TestDirectory2", DirName + @"\Moved1");
            Directory.CreateDirectory(DirName + @"\TestDirectory2");
            Directory.Move(DirName + @"\Moved1", DirName + @"\TestDirectory2\Moved2");
            Directory.CreateDirectory(DirName + @"\Moved1");
            try {
                Directory.Move(DirName + @"\Moved1", DirName + @"\TestDirectory2\Moved2");
                Debug.Fail("Moving a directory to a existing directory was successful.");
            }
            catch (IOException Ex) {
                Debug.Assert(Ex.Message.IndexOf(@"Eine Datei kann nicht erstellt werden, wenn sie bereits ") != -1,
                    "Correct exception, but wrong error message.");
            }
            catch {
                Debug.Fail("Moving a directory to a existing one fails with wrong exception.");
            }
            try {
                // TestDirectory2\Moved1 was never created, so this move must throw
                // DirectoryNotFoundException.
                Directory.Move(DirName + @"\TestDirectory2\Moved1", DirName + @"\Moved1");
                Debug.Fail("Moving a non-existing directory was successful.");
            }
            catch (DirectoryNotFoundException) {
            }
            catch {
                Debug.Fail("Moving a non-existing directory failed with wrong exception.");
            }
            di = new DirectoryInfo(DirName + @"\Moved1");
            // Deleting a read-only folder must fail with an IOException whose message mentions
            // access.
            di.Attributes = FileAttributes.ReadOnly;

            try {
                Directory.Delete(DirName + @"\Moved1");
                Debug.Fail("Deleting a read-only directory must fail.");
            }
            catch (IOException Ex) {
                Debug.Assert(Ex.Message.IndexOf("Zugriff") != -1 || Ex.Message.IndexOf("access") != -1,
                    "Correct exception, but wrong error message by deleting a read only directory.");
            }
            catch {
                Debug.Fail("Deleting a read-only directory fails with wrong exception.");
            }
            // Assigning Hidden and System replaces ReadOnly, so this delete must now succeed.
            di.Attributes = FileAttributes.Hidden | FileAttributes.System;
            try {
                Directory.Delete(DirName + @"\Moved1");
            }
            catch {
                Debug.Fail("Deleting a system, hidden directory must not fail.");
            }
            // Create recreates Moved1 through the old DirectoryInfo. Two fresh objects for the
            // same path then show that deleting through one of them really removes the folder.
            di.Create();
            di = new DirectoryInfo(DirName + @"\Moved1");
            DirectoryInfo di2 = new DirectoryInfo(DirName + @"\Moved1");
            try {
                // Deleting this directory
                di2.Delete();
                Debug.Assert(!Directory.Exists(DirName + @"\Moved1"), "Directory still exists");
            }
            catch (Exception E) {
                Debug.Fail("Deleting of directory must not fail directory fail, error: " + E.Message);
            }
            di = null;
            di2 = null;

            string FileName = DirName + @"\TestDirectory2\Test.test";
            // TestDirectory2 exists from the earlier move steps and Test.test does not, so
            // CreateNew succeeds. The stream stays open while the recursive delete below is
            // expected to fail with the German "file in use" message.
            FileStream fs1 = File.Open(FileName, FileMode.CreateNew);
            try {
                Directory.Delete(DirName + @"\TestDirectory2", true);
                Debug.Fail("Deleting of directory with open file was successful, but must fail.");
            }
            catch (Exception Ex) {
                Debug.Assert(Ex.Message.IndexOf(@"Der Prozess kann nicht auf die Datei") != -1,
                    "Correct exception, but wrong error message.");
            }
            catch {
                Debug.Fail("Deleting a directory with open file fails with wrong exception.");
            }
            // The stream is closed only after the delete attempt, so TestDirectory2 and its file
            // stay behind for CheckFile to remove.
            fs1.Close();

            // None of the steps above may have moved the directory's creation time away from tSet.
            Debug.Assert(Directory.GetCreationTime(DirName) == tSet, "CreationTime changed during operation.");

            return true;
        }

        /// <summary>
        /// Unlike the directory variant, this first resets the attributes to Normal, so the result
        /// must equal the flag alone. For Normal itself, Normal OR Normal is still Normal, so that
        /// case is expected to pass. The clearing mask works the same way, for example Hidden 2
        /// gives 0xFFFD.
        /// </summary>
        private static void CheckFileAttributes(string FileName, FileAttributes Attrib, bool OK) {
            FileInfo di = new System.IO.FileInfo(FileName);
            di.Attributes = FileAttributes.Normal;
            di.Attributes |= Attrib;
            if (OK) {
                Debug.Assert(Attrib == di.Attributes, "Setting of " + Attrib.ToString() + " Flag failed.");
                di.Attributes &= (FileAttributes)((int)ushort.MaxValue - (int)Attrib);
            }
            else {
                Debug.Assert(Attrib != di.Attributes, "Setting of " + Attrib.ToString() + " was success, but it should fail.");
            }
        }

        /// <summary>
        /// Recreates the empty test directory and runs file checks on File1 and File2. On File1 it
        /// checks attributes, timestamps and when reading, writing and closing streams move the
        /// last-access and last-write times. On File2 it checks each FileMode, the read/write rules
        /// of each FileAccess, and seek, length and gap behaviour.
        /// </summary>
        private static bool CheckFile(string DirName) {
            try {
                // The recursive delete also removes TestDirectory2 and the file that
                // CheckDirectory leaves behind.
                if (Directory.Exists(DirName))
                    Directory.Delete(DirName, true);
            }
            catch (Exception E) {
                Debug.Fail("Could not set standard environment: " + E.Message);
                return false;
            }
            Debug.Assert(!Directory.Exists(DirName), "Test directory exists already.");
            Directory.CreateDirectory(DirName);

            string Fn1 = DirName + @"\File1.test";
            string Fn2 = DirName + @"\File2.test";
            DateTime tBefore = DateTime.Now;
            File.WriteAllText(Fn1, "TEST INHALT");
            DateTime tCreate = File.GetCreationTime(Fn1);
            Debug.Assert(File.Exists(Fn1), "Failed to create test file1.");
            FileInfo di = new System.IO.FileInfo(Fn1);

            FileAttributes fatrib = di.Attributes;
            // A newly written file must carry exactly Archive.
            Debug.Assert(fatrib == FileAttributes.Archive, "New created file do not have standard file attributes.");
            CheckFileAttributes(Fn1, FileAttributes.Archive, true);
            CheckFileAttributes(Fn1, FileAttributes.Compressed, false);
            CheckFileAttributes(Fn1, FileAttributes.Encrypted, false);
            CheckFileAttributes(Fn1, FileAttributes.Hidden, true);
            // Normal is expected to stick on a file, while for a directory it is expected to be
            // refused.
            CheckFileAttributes(Fn1, FileAttributes.Normal, true);
            CheckFileAttributes(Fn1, FileAttributes.NotContentIndexed, false);
            CheckFileAttributes(Fn1, FileAttributes.Offline, false);
            CheckFileAttributes(Fn1, FileAttributes.ReadOnly, true);
            CheckFileAttributes(Fn1, FileAttributes.ReparsePoint, false);
            CheckFileAttributes(Fn1, FileAttributes.SparseFile, false);
            CheckFileAttributes(Fn1, FileAttributes.System, true);

            // Setting the Directory attribute on a file must not stick.
            di.Attributes = FileAttributes.Directory;
            Debug.Assert((di.Attributes & FileAttributes.Directory) != FileAttributes.Directory, "We can set the Directory Attribute on a file.");
            di = null;

            Debug.Assert(tCreate == File.GetCreationTime(Fn1), "CreationTime has been changed later.");
            Debug.Assert(tCreate > tBefore, "CreationTime was set in the past.");
            Debug.Assert(tCreate > tBefore && tCreate - tBefore < new TimeSpan(0, 0, 30), "CreationTime was set too far in the future: " + (tCreate - tBefore) + " Ticks.");
            // Nothing has written to the file since it was created, so the write time must equal
            // the creation time and the access time must equal the write time.
            Debug.Assert(File.GetLastWriteTime(Fn1) == File.GetCreationTime(Fn1),
                "CreationTime and LastWriteTime are not the same, even we have not written to the file: " + (File.GetLastWriteTime(Fn1) - File.GetCreationTime(Fn1)));
            Debug.Assert(File.GetLastAccessTime(Fn1) == File.GetLastWriteTime(Fn1),
                "LastAccessTime and LastWriteTime are not the same, even we have only changed attributes on the file.");

            DateTime tSet = new DateTime(2005, 11, 7, 10, 20, 30, 40);
            File.SetCreationTime(Fn1, tSet);
            Debug.Assert(File.GetCreationTime(Fn1) == tSet, "Setting of CreationTime was not successful.");
            File.SetLastWriteTime(Fn1, tSet);
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Setting of LastWriteTime was not successful.");
            File.SetLastAccessTime(Fn1, tSet);
            Debug.Assert(File.GetLastAccessTime(Fn1) == tSet, "Setting of LastAccessTime was not successful.");
            // Each step resets both times to tSet, so any later difference comes from that step
            // alone.
            File.SetLastWriteTime(Fn1, tSet);
            File.SetLastAccessTime(Fn1, tSet);

            // Listing the parent folder must not touch the file's own times.
            Directory.GetFiles(DirName);
            Debug.Assert(File.GetLastAccessTime(Fn1) == tSet, "Reading of directory content changes LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Reading of directory content changed LastWriteTime.");
            File.SetLastWriteTime(Fn1, tSet);
            File.SetLastAccessTime(Fn1, tSet);

            // Reading the whole content must move the access time but not the write time.
            string Text = File.ReadAllText(Fn1);
            Debug.Assert(File.GetLastAccessTime(Fn1) != tSet, "Reading a file did changen't LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Reading a file did change LastWriteTime.");
            File.SetLastWriteTime(Fn1, tSet);
            File.SetLastAccessTime(Fn1, tSet);

            // Opening for read and write and closing without any I/O must leave both times
            // unchanged.
            FileStream fs1 = File.Open(Fn1, FileMode.Open, FileAccess.ReadWrite);
            Debug.Assert(File.GetLastAccessTime(Fn1) == tSet, "Open a file stream for read/write did change LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Open a file stream for read/write did change LastWriteTime.");
            fs1.Close();
            fs1 = null;
            Debug.Assert(File.GetLastAccessTime(Fn1) == tSet, "Closing a file stream for read/write without access did change LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Closing a file stream for read/write without access did change LastWriteTime.");
            File.SetLastWriteTime(Fn1, tSet);
            File.SetLastAccessTime(Fn1, tSet);

            fs1 = File.Open(Fn1, FileMode.Open, FileAccess.ReadWrite);
            // A one-byte read must leave the times unchanged while the stream is open. The access
            // time is expected to change only when the stream closes.
            int c = fs1.ReadByte();
            Debug.Assert(File.GetLastAccessTime(Fn1) == tSet, "Reading a file stream for read/write did change LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Reading a file stream for read/write did change LastWriteTime.");
            fs1.Close();
            fs1 = null;
            Debug.Assert(File.GetLastAccessTime(Fn1) != tSet, "Closing a file stream for read/write with read access didn't change LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Closing a file stream for read/write with read access did change LastWriteTime.");
            File.SetLastWriteTime(Fn1, tSet);
            File.SetLastAccessTime(Fn1, tSet);

            fs1 = File.Open(Fn1, FileMode.Open, FileAccess.ReadWrite);
            // FileStream buffers this byte, so nothing reaches the file before Close. Both times
            // are expected to change only on close.
            fs1.WriteByte((byte)'A');
            Debug.Assert(File.GetLastAccessTime(Fn1) == tSet, "Writing a byte in a file stream did change LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) == tSet, "Writing a byte in a file stream did change LastWriteTime.");
            fs1.Close();
            fs1 = null;
            Debug.Assert(File.GetLastAccessTime(Fn1) != tSet, "Closing a file stream for read/write with write access didn't change LastAccessTime.");
            Debug.Assert(File.GetLastWriteTime(Fn1) != tSet, "Closing a file stream for read/write with write access didn't change LastWriteTime.");

            // http://windowssdk.msdn.microsoft.com/en-us/library/system.io.filemode.aspx

            // Truncate existing file only
            try {
                // File2 does not exist yet, so both Truncate and Open must throw
                // FileNotFoundException.
                fs1 = File.Open(Fn2, FileMode.Truncate);
                Debug.Fail("It must not be possible to truncate a non-existing file.");
                fs1.Close();
            }
            catch (FileNotFoundException) {
            }
            catch {
                Debug.Fail("Truncation a non-existing file fails with wrong exception.");
            }
            // Open existing file only
            try {
                fs1 = File.Open(Fn2, FileMode.Open);
                Debug.Fail("It must not be possible to open a non-existing file.");
                fs1.Close();
            }
            catch (FileNotFoundException) {
            }
            catch {
                Debug.Fail("Opening a non-existing file fails with wrong exception.");
            }
            // Create a new one or truncate the existing one
            fs1 = File.Open(Fn2, FileMode.Create);
            // File2 now exists and is empty, so the repeated Create below truncates it instead of
            // creating it.
            fs1.Close();
            // Truncate the existing file or create a new one
            fs1 = File.Open(Fn2, FileMode.Create);
            fs1.Close();
            // Open the existing file
            fs1 = File.Open(Fn2, FileMode.Open);
            fs1.Close();
            // Truncate the existing file
            fs1 = File.Open(Fn2, FileMode.Truncate);
            // File.Open with Truncate gives read and write access. A read on the now-empty file
            // returns -1 rather than throwing.
            try {
                c = fs1.ReadByte();
            }
            catch {
            }
            fs1.Close();
            // Open the existing file or create a new one
            fs1 = File.Open(Fn2, FileMode.Append);
            fs1.Close();
            // Create a new file
            try {
                // File2 exists here, so CreateNew must throw an IOException with the German
                // "already exists" wording.
                fs1 = File.Open(Fn2, FileMode.CreateNew);
                Debug.Fail("FileMode.CreateNew must fail on existing files.");
                fs1.Close();
            }
            catch (IOException E) {
                Debug.Assert(E.Message.IndexOf(@"ist bereits vorhanden") != -1,
                    "Correct exception, but wrong error message.");
            }
            catch {
                Debug.Fail("Failed with wrong exception.");
            }
            File.Delete(Fn2);
            // After the delete, CreateNew must succeed; the file is then deleted again so Append
            // below starts from nothing.
            fs1 = File.Open(Fn2, FileMode.CreateNew);
            fs1.Close();
            File.Delete(Fn2);
            // Open the existing file or create a new one
            fs1 = File.Open(Fn2, FileMode.Append);
            // File.Open with Append opens write-only, so ReadByte must throw NotSupportedException
            // with the German message for reads not supported.
            try {
                c = fs1.ReadByte();
            }
            catch (NotSupportedException E) {
                Debug.Assert(E.Message.IndexOf(@"Lesevorgänge werden vom ") != -1,
                    "Correct exception, but wrong error message.");
            }
            catch {
                Debug.Fail("Failed with wrong exception.");
            }
            // After this write and close, File2 holds the single byte 'A'.
            fs1.WriteByte((byte)'A');
            fs1.Close();

            // A read-only stream must reject writes with NotSupportedException. The read after
            // that still returns the 'A' at position 0.
            fs1 = File.Open(Fn2, FileMode.OpenOrCreate, FileAccess.Read);
            try {
                fs1.WriteByte((byte)'A');
            }
            catch (NotSupportedException E) {
                Debug.Assert(E.Message.IndexOf(@"Schreibvorgänge werden vom ") != -1,
                    "Correct exception, but wrong error message.");
            }
            catch {
                Debug.Fail("Failed with wrong exception.");
            }
            c = fs1.ReadByte();
            fs1.Close();

            // A write-only stream must reject reads. The write starts at position 0, so it
            // overwrites the 'A' and the file stays one byte long.
            fs1 = File.Open(Fn2, FileMode.OpenOrCreate, FileAccess.Write);
            try {
                c = fs1.ReadByte();
            }
            catch (NotSupportedException E) {
                Debug.Assert(E.Message.IndexOf(@"Lesevorgänge werden vom ") != -1,
                    "Correct exception, but wrong error message.");
            }
            catch {
                Debug.Fail("Failed with wrong exception.");
            }
            fs1.WriteByte((byte)'A');
            fs1.Close();

            fs1 = File.Open(Fn2, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            // Writes at position 0, seeks back and reads, so the byte read must be the 'A' just
            // written.
            fs1.Seek(0, SeekOrigin.Begin);
            fs1.WriteByte((byte)'A');
            fs1.Seek(0, SeekOrigin.Begin);
            Debug.Assert(fs1.ReadByte() == (byte)'A', "Read wrong character from file stream.");
            fs1.Close();

            // Test Read/Write/Seek operations on filestream
            fs1 = File.Open(Fn2, FileMode.Create, FileAccess.ReadWrite);
            // Create truncates the existing File2, so the length must start at 0.
            Debug.Assert(fs1.Length == 0, "File length of a new created file is not 0");
            fs1.WriteByte((byte)'A');
            fs1.WriteByte((byte)'B');
            fs1.WriteByte((byte)'C');
            Debug.Assert(fs1.Length == 3, "File length after writing 3 bytes not 3");
            // After three bytes the position is 3; moving back 2 gives position 1, so the read
            // returns 'B' and leaves the position at 2.
            fs1.Seek(-2, SeekOrigin.Current);
            Debug.Assert(fs1.ReadByte() == (byte)'B', "Read wrong character from file stream.");
            // Seeking past the end moves the position to 10 but must not change the length, which
            // stays 3.
            fs1.Seek(10, SeekOrigin.Begin);
            Debug.Assert(fs1.Position == 10, "Wrong position in stream.");
            Debug.Assert(fs1.Length == 3, "File length by seeking changed.");
            // Writing at position 10 extends the file to 11 bytes, and positions 3 to 9 become
            // zero bytes.
            fs1.WriteByte((byte)10);
            Debug.Assert(fs1.Length == 11, "File length after writing at position 10 ist not 11.");
            // Cutting the file to 4 bytes keeps ABC plus the zero byte at index 3, so the read at
            // position 3 must return 0.
            fs1.SetLength(4);
            Debug.Assert(fs1.Length == 4, "File length after setting the file length wrong.");
            fs1.Seek(3, SeekOrigin.Begin);
            Debug.Assert(fs1.ReadByte() == 0, "Read wrong character from file stream.");

            fs1.Flush();
            fs1.Close();
            fs1 = null;
            return true;
        }
    }
}
