/*
 * Runs a NetBIOS-based SMB server in three stages of threads. Start registers the server name,
 * optionally announces it, and launches a receiver thread that listens for sessions and queues one
 * pooled worker per session number (LSN). Each worker receives messages and queues one pooled
 * sender per SMB message, which calls SMBCom.Dispatch and sends the reply. All state is static and
 * shared: the running flag and StopThreadEvent end the loops, and the Connection table maps each
 * LSN to a connection number so that replies for a session closed in the meantime are dropped.
 * Stop closes connections first, then signals the threads and aborts the receiver if it is still
 * running.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;

using Bramero.Interfaces;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// Every field is static, so all instances share a single server state.
	/// </summary>
	public sealed class SMB : ISMBPortal
	{
		// ServerName is limited to max 15 Characters length
		const int NameLength = 15;
		// NBNameLength is 16 Characters length
		const int NBNameLength = 16;
		/// <summary>
		/// Uppercased NetBIOS name padded to 16 characters; ConnectServer registers it and the
		/// receiver listens on it.
		/// </summary>
		internal static String ServerName;
		/// <summary>
		/// Machine name in NetBIOS form: its first 15 characters padded with spaces, plus a type
		/// byte of 0x00.
		/// </summary>
		static String HostName;
		//! Datenmember
		static byte NumName = 0;
		//!Thread Handler
		static Thread Receiver;
		/// <summary>
		/// Capacity of every SMBMessage allocated for a request or a reply.
		/// </summary>
		internal static ushort BufferSize;
		/// <summary>
		/// Start sets this to 3 when it receives zero.
		/// </summary>
		internal static ushort Threads;
		static NetFlag NetFlags;
		internal static string LanManGroup = "Arbeitsgruppe";
		internal static string DomainController = null;
		/// <summary>
		/// Loop condition of the receiver and worker threads; Stop clears it.
		/// </summary>
		static bool running = false;
		/// <summary>
		/// Manual-reset, so one Set in Stop stays signalled for the receiver and for every worker
		/// waiting on it, until Start resets it.
		/// </summary>
		static ManualResetEvent StopThreadEvent = new ManualResetEvent(false);

		[DllImport("Netapi32.dll", EntryPoint = "NetWkstaGetInfo")]
		static extern int NetWkstaGetInfo(IntPtr name, int level, out IntPtr Buffer);

		[DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
		static extern int NetApiBufferFree(IntPtr Buffer);

		public SMB()
		{
		}
		//! Initializes and prepares the SMB Dispatcher for new connections
		public void Start(string SName, ushort BSize, NetFlag NFlags, ushort WThreads, string domainController)
		{
			SetupPerformanceCounter();

			// Make the Servername up to NBNameLength long
			ServerName = MakeNetbiosName(SName.ToUpper());

			HostName = MakeNetbiosName(SystemInformation.ComputerName.ToUpper());
			SetNetbiosNameType(ref HostName, 0x00);

			BufferSize = BSize;
			NetFlags = NFlags;

			DomainController = domainController;

			if (WThreads != 0)
				Threads = WThreads;
			else
				Threads = 3;

			// The CIFSOffset flag switches SMBCom to 8-bit strings; without it Unicode is used.
			if ((NFlags & NetFlag.CIFSOffset) == NetFlag.CIFSOffset) {
				SMBCom.UNICODE = false;
			} else {
				SMBCom.UNICODE = true;
			}
			// Registration and announcement errors are swallowed, so Start still launches the
			// receiver.
			try
			{
				ConnectServer();
			}
			catch {}
			if ((NetFlags & NetFlag.Server) == NetFlag.Server)
			{
				try
				{
					AnnounceServer();
				}
				catch {}
			}
			//Start the Reciver thread, it will start the Work threads
			Receiver = new  Thread(ReceiverThread);
			Receiver.Name="ReceiverThread";
			// Both are set before the thread starts; otherwise its loop could exit at once or its
			// waits could return immediately.
			running = true;
			StopThreadEvent.Reset();
			Receiver.Start();
		}

		public void Stop(int KillWaitTime)
		{
			if (!running)
			{
				Debug.WriteLine("Fatal->CIFS Server wird angehalten obwohl er nicht läuft.");
				return;
			}

			// Closing every connection first makes Connection.Valid fail for senders that are
			// still running, so their replies are not sent.
			SMB.Connection.ShutDown();

			Debug.WriteLine("Info->Schleifenbedingung für Threads gelöscht.");
			running = false;
			Debug.WriteLine("Info->Stop-Nachricht für Threads gesetzt.");

			StopThreadEvent.Set();

			// Fixed one-second grace period before the receiver is aborted; the worker and sender
			// pool threads are not aborted here.
			Thread.Sleep(1000);

			if ((Receiver.ThreadState & System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
			{
				Trace.WriteLine("Info->Thread " + Receiver.Name + " wird per Abort gestopped, hat Status: " + Receiver.ThreadState);

				Receiver.Abort();
				System.Threading.Thread.Sleep(100);
			}

			// Polls every 100 ms until the receiver is Stopped or Aborted or KillWaitTime ms have
			// passed; 2000 allows about 20 checks.
			DateTime Ablauf = DateTime.Now + new TimeSpan(KillWaitTime * TimeSpan.TicksPerMillisecond);

			bool Fertig = false;

			while (Ablauf>DateTime.Now & !Fertig)
			{
				Fertig = true;

				Fertig&= (Receiver.ThreadState == System.Threading.ThreadState.Stopped) || (Receiver.ThreadState == System.Threading.ThreadState.Aborted);

				if (!Fertig)
				{
					Debug.WriteLine("Info->Folgender Thread läuft noch: "+Receiver.Name+" Zustand: "+Receiver.ThreadState.ToString());

					System.Threading.Thread.Sleep(100);
				}
			}
		}

		/// Performance Monitoring
		private static PerformanceCounter BacklogCounter = null;
		private static PerformanceCounter PacketCounter = null;
		internal static PerformanceCounter ConnectionCounter = null;
		internal static PerformanceCounter UserCounter = null;
		internal static PerformanceCounter ShareCounter = null;
		internal static PerformanceCounter FileCounter = null;

		/// <summary>
		/// Returns true when the category already exists and only opens the counters. Otherwise it
		/// defines six counters, recreates the category and returns false. Errors from Create are
		/// not caught here and pass out of Start.
		/// </summary>
		private static bool SetupPerformanceCounter()
		{
			if (PerformanceCounterCategory.Exists("Talvotra Software"))
			{
				CreateCounters();
				return true; 
			}
			// Create Performance Counters for winFUSE
			CounterCreationDataCollection CounterCollection = new CounterCreationDataCollection();

			CounterCreationData BacklogData = 
				new CounterCreationData("Send Backlog", 
				"Number of Request that have been received but not yet answered.", 
				PerformanceCounterType.NumberOfItems32);
			CounterCollection.Add(BacklogData);
		
			CounterCreationData PacketData = 
				new CounterCreationData("SMB Packets/s", 
				"Number of SMB packets received per second.", 
				PerformanceCounterType.RateOfCountsPerSecond32);
			CounterCollection.Add(PacketData);

			CounterCreationData ConnectionData = 
				new CounterCreationData("Connections", 
				"Number of active client connections to the server.", 
				PerformanceCounterType.NumberOfItems32);
			CounterCollection.Add(ConnectionData);

			CounterCreationData UserData = 
				new CounterCreationData("Users", 
				"Number of active user contextsof the server.", 
				PerformanceCounterType.NumberOfItems32);
			CounterCollection.Add(UserData);

			CounterCreationData ShareData = 
				new CounterCreationData("Shares", 
				"Number of connected shares.", 
				PerformanceCounterType.NumberOfItems32);
			CounterCollection.Add(ShareData);

			CounterCreationData FileData = 
				new CounterCreationData("Files", 
				"Number of opened files.", 
				PerformanceCounterType.NumberOfItems32);

			CounterCollection.Add(FileData);

			if(System.Diagnostics.PerformanceCounterCategory.Exists("Talvotra Software"))
				System.Diagnostics.PerformanceCounterCategory.Delete("Talvotra Software");

			PerformanceCounterCategory.Create("Talvotra Software",
				"Details about WinFUSE",
				PerformanceCounterCategoryType.SingleInstance,
				CounterCollection);
			CreateCounters();
			return false;
		}

		/// <summary>
		/// Opens the counters writable and zeroes them. On failure it only traces, and callers test
		/// BacklogCounter or ConnectionCounter for null before use.
		/// </summary>
		static void CreateCounters()
		{
			try{
				BacklogCounter = new PerformanceCounter("Talvotra Software", "Send Backlog", false);
				PacketCounter = new PerformanceCounter("Talvotra Software", "SMB Packets/s", false);
				ConnectionCounter = new PerformanceCounter("Talvotra Software", "Connections", false);
				UserCounter = new PerformanceCounter("Talvotra Software", "Users", false);
				ShareCounter = new PerformanceCounter("Talvotra Software", "Shares", false);
				FileCounter = new PerformanceCounter("Talvotra Software", "Files", false);

				BacklogCounter.RawValue = 0;
				PacketCounter.RawValue = 0;
				ConnectionCounter.RawValue = 0;
				UserCounter.RawValue = 0;
				ShareCounter.RawValue = 0;
				FileCounter.RawValue = 0;
			}catch(Exception e){
				Trace.WriteLine("Warnung->Performance-Counter konnten nicht erstellt werden, vermutlich fehlt die Kategorie. Fehler: " + e.Message);
			}
		}

		/// <summary>
		/// Pads to 16 characters with spaces; longer input is not shortened.
		/// </summary>
		String MakeNetbiosName(String input)
		{
			return input.PadRight(NBNameLength);
		}

		/// <summary>
		/// Puts the type byte in the 16th character: "PC" becomes "PC", 13 spaces and character
		/// 0x00.
		/// </summary>
		void SetNetbiosNameType(ref String input, byte Type)
		{
			if (input.Length < NBNameLength)
				input = MakeNetbiosName(input);

			input = input.Substring(0, NameLength) + (char)Type;
		}

		// This function is done by a separate thread
		// o	Listens for incoming calls. 
		// o	Waits for incoming calls. 
		//

		void ReceiverThread()
		{
			// Loops while running. It posts an asynchronous listen that signals CallEvent, waits
			// for that or for the stop event, and hands each new session's LSN to a pooled
			// WorkerThread.
			try
			{
				// prepare for the waithandles for the later WaitAny call
				WaitHandle[] Handles = new WaitHandle[2];
				AutoResetEvent CallEvent = new AutoResetEvent(false);
				// one signal is pending for a valid call
				Handles[0] = CallEvent;
				// or a stop signal has to stop immidiatly
				Handles[1] = StopThreadEvent;

				NB.RET Ret;
				int Event;
				NB.NCB NCB = new NB.NCB();

				System.Diagnostics.Trace.WriteLine("Info->Receiver Thread gestartet.");
				// loop for SMB calls
				while(running)
				{
					// With the Announce flag, the listen passes "*" in place of HostName.
					if ((NetFlags & NetFlag.Announce)==NetFlag.Announce)
						Ret = NB.ListenEx("*",ServerName,0,CallEvent.SafeWaitHandle.DangerousGetHandle(), ref NCB);
					else
						Ret = NB.ListenEx(HostName,ServerName,0,CallEvent.SafeWaitHandle.DangerousGetHandle(), ref NCB);

					if (!NB.SUCCESS(Ret))
					{
						System.Diagnostics.Trace.WriteLine("Warning->Fehler beim Lesen der NBT-Verbindung: " + Ret);
						// Waiting on the stop event instead of sleeping lets Stop cut the
						// one-second retry delay short.
						StopThreadEvent.WaitOne(1000);
					}
					else
					{
						Thread.Sleep(0);
						// Index 0 is the completed listen and 1 is the stop event. On stop the
						// pending listen is cancelled, and the loop then ends because running is
						// false.
						Event = WaitHandle.WaitAny(Handles);
						//Is a stop signal?
						if (Event != 0)
						{
							//Stopnachricht, NBCancel aufrufen
							NB.Cancel(ref NCB);
						}
						else if (NB.SUCCESS(NCB.ncb_retcode))
						{
							// start Workerthread that does the actual work
							System.Diagnostics.Debug.WriteLine("Info->Verbingungsaufbau auf LSN: " + NCB.ncb_lsn);
								
							// The LSN is boxed as a byte, and WorkerThread unboxes it as byte, so
							// the two types must match.
							ThreadPool.QueueUserWorkItem(WorkerThread, NCB.ncb_lsn);
						}
						else
						{
							System.Diagnostics.Debug.WriteLine("Warnung->Kommunikationsfehler: " + NCB.ncb_retcode);
							NB.Cancel(ref NCB);

							System.Diagnostics.Debug.WriteLine("Info->Rückgabewert bei NBCancel: " + NCB.ncb_retcode);

							// After a failed listen completion, the name is re-registered and
							// re-announced; if that throws, the thread waits five more seconds.
							Thread.Sleep(1000);
							// Try to repair the linked connection
							try
							{
								ConnectServer();
								AnnounceServer();
							}
							catch
							{
								Thread.Sleep(5000);
							}
						}
					}
				}

				System.Diagnostics.Trace.WriteLine("Info->Receiver Thread wurde beendet.");
			}
			catch(ThreadAbortException e)
			{
				System.Diagnostics.Trace.WriteLine("Info->Receiver Thread wurde per Exception beendet: " + e.Message);
			}
		}

		void WorkerThread(Object stateInfo)
		{
			// Serves one session. It takes a fresh connection number for the LSN, then receives
			// messages until the session drops, an error follows a stop signal, or running is
			// cleared.
			NB.RET Ret=NB.RET.NRC_GOODRET;
			// stateInfo is a byte that represents the lsn
			byte lsn = (byte)stateInfo;
			// Aquire a connection number (unique within the process);
			int connection;
			// note the beginning of the connection
			lock(this)
			{
				// Connection state is static and shared by all pooled workers, so Open runs under
				// a lock.
				connection = Connection.Open(lsn);
			}
			// prepare for the waithandles for the later WaitAny call
			WaitHandle[] Handles = new WaitHandle[2];
			AutoResetEvent ReceiveEvent= new AutoResetEvent(false);
			// one signal is pending for a valid call
			Handles[0] = ReceiveEvent;
			// or a stop signal has to stop immidiatly
			Handles[1] = StopThreadEvent;
			//!
			int Event = 0;

			// Do until NBHangup has been called on the LSN
			try
			{
				System.Diagnostics.Trace.WriteLine("Info->Worker Thread gestartet.");

				// A new message is allocated on each pass because every received one is handed to
				// its own sender thread.
				while(running)
				{
					// prepare for an incomming call
					SMBMessage buffer=new SMBMessage(BufferSize,lsn,connection);
					// Wait for network for a long long time

					Ret = NB.RecvExWait(buffer,ref Handles,ref Event);

					// Is a stop signal?
					if(Event!=0)
					{
						// After a stop signal, only a bad session or an error returns here; a
						// success continues the loop, which then ends because running is false.
						if (NB.BADSESSION(Ret))
						{
							Debug.WriteLine("Warnung->Verbindung auf LSN "+lsn+" wurde geschlossen, warte auf neue Verbindung ...");
							return;
						}
						else if (!NB.SUCCESS(Ret))
						{
							Trace.WriteLine("Warnung->Netbios-Fehler: " + Ret);
							return;
						}
					}
					if (Event == 0)
					{
						//If the connection has been shut down
						if(NB.BADSESSION(Ret))
						{
							Debug.WriteLine("Info->Verbindung auf LSN "+lsn+" wurde geschloseen, warte auf neue Verbindung ...");
							// The peer has closed, so the table entry is cleared and user state
							// released before hanging up; returning frees the pool thread.
							Connection.Close(lsn);
							NB.Hangup(lsn);
							return;
						}
						//was everything all right?
						else if (NB.SUCCESS(Ret))
						{
							//!We have to ignore things we don't understand
							if (buffer == null)
							{
							}
							else if (buffer.IsSMB())
							{
								// Messages that are not SMB are dropped. Each SMB message raises
								// the backlog until its sender finishes.
								if(BacklogCounter != null)
								{
									BacklogCounter.Increment();
									PacketCounter.RawValue++;
								}
								// Each message runs on its own pool thread, so requests from one
								// session may be processed concurrently.
								ThreadPool.QueueUserWorkItem(SenderThread,buffer);

								Thread.Sleep(0);
							}
						}
						else
						{
							System.Diagnostics.Trace.WriteLine("Warnung->NBRecv-Fehler: " + Ret);
						}
					}
				}

				System.Diagnostics.Trace.WriteLine("Info->Worker Thread wurde beendet");
			}
			catch(ThreadAbortException e)
			{
				System.Diagnostics.Trace.WriteLine("Info->Worker Thread wurde per Exception beendet: " + e.Message);
			}
		}

		void SenderThread(Object stateInfo)
		{
			// Processes one received message: Dispatch fills SMBout from SMBin, and the reply is
			// sent only if the LSN still maps to the same connection number.
			bool Valid;
			NB.RET Ret=NB.RET.NRC_GOODRET;
			NetWorkPacket Packet = new NetWorkPacket();

			try 
			{
				Packet.SMBin=(SMBMessage)stateInfo;
				Packet.command = Packet.SMBin.Command;
				// The reply is tied to the request's LSN and connection number, and its Size
				// starts at 0 before Dispatch runs.
				Packet.SMBout = new SMBMessage(BufferSize,Packet.SMBin.lsn,Packet.SMBin.connection);

				//we won't send anything if no reply is generated!
				Packet.SMBout.Size = 0;
					
				// Dispatch takes SMBin and builds SMBout (and has information if Input is valid)
				bool Found = SMBCom.Dispatch(Packet);
				//erase the original buffer from memory
				Packet.SMBin = null;

				// Dispatch wants us to send a response
				if (Found)
				{

					// False when the session was closed, or its LSN reused by a newer connection,
					// while the request was being processed.
					Valid = SMB.Connection.Valid(Packet.SMBout.lsn,Packet.SMBout.connection);
					// Do we have something to send and is it still valid?
					if (Valid)
						Ret = NB.Send(Packet.SMBout);
					if (BacklogCounter != null)
					{
						BacklogCounter.Decrement();
						// Clamped so that the displayed backlog never drops below zero.
						if (BacklogCounter.RawValue < 0)
							BacklogCounter.RawValue = 0;
					}

					Thread.Sleep(0);

					if (Valid)
					{					
						if (!NB.SUCCESS(Ret))
						System.Diagnostics.Debug.WriteLine("Warning->NBSend Fehler " + Ret);
					}
					else
					{
						System.Diagnostics.Debug.WriteLine("Warning->Die Verbindung ist veraltet: " + Packet.SMBout.connection);
					}
				}
				else
				{
					// When Dispatch reports failure the session is dropped, but only if the LSN
					// still belongs to this connection.
					if (BacklogCounter != null)
						BacklogCounter.Decrement();
					Trace.WriteLine("Warnung->SMB Verteilung gescheitert.");
					if (SMB.Connection.Valid(Packet.SMBout.lsn,Packet.SMBout.connection))
					{
						System.Diagnostics.Debug.WriteLine("Warnung->Verbindung mit Nummer: "+Packet.SMBout.lsn+" wird abgebrochen!");

						SMB.Connection.Close(Packet.SMBout.lsn);
						NB.Hangup(Packet.SMBout.lsn);
					}
				}
			} 
			catch(ThreadAbortException e)
			{
				System.Diagnostics.Trace.WriteLine("Info->Sender Thread wurde per Exception beendet: " + e.Message);
			}
		}

		void ConnectServer()
		{
			// Finds the adapter carrying HostName, then registers ServerName and stores its name
			// number in NumName for AnnounceServer. Either failure throws ApplicationException.
			NB.RET Ret = NB.FindFirstLanaWithName(HostName);
			if (!NB.SUCCESS(Ret))
			{
				Trace.WriteLine("Fatal->NBReset/NBFind liefert Fehlercode: " + Ret.ToString());
				throw new ApplicationException("Kein NetBios Stack gefunden. CIFS Server kann nicht installiert werden.");
			}

			Ret = NB.AddName(ServerName, out NumName);
			if (!NB.SUCCESS(Ret))
			{
				if (Ret == NB.RET.NRC_INUSE)
					Trace.WriteLine("Fatal->NBAddName gescheitert. Name already defined.");
				else
					Trace.WriteLine("Fatal->NBAddName gescheitert, ErrorCode: " + Ret.ToString());
				throw new ApplicationException("Server konnte nicht am NetBios-Stack angemeldet werden.");
			}
		}

		bool AnnounceServer()
		{
			// Builds a host announcement in a 550-byte message. It then reads the group name into
			// LanManGroup through NetWkstaGetInfo level 102 and sends the announcement to that
			// name with type 0x1D. Returns false only when the packet cannot be built; lookup and
			// send failures are only traced.
			NetWorkPacket Packet = new NetWorkPacket();
			Packet.SMBout = new SMBMessage(550, 0, 0);

			if (!SMBCom.HostAnnouncement(Packet))
			{
				Trace.WriteLine("Warning->Erstellen des Netwerkpacktes für Host Announcement gescheitert.");
				return false;
			}

			IntPtr Info = IntPtr.Zero;
			if (NetWkstaGetInfo(IntPtr.Zero, 102, out Info) == 0)
			{
				LanManGroup = GetLanManGroup(Info);
				Trace.WriteLine("Info->Domainname ist: " + LanManGroup);

				NB.NCBNAME GroupName = NB.MakeNetbiosName(LanManGroup);
				GroupName.SetType(0x1D);

				if (!NB.SUCCESS(NB.HostAnnouncement(GroupName, NumName, Packet.SMBout)))
					Trace.WriteLine("Warnung->Bramero konnte nicht als CIFS-Server angemeldet werden.");
				else
					Trace.WriteLine("Info->Bramero als CIFS-Server angemeldet.");
			}
			else
				Trace.WriteLine("Warnung->Domainname konnte nicht gefunden werden");

			// The NetApi buffer is freed on every path that received one.
			if (Info != IntPtr.Zero)
				NetApiBufferFree(Info);

			return true;
		}

		static string GetLanManGroup(IntPtr Buffer)
		{
			// Reads the pointer in the third pointer-sized slot of the level-102 structure and
			// converts the UTF-16 string it points to.
			return Marshal.PtrToStringUni(Marshal.ReadIntPtr(Buffer, 2 * IntPtr.Size));
		}

		/// <summary>
		/// Carries one request, its reply and the command being handled through Dispatch.
		/// </summary>
		internal class NetWorkPacket
		{
			internal SMBMessage SMBin;
			internal SMBMessage SMBout;
			internal SMBMessage.SMB_COM command;
		};

		/// <summary>
		/// Per-LSN session table: each LSN from 0 to 254 holds the connection number of its current
		/// session, with 0 meaning none, plus a challenge value.
		/// </summary>
		internal class Connection 
		{
			/// <summary>
			/// Last number handed out; it wraps from int.MaxValue back to 1, so handed-out numbers
			/// are never zero.
			/// </summary>
			static int connection=0;
			static int[] lsn = new int[255];
			static long[] challenge = new long[255];

			Connection(){}

			internal static int Open(byte LSN)
			{
				// I know about overflow, but what is the probability above int.MAX
				connection++;
				//Don't want to overflow there
				if(connection == int.MaxValue)
					connection=1;
				lsn[LSN] = connection;

				if(SMB.ConnectionCounter != null)
					SMB.ConnectionCounter.RawValue++;
				return connection;
				
			}
			/// <summary>
			/// True only if the LSN still holds this number; an LSN that was closed (now 0) or
			/// reopened fails.
			/// </summary>
			internal static bool Valid(byte LSN, int Connection)
			{
				return (lsn[LSN] == Connection);
			}

			/// <summary>
			/// Clears the entry, releases user state for the LSN and lowers the connection counter.
			/// </summary>
			internal static void Close(byte LSN)
			{
				lsn[LSN] = 0;

					// release struser resource
					SMBCom.User.Release(LSN);
				if(SMB.ConnectionCounter != null)
					SMB.ConnectionCounter.RawValue--;
			}

			/// <summary>
			/// Closes every LSN that has a live entry, then shuts down each loaded filesystem and
			/// clears its list entry.
			/// </summary>
			internal static void ShutDown()
			{
				List<IFilesystem> Filesystems;
				// loop over all connections and release resources of all tid's
				Filesystems = SMBCom.VFSC.GetLoadedFilesystems();
				for (byte LSN=0;LSN<255;LSN++)
					if (lsn[LSN] != 0)
						Connection.Close(LSN);
				for (int i=0;i<Filesystems.Count;i++)
				{
					Filesystems[i].ShutDown();
					Filesystems[i] = null;
				}
			}
			internal static byte[] GetChallenge(byte LSN)
			{
				return BitConverter.GetBytes(challenge[LSN]);
			}
			/// <summary>
			/// Fills eight nonzero random bytes and packs them into a long, first byte most
			/// significant. It stores that value for the LSN and returns it through GetChallenge,
			/// so the returned bytes are in machine order rather than in the order they were
			/// generated.
			/// </summary>
			internal static byte[] CreateChallenge(byte LSN)
			{
				byte[] RndBytes = new byte[8];
				System.Security.Cryptography.RNGCryptoServiceProvider RNGSource = new System.Security.Cryptography.RNGCryptoServiceProvider();
				RNGSource.GetNonZeroBytes(RndBytes);
				long chal=0;
				for (int i=0; i<8; i++)
					chal = (chal<<8)+RndBytes[i];
				challenge[LSN] = chal;
				
				return GetChallenge(LSN);
			}
		}
	}
}
