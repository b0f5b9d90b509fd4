/*
 * Answers SMB requests for each NetBIOS session number and keeps per-session state: logged-on
 * users, connected shares and the file systems behind them. Dispatch gets or replaces the Session
 * for the request's session number, locks it, and runs Execute once per command in an AndX chain,
 * filling the shared response message in place. Negotiate, SessionSetup and ECHO run without a
 * user. Any other command needs a UID that SessionSetup handed out, and the file commands also
 * need a TID from TreeConnect. Failures come back as status codes, which SetError turns into NT or
 * DOS errors, and HostAnnouncement builds a separate browse datagram.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

using Bramero.Interfaces;
using MicroKernel;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// Dispatches the SMB commands of a connection (SMBin) and builds the answer (SMBout), AndX chains included.
	/// </summary>
	internal partial class SMBCom
	{
		//! strings as UTF-16 when the client asks for it (false: the server answers in ASCII only)
		internal static bool UNICODE = true;

		#region state of a connection
		//! what a connection (lsn) holds: its users, trees, open files and searches
		internal partial class Session
		{
			/// <summary>
			/// Identifies the connection that owns this session number, so GetSession can tell when
			/// the number has been taken over by a new connection.
			/// </summary>
			internal int Connection;
			internal Dictionary<ushort, User> Users = new Dictionary<ushort, User>();
			internal Dictionary<ushort, IFilesystem> Trees = new Dictionary<ushort, IFilesystem>();
			internal SMBSend DomainController = null;
			/// <summary>
			/// UIDs and TIDs share this one counter, so a new id differs from every key already in
			/// Users or Trees.
			/// </summary>
			ushort NextId = 0;

			internal ushort NewId()
			{
				// ushort arithmetic wraps from 0xFFFF back to 0, which the loop skips, so 0 and
				// 0xFFFF are never handed out.
				do
					NextId++;
				while (NextId == 0 || NextId == 0xFFFF || Users.ContainsKey(NextId) || Trees.ContainsKey(NextId) || InUse(NextId));
				return NextId;
			}
		}

		/// <summary>
		/// Indexed by the byte session number, so all 256 possible values have a slot.
		/// </summary>
		static readonly Session[] Sessions = new Session[256];

		static Session GetSession(byte Lsn, int Connection)
		{
			lock (Sessions)
			{
				// A slot held by another connection is released first, which drops its users and
				// trees and closes its files, and then it is replaced by an empty session.
				if (Sessions[Lsn] == null || Sessions[Lsn].Connection != Connection)
				{
					if (Sessions[Lsn] != null)
						User.Release(Lsn);
					Sessions[Lsn] = new Session();
					Sessions[Lsn].Connection = Connection;
				}
				return Sessions[Lsn];
			}
		}

		//! a logged on user of a connection
		internal class User
		{
			internal string Name;
			internal string Domain;
			internal bool Guest;

			//! releases all users, trees, files and searches of the connection
			internal static void Release(byte LSN)
			{
				Session S;
				lock (Sessions)
				{
					// The session is detached under the array lock and cleaned up afterwards under
					// its own lock, so a request that already holds the session finishes before
					// its state is cleared.
					S = Sessions[LSN];
					Sessions[LSN] = null;
				}
				if (S == null)
					return;
				lock (S)
				{
					// Passes TID 0, which NewId never gives out, instead of the TID of one tree.
					CloseFiles(S, 0);
					if (SMB.UserCounter != null)
						SMB.UserCounter.RawValue -= S.Users.Count;
					if (SMB.ShareCounter != null)
						SMB.ShareCounter.RawValue -= S.Trees.Count;
					S.Users.Clear();
					S.Trees.Clear();
					if (S.DomainController != null)
					{
						// A failing hangup is ignored, so cleanup always finishes and the
						// reference is dropped.
						try { S.DomainController.NBHangup(); }
						catch (Exception) {}
						S.DomainController = null;
					}
				}
			}
		}

		//! the file systems of the shares, created through the microkernel
		internal class VFSC
		{
			static readonly List<IFilesystem> Loaded = new List<IFilesystem>();

			//! the share's file system: the IFilesystem reference whose description is the share name; null if there is none
			internal static IFilesystem Get(string Share)
			{
				try
				{
					// The lookup is case-insensitive on the share name, so "docs" and "DOCS" give
					// the same file system.
					IFilesystem FS = (IFilesystem)CreateReference("Bramero.Interface.IFilesystem", Share);
					// Loaded records each distinct file system once, whatever share or session
					// asked for it.
					lock (Loaded)
						if (FS != null && !Loaded.Contains(FS))
							Loaded.Add(FS);
					return FS;
				}
				catch (Exception e)
				{
					Trace.WriteLine("Warnung->Share '" + Share + "' kann nicht geladen werden: " + e.Message);
					return null;
				}
			}

			internal static List<IFilesystem> GetLoadedFilesystems()
			{
				lock (Loaded)
					return new List<IFilesystem>(Loaded);
			}
		}

		//! creates the object of the microkernel reference with that key type and description (null if there is none)
		static object CreateReference(string KeyType, string Description)
		{
			// The first reference whose description matches wins. Each match creates a new
			// instance.
			foreach (TypeReference T in ObjectFactory.typeReferenceList(KeyType))
				if (String.Compare(T.description, Description, true) == 0)
					return T.CreateInstance();
			return null;
		}
		#endregion

		#region errors
		// NT status codes used by the server itself
		internal const int STATUS_NOT_IMPLEMENTED = unchecked((int)0xC0000002);
		internal const int STATUS_INVALID_LEVEL = unchecked((int)0xC0000003);
		internal const int STATUS_LOGON_FAILURE = unchecked((int)0xC000006D);
		internal const int STATUS_BAD_NETWORK_NAME = unchecked((int)0xC00000CC);
		internal const int STATUS_SMB_BAD_TID = 0x00050002;
		internal const int STATUS_SMB_BAD_UID = 0x005B0002;
		internal const int STATUS_NO_MORE_FILES = unchecked((int)0x80000006);

		//! Windows error of the file system, NT status, DOS error (class << 16 | code)
		static readonly int[,] Errors = {
			{ 1, unchecked((int)0xC0000001), 0x00020001 },
			{ 2, unchecked((int)0xC0000034), 0x00010002 },
			{ 3, unchecked((int)0xC000003A), 0x00010003 },
			{ 5, unchecked((int)0xC0000022), 0x00010005 },
			{ 6, unchecked((int)0xC0000008), 0x00010006 },
			{ 18, STATUS_NO_MORE_FILES, 0x00010012 },
			{ 29, unchecked((int)0xC0000185), 0x0003001D },
			{ 30, unchecked((int)0xC0000185), 0x0003001E },
			{ 32, unchecked((int)0xC0000043), 0x00010020 },
			{ 33, unchecked((int)0xC0000055), 0x00010021 },
			{ 80, unchecked((int)0xC0000035), 0x00010050 },
			{ 87, unchecked((int)0xC000000D), 0x00010057 },
			{ 124, STATUS_INVALID_LEVEL, 0x0001007C },
			{ 132, unchecked((int)0xC0000185), 0x00010084 },
			{ 145, unchecked((int)0xC0000101), 0x00010091 },
			{ -1, STATUS_NOT_IMPLEMENTED, 0x00020040 },
			{ -1, STATUS_LOGON_FAILURE, 0x00020002 },
			{ -1, STATUS_BAD_NETWORK_NAME, 0x00020006 },
			{ -1, STATUS_SMB_BAD_TID, 0x00020005 },
			{ -1, STATUS_SMB_BAD_UID, 0x0002005B },
		};

		//! sets the error into the answer: NT status or DOS error, as the client's FLAGS2 asks
		internal static void SetError(SMBMessage In, SMBMessage Out, int Code)
		{
			// Defaults for a code not found in Errors: a small Windows error keeps the
			// unsuccessful NT status and becomes DOS class 1, so code 100 gives DOS 0x00010064.
			int NT = unchecked((int)0xC0000001), DOS = (int)SMBMessage.ERROR.SERVER_ERROR;
			// A negative code or one of 0x10000 or more is already an NT status or a class/code
			// pair, and it is taken as both until the table says otherwise.
			if (Code < 0 || Code >= 0x10000)
				NT = DOS = Code;
			else
				DOS = 0x00010000 | Code;
			// The loop does not stop at the first hit, so the last matching row wins. For an NT
			// code of 0xC0000185 that is the row for 132, giving DOS 0x00010084.
			for (int i = 0; i < Errors.GetLength(0); i++)
				if (Errors[i, 0] == Code || Errors[i, 1] == Code)
				{
					NT = Errors[i, 1];
					DOS = Errors[i, 2];
				}
			// An NT status with no table row would leave a negative DOS value, so it falls back to
			// the general server error.
			if (DOS < 0)
				DOS = (int)SMBMessage.ERROR.SERVER_ERROR;
			if ((In.Flags2 & SMBMessage.FLAG2.NT_ERROR_CODES) != 0)
				Out.NTErrorCode = NT;
			else
				Out.DOSError = (SMBMessage.ERROR)DOS;
		}
		#endregion

		#region dispatch
		/// <summary>
		/// Lists the commands whose parameter block begins with the AndX header: next command,
		/// reserved byte, offset of the next block.
		/// </summary>
		static bool IsAndX(SMBMessage.SMB_COM Command)
		{
			switch (Command)
			{
				case SMBMessage.SMB_COM.SESSION_SETUP_ANDX:
				case SMBMessage.SMB_COM.LOGOFF_ANDX:
				case SMBMessage.SMB_COM.TREE_CONNECT_ANDX:
				case SMBMessage.SMB_COM.OPEN_ANDX:
				case SMBMessage.SMB_COM.READ_ANDX:
				case SMBMessage.SMB_COM.WRITE_ANDX:
				case SMBMessage.SMB_COM.LOCKING_ANDX:
				case SMBMessage.SMB_COM.NT_CREATE_ANDX:
					return true;
			}
			return false;
		}

		//! answers SMBin in SMBout, following AndX chains; false drops the connection
		internal static bool Dispatch(SMB.NetWorkPacket Packet)
		{
			SMBMessage In = Packet.SMBin, Out = Packet.SMBout;
			Session S = GetSession(In.lsn, In.connection);
			lock (S)
			{
				Out.reset();
				Out.Command = In.Command;
				Out.TID = In.TID;
				Out.PID = In.PID;
				Out.UID = In.UID;
				Out.MID = In.MID;
				Out.Flags = SMBMessage.FLAG.IS_RESPONSE | SMBMessage.FLAG.CASELESS_PATHNAMES;
				// Unicode is announced only if the client asked for it and the server allows it.
				// NT status codes are echoed as the client requested.
				Out.Flags2 = (In.Flags2 & (SMBMessage.FLAG2.NT_ERROR_CODES | (UNICODE ? SMBMessage.FLAG2.STRING_AS_UNICODE : 0)))
					| SMBMessage.FLAG2.CAN_LONG_NAMES | SMBMessage.FLAG2.IS_LONG_NAME;
				SMBMessage.SMB_COM Command = In.Command;
				while (true)
				{
					// Each command in a chain starts with empty words and bytes at the current
					// OFFSET, so it cannot pick up data from the one before.
					Out.WordCount = 0;
					Out.ByteCount = 0;
					int Error;
					try
					{
						Error = Execute(Command, S, In, Out);
					}
					catch (Exception e)
					{
						Trace.WriteLine("Warnung->" + Command + " gescheitert: " + e.Message);
						// An unexpected exception becomes error 87, which SetError maps to
						// 0xC000000D.
						Error = e is SMBException ? (int)((SMBException)e).Error : 87;
					}
					if (Error != 0)
					{
						Out.WordCount = 0;
						Out.ByteCount = 0;
						SetError(In, Out, Error);
					}
					// A failure ends the chain, so later commands are never run. An answer with
					// fewer than two words has no room for the AndX header.
					if (Error != 0 || !IsAndX(Command) || Out.WordCount < 2)
						break;
					byte Next = In.getByteParameterAt(1);
					Out.setByteParameterAt(1, Next);
					Out.setByteParameterAt(2, 0);
					// The AndX offset points just past the answer written so far, which is where
					// the next command's block will go.
					Out.setShortParameterAt(3, Next == (byte)SMBMessage.SMB_COM.END_OF_ANDX ? 0 : Out.MessageSize);
					if (Next == (byte)SMBMessage.SMB_COM.END_OF_ANDX)
						break;
					Out.OFFSET = Out.MessageSize;
					// The request's own AndX offset locates the next command to read.
					In.OFFSET = In.getShortParameterAt(3);
					Command = (SMBMessage.SMB_COM)Next;
				}
				// The size covers every block in the chain. The return is always true, so Dispatch
				// itself never drops the connection.
				Out.Size = Out.MessageSize;
			}
			return true;
		}

		static int Execute(SMBMessage.SMB_COM Command, Session S, SMBMessage In, SMBMessage Out)
		{
			switch (Command)
			{
				case SMBMessage.SMB_COM.NEGOTIATE:
					return Negotiate(S, In, Out);
				case SMBMessage.SMB_COM.SESSION_SETUP_ANDX:
					return SessionSetup(S, In, Out);
				case SMBMessage.SMB_COM.ECHO:
					Out.WordCount = 1;
					// Sequence number 1, followed by the request's data copied back unchanged.
					Out.setShortParameterAt(1, 1);
					Out.setContent(In.getMessageBuffer(), In.ContentOffset, In.ByteCount);
					return 0;
				case SMBMessage.SMB_COM.LOGOFF_ANDX:
				case SMBMessage.SMB_COM.TREE_CONNECT_ANDX:
				case SMBMessage.SMB_COM.TREE_DISCONNECT:
					break;
				default:
					// Any command not handled here or in FileCommands is refused before the UID
					// check.
					if (Array.IndexOf(FileCommands, Command) < 0)
						return STATUS_NOT_IMPLEMENTED;
					break;
			}
			// The UID is read from Out, where Dispatch copied the request's UID, so later commands
			// in a chain use the same one.
			if (!S.Users.ContainsKey(Out.UID))
				return STATUS_SMB_BAD_UID;
			switch (Command)
			{
				case SMBMessage.SMB_COM.LOGOFF_ANDX:
					S.Users.Remove(Out.UID);
					if (SMB.UserCounter != null)
						SMB.UserCounter.RawValue--;
					Out.WordCount = 2;
					return 0;
				case SMBMessage.SMB_COM.TREE_CONNECT_ANDX:
					return TreeConnect(S, In, Out);
			}
			IFilesystem FS;
			if (!S.Trees.TryGetValue(Out.TID, out FS))
				return STATUS_SMB_BAD_TID;
			if (Command == SMBMessage.SMB_COM.TREE_DISCONNECT)
			{
				// Only the files of this tree are closed. The other trees of the session stay
				// connected.
				CloseFiles(S, Out.TID);
				S.Trees.Remove(Out.TID);
				if (SMB.ShareCounter != null)
					SMB.ShareCounter.RawValue--;
				return 0;
			}
			return FileCommand(Command, S, S.Users[Out.UID], FS, In, Out);
		}
		#endregion

		#region strings
		static bool Unicode(SMBMessage In)
		{
			return UNICODE && (In.Flags2 & SMBMessage.FLAG2.STRING_AS_UNICODE) != 0;
		}

		//! reads the zero terminated string at Pos (UTF-16 aligned when the client sends unicode)
		static string GetString(SMBMessage In, ref int Pos, bool Unicode)
		{
			string Result;
			// The read is limited to the bytes left in the data area, and Pos moves past the
			// terminator.
			Pos += In.getZTAsciiStringAt(out Result, Pos, In.ContentOffset + In.ByteCount - Pos, false, Unicode);
			return Result;
		}

		//! writes the zero terminated string at Pos, returns the new position
		static int PutString(SMBMessage Out, int Pos, string S, bool Unicode)
		{
			return Pos + Out.setZTAsciiStringAt(Pos, S, Unicode);
		}
		#endregion

		#region session
		static int Negotiate(Session S, SMBMessage In, SMBMessage Out)
		{
			int Pos = In.ContentOffset, End = Pos + In.ByteCount, Index = -1;
			// Each dialect is a 0x02 byte followed by a zero-terminated ASCII string. Index keeps
			// the last "NT LM 0.12", so dialects "LANMAN1.0", "NT LM 0.12" give Index 1.
			for (int i = 0; Pos < End; i++)
			{
				Pos++; // buffer format 0x02
				if (GetString(In, ref Pos, false) == "NT LM 0.12")
					Index = i;
			}
			if (Index < 0)
			{
				Out.WordCount = 1;
				// Index 0xFFFF tells the client none of its dialects is accepted, and this still
				// counts as success.
				Out.setShortParameterAt(1, 0xFFFF);
				return 0;
			}
			byte[] Challenge = null;
			if (!String.IsNullOrEmpty(SMB.DomainController))
				Challenge = DomainControllerChallenge(S);
			// If a domain controller is configured but gives no challenge, a local one is created
			// for this session number and later read back by SessionSetup.
			if (Challenge == null)
				Challenge = SMB.Connection.CreateChallenge(In.lsn);
			SMBMessage.CAP Cap = SMBMessage.CAP.LARGE_FILES | SMBMessage.CAP.NT_SMBS | SMBMessage.CAP.STATUS32 | SMBMessage.CAP.CAP_NT_FIND;
			if (UNICODE)
				Cap |= SMBMessage.CAP.UNICODE;
			Out.WordCount = 17;
			Out.setShortParameterAt(1, Index);
			Out.setByteParameterAt(3, 3); // user level, challenge/response
			Out.setShortParameterAt(4, SMB.Threads);
			Out.setShortParameterAt(6, 1);
			Out.setIntParameterAt(8, (int)SMB.BufferSize);
			Out.setIntParameterAt(12, 65536);
			Out.setIntParameterAt(16, 0);
			Out.setIntParameterAt(20, (uint)Cap);
			Out.setLongParameterAt(24, (ulong)DateTime.UtcNow.ToFileTimeUtc());
			// Minutes to add to local time to get UTC, so UTC+1 is sent as -60.
			Out.setShortParameterAt(32, (int)-TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);
			Out.setByteParameterAt(34, (byte)Challenge.Length);
			int Data = Out.ContentOffset;
			Out.setBytesAt(Data, Challenge, 0, Challenge.Length);
			// the domain name follows the challenge unaligned
			byte[] Domain = (Unicode(In) ? Encoding.Unicode : Encoding.GetEncoding(850)).GetBytes(SMB.LanManGroup + "\0");
			Out.setBytesAt(Data + Challenge.Length, Domain, 0, Domain.Length);
			Out.ByteCount = (ushort)(Challenge.Length + Domain.Length);
			return 0;
		}

		static int SessionSetup(Session S, SMBMessage In, SMBMessage Out)
		{
			int Words = In.WordCount;
			// 13 words is the NT form with two password fields, and 10 words is the older form
			// with one. Any other count is invalid.
			if (Words != 13 && Words != 10)
				return 87;
			byte[] LM, NT;
			int Pos = In.ContentOffset;
			Pos += In.getBytesAt(out LM, Pos, In.getShortParameterAt(15));
			Pos += In.getBytesAt(out NT, Pos, Words == 13 ? In.getShortParameterAt(17) : 0);
			// Only the 13-word form can carry unicode strings, and the 10-word form is always read
			// as ASCII.
			bool Uni = Words == 13 && Unicode(In);
			User U = new User();
			U.Name = GetString(In, ref Pos, Uni);
			U.Domain = GetString(In, ref Pos, Uni);
			// An empty account name logs on as guest without any password check.
			U.Guest = U.Name == "";
			if (!U.Guest)
			{
				bool Valid;
				if (S.DomainController != null)
				{
					int Result = DomainControllerLogon(S, U, LM, NT, out Valid);
					if (Result != 0)
						return Result;
				}
				else
				{
					IAuth Auth = (IAuth)CreateReference("Bramero.Interface.IAuth", "Logon");
					// With no domain controller, the passwords are checked against the challenge
					// sent at negotiate for this session number. If no Logon reference is found,
					// the logon fails.
					Valid = Auth != null && Auth.Logon(U.Domain, U.Name, SMB.Connection.GetChallenge(In.lsn), LM, NT);
				}
				if (!Valid)
					return STATUS_LOGON_FAILURE;
			}
			ushort UID = S.NewId();
			S.Users[UID] = U;
			if (SMB.UserCounter != null)
				SMB.UserCounter.RawValue++;
			Out.UID = UID;
			Out.WordCount = 3;
			// Bit 0 of the action word tells the client it was logged on as guest.
			Out.setShortParameterAt(5, U.Guest ? 1 : 0);
			// The reply strings follow the client's flag even for the 10-word form, whose request
			// strings were read as ASCII.
			Uni = Unicode(In);
			Pos = PutString(Out, Out.ContentOffset, "Windows 5.0", Uni);
			Pos = PutString(Out, Pos, "Bramero Portal SMB", Uni);
			Pos = PutString(Out, Pos, SMB.LanManGroup, Uni);
			Out.ByteCount = (ushort)(Pos - Out.ContentOffset);
			return 0;
		}

		static int TreeConnect(Session S, SMBMessage In, SMBMessage Out)
		{
			// Skips the password, whose length is the word at offset 7, to reach the path.
			int Pos = In.ContentOffset + In.getShortParameterAt(7);
			string Path = GetString(In, ref Pos, Unicode(In));
			// The share is whatever follows the last backslash, so "\\HOST\DOCS" gives "DOCS". A
			// path without a backslash is used whole.
			string Share = Path.Substring(Path.LastIndexOf('\\') + 1);
			IFilesystem FS = VFSC.Get(Share);
			if (FS == null)
				return STATUS_BAD_NETWORK_NAME;
			string Service, NativeFileSystem, Comment;
			int Result = FS.GetService(out Service, out NativeFileSystem, out Comment);
			if (Result != 0)
				return Result;
			// A share that exists but whose GetService fails gets no TID.
			ushort TID = S.NewId();
			S.Trees[TID] = FS;
			if (SMB.ShareCounter != null)
				SMB.ShareCounter.RawValue++;
			Out.TID = TID;
			Out.WordCount = 3;
			Out.setShortParameterAt(5, 1); // SMB_SUPPORT_SEARCH_BITS
			// The service name is always written in ASCII. Only the native file system name
			// follows the client's unicode flag.
			Pos = PutString(Out, Out.ContentOffset, Service, false);
			Pos = PutString(Out, Pos, NativeFileSystem, Unicode(In));
			Out.ByteCount = (ushort)(Pos - Out.ContentOffset);
			return 0;
		}
		#endregion

		#region host announcement
		//! builds the browser's host announcement: a TRANSACTION to \MAILSLOT\BROWSE
		internal static bool HostAnnouncement(SMB.NetWorkPacket Packet)
		{
			SMBMessage Out = Packet.SMBout;
			Out.reset();
			Out.Command = SMBMessage.SMB_COM.TRANSACTION;
			Out.WordCount = 17;
			const string Mailslot = "\\MAILSLOT\\BROWSE";
			// 32 bytes of fixed fields, then a last zero byte that ends an empty comment. The
			// server name field runs from byte 6 to 21, so at most 15 characters fit and byte 21
			// stays 0.
			byte[] Data = new byte[32 + 1];
			Data[0] = 1; // HostAnnouncement
			// 720000 ms is a period of 12 minutes.
			BitConverter.GetBytes(720000).CopyTo(Data, 2); // periodicity in ms
			Encoding.ASCII.GetBytes(SMB.ServerName.Trim(), 0, Math.Min(15, SMB.ServerName.Trim().Length), Data, 6);
			Data[22] = 5; // OS major
			Data[23] = 0;
			BitConverter.GetBytes(0x00000003).CopyTo(Data, 24); // SV_TYPE_WORKSTATION | SV_TYPE_SERVER
			Data[28] = 15; // browser version
			Data[29] = 1;
			BitConverter.GetBytes((ushort)0xAA55).CopyTo(Data, 30);
			// The data sits right after the mailslot name and its terminator, 17 bytes into the
			// data area.
			int DataOffset = Out.ContentOffset + Mailslot.Length + 1;
			Out.setShortParameterAt(3, Data.Length); // total data
			Out.setShortParameterAt(23, Data.Length);
			Out.setShortParameterAt(25, DataOffset);
			Out.setByteParameterAt(27, 3); // setup words
			Out.setShortParameterAt(29, 1); // mailslot write
			Out.setShortParameterAt(31, 1);
			Out.setShortParameterAt(33, 2);
			PutString(Out, Out.ContentOffset, Mailslot, false);
			Out.setBytesAt(DataOffset, Data, 0, Data.Length);
			// 17 bytes of name plus 33 of data give a byte count of 50.
			Out.ByteCount = (ushort)(DataOffset + Data.Length - Out.ContentOffset);
			Out.Size = Out.MessageSize;
			return true;
		}
		#endregion
	}
}
