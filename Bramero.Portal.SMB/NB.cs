using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// NetBIOS session layer. On Windows this wrapped the Netbios API; here it is NetBIOS over TCP
	/// (RFC 1001/1002): session service for listen, call, send and receive, datagram service for the
	/// host announcement. Settings (appSettings of the program's config):
	/// NetBIOS.Address (listen address, default any), NetBIOS.Port (listen port, default 139),
	/// NetBIOS.CallPort (port of called servers, default NetBIOS.Port), NetBIOS.Announce (target of the announcement).
	/// </summary>
	internal static class NB
	{
		internal enum RET : byte
		{
			NRC_GOODRET = 0x00,
			NRC_SNUMOUT = 0x08,
			NRC_SCLOSED = 0x0A,
			NRC_CMDCAN = 0x0B,
			NRC_DUPNAME = 0x0D,
			NRC_NOCALL = 0x14,
			NRC_INUSE = 0x16,
			NRC_SABORT = 0x18,
			NRC_PENDING = 0xFF
		}

		/// <summary>
		/// Network control block; a pending listen fills it when a call has come in.
		/// </summary>
		internal class NCB
		{
			internal byte ncb_lsn;
			internal RET ncb_retcode;
		}

		internal class NCBNAME
		{
			internal string Name;

			internal NCBNAME(string name)
			{
				// The name is always 16 characters: "SRV" gets 13 spaces, and longer names are
				// cut.
				Name = name.Length >= 16 ? name.Substring(0, 16) : name.PadRight(16);
			}

			internal void SetType(byte Type)
			{
				Name = Name.Substring(0, 15) + (char)Type;
			}
		}

		const byte SESSION_MESSAGE = 0x00;
		const byte SESSION_REQUEST = 0x81;
		const byte POSITIVE_RESPONSE = 0x82;
		const byte NEGATIVE_RESPONSE = 0x83;
		/// <summary>
		/// Error code carried in the body of a negative response. It has the same value as
		/// POSITIVE_RESPONSE but is not a packet type.
		/// </summary>
		const byte CALLED_NAME_NOT_PRESENT = 0x82;

		static readonly Socket[] Sessions = new Socket[256];
		static readonly List<string> Names = new List<string>();
		static TcpListener Listener = null;

		static string Setting(string Key, string Default)
		{
			string Value = ConfigurationManager.AppSettings[Key];
			return String.IsNullOrEmpty(Value) ? Default : Value;
		}

		internal static bool SUCCESS(RET Ret)
		{
			return Ret == RET.NRC_GOODRET;
		}

		internal static bool BADSESSION(RET Ret)
		{
			return Ret == RET.NRC_SCLOSED || Ret == RET.NRC_SNUMOUT || Ret == RET.NRC_SABORT;
		}

		internal static NCBNAME MakeNetbiosName(string Name)
		{
			return new NCBNAME(Name);
		}

		// There is one adapter: the TCP/IP stack.
		internal static RET FindFirstLanaWithName(string Name)
		{
			return RET.NRC_GOODRET;
		}

		internal static RET AddName(string Name, out byte Num)
		{
			lock (Names)
			{
				// Names are kept upper-case and exactly 16 characters long. The 16th is a padding
				// space, which is the same byte as type 0x20, so a called name of type 0x20
				// matches in Answer.
				string N = new NCBNAME(Name.ToUpper()).Name;
				// On a duplicate, Num gets the index of the name already added. For a new name
				// IndexOf gives -1, cast to 255, which is overwritten below.
				Num = (byte)Names.IndexOf(N);
				if (Names.Contains(N))
					return RET.NRC_DUPNAME;
				Names.Add(N);
				Num = (byte)(Names.Count - 1);
				return RET.NRC_GOODRET;
			}
		}

		#region session service
		/// <summary>
		/// Listens for a call of CallName ("*" for anybody) to the local name Name. Returns at once;
		/// when a session is established, NCB gets its lsn and the event behind EventHandle is signalled.
		/// </summary>
		internal static RET ListenEx(string CallName, string Name, byte Lana, IntPtr EventHandle, ref NCB Ncb)
		{
			// NCB is a class, so the thread below writes into the caller's object. ncb_retcode
			// stays NRC_PENDING until a session is set up or the listen is cancelled.
			NCB Pending = Ncb;
			Pending.ncb_lsn = 0;
			Pending.ncb_retcode = RET.NRC_PENDING;
			TcpListener L;
			lock (Names)
			{
				if (Listener == null)
				{
					Listener = new TcpListener(IPAddress.Parse(Setting("NetBIOS.Address", "0.0.0.0")), int.Parse(Setting("NetBIOS.Port", "139")));
					Listener.Start();
				}
				L = Listener;
			}
			Thread T = new Thread(delegate()
			{
				while (true)
				{
					Socket S;
					// Cancel stops the listener, which makes AcceptSocket throw. The thread then
					// ends with NRC_CMDCAN and does not signal the event.
					try { S = L.AcceptSocket(); }
					catch (Exception) { Pending.ncb_retcode = RET.NRC_CMDCAN; return; }
					// A refused or failed request only drops that socket; the loop then accepts
					// the next one.
					byte Lsn = Answer(S, CallName, Name);
					if (Lsn != 0)
					{
						Pending.ncb_lsn = Lsn;
						Pending.ncb_retcode = RET.NRC_GOODRET;
						EventWaitHandle E = new EventWaitHandle(false, EventResetMode.AutoReset);
						E.SafeWaitHandle = new SafeWaitHandle(EventHandle, false);
						// Signalled only after lsn and retcode are set, so the woken caller reads
						// the finished result. ownsHandle is false, so the caller's event is not
						// closed with the wrapper.
						E.Set();
						return;
					}
				}
			});
			T.IsBackground = true;
			T.Start();
			return RET.NRC_GOODRET;
		}

		// Answers the session request on a new socket; returns the session's lsn, 0 when refused.
		static byte Answer(Socket S, string CallName, string Name)
		{
			try
			{
				// Without this, a client that connects but never sends its request would hold up
				// the accept loop. Setting 0 below restores blocking reads for the session.
				S.ReceiveTimeout = 10000;
				byte[] Header = ReadExact(S, 4);
				byte[] Request = Header == null ? null : ReadExact(S, Length(Header));
				if (Request == null || Header[0] != SESSION_REQUEST)
				{
					S.Close();
					return 0;
				}
				int Pos = 0;
				string Called = DecodeName(Request, ref Pos);
				string Calling = DecodeName(Request, ref Pos);
				bool Known;
				lock (Names)
					Known = Names.Contains(Called.ToUpper()) || Called.Substring(0, 15).Trim() == "*SMBSERVER";
				// CallName "*" accepts any caller. Otherwise the first 15 characters are compared
				// case-insensitively, so type byte and padding don't count.
				if (!Known || (CallName.Trim() != "*" && String.Compare(Calling.Substring(0, 15).Trim(), CallName.Substring(0, Math.Min(15, CallName.Length)).Trim(), true) != 0))
				{
					S.Send(new byte[] { NEGATIVE_RESPONSE, 0, 0, 1, CALLED_NAME_NOT_PRESENT });
					S.Close();
					return 0;
				}
				S.Send(new byte[] { POSITIVE_RESPONSE, 0, 0, 0 });
				S.ReceiveTimeout = 0;
				return Register(S);
			}
			catch (Exception)
			{
				S.Close();
				return 0;
			}
		}

		/// <summary>
		/// Calls the server CallName (an IP address is called as *SMBSERVER, a name is resolved through DNS)
		/// from the local name Name.
		/// </summary>
		internal static RET Call(string CallName, string Name, byte Lana, ref NCB Ncb)
		{
			Ncb.ncb_lsn = 0;
			Socket S = null;
			try
			{
				string Host = CallName.Substring(0, Math.Min(15, CallName.Length)).Trim();
				IPAddress Address;
				// An address gives no NetBIOS name to call, so the generic *SMBSERVER is used.
				if (IPAddress.TryParse(Host, out Address))
					CallName = "*SMBSERVER";
				else
					Address = Array.Find(Dns.GetHostAddresses(Host), a => a.AddressFamily == AddressFamily.InterNetwork);
				NCBNAME Called = new NCBNAME(CallName);
				Called.SetType(0x20);
				S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				S.Connect(Address, int.Parse(Setting("NetBIOS.CallPort", Setting("NetBIOS.Port", "139"))));
				byte[] CalledName = EncodeName(Called.Name), CallingName = EncodeName(new NCBNAME(Name).Name);
				byte[] Req = new byte[4 + CalledName.Length + CallingName.Length];
				Req[0] = SESSION_REQUEST;
				// Both encoded names are 34 bytes, so the length of 68 fits in the low byte.
				Req[3] = (byte)(CalledName.Length + CallingName.Length);
				CalledName.CopyTo(Req, 4);
				CallingName.CopyTo(Req, 4 + CalledName.Length);
				S.Send(Req);
				byte[] Header = ReadExact(S, 4);
				if (Header == null || Header[0] != POSITIVE_RESPONSE)
				{
					S.Close();
					return Ncb.ncb_retcode = RET.NRC_NOCALL;
				}
				Ncb.ncb_lsn = Register(S);
				// A full session table gives lsn 0 and NRC_SNUMOUT; Register has already closed
				// the socket.
				return Ncb.ncb_retcode = (Ncb.ncb_lsn == 0 ? RET.NRC_SNUMOUT : RET.NRC_GOODRET);
			}
			catch (Exception)
			{
				if (S != null)
					S.Close();
				return Ncb.ncb_retcode = RET.NRC_NOCALL;
			}
		}

		static byte Register(Socket S)
		{
			lock (Sessions)
			{
				// Session numbers run from 1 to 254. 0 means no session, and the connection tables
				// in SMB only hold indexes 0 to 254.
				for (int i = 1; i < 255; i++)
					if (Sessions[i] == null)
					{
						Sessions[i] = S;
						return (byte)i;
					}
			}
			S.Close();
			return 0;
		}

		/// <summary>
		/// Stops a pending listen.
		/// </summary>
		internal static RET Cancel(ref NCB Ncb)
		{
			lock (Names)
			{
				if (Listener != null)
					Listener.Stop();
				// The next ListenEx binds a new listener.
				Listener = null;
			}
			Ncb.ncb_retcode = RET.NRC_CMDCAN;
			return RET.NRC_GOODRET;
		}

		internal static RET Hangup(byte Lsn)
		{
			Socket S;
			lock (Sessions)
			{
				S = Sessions[Lsn];
				Sessions[Lsn] = null;
			}
			// A second Hangup of the same lsn finds the slot empty and returns NRC_SNUMOUT.
			if (S == null)
				return RET.NRC_SNUMOUT;
			// Shutdown can throw on a socket the peer already dropped, and Close must still run.
			try { S.Shutdown(SocketShutdown.Both); }
			catch (Exception) {}
			S.Close();
			return RET.NRC_GOODRET;
		}

		/// <summary>
		/// Sends the message as one session message; a message of size 0 is not sent.
		/// </summary>
		internal static RET Send(SMBMessage Message)
		{
			if (Message.Size == 0)
				return RET.NRC_GOODRET;
			Socket S = Sessions[Message.lsn];
			if (S == null)
				return RET.NRC_SNUMOUT;
			int Size = Message.Size;
			byte[] Packet = new byte[4 + Size];
			Packet[0] = SESSION_MESSAGE;
			// The length is 17 bits, with bit 16 in the low bit of the flags byte. For example,
			// 70000 (0x11170) goes out as 01 11 70. Sizes must stay below 131072.
			Packet[1] = (byte)((Size >> 16) & 1);
			Packet[2] = (byte)(Size >> 8);
			Packet[3] = (byte)Size;
			Array.Copy(Message.getBytes(), 0, Packet, 4, Size);
			try
			{
				// Sender threads for one session run concurrently. The lock keeps their packets
				// from interleaving on the stream.
				lock (S)
					S.Send(Packet);
			}
			catch (Exception)
			{
				return RET.NRC_SCLOSED;
			}
			return RET.NRC_GOODRET;
		}

		/// <summary>
		/// Waits for the next session message of Message.lsn, or for Handles[1]: then Event is 1.
		/// </summary>
		internal static RET RecvExWait(SMBMessage Message, ref WaitHandle[] Handles, ref int Event)
		{
			Event = 0;
			Socket S = Sessions[Message.lsn];
			if (S == null)
				return RET.NRC_SNUMOUT;
			try
			{
				while (true)
				{
					// Polls in 250 ms steps and checks only Handles[1] between them, so a stop is
					// seen within about a quarter second.
					while (!S.Poll(250000, SelectMode.SelectRead))
					{
						if (Handles.Length > 1 && Handles[1].WaitOne(0))
						{
							Event = 1;
							return RET.NRC_GOODRET;
						}
					}
					byte[] Header = ReadExact(S, 4);
					byte[] Data = Header == null ? null : ReadExact(S, Length(Header));
					if (Data == null)
						return RET.NRC_SCLOSED;
					if (Header[0] == SESSION_MESSAGE)
					{
						// Data beyond Capacity is dropped.
						Message.Size = Math.Min(Data.Length, Message.Capacity);
						Array.Copy(Data, Message.getBytes(), Message.Size);
						return RET.NRC_GOODRET;
					}
					// keep alive and other session packets are passed over
				}
			}
			catch (Exception)
			{
				return RET.NRC_SCLOSED;
			}
		}

		static int Length(byte[] Header)
		{
			return ((Header[1] & 1) << 16) | (Header[2] << 8) | Header[3];
		}

		static byte[] ReadExact(Socket S, int Count)
		{
			byte[] Data = new byte[Count];
			int Done = 0;
			while (Done < Count)
			{
				// Receive may return fewer bytes than asked for, and 0 means the peer closed.
				// Count 0 gives an empty array rather than null, so a keep alive passes through.
				int n = S.Receive(Data, Done, Count - Done, SocketFlags.None);
				if (n <= 0)
					return null;
				Done += n;
			}
			return Data;
		}
		#endregion

		#region names
		// first-level encoding (RFC 1001, 14.1) without scope
		internal static byte[] EncodeName(string Name)
		{
			// The result is 34 bytes: length 32, two letters per character, and a trailing zero
			// byte for an empty scope. For example, a space (0x20) becomes "CA". Name must have at
			// least 16 characters.
			byte[] Result = new byte[34];
			Result[0] = 32;
			for (int i = 0; i < 16; i++)
			{
				byte c = (byte)Name[i];
				Result[1 + 2 * i] = (byte)('A' + (c >> 4));
				Result[2 + 2 * i] = (byte)('A' + (c & 0x0F));
			}
			return Result;
		}

		internal static string DecodeName(byte[] Data, ref int Pos)
		{
			int Len = Data[Pos++];
			char[] Name = new char[Len / 2];
			for (int i = 0; i < Name.Length; i++)
				Name[i] = (char)(((Data[Pos + 2 * i] - 'A') << 4) | (Data[Pos + 2 * i + 1] - 'A'));
			Pos += Len;
			// Scope labels are skipped up to the terminating zero, so Pos ends at the start of the
			// next name.
			while (Data[Pos] != 0)
				Pos += Data[Pos] + 1;
			Pos++;
			return new string(Name).PadRight(16);
		}
		#endregion

		#region datagram service
		/// <summary>
		/// Sends the announcement as a direct group datagram from the added name Num to Group,
		/// to UDP port 138 of the NetBIOS.Announce address.
		/// </summary>
		internal static RET HostAnnouncement(NCBNAME Group, byte Num, SMBMessage Message)
		{
			string Target = Setting("NetBIOS.Announce", null);
			// Nothing is sent unless NetBIOS.Announce is set.
			if (Target == null || Num >= Names.Count)
				return RET.NRC_NOCALL;
			byte[] Source = EncodeName(Names[Num]), Dest = EncodeName(Group.Name);
			// The datagram length excludes the 14-byte header: 34 + 34 + message size.
			int Length = Source.Length + Dest.Length + Message.Size;
			byte[] Packet = new byte[14 + Length];
			Packet[0] = 0x11; // DIRECT_GROUP
			Packet[1] = 0x02; // first fragment
			Array.Copy(IPAddress.Parse(Setting("NetBIOS.Address", "0.0.0.0")).GetAddressBytes(), 0, Packet, 4, 4);
			Packet[8] = 138 >> 8;
			Packet[9] = 138 & 0xFF;
			Packet[10] = (byte)(Length >> 8);
			Packet[11] = (byte)Length;
			Source.CopyTo(Packet, 14);
			Dest.CopyTo(Packet, 14 + Source.Length);
			Array.Copy(Message.getBytes(), 0, Packet, 14 + Source.Length + Dest.Length, Message.Size);
			try
			{
				using (UdpClient U = new UdpClient())
					U.Send(Packet, Packet.Length, Target, 138);
			}
			catch (Exception)
			{
				return RET.NRC_NOCALL;
			}
			return RET.NRC_GOODRET;
		}
		#endregion
	}
}
