#define TRACE

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using MicroKernel;
using System.Windows.Forms;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// This class holds all needed client functions for master and slave browser, client and server.
	/// </summary>
	public class SMBSend
	{
		#region Protected Const
		// This is the maximum buffer size of a CIFS client. This value is NOT
		// the value of the initial buffer allocation but the maximum value. Currently
		// set to 4 kByte.
		const Int32 Client_MaxBufferSize = 4096;

		// This is the maximum number of parallel command processed sent by the client.
		// Should always be at least the MaxMpxCount on server site.
		const UInt16 Client_MaxMpxCount = 2;

		/// <summary>
		/// Length of a NetBIOS name: 15 name characters plus one trailing type byte.
		/// </summary>
		const Int32 NBNameLength = 16;
		/// <summary>
		/// Size of the fixed SMB header. Parameter index 0 (WordCount) sits at this byte, so
		/// parameter index n is at byte OFFSET + n.
		/// </summary>
		const int OFFSET = 32;
		#endregion

		#region Private Class
		/// <summary>
		/// This is an intern class. This module-globale class is used to get a new
		/// connection id for an opened NetBios connection. It should easy comparing
		/// of two connections.
		/// </summary>
		private class Connection
		{
			/// <summary>
			/// The last id handed out. Ids run from 1 to Int32.MaxValue - 1 and never reach 0,
			/// because 0 marks a free slot in lsn.
			/// </summary>
			private static Int32 connection = 0;
			/// <summary>
			/// Maps a NetBIOS LSN to the connection id that currently owns it. This state is
			/// static, so all SMBSend instances share it.
			/// </summary>
			private static Int32[] lsn = new Int32[255];

			// This class is not instanciable.
			private Connection()
			{
			}

			/// <summary>
			/// This method will allocate a new connection id and return them.
			/// </summary>
			/// <param name="Lsn">The netbios connection number to use.</param>
			/// <returns>The new connection id.</returns>
			internal static Int32 Open(byte Lsn)
			{
				// Wraps before reaching Int32.MaxValue: after 2147483646 the increment yields
				// MaxValue, which is reset to 1.
				connection++;
				if (connection == Int32.MaxValue) connection = 1;
				// Overwrites any older id for this LSN, so a message stamped with the previous id
				// fails Valid once the LSN is reused.
				lsn[Lsn] = connection;
				return connection;
			}

			/// <summary>
			/// This method is checking if an given LSN is valid for the connection number.
			/// </summary>
			/// <param name="Lsn">The NetBios connection id.</param>
			/// <param name="Con">The last read connection id.</param>
			/// <returns>true if valid, false if Lsn is invalid (means free or reserved
			/// for other connection.</returns>
			internal static bool Valid(byte Lsn, Int32 Con)
			{
				return (lsn[Lsn] == Con);
			}

			/// <summary>
			/// This method close a connection and invalidate all connection ids.
			/// </summary>
			/// <param name="Lsn">The connection (NetBios) id.</param>
			internal static void Close(byte Lsn)
			{
				// Slot value 0 never equals an id returned by Open, so every id for this LSN
				// becomes invalid.
				lsn[Lsn] = 0;
			}
		} // class Connection
		#endregion

		#region Data Types
		/// <summary>
		/// Contains server list items of a SMB browser server.
		/// </summary>
		public struct ServerList
		{
			public string Server;			// Server/Machine name
			public string Comment;			// Server descriptive comment
		}

		/// <summary>
		/// Contains items of a SMB share enumeration.
		/// </summary>
		public struct ShareList
		{
			public string Name;			// Share name
			public string Remark;			// Share descriptive remark
		}
		#endregion		
		
		#region Private Variables and Type Defs
		/// <summary>
		/// Stays 0 until NBCall succeeds. NBCall treats an LSN of 0 as a failed call.
		/// </summary>
		private byte lsn = 0;
		private Int32 connection = 0;
		private Int32 BufferSize = Client_MaxBufferSize;

		private string Host = "";
		private string MyName = "";
		private bool Client_Unicode = true;

		/// <summary>
		/// Stays 0 until Negotiate reads a 17-word reply. Every Math.Min against it then yields a
		/// buffer size of 0.
		/// </summary>
		private Int32 Server_MaxBufferSize = 0;

		/// <summary>
		/// -1 means no capabilities have been read yet.
		/// </summary>
		private Int32 Server_Cap = -1;

		private bool Server_SecurityMode_Encrypt = false;
		/// <summary>
		/// Until Negotiate says otherwise, passwords are routed as share-level (see
		/// SetPasswordResponse).
		/// </summary>
		private bool Server_SecurityMode_Share = true;
		private UInt16 Server_MaxMpxCount = 0;
		private Int32 Server_SessionKey = 0;
		internal byte[] Server_Challenge = null;
		internal bool Connected = false;

		#endregion Private Variables and Type Defs

		/// <summary>
		/// Not usable: an instance always needs a host name.
		/// </summary>
		private SMBSend()
		{
		}
      
		/// <summary>
		/// Constructor that defines the server to connect to and specify a user name
		/// and if unicode is preferred for server and client answers.
		/// </summary>
		/// <param name="_Host">The name of the destination host.</param>
		/// <param name="_Unicode">true if unicode is advised to server, otherwise false.</param>
		public SMBSend(string _Host, bool _Unicode)
		{
			// NetBIOS names are upper case and padded to 16 characters. Type 0x20 replaces the
			// 16th character; see SetNetbiosNameType.
			Host = MakeNetbiosName(_Host.ToUpper());
			SetNetbiosNameType(ref Host, 0x20); // file server service

			MyName = MakeNetbiosName(SystemInformation.ComputerName.ToUpper());
			// Type 0 is the workstation suffix for this machine's own name.
			SetNetbiosNameType(ref MyName, 0);

			Client_Unicode = _Unicode;
		}
      
		/// <summary>
		/// Closes a established connection to Host using NetBios handup function.
		/// </summary>
		public void NBHangup()
		{
			// Hangup runs at most once per successful NBCall.
			if (!Connected) return;
			// Cleared before the hangup result is checked, so SendandReceive refuses to send even
			// if the hangup fails. The Connection slot is freed only on success.
			Connected = false;
			NB.RET Result = NB.Hangup(lsn);
			if (!NB.SUCCESS(Result))
			{
				Trace.WriteLine("Fatal->NBHandup liefert Fehlercode: " + Result);
				throw new SMBException("NetBios-Verbindung konnte nicht geschlossen werden.", SMBMessage.ERROR.SERVER_ERROR);
			}
			SMBSend.Connection.Close(lsn);
		}

		/// <summary>
		/// Uses the NetBios Call function to establish a connection to a server. If 
		/// registerClient is true, the host tries to find an NetBios server and than
		/// adds such client name to the name table.
		/// </summary>
		/// <param name="Client">The net bios name that should be used for the client.</param>
		/// <param name="registerClient">if true a netbios server is registered, otherwise
		/// an already availbale client name is used (true use case).</param>
		public void NBCall(string Client, bool registerClient)
		{
			// Reset first, so any exception below leaves the instance unconnected.
			Connected = false;
			NB.RET Result;
			NB.NCB nbCall = new NB.NCB();
			if (registerClient)
			{
				Result = NB.FindFirstLanaWithName(MyName);
				if (!NB.SUCCESS(Result))
				{
					Trace.WriteLine("Fatal->NBReset/NBFind liefert Fehlercode: " + Result);
					throw new SMBException("Kein NetBios Stack gefunden. CIFS Client kann nicht gestartet werden.", SMBMessage.ERROR.SERVER_ERROR);
				}
				
				byte num;
				// The client name gets the same padding and type byte 0 as MyName.
				Client = MakeNetbiosName(Client);
				SetNetbiosNameType(ref Client, 0);
				Result = NB.AddName(Client, out num);
				if (!NB.SUCCESS(Result))
				{
					switch (Result)
					{
						case NB.RET.NRC_INUSE:
							Trace.WriteLine("Fatal->NBAddName gescheitert. Name already defined.");
							break;

						default:
							Trace.WriteLine("Fatal->NBAddName gescheitert, ErrorCode: " + Result);
							break;
					}
					
					throw new SMBException("Server konnte nicht am NetBios-Stack angemeldet werden.", SMBMessage.ERROR.SERVER_ERROR);
				}
			}
			
			Result = NB.Call(Host, Client, 0, ref nbCall);
			// A session number of 0 is not a usable session even when the call result is reported
			// as success.
			if (!NB.SUCCESS(Result) || (nbCall.ncb_lsn == 0))
			{
				Trace.WriteLine("Fatal->Server '" + Host + " konnte nicht gefunden werden, Fehler: " + Result);
				throw new SMBException("Server konnte nicht gefunden werden.", SMBMessage.ERROR.SERVER_ERROR);
			}
			lsn = nbCall.ncb_lsn;
			// Message buffers carry this id, so later messages can be checked against the LSN's
			// current owner.
			connection = SMBSend.Connection.Open(lsn);
			Connected = true;
		}

		/// <summary>
		/// Creates a new SMB packet with the set command as requested and fills 
		/// all params with the correct values and the command with parameter byte count 0.
		/// </summary>
		/// <param name="command">The command to set.</param>
		/// <returns>A new created SMB packet with the request and size and set offset value
		/// for the first word _andx_ after the standard format (offset 36 byte).</returns>
		private SMBMessage CreateSMBPacketAndX(SMBMessage.SMB_COM command)
		{
			SMBMessage smb = CreateSMBPacket(command);

			// The AndX block takes parameter bytes 1 to 4: next command, reserved, offset.
			// END_OF_ANDX holds until AddNextRequest overwrites it.
			smb.setByteParameterAt(1, (byte) SMBMessage.SMB_COM.END_OF_ANDX); // No AndX command

			smb.setByteParameterAt(2, 0); // No Reserved
			smb.setShortParameterAt(3, 0); // No Offset for next command

			return smb;
		}

		/// <summary>
		/// Allocate a new smb buffer packet. This standard SMB packet can be used
		/// by any kind of SMB command.
		/// </summary>
		/// <param name="command">The SMB command to set.</param>
		/// <returns>The new buffer.</returns>
		private SMBMessage CreateSMBPacket(SMBMessage.SMB_COM command)
		{
			// Buffer size is BufferSize at the time of the call. The session setup builders lower
			// it to the negotiated size.
			SMBMessage smb = new SMBMessage(BufferSize, lsn, connection);
			smb.reset();
			smb.Command = command;

			// Handle incoming and outgoing path names the same
			smb.Flags = SMBMessage.FLAG.CASELESS_PATHNAMES | SMBMessage.FLAG.CANONICAL_PATHNAMES;

			smb.Flags2 = SMBMessage.FLAG2.CAN_LONG_NAMES;
			if (Client_Unicode)
				smb.Flags2 |= SMBMessage.FLAG2.STRING_AS_UNICODE;

			smb.Flags2 |= SMBMessage.FLAG2.NT_ERROR_CODES;

			// The process id is used as process identifier.
			int pid = Process.GetCurrentProcess().Id;
			// The 32-bit process id is split across two header words, for example pid 0x12345
			// gives PID 0x2345 and MID 0x0001.
			smb.PID = (UInt16)(pid & 0x0000FFFF);
			smb.MID = (UInt16)(pid >> 16);

			// Header only. Builders reset Size to MessageSize once parameters and bytes are set.
			smb.Size = OFFSET; // No parameters, so message container size should be the header size;

			return smb;
		}

		/// <summary>
		/// Sends a negotiate message to the server and read answer.
		/// </summary>
		/// <returns>ErrorCode. Returns class ErrorCode static values. If ERROR_SUCCESS (0),
		/// then no error occured and no Warning messages are at the Trace listener.</returns>
		public Int32 Negotiate()
		{
			// Cleared so a challenge from an earlier negotiation is never reused if this one fails
			// or returns no key.
			Server_Challenge = null;
			SMBMessage req = CreateSMBPacket(SMBMessage.SMB_COM.NEGOTIATE);

			req.WordCount = 0; // Defined no parameters, so no params exist.
			// Parameter index 3 is byte 35: after WordCount (32) and ByteCount (33 to 34) comes
			// the buffer format byte, then the dialect at 36.
			req.setByteParameterAt(3, SMBMessage.DT_DIALECT); // buffer format of the dialect string after the ByteCount
			
			const string data = "NT LM 0.12";
			req.setAsciiStringAt(36, data);
			// The string starts at parameter index 4, so the terminator lands at index 4 + 10 = 14
			// (byte 46).
			req.setByteParameterAt(4 + data.Length, 0); // Last Zero String terminator
			// "NT LM 0.12" is 10 characters, so ByteCount = 10 + 1 + 1 = 12.
			req.ByteCount = (UInt16) (data.Length + 1 + 1); // Name + Zero string ended + Buffer format byte
			
			// finish building the request
			req.Size = req.MessageSize;

			// Send and read answer
			SMBMessage re = SendandReceive(req);
			if (re.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + re.NTErrorCode);
				return re.ErrorCode;
			}

			// cacluate packet length. can be a response for a request for charset version (2040
			// bytes) or for an extended version with enhanced security descriptior (more then
			// 2040 byte).
			System.Int32 WordCount = re.WordCount; // Include ByteCount which is not in MessageSize yet (not read!)
			
			// We can check if an error has occured
			Int32 ErrCode = re.getShortParameterAt(1);
			// The request offers a single dialect, so only index 0 means it was accepted.
			if (ErrCode != 0)
			{
				Trace.WriteLine("Warning->No successful negotiaten of a dialect possible.");
				return -1;
			}

			switch (WordCount)
			{
				// Returns success but leaves all Server_ fields at their previous values.
				case 1: // Seems to be a Core Protocol(there is no WordCount = 2 or 13 specified).
					// More detailed investigation is not supported by this implmentation.
					break;
				case 17: // Extended NT LM 0.12 or extensions NT CIFS
					// A 17-word reply fills parameter bytes 1 to 34. The challenge length is the
					// last of them, at 34.
					byte SecurityMode = re.getByteParameterAt(3);
					// Bit 1 requests challenge/response passwords, and SetPasswordResponse refuses
					// to send a password without it. Bit 0 clear means share-level security.
					Server_SecurityMode_Encrypt = ((SecurityMode & 2) == 2); // true for Encrypt, false for Plaintext
					Server_SecurityMode_Share = ((SecurityMode & 1) == 0); // true for Share passwords, false for user level
					// authentication (depreacted with NT LM 0.12 and NT CIFS).
					Server_MaxMpxCount = re.getShortParameterAt(4); // Max pending outstding commands
					UInt16 MaxVcs = re.getShortParameterAt(6);
					Server_MaxBufferSize = re.getIntParameterAt(8); // Max buffer size
					Int32 MaxRawSize = re.getIntParameterAt(12); // Max raw buffer size
					Server_SessionKey = re.getIntParameterAt(16); // Only used in pre-LANMAN2 to represent a LAN Session
					Server_Cap = re.getIntParameterAt(20); // set of capabilities
					// Every later request builder reads Client_Unicode, so Negotiate has to run
					// before them for this downgrade to take effect.
					if ((Server_Cap & 0x04) == 0) Client_Unicode = false; // Turn off UNICODE support if not supported by server
					Int32 timeHigh = re.getIntParameterAt(24); // represents GMT time high 4 bytes
					Int32 timeLow = re.getIntParameterAt(28); // represents GMT time low 4 bytes
					Int64 SystemTime = timeLow | timeHigh;
					UInt16 Timezone = re.getShortParameterAt(32); // represents time zone in minutes (offset) from UTC
					byte keyLength = re.getByteParameterAt(34); // challenge length
					Int32 Offset = re.ContentOffset;
					// With keyLength 0, Server_Challenge stays null as set at the top.
					if (keyLength != 0)
					{
						Server_Challenge = new byte[keyLength];
						for (int i = 0; i < keyLength; i++)
							Server_Challenge[i] = re.getByteAt(i + Offset);
					}
					break;
				default:
					Trace.WriteLine("Warning->Unexpected length of the answer: " + WordCount);
					return -1;
			}
			return 0; // Understood this Dialect
		}
		
		/// <summary>
		/// Establishes a session and creates tree connection of a share with
		/// one single request.
		/// </summary>
		/// <param name="Domain">The name of the destination domain.</param>
		/// <param name="UserName">The username to logon at the destination domain.</param>
		/// <param name="Password">The password for the username.</param>
		/// <param name="Share">The name of the share.</param>
		/// <param name="Service">The service used to access.</param>
		/// <param name="UID">The returned UID from server if successfull.</param>
		/// <param name="Authenticated">If logon was as guest returns false, otherwise true.</param>
		/// <param name="TID">The returned TID tree connection id if successful.</param>
		/// <returns></returns>
		public Int32 SessionSetupAndX10TreeConnect
			(
			string Domain,
			string UserName,
			string Password,
			string Share,
			string Service,
			out UInt16 UID,
			out bool Authenticated,
			out UInt16 TID
			)
		{
			// Preset to 0xFFFF so an early return never leaves a usable-looking id.
			TID = 0xFFFF;
			UID = 0xFFFF;

			// The tree connect is built first with UID 0xFFFF, because the UID only exists once
			// the server answers the session setup it is chained to.
			SMBMessage ReqTreeConnect = TreeConnectCreateRequest
				(
				0xFFFF,
				Share,
				Password,
				Service
				);

			SMBMessage ReqSession = SessionSetup10CreateRequest
				(
				Domain,
				UserName,
				Password
				);

			// Both commands go out in one packet. The response holds both replies in the same
			// order.
			AddNextRequest(ReqSession, ReqTreeConnect);

			SMBMessage ResTreeConnect = SendandReceive(ReqSession);
			
			Int32 Res = SessionSetupProcessResponse(ResTreeConnect, out UID, out Authenticated);
			if (Res != 0) return Res;

			// Shifts the chained tree connect reply to the header offset so
			// TreeConnectProcessResponse reads it like a plain response.
			MoveToNextResponse(ResTreeConnect);

			Res = TreeConnectProcessResponse(ResTreeConnect, out TID);
			
			return Res;
		}
		#region SessionSetupAndX LANMAN 0.1 Dialect
		/// <summary>
		/// Builds the request for LANMAN 1.0 Dialect.
		/// </summary>
		/// <param name="Domain">The name of the destination domain.</param>
		/// <param name="UserName">The username.</param>
		/// <param name="Password">The password for the username.</param>
		/// <returns>The request as a SMBMessage type.</returns>
		private SMBMessage SessionSetup10CreateRequest
			(
			string Domain,
			string UserName,
			string Password
			)
		{
			SMBMessage smb = CreateSMBPacketAndX(SMBMessage.SMB_COM.SESSION_SETUP_ANDX);

			smb.WordCount = 10; // Specify parameter count 10
			
			// Never asks for more pending commands than this client allows (2), whatever the
			// server offers.
			smb.setShortParameterAt(7, Math.Min(Server_MaxMpxCount, Client_MaxMpxCount)); // MaxMpxCount
			smb.setShortParameterAt(9, 0x1); // VCNumber
			smb.setIntParameterAt(11, Server_SessionKey); // SessionKey
			
			// Byte data starts right after ByteCount and is filled in wire order: password, user,
			// domain, native OS, native LAN manager.
			int bufDataInsert = smb.ContentOffset; // Init data insert at param length + ANDX + PARAM_COUNT + BYTE_COUNT

			int PasswordLength = SetPasswordResponse
				(
				smb,
				Password,
				bufDataInsert,
				false,
				Bramero.Interfaces.AuthenticaionType.LanManHashedPwd
				);
			// Parameter index 15 is the password length word of the 10-word request.
			smb.setShortParameterAt(15, PasswordLength); // Password len, ok we are using share level
			bufDataInsert += PasswordLength;

			smb.setZTAsciiStringAt(bufDataInsert, UserName.ToUpper(), false);
			// ASCII strings here take one byte per character plus the terminator, for example
			// "BOB" advances 4 bytes.
			bufDataInsert += UserName.Length + 1;

			smb.setZTAsciiStringAt(bufDataInsert, Domain.ToUpper(), false);
			bufDataInsert += Domain.Length + 1;
			
			string NativeOS = "Windows RH";
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, NativeOS, false); // Native OS

			string NativeLanMan = "LANMAN RH";
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, NativeLanMan, false); // Native LanMan

			// Also changes the size of every later receive buffer, because SendandReceive
			// allocates with BufferSize.
			BufferSize = Math.Min(Server_MaxBufferSize, Client_MaxBufferSize);

			smb.setShortParameterAt(5, (UInt16) BufferSize); // Send maximum buffer size

			// Example: a 24-byte password, "BOB", "WG" and the two native strings (11 and 10 bytes
			// with terminators) give 24 + 4 + 3 + 11 + 10 = 52.
			smb.ByteCount = (UInt16) (bufDataInsert - smb.ContentOffset); // Specify byte count
			smb.Size = smb.MessageSize;
			return smb;
		}

		/// <summary>
		/// This is the SessionSetupAndX implemenation for LANMAN 1.0 Dialect.
		/// </summary>
		/// <param name="Domain">The name of the destination domain.</param>
		/// <param name="UserName">Name of User</param>
		/// <param name="Password">The password for the username.</param>
		/// <param name="UID">returns UID if successful</param>
		/// <param name="Authenticated">returns true if user id logon or false if
		/// logon was as 'guest'</param>
		/// <returns></returns>
		public Int32 SessionSetupAndX10(string Domain, string UserName, string Password, out UInt16 UID, out bool Authenticated)
		{
			SMBMessage Request = SessionSetup10CreateRequest(Domain, UserName, Password);

			SMBMessage Response = SendandReceive(Request);

			return SessionSetupProcessResponse(Response, out UID, out Authenticated);
		}
		#endregion

		#region Session Setup 13 with Share of type DISKTREE
		/// <summary>
		/// Logon is establed with Name, Password and returns an UID. 
		/// At the same time a tree connection to an service is established
		/// using the given type a name. A parameter Authenticated is returned
		/// to know if logon was as Guest (returns false) or authenticated logon.
		/// This method follows No User level and SMB_COM_TREE_CONNECT_ANDX request
		/// at first.
		/// </summary>
		/// <param name="Domain">Domain name to logon for security.</param>
		/// <param name="UserName">Name of the user</param>
		/// <param name="Password">Password</param>
		/// <param name="Share">The share name to tree connect</param>
		/// <param name="Service">The service to connect to.</param>
		/// <param name="UID">The UID as response.</param>
		/// <param name="Authenticated">States if the logon was as guest or authenticated.</param>
		/// <param name="TID">The tree id for further file services.</param>
		public Int32 SessionSetupAndX13TreeConnect
			(
			string Domain,
			string UserName,
			string Password,
			string Share,
			string Service,
			out UInt16 UID,
			out bool Authenticated,
			out UInt16 TID
			)
		{
			// Same preset as in the LANMAN variant, so an early return never leaves a
			// usable-looking id.
			TID = 0xFFFF;
			UID = 0xFFFF;

			SMBMessage ReqTreeConnect = TreeConnectCreateRequest
				(
				0xFFFF,
				Share,
				Password,
				Service
				);

			SMBMessage ReqSession = SessionSetup13CreateRequest
				(
				Domain,
				UserName,
				Password,
				null,
				null
				);
			
			AddNextRequest(ReqSession, ReqTreeConnect);

			SMBMessage ResTreeConnect = SendandReceive(ReqSession);
			
			Int32 Res = SessionSetupProcessResponse(ResTreeConnect, out UID, out Authenticated);
			if (Res != 0) return Res;

			MoveToNextResponse(ResTreeConnect);

			Res = TreeConnectProcessResponse(ResTreeConnect, out TID);

			return Res;
		}

		/// <summary>
		/// Logon is establed with Name, Password and returns an UID. 
		/// At the same time a tree connection to an service is established
		/// using the given type a name. A parameter Authenticated is returned
		/// to know if logon was as Guest (returns false) or authenticated logon.
		/// This method follows No User level and SMB_COM_TREE_CONNECT_ANDX request
		/// at first.
		/// </summary>
		/// <param name="Domain">Domain name to logon for security.</param>
		/// <param name="UserName">Name of the user</param>
		/// <param name="ResponseLM">The precomputed LAN Manager response.</param>
		/// <param name="ResponseNTLM">The precomputed NTLM response.</param>
		/// <param name="Share">The share name to tree connect</param>
		/// <param name="Service">The service to connect to.</param>
		/// <param name="UID">The UID as response.</param>
		/// <param name="Authenticated">States if the logon was as guest or authenticated.</param>
		/// <param name="TID">The tree id for further file services.</param>
		public Int32 SessionSetupAndX13TreeConnect
			(
				string Domain,
				string UserName,
				Byte[] ResponseLM,
				Byte[] ResponseNTLM,
				string Share,
				string Service,
				out UInt16 UID,
				out bool Authenticated,
				out UInt16 TID
			)
		{
			TID = 0xFFFF;
			UID = 0xFFFF;

			// With an empty password, SetPasswordResponse writes a single zero byte for the tree
			// connect.
			SMBMessage req_treecon = TreeConnectCreateRequest
				(
				0xFFFF,
				Share,
				"",
				Service
				);

			SMBMessage req_session = SessionSetup13CreateRequest
				(
				Domain,
				UserName,
				"",
				ResponseLM,
				ResponseNTLM
				);
			
			AddNextRequest(req_session, req_treecon);

			SMBMessage res_treecon = SendandReceive(req_session);
			
			Int32 res = SessionSetupProcessResponse(res_treecon, out UID, out Authenticated);
			if (res != 0) return res;

			MoveToNextResponse(res_treecon);

			res = TreeConnectProcessResponse(res_treecon, out TID);
			
			return res;
		}

		/// <summary>
		/// The AndX offset at parameter 3 is measured from the SMB start. Bytes from there to Size
		/// are copied down to OFFSET, and the header fields (UID, TID) stay as they are.
		/// </summary>
		private void MoveToNextResponse(SMBMessage Buffer)
		{
			Buffer.setBytesAt
				(
				OFFSET, 
				Buffer,
				Buffer.getShortParameterAt(3),
				Buffer.Size - Buffer.getShortParameterAt(3)
				);
		}

		/// <summary>
		/// This functions sets a second request packet as ANDX-command to an
		/// existing buffer.
		/// </summary>
		/// <param name="First">The existing buffer as request.</param>
		/// <param name="Second">The second request.</param>
		private void AddNextRequest(SMBMessage First, SMBMessage Second)
		{
			First.setByteParameterAt(1, (byte) Second.Command);
			// Must be set before Size grows: First.MessageSize is exactly where the second
			// command's WordCount will be placed. Assumes First.Size equals First.MessageSize, as
			// every builder leaves it.
			First.setShortParameterAt(3, First.MessageSize);
			// Only the parameter and byte part of Second is copied. Its own 32-byte header is
			// dropped.
			First.setBytesAt(First.Size, Second, OFFSET, Second.Size - OFFSET);
			First.Size += (Second.MessageSize - OFFSET);
		}
		
		/// <summary>
		/// Builds the SessionSetupAndX request for NT LM 0.12 Dialect.
		/// </summary>
		/// <param name="Domain">The name of the destination domain.</param>
		/// <param name="UserName">Name of User</param>
		/// <param name="Password">unencrypted password. If an encryption is used 
		/// this method will encry automaticcly to NTLM password format.</param>
		/// <param name="ResponseLM">A precomputed LAN Manager response or null.</param>
		/// <param name="ResponseNTLM">A precomputed NTLM response or null.</param>
		/// <returns>The request as a SMBMessage type.</returns>
		private SMBMessage SessionSetup13CreateRequest
			(
			string Domain,
			string UserName,
			string Password,
			byte[] ResponseLM,
			byte[] ResponseNTLM
			)
		{
			SMBMessage smb = CreateSMBPacketAndX(SMBMessage.SMB_COM.SESSION_SETUP_ANDX);

			// Word layout: AndX 1 to 4, MaxBufferSize 5, MaxMpxCount 7, VcNumber 9, SessionKey 11,
			// LM length 15, NTLM length 17, capabilities 23.
			smb.WordCount = 13; // Specify parameter count 13
			
			Int32 bufDataInsert = smb.ContentOffset; // Init data insert at param length + ANDX + Param words + bytes

			Int32 length;
			// Without precomputed responses, both hashes are derived from Password and
			// Server_Challenge.
			if ((ResponseLM == null) && (ResponseNTLM == null))
			{				
				length = SetPasswordResponse
					(
					smb,
					Password,
					bufDataInsert,
					false,
					Bramero.Interfaces.AuthenticaionType.LanManHashedPwd
					);
				smb.setShortParameterAt(15, length); 
				bufDataInsert += length;
				
				if (Client_Unicode) // Write NTLM password hash
				{
					length = SetPasswordResponse(
						smb,
						Password,
						bufDataInsert,
						false,
						Bramero.Interfaces.AuthenticaionType.NTLMHashedPwd);
					// Only a 24-byte NTLM response is kept. Otherwise word 17 stays 0 and just the
					// LM response is sent.
					if (length == 24) // No Shortpassword
					{
						smb.setShortParameterAt(17, length); 
						bufDataInsert += length;
					}
				}
			}
			else
			{
				// On this branch ResponseLM is always dereferenced, so it must not be null.
				// ResponseNTLM must also be non-null when Client_Unicode is true.
				bufDataInsert += smb.setBytesAt(bufDataInsert, ResponseLM, 0, ResponseLM.Length);
				smb.setShortParameterAt(15, ResponseLM.Length); 
				
				if (Client_Unicode) // Write NTLM password hash
				{
					bufDataInsert += smb.setBytesAt(bufDataInsert, ResponseNTLM, 0, ResponseNTLM.Length);
					smb.setShortParameterAt(17, ResponseNTLM.Length);
				}
			}
			
			// If non Unicode conventions are used, the strings must be uppercase
			if (!Client_Unicode)
			{
				UserName = UserName.ToUpper();
				Domain = Domain.ToUpper();
				// Without Unicode the case-sensitive (NTLM) password length is always sent as 0.
				smb.setShortParameterAt(17, 0);
			}

			// Place UserName and Domain in the buffer
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, UserName, Client_Unicode);
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, Domain, Client_Unicode);

			string NativeOS = "Windows RH";
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, NativeOS, Client_Unicode);

			string NativeLanMan = "LANMAN RH";
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, NativeLanMan, Client_Unicode);

			// Lowers the size for all later receive buffers, as in the LANMAN variant.
			BufferSize = Math.Min(Server_MaxBufferSize, Client_MaxBufferSize);
			smb.setShortParameterAt(5, (UInt16) BufferSize); // Send maximum buffer size
			smb.setShortParameterAt(7, Math.Min(Server_MaxMpxCount, Client_MaxMpxCount)); // MaxMpxCount
			smb.setShortParameterAt(9, 0x1); // VCNumber
			smb.setIntParameterAt(11, Server_SessionKey); // SessionKey

			// Specify capabilities

			SMBMessage.CAP_CLIENT cap = 0;

			// Unicode, NT SMBs and 32-bit status are announced together or not at all.
			if (Client_Unicode)
			{
				cap |= SMBMessage.CAP_CLIENT.UNICODE;
				cap |= SMBMessage.CAP_CLIENT.NT_SMBS;
				cap |= SMBMessage.CAP_CLIENT.STATUS32;
			}

			smb.setIntParameterAt
				(
				23,
				(Int32) cap);

			smb.ByteCount = (UInt16) (bufDataInsert - smb.ContentOffset); // Specify byte count
			smb.Size = smb.MessageSize;
			return smb;
		}

		/// <summary>
		/// Handles all common data within a SMB_COMMAND _session setup andx_ response.
		/// If the response either fails or succeeds, return values are pass by reference.
		/// No matter which return, any UID description response is returned. In addition
		/// UIDs must also be contained within request packets.
		/// </summary>
		/// <param name="Resp">SMB responses.</param>
		/// <param name="UID">Reference to UID response from server.</param>
		/// <param name="Authenticated">Set to true if authenticated session, false if guest logon.</param>
		/// <returns>0 if successful, otherwise an error code.</returns>
		private Int32 SessionSetupProcessResponse(SMBMessage Resp, out UInt16 UID, out bool Authenticated)
		{
			// Preset so both out values are defined on every error return.
			UID = 0xFFFF;
			Authenticated = false;

			if (Resp.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + Resp.NTErrorCode);
				return Resp.NTErrorCode;
			}

			// Parameter word 5, right after the AndX block, is the Action field read below.
			if ((Resp.WordCount != 4) && (Resp.WordCount != 3)) // Always a fixed WordCount value 3 or 4.
			{
				Trace.WriteLine("Warning->Unexpected length of the answer (3 or 4 expected): " + Resp.WordCount);
				return 0xFFFF;
			}

			// Set Session State
			if (Resp.getShortParameterAt(5) == 0)
				Authenticated = true;
			else
				Authenticated = false;

			UID = Resp.UID;
			return 0;
		}

		/// <summary>
		/// This is the SessionSetupAndX implemenation for NT LM 0.12 Dialect.
		/// </summary>
		/// <param name="Domain">The name of the destination domain.</param>
		/// <param name="UserName">Name of User</param>
		/// <param name="Password">unencrypted password. If an encryption is used 
		/// this method will encry automaticcly to NTLM password format.</param>
		/// <param name="UID">returns UID if successful</param>
		/// <param name="Authenticated">returns true if user id logon or false if
		/// logon was as 'guest'</param>
		/// <returns></returns>
		public Int32 SessionSetupAndX13(string Domain, string UserName, string Password, out UInt16 UID, out bool Authenticated)
		{
			// Uppercased here for every case. SessionSetup13CreateRequest alone uppercases only
			// when Unicode is off.
			Domain = Domain.ToUpper();
			UserName = UserName.ToUpper();
			
			UID = 0xFFFF;

			SMBMessage ReqChallenge = SessionSetup13CreateRequest(Domain, UserName, Password, null, null);

			SMBMessage Response = SendandReceive(ReqChallenge);

			return SessionSetupProcessResponse(Response, out UID, out Authenticated);
		}

		/// <summary>
		/// This is the SessionSetupAndX implemenation for NT LM 0.12 Dialect.
		/// </summary>
		/// <param name="Domain">The name of the destination domain.</param>
		/// <param name="UserName">Name of User</param>
		/// <param name="ResponseLM">The precomputed LAN Manager response.</param>
		/// <param name="ResponseNTLM">The precomputed NTLM response.</param>
		/// <param name="UID">returns UID if successful</param>
		/// <param name="Authenticated">returns true if user id logon or false if
		/// logon was as 'guest'</param>
		/// <returns></returns>
		public Int32 SessionSetupAndX13(string Domain, string UserName, byte[] ResponseLM, byte[] ResponseNTLM, out UInt16 UID, out bool Authenticated)
		{
			Domain = Domain.ToUpper();
			UserName = UserName.ToUpper();
			
			UID = 0xFFFF;

			SMBMessage ReqChallenge = SessionSetup13CreateRequest(Domain, UserName, "", ResponseLM, ResponseNTLM);

			SMBMessage Response = SendandReceive(ReqChallenge);

			return SessionSetupProcessResponse(Response, out UID, out Authenticated);
		}
		#endregion

		/// <summary>
		/// Builds the detailed data for the request. This request is used by the 
		/// LANMAN 1.0 dialect as well as much other dialect interpretations.
		/// </summary>
		/// <param name="Share">The name of the share to connect.</param>
		/// <param name="Password">The password for the share, depends on the security mode.</param>
		/// <param name="Service">The name of the service.</param>
		/// <param name="UID">The user id of the server.</param>
		/// <returns>The request message packet.</returns>
		private SMBMessage TreeConnectCreateRequest
			(
			UInt16 UID,
			string Share,
			string Password,
			string Service
			)
		{
			SMBMessage smb = CreateSMBPacketAndX(SMBMessage.SMB_COM.TREE_CONNECT_ANDX);
			smb.UID = UID;

			// Word layout: AndX 1 to 4, Flags 5, PasswordLength 7.
			smb.WordCount = 4; // Specify number of params (2 andx commands + 2 params)

			Int32 bufDataInsert = smb.ContentOffset; // Init data insert at param length + ANDX + Param words + bytes
			// ShareMode true: a real response goes here only when the server uses share-level
			// security.
			Int32 PasswordLength = SetPasswordResponse
				(
				smb,
				Password,
				bufDataInsert,
				true,
				Bramero.Interfaces.AuthenticaionType.LanManHashedPwd
				);
			smb.setShortParameterAt(7, PasswordLength); // PasswordLength
			bufDataInsert += PasswordLength;

			// Host holds 16 characters, ending in the type byte 0x20, which is a space. Trim
			// removes it together with the padding, so "FS01" becomes "\\FS01\share".
			Share = "\\\\" + Host.Trim() + "\\" + Share;
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, Share, Client_Unicode); // Share string destination
			// The service name is always ASCII, even when Unicode is negotiated.
			bufDataInsert += smb.setZTAsciiStringAt(bufDataInsert, Service, false); // Service string
			
			smb.setShortParameterAt(5, 0); // Flags
			
			smb.ByteCount = (UInt16) (bufDataInsert - smb.ContentOffset); // Specify byte count
			smb.Size = smb.MessageSize;
			
			return smb;
		}

		/// <summary>
		/// Handles the common response data within a SMB_COMMAND _tree connect andx_
		/// response. If the response either fails or succeeds, return values are pass
		/// by reference. No matter which return, any TID description response is returned.
		/// In addition TIDs must also be contained within request packets.
		/// </summary>
		/// <param name="Resp">SMB responses.</param>
		/// <param name="TID">Reference to TID response from server.</param>
		/// <returns>0 if successful, otherwise an error code.</returns>
		private Int32 TreeConnectProcessResponse(SMBMessage Resp, out UInt16 TID)
		{
			TID = 0xFFFF;
			
			if (Resp.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + Resp.NTErrorCode);
				return Resp.NTErrorCode;
			}

			// Parameter word 5, after the AndX block, holds OptionalSupport.
			if ((Resp.WordCount != 3) && (Resp.WordCount != 2)) // Always a fixed WordCount value 3 (optinally 2 follows).
			{
				Trace.WriteLine("Warning->Unexpected length of the answer: " + Resp.WordCount);
				return 0xFFFF;
			}
			
			UInt16 OptionalSupport = Resp.getShortParameterAt(5);
			
			Int32 offsetBase = Resp.ContentOffset;
			Int32 PasswordLength = Resp.getZTAsciiStringAt(out string UsedPassword, offsetBase, Resp.Size - offsetBase, false, false);
			Int32 length = Resp.getZTAsciiStringAt(out string serviceType, offsetBase + PasswordLength, Resp.Size - (offsetBase + PasswordLength), false, Client_Unicode);
			
			// The TID comes from the SMB header, which MoveToNextResponse leaves in place for
			// chained replies.
			TID = Resp.TID;
			return 0;
		}

		/// <summary>
		/// TreeConnectAndX with LANMAN 1.0 Dialect. Pass all request data. Returns TID if successful.
		/// </summary>
		/// <param name="UID">User ID identifier.</param>
		/// <param name="Share">String containing UNC format share name \\server\share.</param>
		/// <param name="Password">Share password or NULL.</param>
		/// <param name="Service">Pointer to service name.</param>
		/// <param name="TID">Tree ID identifier always returned. -1 is returned on failure.</param>
		/// <returns>0 if successful, otherwise an error code.</returns>
		public Int32 TreeConnectAndX(UInt16 UID, string Share, string Password, string Service, out UInt16 TID)
		{
			TID = 0xFFFF;

			SMBMessage req = TreeConnectCreateRequest(UID, Share, Password, Service);
			SMBMessage re = SendandReceive(req);
			return TreeConnectProcessResponse(re, out TID);
		}
		#region Query File System
		/// <summary>
		/// Runs a TRANS2 QUERY_PATH_INFORMATION for FileName and wraps the returned data in a type
		/// chosen by InfoLevel. Returns 0, an NT error code, or 0xFFFF for an unexpected word
		/// count. Unknown InfoLevels throw only after the request has been sent.
		/// </summary>
		public Int32 Trans2QueryPathInfo
			(
				UInt16 UID,
				UInt16 TID,
				string FileName,
				UInt16 InfoLevel,
				out object Answer
			)
		{
			Answer = null;
			
			// Calculate length of transaction request of parameter words.
			byte[] Params;
			if (Client_Unicode) // 2 byte per character and Null termination 2 bytes
			{
				// Layout: 2 bytes InfoLevel, 4 reserved bytes, then the name. For example "a.txt"
				// in Unicode takes 6 + 10 + 2 = 18 bytes.
				Params = new byte [6 + (FileName.Length * 2) + 2];
				SMBTypes.SetZTUnicodeStringAt(Params, 6, FileName);
			}
			else
			{
				Params = new byte [6 + FileName.Length + 1]; // 1 byte per character + zero string terminator
				SMBTypes.SetZTAsciiStringAt(Params, 6, FileName);
			}

			Params[0] = (byte) (InfoLevel & 0xFF);
			Params[1] = (byte) (InfoLevel >> 8); // Translate to little endian format.

			byte[] Data = new byte[0];
			
			SMBMessage Req = Trans2CreateRequest
				(
				SMBMessage.SMB_COM_TRANS2.QUERY_PATH_INFORMATION,
				Params,
				Data,
				0
				);
				
			// set SMB header params
			Req.UID = UID;
			Req.TID = TID;

			SMBMessage Res = SendandReceive(Req);
			Int32 Result;
			// A TRANS2 reply carries 10 parameter words. Any other count is reported as 0xFFFF.
			if (Res.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + Res.NTErrorCode);
				Result = Res.NTErrorCode;
			}
			else
			if (!(Res.WordCount == 10))
			{
				Trace.WriteLine("Warning->Unexpected length of the answer: " + Res.WordCount);
				Result = 0xFFFF;
			}
			else
			{
				Trans2ProcessResponse(Res, out Params, out Data);
					
				// Analysing
				switch (InfoLevel)
				{
					case 0x0002:
						Answer = new SMBTypes.FindBuffer2(Data, Client_Unicode);
						Result = 0;
						break;

					case 0x0101: // SMB_QUERY_FILE_BASIC_INFO
						Answer = new SMBTypes.QueryFileBasic(Data);
						Result = 0;
						break;

					case 0x0102: // SMB_QUERY_FILE_STANDARD_INFO
						Answer = new SMBTypes.QueryFileStandard(Data);
						Result = 0;
						break;

					// The first 4 data bytes are read in machine byte order. BitConverter matches
					// the wire's little-endian layout on little-endian hosts.
					case 0x0103: // SMB_QUERY_FILE_EA_INFO, 4 byte of EaSize in Extended Attributes format
						Answer = System.BitConverter.ToInt32(Data, 0);
						Result = 0;
						break;

					default:
						throw new SMBException("InfoLevel: " + InfoLevel + " in TransQueryFileSystem wird nicht unterstützt.", SMBMessage.ERROR.SERVER_ERROR);
				}
			}
			return Result;
		}

		/// <summary>
		/// Sends a session serup and tree connect also. The tree connection is
		/// done by a TRANS API QueryFileSystem command, normally not proceeded 
		/// as an andx request. Responds true if successfull and pass a TID number
		/// to remote server.
		/// </summary>
		/// <param name="UID">The UserID.</param>
		/// <param name="TID">The tree id.</param>
		/// <param name="InfoLevel">The info level request. Supported:
		/// SMB_INFO_ALLOCATION 1 
		/// SMB_INFO_VOLUME 2 
		/// SMB_QUERY_FS_VOLUME_INFO 258
		/// SMB_QUERY_FS_ATTRIBUTE_INFO 261 
		/// </param>
		/// <param name="Answer">The curresponding answer structure.</param>
		/// <returns>ErrorCode. Returns class ErrorCode static values. If ERROR_SUCCESS (0),
		/// then no error occured and no Warning messages are at the Trace listener.</returns>
		public Int32 Trans2QueryFileSystemInfo
			(
			UInt16 UID,
			UInt16 TID,
			UInt16 InfoLevel,
			out object Answer
			)
		{
			Answer = null;

			// Calculate length of transaction request of parameter words.
			byte[] Params = new byte[2];

			Params[0] = (byte) (InfoLevel & 0xFF);
			Params[1] = (byte) (InfoLevel >> 8); // Translate to little endian format.

			byte[] Data = new byte[0];
			
			SMBMessage Req = Trans2CreateRequest
				(
				SMBMessage.SMB_COM_TRANS2.QUERY_FS_INFORMATION,
				Params,
				Data,
				0
				);
				
			// set SMB header params
			Req.UID = UID;
			Req.TID = TID;

			SMBMessage Res = SendandReceive(Req);

			Int32 Result;
			if (Res.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + Res.NTErrorCode);
				return Res.NTErrorCode;
			}
			
			// A TRANS2 reply carries 10 parameter words. Any other count is reported as 0xFFFF.
			if (!(Res.WordCount == 10))
			{
				Trace.WriteLine("Warning->Unexpected length of the answer: " + Res.WordCount);
				Result = 0xFFFF;
			}
			else
			{
				Trans2ProcessResponse(Res, out Params, out Data);
					
				// Analysing
				switch (InfoLevel)
				{
					case 1: // SMB_INFO_ALLOCATION
						Answer = new SMBTypes.FileSystemAllocation(Data);
						Result = 0;
						break;

					case 2: // SMB_INFO_VOLUME
						Answer = new SMBTypes.FileSystemInfoVolume(Data, Client_Unicode);
						Result = 0;
						break;

					case 258: // SMB_QUERY_FS_VOLUME_INFO
						Answer = new SMBTypes.FileSystemInfoVolumeNT(Data);
						Result = 0;
						break;
		
					case 261: // SMB_QUERY_FS_ATTRIBUTE_INFO
						Answer = new SMBTypes.FileSystemAttributeInformation(Data);
						Result = 0;
						break;

					default:
						throw new SMBException("InfoLevel: " + InfoLevel + " in TransQueryFileSystem wird nicht unterstützt.", SMBMessage.ERROR.SERVER_ERROR);
				}
			}
			return Result;
		}
		#endregion

		#region Shared Trans2 data from or to remote server
		/// <summary>
		/// Processes a returned Trans2 response and returns the Data and Parameter
		/// bytes of the transaction.
		/// </summary>
		/// <param name="Resp">The response from remote.</param>
		/// <param name="Parameters">The parameter bytes.</param>
		/// <param name="Data">The data bytes.</param>
		private void Trans2ProcessResponse(SMBMessage Resp, out byte[] Parameters, out byte[] Data)
		{
			// ParameterCount
			Parameters = new byte[Resp.getShortParameterAt(1)];

			// DataCount
			Data = new byte[Resp.getShortParameterAt(3)];

			// ParameterOffset
			Resp.getBytesAt(out Parameters, Resp.getShortParameterAt(9), Parameters.Length);

			// DataOffset
			Resp.getBytesAt(out Data, Resp.getShortParameterAt(15), Data.Length);
		}

		/// <summary>
		/// This method creates a SMB Request of sub command Trans2 without support
		/// of any additional setup words.
		/// </summary>
		/// <param name="Command">One of the supported subcommands.</param>
		/// <param name="Parameters">The needed parameters for the subcommand.</param>
		/// <param name="Data">Possible Data for the subcommand.</param>
		/// <param name="ReturnSetupWords">Additional return setup words as byte.</param>
		/// <returns>The created buffer for sending.</returns>
		private SMBMessage Trans2CreateRequest
			(
				SMBMessage.SMB_COM_TRANS2 Command,
				byte[] Parameters,
				byte[] Data,
				int ReturnSetupWords
			)
		{
			SMBMessage smb = CreateSMBPacket(SMBMessage.SMB_COM.TRANSACTION2);
			// 14 fixed words plus one setup word. Layout: totals 1 and 3, maximum reply sizes 5
			// and 7, MaxSetupCount 9, Flags 11, ParameterCount/Offset 19 and 21, DataCount/Offset
			// 23 and 25, SetupCount 27, setup word 29, ByteCount 31.
			smb.WordCount = 15;

			// Specify sizes
			smb.setShortParameterAt(1, (UInt16) Parameters.Length);
			smb.setShortParameterAt(3, (UInt16) Data.Length);
			// The server may return at most 50 parameter bytes and 280 data bytes.
			smb.setShortParameterAt(5, 50);

			smb.setShortParameterAt(7, 280);

			// Specify setup words (always 1):
			// this is only if PIPE or MAILSLOT transaction.
			// no PIPE or MAILSLOT is supported by this implementation, no receiving of such
			// response is support 
			smb.setByteParameterAt(9, (byte) ReturnSetupWords);
			smb.setShortParameterAt(11, 0x0);

			// Specify parameter info
			smb.setShortParameterAt(19, (UInt16) Parameters.Length);
			// 0x44 = 68: header 32 + WordCount 1 + 30 word bytes + ByteCount 2 = 65, plus 3 pad
			// bytes.
			smb.setShortParameterAt(21, 0x00000044); // Parameter Offset (from SMB start)

			// Specify data pointer and count
			smb.setShortParameterAt(23, (UInt16) Data.Length);
			// Data follows the parameters directly.
			smb.setShortParameterAt(25, 0x00000044 + Parameters.Length); // Data offset (Offset from SMB start)

			// Specify setup word count and stuff it
			smb.setByteParameterAt(27, 1); // One setup parameter (no specific describtion found in Samba)
			
			// Specify _Trans2_ subcommand word count and stuff it
			smb.setShortParameterAt(29, (UInt16) Command); 

			// Specify remaining stuff
			smb.setShortParameterAt(31, 3 + Parameters.Length + Data.Length); 

			smb.setBytesAt(68, Parameters, 0, Parameters.Length);
			smb.setBytesAt(68 + 4 + Parameters.Length, Data, 0, Data.Length);    

			// Specify byte count
			smb.Size = 0x44 + Parameters.Length + Data.Length; 

			return smb;
		}
		
		#endregion

		#region LogOff from server
		/// <summary>
		/// Log off request, this command ends the connection between this client
		/// and this server
		/// </summary>
		/// <param name="UID">User Identification - The identifier of the user logging off</param>
		/// <returns>ErrorCode. Returns class ErrorCode static values. If ERROR_SUCCESS (0),
		/// then no error occured and no Warning messages are at the Trace listener.</returns>
		public Int32 LogOffAndX(UInt16 UID)
		{
			// format request
			SMBMessage smb = CreateSMBPacketAndX(SMBMessage.SMB_COM.LOGOFF_ANDX);
			smb.UID = UID;
			// Logoff is not bound to a tree.
			smb.TID = 0;
			// Two words hold just the AndX block. The reply must also have exactly 2 words.
			smb.WordCount = 2; // Number of word parameters
			smb.ByteCount = 0; // No bytes of document

			// finish building the request
			smb.Size = smb.MessageSize;

			// Send and read answer
			SMBMessage re = SendandReceive(smb);

			// validate and process response to the message
			if (re.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + re.NTErrorCode);
				return re.NTErrorCode;
			}
			
			if (!(re.WordCount == 2)) //Check fixed parameter length
			{
				Trace.WriteLine("Warning->Unexpected length of the answer: " + re.WordCount);
				return 0xFFFF;
			}

			return 0;
		}

		#endregion

		#region Create/Open a file using NT LAN Manager
		/// <summary>
		/// Creates a unicode string to either open an existing file, device or
		/// pipe or create a new file.
		/// </summary>
		/// <param name="UID">The UID as identifier (gained from logon).</param>
		/// <param name="TID">The TID as identifier (gained from tree connect).</param>
		/// <param name="FileName">Fully qualified path to file.</param>
		/// <param name="FID">The file id.</param>
		public Int32 NT_CreateAndX(UInt16 UID, UInt16 TID, string FileName, out UInt16 FID)
		{
			FID = 0xFFFF;
			
			SMBMessage smb = CreateSMBPacketAndX(SMBMessage.SMB_COM.NT_CREATE_ANDX);

			smb.UID = UID;
			smb.TID = TID;

			// The NameLength word is parameter 6. The file name is the only byte data, so
			// ByteCount equals its encoded length.
			smb.WordCount = 24; // Specify parameters

			Int32 Length = smb.setZTAsciiStringAt(smb.ContentOffset, FileName, Client_Unicode);
			// caclulate parameter count
			smb.setShortParameterAt(6, Length); // include foldername zero string ascii/unicode
			smb.setLongParameterAt(8, 0); // filesize low
			smb.setLongParameterAt(12, 0); // filesize high
			
			smb.ByteCount = (UInt16) Length;
			smb.Size = smb.MessageSize;

			SMBMessage Response = SendandReceive(smb);
			
			if (Response.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + Response.NTErrorCode);
				return Response.NTErrorCode;
			}
			// Parameter word 6 comes after the AndX block (1 to 4) and the oplock byte (5).
			FID = Response.getShortParameterAt(6);
			return 0;
		}
		#endregion		
		
		/// <summary>
		/// This command terminates the connection between this client and a
		/// particular resource, the tree identifier
		/// </summary>
		/// <param name="UID">User Identification - The identifier of the user disconnecting</param>
		/// <param name="TID">Tree identifier - The identifer of the resource to disconnect from</param>
		/// <returns>ErrorCode. Returns class ErrorCode static values. If ERROR_SUCCESS (0),
		/// then no error occured and no Warning messages are at the Trace listener.</returns>
		public Int32 TreeDisconnect(UInt16 UID, UInt16 TID)
		{
			// format request
			SMBMessage smb = CreateSMBPacketAndX(SMBMessage.SMB_COM.TREE_DISCONNECT);
			smb.UID = UID;
			smb.TID = TID;
			// The request has no words, and the reply must also have none.
			smb.WordCount = 0; // No parameters
			smb.ByteCount = 0; // No bytes of document

			// finish building the request
			smb.Size = smb.MessageSize;

			// Send and read answer
			SMBMessage re = SendandReceive(smb);

			// validate and process response to the message
			if (re.NTErrorCode != 0)
			{
				Trace.WriteLine("Warning->SMB Response has error code: " + re.NTErrorCode);
				return re.NTErrorCode;
			}
			
			if (!(re.WordCount == 0)) //Check fixed parameter length
			{
				Trace.WriteLine("Warning->Unexpected length of the answer: " + re.WordCount);
				return 0xFFFF;
			}
				
			return 0;
		}

		#region Enumerate Share
		/// <summary>
		/// Enumeration of all shares of the given host. Not supported,
		/// always returns -1.
		/// </summary>
		/// <param name="Host">Hostname, NetBios compliant name.</param>
		/// <param name="Shares">The returned list contains name and remark for each
		/// share detected.</param>
		/// <returns>Always -1.</returns>
		public static Int32 EnumShares(string Host, out List<SMBSend.ShareList> Shares)
		{
			Shares = null;
			return -1;
		}
		#endregion

		#region Enumerate Inside SMB Browser Elections
		/// <summary>
		/// Enumeration of the servers of the visible workgroups. Not supported,
		/// always returns -1.
		/// </summary>
		/// <param name="Servers"></param>
		/// <returns>Always -1.</returns>
		public static int EnumServers(out List<SMBSend.ServerList> Servers)
		{
			Servers = null;
			return -1;
		}
		#endregion

		#region Service Methods
		/// <summary>
		/// Sends a complete CIFS request to the server and waits for response.
		/// </summary>
		/// <param name="Req">The request packet.</param>
		/// <returns>The response packet.</returns>
		private SMBMessage SendandReceive(SMBMessage Req)
		{
			// NBCall must have succeeded first. A broken session or a hangup also clears
			// Connected.
			if (!Connected)
			{
				Trace.WriteLine("Warnung->Es besteht keine Verbindung zum Server, vorher NBCall aufrufen.");
				throw new SMBException("Send was not successful.", SMBMessage.ERROR.SERVER_ERROR);
			}

			NB.RET Ret = NB.Send(Req);
			if (!NB.SUCCESS(Ret))
			{
				// After a session failure every later call throws here at once until NBCall is run
				// again.
				if (NB.BADSESSION(Ret)) Connected = false;
				Trace.WriteLine("Warnung->Netbios-Fehler: " + Ret);
				throw new SMBException("Send was not successful.", SMBMessage.ERROR.SERVER_ERROR);
			}

			// Sized by the current BufferSize, which is the negotiated size once a session setup
			// request has been built.
			SMBMessage smb = new SMBMessage(BufferSize, lsn, connection);
			
			WaitHandle[] Handles = new WaitHandle[2];
			AutoResetEvent evSend = new AutoResetEvent(false);
			Handles[0] = evSend;
			Handles[1] = new ManualResetEvent(false);
			Int32 Event = 0;
			Ret = NB.RecvExWait(smb, ref Handles, ref Event);
			evSend.Close();
			Handles[1].Close();
			if (NB.BADSESSION(Ret))
			{
				Trace.WriteLine("Warnung->Verbindung auf LSN " + lsn + " wurde geschlossen, warte auf neue Verbindung ...");
				throw new SMBException("No response available.", SMBMessage.ERROR.SERVER_ERROR);
			}
			else
			if (!NB.SUCCESS(Ret))
			{
				Trace.WriteLine("Warnung->Netbios-Fehler: " + Ret);
				throw new SMBException("Error by receiving the response.", SMBMessage.ERROR.SERVER_ERROR);
			}

			// Only Event 0 with a buffer that passes IsSMB counts as a reply. Anything else
			// throws.
			if (Event == 0)
			{
				if (smb != null)
					if (smb.IsSMB())
						return smb;
			}
			Trace.WriteLine("Warnung->Empfanges Packet ist leer oder kein SMB packet.");
			throw new SMBException("Error by receiving the response.", SMBMessage.ERROR.SERVER_ERROR);
		}
		
		#region Password Handling
		/// <summary>
		/// Stores a password response for share or user level security, depending 
		/// on the servers security mode.
		/// </summary>
		/// <param name="Packet">Packet that contains the password in or out.</param>
		/// <param name="Password">The password to store.</param>
		/// <param name="Offset">The offset in Packet to insert the password.</param>
		/// <param name="ShareMode">Flag if destination of password is a share or a 
		/// user.</param>
		/// <returns>The fixed password length of the inserted password at the
		/// specified offset.</returns>
		private Int32 SetPasswordResponse(SMBMessage Packet, string Password, Int32 Offset, bool ShareMode, Bramero.Interfaces.AuthenticaionType Type)
		{
			// Returns the number of bytes written at Offset, which the callers store as the
			// password length.
			byte[] pBuf;
			// An empty password is sent as one zero byte, so the length is 1.
			if (Password == "")
			{
				pBuf = new byte[1]; // Set 1, because any lib will cut of 0 valued bytes (like string)
				pBuf[0] = 0;
				return Packet.setBytesAt(Offset, pBuf, 0, pBuf.Length);
				// Would not work until server security mode is a share level
			}
			else
			if (((Server_SecurityMode_Share && !ShareMode) ||
				(!Server_SecurityMode_Share && ShareMode)))
			{
				// The destination type differs from the server security mode
				pBuf = new byte[1]; // Set 1, because any lib will cut of 0 valued bytes (like string)
				pBuf[0] = 0;
				return Packet.setBytesAt(Offset, pBuf, 0, pBuf.Length);
			}
			else
			{
				// Reached only when the password goes where the server's security mode expects it:
				// share passwords on share-level servers, user passwords on user-level servers.
				if (Server_SecurityMode_Encrypt == false)
					throw new SMBException("Server asks for a clear text password, it is not sent.", SMBMessage.ERROR.DOS_ACCESS_DENIED);
					// A password is never sent un-encrypted.

				pBuf = Security.LMResponse(Security.MakeHash(Password, Type), Server_Challenge);
			}

			// LM and NTLM responses from Security.LMResponse are 24 bytes for an 8-byte challenge.
			return Packet.setBytesAt(Offset, pBuf, 0, pBuf.Length);
		}
		#endregion

		#region Format Server and Destination Names
		/// <summary>
		/// PadRight never shortens, so names longer than 16 characters stay long until
		/// SetNetbiosNameType cuts them.
		/// </summary>
		private string MakeNetbiosName(string input)
		{
			return input.PadRight(NBNameLength);
		}

		private void SetNetbiosNameType(ref string input, byte Type)
		{
			if (input.Length < NBNameLength)
				input = MakeNetbiosName(input);
			// Keeps the first 15 characters and appends the type byte, for example "SRV" becomes
			// "SRV" plus 12 spaces plus (char)0x20.
			input = input.Substring(0, 15) + (char) Type;
		}
		#endregion
		#endregion
    }
}
