/*
 * Carries out the file and directory SMB commands of a session by turning each request into calls
 * on an IFilesystem and writing the answer into the Out message. FileCommand dispatches a command,
 * either handling it inline or passing it to a helper such as Open, Read, Write, Locking, Trans2
 * or NTTransact. Opened files are kept as OpenFile entries in Session.Files under an id from
 * Session.NewId, and later commands find them again by that FID. A directory search lists its
 * matches once at FIND_FIRST2 and keeps them in Session.Searches, so that FIND_NEXT2 can resume
 * where the last answer stopped. Every handler returns 0 or an error code, and on an error it
 * leaves the reply parameters unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Bramero.Interfaces;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// The file and directory commands: each reaches the IFilesystem of the tree.
	/// </summary>
	internal partial class SMBCom
	{
		//! an open file or directory of a connection (FID)
		internal class OpenFile
		{
			/// <summary>
			/// The tree the file was opened in; CloseFiles compares it to close only the files of
			/// one tree, and FLUSH with FID 0xFFFF compares it with the request's TID.
			/// </summary>
			internal ushort TID;
			/// <summary>
			/// Close, Read, Write, Flush and Locking all go through this filesystem, so an open
			/// file stays bound to the filesystem it was opened on.
			/// </summary>
			internal IFilesystem FS;
			internal FileContext File;
			/// <summary>
			/// Share-relative path of the open object; Close needs it for a deferred delete, and
			/// file queries need it for their name answers.
			/// </summary>
			internal string Path;
			/// <summary>
			/// When set, Close deletes Path after closing. NTCreate sets it from the create
			/// options, and SET_FILE_INFORMATION disposition sets it for a directory handle.
			/// </summary>
			internal bool DeleteOnClose;
		}

		//! a directory search of a connection (SID)
		internal class Search
		{
			/// <summary>
			/// The matches as listed at FIND_FIRST2; later FIND_NEXT2 requests do not read the
			/// directory again.
			/// </summary>
			internal List<DirData> Items;
			/// <summary>
			/// Index of the first entry not yet sent.
			/// </summary>
			internal int Next;
		}

		internal partial class Session
		{
			/// <summary>
			/// Open files and directories keyed by FID.
			/// </summary>
			internal Dictionary<ushort, OpenFile> Files = new Dictionary<ushort, OpenFile>();
			/// <summary>
			/// Searches in progress keyed by SID.
			/// </summary>
			internal Dictionary<ushort, Search> Searches = new Dictionary<ushort, Search>();

			/// <summary>
			/// An id is taken if either an open file or a search holds it.
			/// </summary>
			bool InUse(ushort Id)
			{
				return Files.ContainsKey(Id) || Searches.ContainsKey(Id);
			}
		}

		/// <summary>
		/// The commands that FileCommand handles; each one has a case there.
		/// </summary>
		static readonly SMBMessage.SMB_COM[] FileCommands = {
			SMBMessage.SMB_COM.NT_CREATE_ANDX, SMBMessage.SMB_COM.OPEN_ANDX, SMBMessage.SMB_COM.READ_ANDX,
			SMBMessage.SMB_COM.WRITE_ANDX, SMBMessage.SMB_COM.FLUSH, SMBMessage.SMB_COM.CLOSE,
			SMBMessage.SMB_COM.LOCKING_ANDX, SMBMessage.SMB_COM.DELETE, SMBMessage.SMB_COM.RENAME,
			SMBMessage.SMB_COM.CREATE_DIRECTORY, SMBMessage.SMB_COM.DELETE_DIRECTORY, SMBMessage.SMB_COM.CHECK_DIRECTORY,
			SMBMessage.SMB_COM.QUERY_INFORMATION, SMBMessage.SMB_COM.SET_INFORMATION, SMBMessage.SMB_COM.QUERY_INFORMATION_DISK,
			SMBMessage.SMB_COM.TRANSACTION2, SMBMessage.SMB_COM.FIND_CLOSE2, SMBMessage.SMB_COM.NT_TRANSACT
		};

		/// <summary>
		/// NT status values; they are returned through the same int as the small error codes.
		/// </summary>
		const int STATUS_NOT_A_DIRECTORY = unchecked((int)0xC0000103);
		const int STATUS_FILE_IS_A_DIRECTORY = unchecked((int)0xC00000BA);
		const int STATUS_NO_SUCH_FILE = unchecked((int)0xC000000F);

		//! closes the files of the tree TID (0: of all trees) and all searches
		static void CloseFiles(Session S, ushort TID)
		{
			// The keys are copied first, because Close removes each entry from S.Files and the
			// dictionary cannot change while it is being enumerated. A null user and
			// DateTime.MinValue select the plain close.
			foreach (ushort FID in new List<ushort>(S.Files.Keys))
				if (TID == 0 || S.Files[FID].TID == TID)
					Close(S, null, FID, DateTime.MinValue);
			// Searches are dropped only when every tree is closed; closing a single tree leaves
			// them in place.
			if (TID == 0)
				S.Searches.Clear();
		}

		/// <summary>
		/// Closes a FID that must be present in S.Files, since the indexer throws otherwise.
		/// LastWriteTime equal to DateTime.MinValue selects the overload without a time. When
		/// DeleteOnClose is set, the result of the delete replaces the result of the close.
		/// </summary>
		static int Close(Session S, User U, ushort FID, DateTime LastWriteTime)
		{
			OpenFile F = S.Files[FID];
			// The entry is removed before the filesystem is called, so the FID is gone even if the
			// close fails.
			S.Files.Remove(FID);
			if (SMB.FileCounter != null)
				SMB.FileCounter.RawValue--;
			int Result = LastWriteTime == DateTime.MinValue ? F.FS.Close(U, F.File) : F.FS.Close(U, F.File, LastWriteTime);
			if (F.DeleteOnClose)
				Result = F.File.IsDirectory ? F.FS.DeleteDirectory(U, F.Path) : F.FS.Delete(U, F.Path);
			return Result;
		}

		#region helpers
		//! the share relative path as the file system takes it: "\dir\name", the root is ""
		static string SharePath(string Name)
		{
			// Example: "dir/sub/" becomes "\dir\sub", while "\" and "" both become "", the root.
			Name = Name.Replace('/', '\\').TrimEnd('\\');
			return Name == "" || Name.StartsWith("\\") ? Name : "\\" + Name;
		}

		//! the path of a core command: buffer format byte, then the string
		static string GetPath(SMBMessage In, ref int Pos)
		{
			// Skips the buffer format byte. GetString moves Pos past the string, so a second path
			// can be read right after it.
			Pos++;
			return SharePath(GetString(In, ref Pos, Unicode(In)));
		}

		static long FileTime(DateTime T)
		{
			// Times at or before the 1601 sentinel go out as 0.
			return T <= DirData.DateTimeFileStart ? 0 : T.ToFileTime();
		}

		static DateTime FromFileTime(long T)
		{
			// 0 and -1 map to the sentinel, which SetAttributes reads as leaving the time
			// unchanged.
			return T == 0 || T == -1 ? DirData.DateTimeFileStart : DateTime.FromFileTime(T);
		}

		static uint UTime(DateTime T)
		{
			// Seconds since 1970 UTC; for example 1970-01-02 00:00 UTC gives 86400. The sentinel
			// gives 0.
			return T <= DirData.DateTimeFileStart ? 0 : (uint)(T.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		static DateTime FromUTime(uint T)
		{
			// 0 and 0xFFFFFFFF give DateTime.MinValue, not the sentinel. Callers test for
			// MinValue, which lets Close use its overload without a time and lets SET_INFORMATION
			// leave the time unset.
			return T == 0 || T == 0xFFFFFFFF ? DateTime.MinValue : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(T).ToLocalTime();
		}

		// SMB_DATE and SMB_TIME (local time)
		static void DosTime(BinaryWriter W, DateTime T)
		{
			// Dates before 1980 do not fit. Write(0) writes a 4-byte int, which zeroes both the
			// date word and the time word.
			if (T.Year < 1980)
			{
				W.Write(0);
				return;
			}
			// Year-1980 goes in bits 9-15, month in 5-8 and day in 0-4; hour in 11-15, minute in
			// 5-10 and seconds/2 in 0-4. Example: 2000-03-15 14:30:47 gives date 10351 and time
			// 29655.
			W.Write((ushort)(((T.Year - 1980) << 9) | (T.Month << 5) | T.Day));
			W.Write((ushort)((T.Hour << 11) | (T.Minute << 5) | (T.Second / 2)));
		}

		static DateTime FromDosTime(byte[] B, int Pos)
		{
			int Date = BitConverter.ToUInt16(B, Pos), Time = BitConverter.ToUInt16(B, Pos + 2);
			// A date word of 0 means not set and returns the sentinel; seconds come back in steps
			// of 2.
			return Date == 0 ? DirData.DateTimeFileStart
				: new DateTime(1980 + (Date >> 9), (Date >> 5) & 15, Date & 31, Time >> 11, (Time >> 5) & 63, 2 * (Time & 31));
		}

		static uint Attributes(DirData D)
		{
			// 0x37 keeps ReadOnly, Hidden, System, Directory and Archive; if none of these is set,
			// 0x80, FileAttributes.Normal, is sent instead.
			uint A = (uint)D.Attrib & 0x37;
			return A == 0 ? 0x80u : A;
		}

		static void Bytes(BinaryWriter W, string S, bool Unicode)
		{
			// Writes only the encoded characters, with no length and no terminator: UTF-16LE or
			// code page 850.
			W.Write((Unicode ? Encoding.Unicode : Encoding.GetEncoding(850)).GetBytes(S));
		}

		//! DOS wildcards (* ? and < > ") as a regular expression
		internal static Regex Pattern(string Mask)
		{
			// Regex.Escape turns * and ? into \* and \?, which are then replaced; it leaves < > "
			// alone, so these are replaced as they stand, and " becomes a literal dot. Example:
			// "*.txt" becomes ^.*\.txt$.
			string R = Regex.Escape(Mask).Replace("\\*", ".*").Replace("\\?", ".").Replace("<", ".*").Replace(">", ".").Replace("\"", "\\.");
			// These two masks match every name, including names without a dot.
			if (Mask == "*.*" || Mask == "<.*")
				R = ".*";
			return new Regex("^" + R + "$", RegexOptions.IgnoreCase);
		}

		//! the entries of the directory Path that match Mask
		static int List(IFilesystem FS, User U, string Path, string Mask, bool Directories, out List<DirData> Items)
		{
			Items = new List<DirData>();
			FileContext Dir;
			int Result = FS.Create(U, Path, SearchFlag.Directory, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, out Dir);
			if (Result != 0)
				return Result;
			Result = FS.ReadDirectory(U, Dir);
			FS.Close(U, Dir);
			if (Result != 0)
				return Result;
			Regex R = Pattern(Mask);
			foreach (DirData D in Dir.Items)
				if (D != null && R.IsMatch(D.Name) && (Directories || (D.Attrib & FileAttributes.Directory) == 0))
					Items.Add(D);
			return 0;
		}

		/// <summary>
		/// Example: "\a\b.txt" gives Dir "\a" and Name "b.txt". "\x" gives Dir "" and Name "x", and
		/// a path without a backslash becomes the Name as a whole.
		/// </summary>
		static void Split(string Path, out string Dir, out string Name)
		{
			int i = Path.LastIndexOf('\\');
			Dir = i < 0 ? "" : Path.Substring(0, i);
			Name = Path.Substring(i + 1);
		}
		#endregion

		/// <summary>
		/// Pos starts at the byte area, where the core commands keep their paths. Commands without
		/// a case answer STATUS_NOT_IMPLEMENTED.
		/// </summary>
		static int FileCommand(SMBMessage.SMB_COM Command, Session S, User U, IFilesystem FS, SMBMessage In, SMBMessage Out)
		{
			int Pos = In.ContentOffset, Result;
			DirData D;
			switch (Command)
			{
				case SMBMessage.SMB_COM.NT_CREATE_ANDX:
					return NTCreate(S, U, FS, In, Out);
				case SMBMessage.SMB_COM.OPEN_ANDX:
					return OpenAndX(S, U, FS, In, Out);
				case SMBMessage.SMB_COM.READ_ANDX:
					return Read(S, U, In, Out);
				case SMBMessage.SMB_COM.WRITE_ANDX:
					return Write(S, U, In, Out);
				case SMBMessage.SMB_COM.LOCKING_ANDX:
					return Locking(S, U, In, Out);
				case SMBMessage.SMB_COM.TRANSACTION2:
					return Trans2(S, U, FS, In, Out);
				case SMBMessage.SMB_COM.NT_TRANSACT:
					return NTTransact(S, U, FS, In, Out);
				case SMBMessage.SMB_COM.FLUSH:
				{
					ushort FID = In.getShortParameterAt(1);
					// FID 0xFFFF flushes every file of the request's tree; the first failure is
					// returned at once.
					foreach (KeyValuePair<ushort, OpenFile> F in S.Files)
						if ((FID == 0xFFFF && F.Value.TID == Out.TID) || F.Key == FID)
							if ((Result = F.Value.FS.Flush(U, F.Value.File)) != 0)
								return Result;
					// A specific FID that is not open returns 6, even though nothing was flushed.
					return FID == 0xFFFF || S.Files.ContainsKey(FID) ? 0 : 6;
				}
				case SMBMessage.SMB_COM.CLOSE:
				{
					ushort FID = In.getShortParameterAt(1);
					if (!S.Files.ContainsKey(FID))
						return 6;
					return Close(S, U, FID, FromUTime((uint)In.getIntParameterAt(3)));
				}
				case SMBMessage.SMB_COM.FIND_CLOSE2:
					return S.Searches.Remove(In.getShortParameterAt(1)) ? 0 : 6;
				case SMBMessage.SMB_COM.DELETE:
				{
					string Dir, Name;
					Split(GetPath(In, ref Pos), out Dir, out Name);
					// Without a wildcard, the name is deleted directly; Dir "" yields "\name", a
					// path at the root.
					if (Name.IndexOfAny(new char[] { '*', '?', '<', '>', '"' }) < 0)
						return FS.Delete(U, Dir + "\\" + Name);
					List<DirData> Items;
					// With a wildcard, only files match and directories are left out. The deletes
					// stop at the first failure, and earlier deletes stay done.
					if ((Result = List(FS, U, Dir, Name, false, out Items)) != 0)
						return Result;
					if (Items.Count == 0)
						return 2;
					foreach (DirData Item in Items)
						if ((Result = FS.Delete(U, Dir + "\\" + Item.Name)) != 0)
							return Result;
					return 0;
				}
				case SMBMessage.SMB_COM.RENAME:
				{
					// The old name must be read first, because GetPath moves Pos on to the new
					// name.
					string Old = GetPath(In, ref Pos);
					return FS.Rename(U, Old, GetPath(In, ref Pos));
				}
				case SMBMessage.SMB_COM.CREATE_DIRECTORY:
					return FS.CreateDirectory(U, GetPath(In, ref Pos), FileAttributes.Normal);
				case SMBMessage.SMB_COM.DELETE_DIRECTORY:
					return FS.DeleteDirectory(U, GetPath(In, ref Pos));
				case SMBMessage.SMB_COM.CHECK_DIRECTORY:
					// Only the status tells the client the result; the attributes are discarded.
					return FS.GetAttributes(U, GetPath(In, ref Pos), out D, SearchFlag.Directory);
				case SMBMessage.SMB_COM.QUERY_INFORMATION:
					if ((Result = FS.GetAttributes(U, GetPath(In, ref Pos), out D, SearchFlag.Any)) != 0)
						return Result;
					Out.WordCount = 10;
					Out.setShortParameterAt(1, (int)Attributes(D));
					Out.setIntParameterAt(3, UTime(D.LastWriteTime));
					// The size is clipped to 32 bits, as is the write time in seconds since 1970.
					Out.setIntParameterAt(7, (uint)Math.Min(D.Size, uint.MaxValue));
					return 0;
				case SMBMessage.SMB_COM.SET_INFORMATION:
				{
					// A new DirData leaves every field at "not changed". The attribute word is
					// always applied, but the time is applied only when it is neither 0 nor
					// 0xFFFFFFFF.
					D = new DirData();
					D.Attrib = (FileAttributes)In.getShortParameterAt(1);
					DateTime Time = FromUTime((uint)In.getIntParameterAt(3));
					if (Time != DateTime.MinValue)
						D.LastWriteTime = Time;
					return SetPathInfo(FS, U, GetPath(In, ref Pos), D, false);
				}
				case SMBMessage.SMB_COM.QUERY_INFORMATION_DISK:
				{
					fsattr A;
					if ((Result = FS.FSInfo(U, out A)) != 0)
						return Result;
					// 16 bit counts: units of 512 byte blocks grow until the total fits
					long Blocks = 1;
					// Example: 100 GiB are 209715200 blocks of 512 bytes, and doubling Blocks up
					// to 4096 brings the count to 51200, which is at most 0xFFFF. Above 0x8000
					// blocks per unit, the Math.Min below clips the count instead.
					while (A.TotalBytes / (512 * Blocks) > 0xFFFF && Blocks < 0x8000)
						Blocks *= 2;
					Out.WordCount = 5;
					Out.setShortParameterAt(1, (int)Math.Min(A.TotalBytes / (512 * Blocks), 0xFFFF));
					Out.setShortParameterAt(3, (int)Blocks);
					Out.setShortParameterAt(5, 512);
					Out.setShortParameterAt(7, (int)Math.Min(A.FreeBytes / (512 * Blocks), 0xFFFF));
					return 0;
				}
			}
			return STATUS_NOT_IMPLEMENTED;
		}

		#region open, read, write, lock
		//! opens (or creates) Path; Action: 1 opened, 2 created, 3 overwritten
		static int Open(Session S, User U, IFilesystem FS, ushort TID, string Path, uint Disposition, bool Directory, bool NonDirectory,
			FileAccess Access, FileShare Share, out ushort FID, out int Action)
		{
			// The checks run in order: an existing name conflicts with FILE_CREATE, a missing name
			// fails for FILE_OPEN and FILE_OVERWRITE, and after that the directory and
			// non-directory demands of the caller are checked against what exists.
			FID = 0;
			Action = 1;
			DirData D;
			bool Exists = FS.GetAttributes(U, Path, out D, SearchFlag.Any) == 0;
			bool IsDir = Exists && (D.Attrib & FileAttributes.Directory) != 0;
			if (Exists && Disposition == (uint)SMBMessage.CREATE_DISPOSITION.FILE_CREATE)
				return 80;
			if (!Exists && (Disposition == (uint)SMBMessage.CREATE_DISPOSITION.FILE_OPEN || Disposition == (uint)SMBMessage.CREATE_DISPOSITION.FILE_OVERWRITE))
				return 2;
			if (IsDir && NonDirectory)
				return STATUS_FILE_IS_A_DIRECTORY;
			if (Exists && !IsDir && Directory)
				return STATUS_NOT_A_DIRECTORY;
			int Result;
			FileContext F;
			// A directory is created when missing, which gives Action 2, and is then always opened
			// with Open mode and read access, whatever access the caller asked for.
			if (IsDir || Directory)
			{
				if (!Exists)
				{
					if ((Result = FS.CreateDirectory(U, Path, FileAttributes.Normal)) != 0)
						return Result;
					Action = 2;
				}
				Result = FS.Create(U, Path, SearchFlag.Directory, FileMode.Open, FileAccess.Read, Share, out F);
			}
			else
			{
				FileMode Mode = FileMode.Open;
				switch ((SMBMessage.CREATE_DISPOSITION)Disposition)
				{
					case SMBMessage.CREATE_DISPOSITION.FILE_SUPERSEDE:
					case SMBMessage.CREATE_DISPOSITION.FILE_OVERWRITE_IF:
						Mode = FileMode.Create;
						break;
					case SMBMessage.CREATE_DISPOSITION.FILE_CREATE:
						Mode = FileMode.CreateNew;
						break;
					case SMBMessage.CREATE_DISPOSITION.FILE_OPEN_IF:
						Mode = FileMode.OpenOrCreate;
						break;
					case SMBMessage.CREATE_DISPOSITION.FILE_OVERWRITE:
						Mode = FileMode.Truncate;
						break;
				}
				// Creating or truncating needs write access, so the requested access is raised. A
				// disposition without a case here stays at Open.
				if (Mode != FileMode.Open)
					Access = FileAccess.ReadWrite;
				// Example: FILE_OVERWRITE_IF on an existing file maps to Create and gives 3; on a
				// missing file it gives 2.
				Action = !Exists ? 2 : (Mode == FileMode.Create || Mode == FileMode.Truncate) ? 3 : 1;
				Result = FS.Create(U, Path, NonDirectory ? SearchFlag.File : SearchFlag.Any, Mode, Access, Share, out F);
			}
			if (Result != 0)
				return Result;
			OpenFile O = new OpenFile();
			O.TID = TID;
			O.FS = FS;
			O.File = F;
			O.Path = Path;
			// The new FID is registered only after the filesystem has opened the object.
			FID = S.NewId();
			S.Files[FID] = O;
			if (SMB.FileCounter != null)
				SMB.FileCounter.RawValue++;
			return 0;
		}

		static OpenFile GetFile(Session S, SMBMessage In, int Pos)
		{
			OpenFile F;
			// Returns null for an unknown FID; every caller answers 6 then.
			S.Files.TryGetValue(In.getShortParameterAt(Pos), out F);
			return F;
		}

		static int NTCreate(Session S, User U, IFilesystem FS, SMBMessage In, SMBMessage Out)
		{
			int Pos = In.ContentOffset;
			// The NT form carries the path with no format byte, so Pos is not advanced first.
			string Path = SharePath(GetString(In, ref Pos, Unicode(In)));
			uint Desired = (uint)In.getIntParameterAt(16);
			uint Options = (uint)In.getIntParameterAt(40);
			// Any of these desired-access bits opens for read and write. Below, the low three
			// share bits are cast straight to FileShare as Read, Write and Delete.
			bool Write = (Desired & 0x52010156) != 0; // write data, append, attributes, delete, generic write/all, maximum allowed
			ushort FID;
			int Action;
			int Result = Open(S, U, FS, Out.TID, Path, (uint)In.getIntParameterAt(36),
				(Options & (uint)SMBMessage.CREATE_OPTIONS.DIRECTORY) != 0, (Options & (uint)SMBMessage.CREATE_OPTIONS.FILE) != 0,
				Write ? FileAccess.ReadWrite : FileAccess.Read, (FileShare)(In.getIntParameterAt(32) & 7), out FID, out Action);
			if (Result != 0)
				return Result;
			OpenFile F = S.Files[FID];
			F.DeleteOnClose = (Options & (uint)SMBMessage.CREATE_OPTIONS.DELETE_ON_CLOSE) != 0;
			DirData D;
			// The attributes are read again so that the reply shows the state after the open; the
			// result of this call is not checked.
			F.FS.GetAttributes(U, Path, out D, SearchFlag.Any);
			Out.WordCount = 34;
			Out.setByteParameterAt(5, 0);
			Out.setShortParameterAt(6, FID);
			Out.setIntParameterAt(8, Action);
			Out.setLongParameterAt(12, (ulong)FileTime(D.CreationTime));
			Out.setLongParameterAt(20, (ulong)FileTime(D.LastAccessTime));
			Out.setLongParameterAt(28, (ulong)FileTime(D.LastWriteTime));
			Out.setLongParameterAt(36, (ulong)FileTime(D.LastWriteTime));
			Out.setIntParameterAt(44, Attributes(D));
			Out.setLongParameterAt(48, (ulong)D.Size);
			Out.setLongParameterAt(56, (ulong)D.Size);
			// The change time repeats the write time, and the allocation size repeats the end of
			// file.
			Out.setByteParameterAt(68, (byte)(F.File.IsDirectory ? 1 : 0));
			return 0;
		}

		static int OpenAndX(Session S, User U, IFilesystem FS, SMBMessage In, SMBMessage Out)
		{
			int Pos = In.ContentOffset;
			string Path = SharePath(GetString(In, ref Pos, Unicode(In)));
			int Mode = In.getShortParameterAt(7), OpenFunction = In.getShortParameterAt(17);
			// open function: bits 0-1 if the file exists (0 fail, 1 open, 2 truncate), bit 4 create it if not
			uint Disposition;
			// Example: 0x11 opens the file or creates it (FILE_OPEN_IF). 0x00 and 0x03 match no
			// case and are rejected with 87.
			switch (OpenFunction & 0x13)
			{
				case 0x10: Disposition = (uint)SMBMessage.CREATE_DISPOSITION.FILE_CREATE; break;
				case 0x01: Disposition = (uint)SMBMessage.CREATE_DISPOSITION.FILE_OPEN; break;
				case 0x11: Disposition = (uint)SMBMessage.CREATE_DISPOSITION.FILE_OPEN_IF; break;
				case 0x02: Disposition = (uint)SMBMessage.CREATE_DISPOSITION.FILE_OVERWRITE; break;
				case 0x12: Disposition = (uint)SMBMessage.CREATE_DISPOSITION.FILE_OVERWRITE_IF; break;
				default: return 87;
			}
			ushort FID;
			int Action;
			// Access mode 0 is read-only, every other mode opens for read and write. Sharing is
			// always ReadWrite, and directories are refused.
			int Result = Open(S, U, FS, Out.TID, Path, Disposition, false, true,
				(Mode & 7) == 0 ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite, out FID, out Action);
			if (Result != 0)
				return Result;
			DirData D;
			FS.GetAttributes(U, Path, out D, SearchFlag.Any);
			Out.WordCount = 15;
			Out.setShortParameterAt(5, FID);
			Out.setShortParameterAt(7, (int)Attributes(D));
			Out.setIntParameterAt(9, UTime(D.LastWriteTime));
			Out.setIntParameterAt(13, (uint)Math.Min(D.Size, uint.MaxValue));
			Out.setShortParameterAt(17, Mode & 7);
			Out.setShortParameterAt(23, Action);
			return 0;
		}

		static int Read(Session S, User U, SMBMessage In, SMBMessage Out)
		{
			OpenFile F = GetFile(S, In, 5);
			if (F == null)
				return 6;
			// The low 32 bits are unsigned; only the 12-word form carries the high half.
			long Offset = (uint)In.getIntParameterAt(7);
			if (In.WordCount == 12)
				Offset |= (long)In.getIntParameterAt(21) << 32;
			Out.WordCount = 12;
			// The data starts one pad byte after the byte area begins, and Count is clipped to the
			// room left in Out.
			int Data = Out.ContentOffset + 1;
			int Count = Math.Min(In.getShortParameterAt(11), Out.Capacity - Data);
			byte[] Buffer = Out.getMessageBuffer();
			// The filesystem reads straight into the reply buffer at Data and sets Count to the
			// bytes it actually read.
			int Result = F.FS.Read(U, F.File, Offset, ref Count, ref Buffer, Data);
			if (Result != 0)
				return Result;
			Out.setShortParameterAt(5, 0xFFFF);
			Out.setShortParameterAt(11, Count);
			Out.setShortParameterAt(13, Data);
			// The byte count includes the pad byte.
			Out.ByteCount = (ushort)(Count + 1);
			return 0;
		}

		static int Write(Session S, User U, SMBMessage In, SMBMessage Out)
		{
			OpenFile F = GetFile(S, In, 5);
			if (F == null)
				return 6;
			long Offset = (uint)In.getIntParameterAt(7);
			if (In.WordCount == 14)
				Offset |= (long)In.getIntParameterAt(25) << 32;
			// The high count word comes before the low one; for example high 1 with low 0 gives
			// 65536 bytes.
			int Count = In.getShortParameterAt(21) | (In.getShortParameterAt(19) << 16);
			byte[] Buffer = In.getMessageBuffer();
			int Result = F.FS.Write(U, F.File, Offset, ref Count, ref Buffer, In.getShortParameterAt(23));
			// Bit 0 of this word asks for write-through, so a successful write is followed by a
			// flush.
			if (Result == 0 && (In.getShortParameterAt(15) & 1) != 0)
				Result = F.FS.Flush(U, F.File);
			if (Result != 0)
				return Result;
			Out.WordCount = 6;
			// The written count goes back split into its low word and its high word.
			Out.setShortParameterAt(5, Count & 0xFFFF);
			Out.setShortParameterAt(7, 0xFFFF);
			Out.setShortParameterAt(9, Count >> 16);
			return 0;
		}

		static int Locking(Session S, User U, SMBMessage In, SMBMessage Out)
		{
			OpenFile F = GetFile(S, In, 5);
			if (F == null)
				return 6;
			// Large ranges take 20 bytes: after 4 leading bytes come offset and length, each as a
			// high then a low 32-bit half. Small ranges take 10 bytes: 2 leading bytes, then a
			// 32-bit offset and a 32-bit length.
			bool Large = (In.getByteParameterAt(7) & (byte)SMBMessage.LOCK_TYPE.LARGE_FILES) != 0;
			int Unlocks = In.getShortParameterAt(13), Locks = In.getShortParameterAt(15);
			int Pos = In.ContentOffset, Result = 0;
			// Unlocks come first, then locks. Example: 1 unlock and 2 locks give i=0 unlock and
			// i=1,2 lock. The loop stops at the first failure, and the ranges handled before it
			// stay as they are.
			for (int i = 0; i < Unlocks + Locks && Result == 0; i++)
			{
				long Offset, Length;
				if (Large)
				{
					Offset = ((long)In.getIntAt(Pos + 4) << 32) | (uint)In.getIntAt(Pos + 8);
					Length = ((long)In.getIntAt(Pos + 12) << 32) | (uint)In.getIntAt(Pos + 16);
					Pos += 20;
				}
				else
				{
					Offset = (uint)In.getIntAt(Pos + 2);
					Length = (uint)In.getIntAt(Pos + 6);
					Pos += 10;
				}
				Result = i < Unlocks ? F.FS.Unlock(U, F.File, Offset, Length) : F.FS.Lock(U, F.File, Offset, Length);
			}
			if (Result != 0)
				return Result;
			Out.WordCount = 2;
			return 0;
		}
		#endregion

		#region transactions
		//! the TRANSACTION2 answer with its parameters and data
		static void Trans2Reply(SMBMessage Out, byte[] Params, byte[] Data)
		{
			Out.WordCount = 10;
			// The parameters start one pad byte into the byte area, and the data is aligned to 4.
			// Example: ContentOffset 59 with 10 parameter bytes gives P=60 and D=72.
			int P = Out.ContentOffset + 1, D = (P + Params.Length + 3) & ~3;
			Out.setShortParameterAt(1, Params.Length);
			Out.setShortParameterAt(3, Data.Length);
			Out.setShortParameterAt(7, Params.Length);
			Out.setShortParameterAt(9, P);
			Out.setShortParameterAt(13, Data.Length);
			Out.setShortParameterAt(15, D);
			Out.setBytesAt(P, Params, 0, Params.Length);
			Out.setBytesAt(D, Data, 0, Data.Length);
			Out.ByteCount = (ushort)(D + Data.Length - Out.ContentOffset);
		}

		static int Trans2(Session S, User U, IFilesystem FS, SMBMessage In, SMBMessage Out)
		{
			int P = In.getShortParameterAt(21), DataPos = In.getShortParameterAt(25), DataCount = In.getShortParameterAt(23);
			// The client's data limit is clipped to the room in Out, keeping 64 bytes in reserve.
			int MaxData = Math.Min(In.getShortParameterAt(7), Out.Capacity - Out.ContentOffset - 64);
			SMBMessage.SMB_COM_TRANS2 Sub = (SMBMessage.SMB_COM_TRANS2)In.getShortParameterAt(29);
			bool Uni = Unicode(In);
			MemoryStream Params = new MemoryStream(), Data = new MemoryStream();
			BinaryWriter PW = new BinaryWriter(Params), DW = new BinaryWriter(Data);
			byte[] InData;
			In.getBytesAt(out InData, DataPos, DataCount);
			int Pos, Result, Level;
			DirData D;
			OpenFile F = null;
			switch (Sub)
			{
				case SMBMessage.SMB_COM_TRANS2.FIND_FIRST2:
				case SMBMessage.SMB_COM_TRANS2.FIND_NEXT2:
				{
					bool First = Sub == SMBMessage.SMB_COM_TRANS2.FIND_FIRST2;
					// FIND_FIRST2 parameters: search attributes, maximum count, flags, level, then
					// the path at P+12. FIND_NEXT2: SID, maximum count, level, and the flags at
					// P+10.
					ushort SID = First ? (ushort)0 : In.getShortAt(P);
					int Max = In.getShortAt(P + 2);
					Level = In.getShortAt(P + (First ? 6 : 4));
					int Flags = In.getShortAt(P + (First ? 4 : 10));
					Search Found;
					if (First)
					{
						Pos = P + 12;
						string Dir, Mask;
						Split(SharePath(GetString(In, ref Pos, Uni)), out Dir, out Mask);
						Found = new Search();
						// Attribute bit 0x10 takes directories into the listing.
						if ((Result = List(FS, U, Dir, Mask, (In.getShortAt(P) & 0x10) != 0, out Found.Items)) != 0)
							return Result;
						if (Found.Items.Count == 0)
							return STATUS_NO_SUCH_FILE;
						// A SID is allocated only when at least one entry matched; an empty
						// listing returns STATUS_NO_SUCH_FILE without a search.
						SID = S.NewId();
					}
					else if (!S.Searches.TryGetValue(SID, out Found))
						return 6;
					int Count = 0, Last = 0;
					while (Found.Next < Found.Items.Count && Count < Max)
					{
						long Start = Data.Length;
						if ((Result = FindEntry(DW, Found.Items[Found.Next], Level, Uni, (Flags & 4) != 0, Found.Next + 1)) != 0)
							return Result;
						// An entry that goes past MaxData is cut off and waits for FIND_NEXT2,
						// unless it is the first entry, which is always sent.
						if (Data.Length > MaxData && Count > 0)
						{
							Data.SetLength(Start);
							break;
						}
						// NT levels begin with a next-entry offset, which FindEntry writes as 0;
						// the previous entry gets the distance here. Example: entries at 0, 104
						// and 200 give 104 and 96, and the last entry stays 0.
						if (Level > 0x100 && Count > 0)
							BitConverter.GetBytes((int)(Start - Last)).CopyTo(Data.GetBuffer(), Last);
						Last = (int)Start;
						Found.Next++;
						Count++;
					}
					bool End = Found.Next >= Found.Items.Count;
					// && binds tighter than ||: the search ends on flag 2 at its end, or on flag 1
					// after any answer. Otherwise it is kept, so that Next carries over to
					// FIND_NEXT2.
					if (End && (Flags & 2) != 0 || (Flags & 1) != 0)
						S.Searches.Remove(SID);
					else
						S.Searches[SID] = Found;
					if (First)
						PW.Write(SID);
					PW.Write((ushort)Count);
					PW.Write((ushort)(End ? 1 : 0));
					PW.Write((ushort)0);
					// Last is the offset of the last entry sent, returned as the last-name offset.
					PW.Write((ushort)Last);
					break;
				}
				case SMBMessage.SMB_COM_TRANS2.QUERY_FS_INFORMATION:
					if ((Result = FSInformation(FS, U, In.getShortAt(P), Uni, DW)) != 0)
						return Result;
					break;
				case SMBMessage.SMB_COM_TRANS2.QUERY_PATH_INFORMATION:
				case SMBMessage.SMB_COM_TRANS2.QUERY_FILE_INFORMATION:
				{
					string Path;
					if (Sub == SMBMessage.SMB_COM_TRANS2.QUERY_PATH_INFORMATION)
					{
						Pos = P + 6;
						Path = SharePath(GetString(In, ref Pos, Uni));
						Result = FS.GetAttributes(U, Path, out D, SearchFlag.Any);
						Level = In.getShortAt(P);
					}
					else
					{
						// The FID is the first parameter word at P, and the level follows it.
						if ((F = GetFile(S, In, P - In.OFFSET)) == null)
							return 6;
						Path = F.Path;
						Result = F.FS.GetAttributes(U, F.File, out D);
						Level = In.getShortAt(P + 2);
					}
					if (Result != 0)
						return Result;
					PW.Write((ushort)0);
					if ((Result = FileInformation(DW, D, Path, Level, Uni)) != 0)
						return Result;
					break;
				}
				case SMBMessage.SMB_COM_TRANS2.SET_PATH_INFORMATION:
				case SMBMessage.SMB_COM_TRANS2.SET_FILE_INFORMATION:
				{
					FileContext File = null;
					string Path = null;
					bool Path2 = Sub == SMBMessage.SMB_COM_TRANS2.SET_PATH_INFORMATION;
					if (Path2)
					{
						Pos = P + 6;
						Path = SharePath(GetString(In, ref Pos, Uni));
					}
					else if ((F = GetFile(S, In, P - In.OFFSET)) == null)
						return 6;
					else
					{
						File = F.File;
						Path = F.Path;
					}
					// The path form has its level at P, the file form has it at P+2, after the
					// FID.
					Level = In.getShortAt(P + 2 - (Path2 ? 2 : 0));
					// Fields that the level does not set stay at "not changed".
					D = new DirData();
					bool Delete = false;
					switch (Level)
					{
						case SMBMessage.SMB_INFO_STANDARD:
							D.CreationTime = FromDosTime(InData, 0);
							D.LastAccessTime = FromDosTime(InData, 4);
							D.LastWriteTime = FromDosTime(InData, 8);
							break;
						case 0x101: // SMB_SET_FILE_BASIC_INFO
							D.CreationTime = FromFileTime(BitConverter.ToInt64(InData, 0));
							D.LastAccessTime = FromFileTime(BitConverter.ToInt64(InData, 8));
							D.LastWriteTime = FromFileTime(BitConverter.ToInt64(InData, 16));
							// Attributes 0 leave Attrib at -1, which means unchanged.
							uint A = BitConverter.ToUInt32(InData, 32);
							if (A != 0)
								D.Attrib = (FileAttributes)(A & 0x37);
							break;
						case 0x102: // SMB_SET_FILE_DISPOSITION_INFO
							Delete = InData[0] != 0;
							// Deleting through a directory handle is put off until Close.
							if (Delete && F != null && F.File.IsDirectory)
							{
								F.DeleteOnClose = true;
								Delete = false;
							}
							break;
						case 0x103: // SMB_SET_FILE_ALLOCATION_INFO
							break;
						case 0x104: // SMB_SET_FILE_END_OF_FILE_INFO
							D.Size = BitConverter.ToInt64(InData, 0);
							break;
						default:
							return 124;
					}
					// A path goes through SetPathInfo, which opens and closes its own context; a
					// FID uses the file already open.
					Result = File == null ? SetPathInfo(FS, U, Path, D, Delete) : F.FS.SetAttributes(U, File, D, Delete);
					if (Result != 0)
						return Result;
					PW.Write((ushort)0);
					break;
				}
				case SMBMessage.SMB_COM_TRANS2.CREATE_DIRECTORY:
					Pos = P + 4;
					if ((Result = FS.CreateDirectory(U, SharePath(GetString(In, ref Pos, Uni)), FileAttributes.Normal)) != 0)
						return Result;
					PW.Write((ushort)0);
					break;
				default:
					return STATUS_NOT_IMPLEMENTED;
			}
			Trans2Reply(Out, Params.ToArray(), Data.ToArray());
			return 0;
		}

		//! sets the attributes of a path through a context that is opened for it
		static int SetPathInfo(IFilesystem FS, User U, string Path, DirData D, bool Delete)
		{
			FileContext F;
			// Size -1 means the size is kept, so read access is enough; a new size needs write
			// access.
			int Result = FS.Create(U, Path, SearchFlag.Any, FileMode.Open, D.Size == -1 ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite, out F);
			if (Result != 0)
				return Result;
			Result = FS.SetAttributes(U, F, D, Delete);
			FS.Close(U, F);
			return Result;
		}

		static int FindEntry(BinaryWriter W, DirData D, int Level, bool Uni, bool ResumeKeys, int Index)
		{
			// Directories report size 0. The name bytes are in the session's encoding.
			byte[] Name = (Uni ? Encoding.Unicode : Encoding.GetEncoding(850)).GetBytes(D.Name);
			bool Dir = (D.Attrib & FileAttributes.Directory) != 0;
			long Size = Dir ? 0 : D.Size;
			switch (Level)
			{
				case SMBMessage.SMB_INFO_STANDARD:
				case SMBMessage.SMB_INFO_QUERY_EA_SIZE:
					// The resume key is the 1-based position of the entry in the search.
					if (ResumeKeys)
						W.Write(Index);
					FileInformation(W, D, D.Name, Level, Uni);
					W.Write((byte)Name.Length);
					W.Write(Name);
					// The name is followed by a terminator, which is two bytes in Unicode.
					W.Write((byte)0);
					if (Uni)
						W.Write((byte)0);
					return 0;
				case SMBMessage.SMB_FIND_FILE_DIRECTORY_INFO:
				case SMBMessage.SMB_FIND_FILE_FULL_DIRECTORY_INFO:
				case SMBMessage.SMB_FIND_FILE_NAMES_INFO:
				case SMBMessage.SMB_FIND_FILE_BOTH_DIRECTORY_INFO:
					long Start = W.BaseStream.Position;
					// Placeholder for the next-entry offset, which Trans2 fills in for the
					// previous entry.
					W.Write(0);
					W.Write(Index);
					if (Level != SMBMessage.SMB_FIND_FILE_NAMES_INFO)
					{
						W.Write(FileTime(D.CreationTime));
						W.Write(FileTime(D.LastAccessTime));
						W.Write(FileTime(D.LastWriteTime));
						W.Write(FileTime(D.LastWriteTime));
						W.Write(Size);
						W.Write(Size);
						W.Write(Attributes(D));
					}
					// Name length is in bytes. The FULL and BOTH levels add an EA size of 0, and
					// BOTH adds 26 zero bytes for the short name.
					W.Write(Name.Length);
					if (Level == SMBMessage.SMB_FIND_FILE_FULL_DIRECTORY_INFO || Level == SMBMessage.SMB_FIND_FILE_BOTH_DIRECTORY_INFO)
						W.Write(0);
					if (Level == SMBMessage.SMB_FIND_FILE_BOTH_DIRECTORY_INFO)
						W.Write(new byte[26]); // no short name
					W.Write(Name);
					// Each entry is padded to a multiple of 8 bytes from its start; for example 94
					// bytes get 2 zero bytes.
					while ((W.BaseStream.Position - Start) % 8 != 0)
						W.Write((byte)0);
					return 0;
			}
			// An unknown level returns 124, which Trans2 passes on as the answer.
			return 124;
		}

		static int FileInformation(BinaryWriter W, DirData D, string Path, int Level, bool Uni)
		{
			bool Dir = (D.Attrib & FileAttributes.Directory) != 0;
			long Size = Dir ? 0 : D.Size;
			// The last path component, for example "b.txt" from "\a\b.txt".
			string Name = Path.Substring(Path.LastIndexOf('\\') + 1);
			switch (Level)
			{
				case SMBMessage.SMB_INFO_STANDARD:
				case SMBMessage.SMB_INFO_QUERY_EA_SIZE:
					DosTime(W, D.CreationTime);
					DosTime(W, D.LastAccessTime);
					DosTime(W, D.LastWriteTime);
					// Both allocation size and data size are clipped to 32 bits.
					W.Write((uint)Math.Min(Size, uint.MaxValue));
					W.Write((uint)Math.Min(Size, uint.MaxValue));
					W.Write((ushort)Attributes(D));
					if (Level == SMBMessage.SMB_INFO_QUERY_EA_SIZE)
						W.Write(0);
					return 0;
				case 0x101: // SMB_QUERY_FILE_BASIC_INFO
				case 0x107: // SMB_QUERY_FILE_ALL_INFO
					W.Write(FileTime(D.CreationTime));
					W.Write(FileTime(D.LastAccessTime));
					W.Write(FileTime(D.LastWriteTime));
					W.Write(FileTime(D.LastWriteTime));
					W.Write(Attributes(D));
					W.Write(0);
					if (Level == 0x101)
						return 0;
					// ALL_INFO chains through the basic part, the standard part, an EA size and
					// then the name, which is the full Path.
					goto case 0x102;
				case 0x102: // SMB_QUERY_FILE_STANDARD_INFO
					W.Write(Size);
					W.Write(Size);
					// Link count 1, delete pending 0, then the directory flag and two reserved
					// bytes.
					W.Write(1);
					W.Write((byte)0);
					W.Write((byte)(Dir ? 1 : 0));
					W.Write((ushort)0);
					if (Level == 0x102)
						return 0;
					W.Write(0);
					goto case 0x104;
				case 0x103: // SMB_QUERY_FILE_EA_INFO
					W.Write(0);
					return 0;
				case 0x104: // SMB_QUERY_FILE_NAME_INFO
				case 0x108: // SMB_QUERY_FILE_ALT_NAME_INFO
					// NAME_INFO and ALL_INFO answer the full share path; ALT_NAME_INFO answers the
					// last component.
					if (Level == 0x104 || Level == 0x107)
						Name = Path;
					W.Write(Uni ? 2 * Name.Length : Name.Length);
					Bytes(W, Name, Uni);
					return 0;
				case 0x109: // SMB_QUERY_FILE_STREAM_INFO
				case 1022: // FileStreamInformation (pass through)
					// A directory gets an empty stream list; a file gets one unnamed data stream
					// entry. Its name is 14 bytes because "::$DATA" is 7 characters in UTF-16.
					if (Dir)
						return 0;
					W.Write(0);
					W.Write(14);
					W.Write(Size);
					W.Write(Size);
					Bytes(W, "::$DATA", true);
					return 0;
			}
			return 124;
		}

		static int FSInformation(IFilesystem FS, User U, int Level, bool Uni, BinaryWriter W)
		{
			fsattr A;
			int Result = FS.FSInfo(U, out A);
			if (Result != 0)
				return Result;
			string Service, NativeFileSystem, Comment;
			if ((Result = FS.GetService(out Service, out NativeFileSystem, out Comment)) != 0)
				return Result;
			// One unit is SectorUnit sectors of 512 bytes. For example SectorUnit 8 gives 4096, so
			// 1 GiB counts as 262144 units.
			long Unit = 512L * A.SectorUnit;
			switch (Level)
			{
				case 1: // SMB_INFO_ALLOCATION
					W.Write(0);
					W.Write(A.SectorUnit);
					W.Write((uint)Math.Min(A.TotalBytes / Unit, uint.MaxValue));
					W.Write((uint)Math.Min(A.FreeBytes / Unit, uint.MaxValue));
					W.Write((ushort)512);
					return 0;
				case 2: // SMB_INFO_VOLUME
					W.Write(0);
					// The length written is in characters, followed by the label in the session's
					// encoding.
					W.Write((byte)A.FSName.Length);
					Bytes(W, A.FSName, Uni);
					return 0;
				case 0x102: // SMB_QUERY_FS_VOLUME_INFO
					W.Write(0L);
					W.Write(0);
					W.Write(2 * A.FSName.Length);
					W.Write((ushort)0);
					Bytes(W, A.FSName, true);
					return 0;
				case 0x103: // SMB_QUERY_FS_SIZE_INFO
					W.Write(A.TotalBytes / Unit);
					W.Write(A.FreeBytes / Unit);
					W.Write(A.SectorUnit);
					W.Write(512);
					return 0;
				case 0x104: // SMB_QUERY_FS_DEVICE_INFO
					W.Write(7); // FILE_DEVICE_DISK
					W.Write(0);
					return 0;
				case 0x105: // SMB_QUERY_FS_ATTRIBUTE_INFO
					W.Write(3); // case sensitive search, case preserved names
					W.Write(255);
					W.Write(2 * NativeFileSystem.Length);
					Bytes(W, NativeFileSystem, true);
					return 0;
			}
			return 124;
		}

		//! NT_TRANSACT: IOCTL reaches IFilesystem.Ioctl (setup words and data as its input), its result is the answer's status
		static int NTTransact(Session S, User U, IFilesystem FS, SMBMessage In, SMBMessage Out)
		{
			if (In.getShortParameterAt(37) != (ushort)SMBMessage.SMB_COM_NT_TRANS.IOCTL)
				return STATUS_NOT_IMPLEMENTED;
			// The input is the setup words followed by the request's data bytes, taken at the data
			// offset and count read from these parameters.
			int SetupCount = In.getByteParameterAt(36), Count = In.getIntParameterAt(28);
			byte[] Input = new byte[2 * SetupCount + Count];
			Array.Copy(In.getMessageBuffer(), In.OFFSET + 39, Input, 0, 2 * SetupCount);
			Array.Copy(In.getMessageBuffer(), In.getIntParameterAt(32), Input, 2 * SetupCount, Count);
			byte[] Output = new byte[0];
			int Result = FS.Ioctl(U, Input, ref Output);
			if (Result != 0)
				return Result;
			// A filesystem that sets Output to null answers with no data.
			Output = Output ?? new byte[0];
			Out.WordCount = 19;
			// The output goes as data at the 4-aligned offset D, and the single setup word carries
			// its length.
			int D = (Out.ContentOffset + 3) & ~3;
			Out.setIntParameterAt(8, Output.Length);
			Out.setIntParameterAt(16, D);
			Out.setIntParameterAt(24, Output.Length);
			Out.setIntParameterAt(28, D);
			Out.setByteParameterAt(36, 1);
			Out.setShortParameterAt(37, Output.Length);
			Out.setBytesAt(D, Output, 0, Output.Length);
			Out.ByteCount = (ushort)(D + Output.Length - Out.ContentOffset);
			return 0;
		}
		#endregion
	}
}
