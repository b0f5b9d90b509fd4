using System;

namespace Bramero.Portal.SMB {

	/// <summary>
	/// SMB-Message wher parameters and data can be get and set by fields,
	/// for which the offset into the messages buffer ist precalculated.
	/// </summary>
	class SMBMessage	: MarshalBuffer {
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="connection">the connection this message was received on (mainly for debugging)</param>
		internal SMBMessage (int capacity, byte lsn, int connection) : base (capacity) {
			// The capacity goes to MarshalBuffer. lsn and connection stay fixed for the life of
			// the message.
			_lsn = lsn;
			_connection = connection;
		}
		/// <summary>
		/// the sequence number of this message
		/// </summary>
		public byte lsn {
			// SMBCom uses this value as the index of the session slot.
			get { return _lsn;}
		}

		/// <summary>
		/// the connection this message was received on (for debugging)
		/// </summary>
		public int connection {
			get { return _connection; }
		}

		/// <summary>
		/// zero the message header and set first 4 bytes to 0xFF+'SMB'
		/// </summary>
		public void reset () {
			// Only the 32 header bytes are zeroed. Parameters and data of the previous message
			// stay in the buffer, and OFFSET is not changed.
			Array.Copy (ZEROS, 0, this.fBuffer, 0, ZEROS.Length);
			setIntAt (MAGIC_4, SMB_HEADER_PROTOCOL);
		}



		public SMB_COM Command {
			// The byte at header offset 4.
			get { return (SMB_COM) (this.fBuffer [COMMAND_1] & 0xff); }
			set { this.fBuffer [COMMAND_1] = (byte) value; }
		}

		public ERROR DOSError {
			// The class is in bits 16 to 23 and the code in the low 16 bits: DOS_BAD_FILE
			// 0x00010002 is class 1, code 2.
			get { return (ERROR) ((ErrorClass << 16) | ErrorCode); }
			set {
				ErrorClass = ((int) value >> 16) & 0xff;
				ErrorCode = (int) value & 0xffff;
			}
		}

		/// <summary>
		/// Shares bytes 5 to 8 with NTErrorCode, so a message carries either the DOS or the NT
		/// form. Setting one overwrites the other.
		/// </summary>
		public int ErrorClass {
			get { return this.fBuffer [ERROR_CLASS_1] & 0xff; }
			set { this.fBuffer [ERROR_CLASS_1] = (byte) value; }
		}

		public int ErrorCode {
			// Bytes 7 and 8; the setter cuts the value to 16 bits.
			get { return getShortAt (ERROR_CODE_2); }
			set { setShortAt (ERROR_CODE_2, (short) value); }
		}

		/// <summary>
		/// Writes over ErrorClass, the reserved byte and ErrorCode together.
		/// </summary>
		public int NTErrorCode {
			get { return getIntAt (NT_STATUS_4); }
			set { setIntAt (NT_STATUS_4, value); }
		}

		public FLAG Flags {
			// FLAG_MASK drops bit 0x04 on both read and write.
			get { return (FLAG) this.fBuffer[FLAGS_1] & FLAG.FLAG_MASK; }
			set { fBuffer [FLAGS_1] = (byte) (value & FLAG.FLAG_MASK); }
		}

		public bool isResponse () {
			// Flags applies the mask first; IS_RESPONSE lies inside it.
			return (((byte) Flags & (byte) FLAG.IS_RESPONSE) != 0);
		}

		public FLAG2 Flags2 {
			// FLAG2_MASK drops 0x0008, 0x0010, 0x0020 and 0x0100 to 0x0400 in both directions, so
			// these bits never reach the buffer through this property.
			get { return (FLAG2) getShortAt (FLAGS2_2) & FLAG2.FLAG2_MASK; }
			set { setShortAt (FLAGS2_2, (ushort) (value & FLAG2.FLAG2_MASK)); }
		}

		public ushort TID {
			get {return getShortAt (TID_2);}
			set { setShortAt (TID_2, value);}
		}

		public ushort PID {
			get { return getShortAt (PID_2); }
			set { setShortAt (PID_2, value); }
		}

		/// <summary>
		/// SMBCom reads UID and TID from the answer to choose the user and tree of each command.
		/// </summary>
		public ushort UID {
			get { return getShortAt (UID_2); }
			set { setShortAt (UID_2, value); }
		}

		public ushort MID {
			get { return getShortAt (MID_2); }
			set { setShortAt (MID_2, value); }
		}
		
	
		/// <summary>
		/// The count of the current block at OFFSET, which is not always the first block after the
		/// header. Values above 255 are cut to the low byte.
		/// </summary>
		public int WordCount {
			get { return fBuffer[OFFSET] & 0xff; }
			set { fBuffer[OFFSET] = (byte)(value & 0xFF); }
		}
		
		/// <summary>
		/// Positions are bytes from OFFSET, with byte 0 being WordCount, so word n of the block is
		/// at 1 + 2n.
		/// </summary>
		public ushort getShortParameterAt (int pos) {
			return getShortAt (OFFSET + pos);
		}

		public short getSignedShortParameterAt (int pos) {
			return getSignedShortAt (OFFSET + pos);
		}
		
		public int setShortParameterAt (int pos, int val) {
			return setShortAt (OFFSET + pos, val);
		}
		
		public int getIntParameterAt (int pos) {
			return getIntAt (OFFSET + pos);
		}

		public long getLongParameterAt (int pos) {
			return getLongAt (OFFSET + pos);
		}

		public void setIntParameterAt (int pos, int val) {
			setIntAt (OFFSET + pos, val);
		}

		public void setIntParameterAt (int pos, uint val) {
			setIntAt (OFFSET + pos, val);
		}

		public void setLongParameterAt (int pos, ulong val) {
			setLongAt (OFFSET + pos, val);
		}

		public void setByteParameterAt (int pos, byte val) {
			fBuffer[OFFSET + pos] = val;
		}

		public byte getByteParameterAt (int pos) {
			return fBuffer[OFFSET + pos];
		}

		/// <summary>
		/// get the Offset where data for this message starts
		/// </summary> 
		public int ContentOffset {
			// Depends on WordCount, so WordCount must be set before ByteCount or the data;
			// otherwise they land at the wrong place. With OFFSET 32 and 17 words this gives 32 +
			// 1 + 34 + 2 = 69.
			get { return (OFFSET + 1) + (WordCount * 2) + 2; }
		}

		public void setContent (byte[] content, int offset, int len) {
			// Writes len as ByteCount and copies len bytes right behind it.
			int _byteCountOffset = ContentOffset - 2;
			setShortAt (_byteCountOffset, (short) (len & 0xFFFF));
			_byteCountOffset += 2;
			for (int i = 0; i < len; i++)
				fBuffer [_byteCountOffset + i] = content [offset + i];
		}

		public void setContent (byte[] content) {
			this.setContent (content, 0, content.Length); 
		}

		public void setContent (MarshalBuffer content) {
			// Uses the content's Size, not its capacity.
			this.setContent (content.getBytes (), 0, content.Size);
		}

		public ushort ByteCount {
			get {
				// The two bytes just before ContentOffset, so they move with WordCount.
				int _byteCountOffset = ContentOffset - 2;
				return getShortAt (_byteCountOffset);
			}
			set {
				int _byteCountOffset = ContentOffset - 2;
				setShortAt (_byteCountOffset, value);
			}
		}

		#region SMB_COM_TRANSACTION2

		// smb_t2_spc: how many parameters are sent with this packet
		public int Trans2InParameters {
			// Byte 21 from OFFSET, which is word 10 of the block.
			get { return getShortParameterAt (21); }
			set { setShortParameterAt (21, value); }
		}

		public int NTTransInParameters {
			// A 4-byte field at byte 24 from OFFSET.
			get { return getIntParameterAt (24); }
			set { setIntParameterAt (24, value); }
		}
		// smb_t2_sdc: = 0x68 how many data are sent with this packet 
		public int Trans2InData {
			get { return getShortParameterAt (25); }
		}

		public int Trans2ParameterBytesLeft {
			// Held in the object, not in the buffer, so reset leaves it as it is.
			get { return _ParameterBytesLeft; }
			set { _ParameterBytesLeft = value; }
		}

		public int Trans2DataBytesLeft {
			get { return _DataBytesLeft; }
			set { _DataBytesLeft = value; }
		}

		public int Trans2pByteCount {
			get { return _pByteCount; }
			set { _pByteCount = value; }
		}

		#endregion

		public int MessageSize {
			// The end of the current block's data, counted from the buffer start: ContentOffset 69
			// with ByteCount 10 gives 79. In an AndX chain this includes all earlier blocks.
			get {return ContentOffset + ByteCount; }
		}
		
		public void CopyTo (int pos, ref byte[] buf, int off, int len) {
			Array.Copy (this.fBuffer, pos, buf, off, len);
		}
		public byte[] getMessageBuffer () {
			// Returns the buffer itself, not a copy; writes through it change the message.
			return this.fBuffer;
		}
		public void MessagePointer (out byte[] buffer) {
			buffer = this.fBuffer;
		}

		public void zero (int pos, int len) {
			// The length is clipped at the buffer end. A pos past the end gives a negative length,
			// and nothing is zeroed.
			if (pos + len > this.fBuffer.Length)
				len = this.fBuffer.Length - pos;
			for (int i = 0; i < len; i++)
				this.fBuffer [pos + i] = 00;
		}


		public void CheckWordCount (int Word) {
			if (WordCount != Word) {
				// Frame 1 is the method that called this check; its name goes into the trace.
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame (1, false);
				string methodname = sf.GetMethod().Name;
				System.Diagnostics.Trace.WriteLine ("Fatal->" + methodname + ": WordCount is " +WordCount + " but must be " + Word);
				// Dispatch hands the SMBException error to SetError, and that is how SERVER_ERROR
				// reaches the client.
				throw new SMBException ("Falsche Anzahl von WordCount, Empfangen: " + 
					WordCount + " Erwartet: " + Word,SMBMessage.ERROR.SERVER_ERROR);
			}
		}

		public void CheckWordandByteCount (int Word, int Byte) {
			if (WordCount != Word)	{
				// Frame 2 is the method two calls above this one.
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame (2, false);
				string methodname = sf.GetMethod().Name.PadRight (20);
				System.Diagnostics.Trace.WriteLine ("Fatal->" + methodname + ": WordCount is " + WordCount + " but must be " + Word);
				throw new SMBException ("Falsche Anzahl von WordCount, Empfangen: " + 
					WordCount + " Erwartet: " + Word,SMBMessage.ERROR.SERVER_ERROR);
			}
			// The count must match exactly; more data than expected also fails.
			if (ByteCount != Byte) {
				System.Diagnostics.Trace.WriteLine ("Fatal->: ByteCount is " + ByteCount + " but must be " + Byte);
				throw new SMBException ("Falsche Anzahl von ByteCount, Empfangen: " + 
					ByteCount + " Erwartet: " + Byte,SMBMessage.ERROR.SERVER_ERROR);
			}
		}

		public bool IsSMB () {
			// The order matters: ContentOffset <= Size puts the ByteCount field inside the
			// received bytes before MessageSize reads it. The checks use the current OFFSET, so
			// call this while OFFSET is at the header end.
			return Size >= LENGTH_SMB_HEADER && getIntAt (MAGIC_4) == SMB_HEADER_PROTOCOL
				&& ContentOffset <= Size && MessageSize <= Size;
		}

		public int getParameter (int index) {
			// Takes a word index, not a byte offset: index 2 reads OFFSET + 5.
			int p = OFFSET + 1 + (2 * index);
			return getShortAt (p);
		}

		#region DEBUG
		static readonly string NL = Environment.NewLine;
		private void dumpPacket (string title) {
			System.Text.StringBuilder sb= new System.Text.StringBuilder (300);
			// The X format prints the enum by its numeric value in hex, not by its name.
			sb.Append ("smb_com  = 0x" + Command.ToString ("X2") + NL);

			sb.Append ("smb_rcls = " + ErrorClass + NL);
			sb.Append ("smb_reh  = " + ErrorCode + NL);
			sb.Append ("smb_flg  = 0x" + this.Flags.ToString ("X4") + NL);
			sb.Append ("smb_flg2 = 0x" + this.Flags2.ToString ("X4") + NL);
			sb.Append ("smb_tid  = 0x" + TID.ToString ("X4") + NL);
			sb.Append ("smb_pid  = 0x" + PID.ToString ("X4") + NL);
			sb.Append ("smb_uid  = 0x" + UID.ToString ("X4") + NL);
			sb.Append ("smb_mid  = 0x" + MID.ToString ("X4") + NL);
			int wc = WordCount;
			sb.Append ("smb_wct  = " + wc + NL);
			for (int b = 0; b < wc; b++) {
				int parm = getParameter (b);
				sb.Append ("smb_vwv[" + b + "]= 0x" + parm.ToString ("X4"));
				sb.Append (" (" + parm + ")" + NL);
			}
			int bc = ByteCount;
			sb.Append ("smb_bcc  = " + bc + NL);
			int o = ContentOffset;
			sb.Append ("smb_boff = " + o + NL);
			// Debug.WriteLine is compiled in only when DEBUG is defined.
			System.Diagnostics.Debug.WriteLine (sb.ToString ());
		}
		#endregion	

		/// <summary>
		/// One header length of zeros, used by reset.
		/// </summary>
		private static readonly byte [] ZEROS = new byte [32];

		private readonly byte [] _challenge = new byte [8];

		readonly byte _lsn;
		
		readonly int _connection;

		/// <summary>
		/// Info levels are compared whole; they are not flags.
		/// </summary>
		public const short SMB_INFO_STANDARD = 0x0001;

		public const short SMB_INFO_QUERY_EA_SIZE = 0x0002;

		public const short SMB_INFO_QUERY_EAS_FROM_LIST = 0x0003;

		public const short SMB_FIND_FILE_DIRECTORY_INFO = 0x0101;

		public const short SMB_FIND_FILE_FULL_DIRECTORY_INFO = 0x0102;

		public const short SMB_FIND_FILE_NAMES_INFO = 0x0103;

		public const short SMB_FIND_FILE_BOTH_DIRECTORY_INFO = 0x0104;

		/// <summary>
		/// The start of the current block; 32 is the header end. Dispatch moves it to each AndX
		/// block, and all WordCount, ByteCount and parameter accessors follow it.
		/// </summary>
		internal int OFFSET = 32;

		/// <summary>
		/// describes a pathname for create, open, delete, etc. Datatype: string
		/// </summary>
		public const byte DT_DATA_BLOCK = 1;

		/// <summary>
		/// with SMB_COM_NEGOTIATE in Request
		/// </summary>
		public const byte DT_DIALECT = 2;

		/// <summary>
		/// describes a pathname for file/directory operations.
		/// Datatype: string
		/// </summary>
		public const byte DT_PATHNAME = 3;

		/// <summary>
		/// with SMB_COM_TREE_CONNECT & 
		///      SMB_COM_TREE_CONNECT_ANDX in Request and 
		///      SMB_COM_OPEN & SMB_COM_CREATE & SMB_COM_FIND_UNIQUE - Respone
		/// </summary>
		public const byte DT_ASCII = 4;

		/// <summary>
		/// used to pass l arge block of transparent data
		/// (e.g. for ioctl calls).
		/// Format: 2 bytes: length
		///         <length> bytes: data
		/// </summary>
		public const byte DT_VARIABLE_BLOCK = 5;

		
		#region TYPEN
		/// <summary>
		/// STANDARD_RIGHT_READ, STANDARD_RIGHTS_WRITE and STANDARD_RIGHTS_EXECUTE share
		/// READ_CONTROL's value, so a test for one is a test for all of them.
		/// </summary>
		[Flags]
		internal enum ACCESS_MASK : uint {
			READ = 0x00000001,
			WRITE = 0x00000002,
			APPEND = 0x00000004,
			READ_EA = 0x00000008,
			WRITE_EA = 0x00000010,
			EXECUTE_FILE = 0x00000020,
			DELETE_FILE = 0x00000040,
			READ_ATTRIBUTES = 0x00000080,
			WRITE_ATTRIBUTES = 0x00000100,
			DELETE = 0x00010000,
			READ_CONTROL = 0x00020000,
			WRITE_DAC = 0x00040000,
			WRITE_OWNER = 0x00080000,
			SYNCHRONIZE = 0x00100000,
			STANDARD_RIGHTS_REQUIRED = 0x000F0000,
			STANDARD_RIGHT_READ = 0x00020000,
			STANDARD_RIGHTS_WRITE = 0x00020000,
			STANDARD_RIGHTS_EXECUTE = 0x00020000,
			STANDARD_RIGHT_ALL = 0x001F0000,
			ACCESS_SYSTEM_SECURITY = 0x01000000,
			MAXIMUM_ALLOWED = 0x02000000,
			GENERIC_ALL = 0x10000000,
			GENERIC_EXECUTE = 0x20000000,
			GENERIC_WRITE = 0x40000000,
			GENERIC_READ = 0x80000000
		}

		/// <summary>
		/// Sent as a 32-bit word in the negotiate answer. Negotiate offers LARGE_FILES, NT_SMBS,
		/// STATUS32 and CAP_NT_FIND, plus UNICODE when it is enabled.
		/// </summary>
		[Flags]
		internal enum CAP : uint {
			RAW_MODE = 0x00000001,
			MPX_MODE = 0x00000002,
			UNICODE = 0x00000004,
			LARGE_FILES = 0x00000008,
			NT_SMBS = 0x00000010,
			RPC_REMOTE_APIS = 0x00000020,
			STATUS32 = 0x00000040,
			LEVEL_II_OPLOCKS = 0x00000080,
			LOCK_AND_READ = 0x00000100,
			CAP_NT_FIND = 0x00000200,
			/// <summary>
			/// server is DFS aware, >=4.2.42
			/// </summary>
			DFS = 0x00001000,
			/// <summary>
			/// for copy like command
			/// </summary>
			BULK_TRANSFER = 0x20000000,
			COMPRESSED_DATA = 0x40000000,
			/// <summary>
			/// support for enhanced security
			/// </summary>
			EXTENDED_SECURITY = unchecked((uint) 0x80000000)
		}

		/// <summary>
		/// Same values as the matching CAP members, so a cast between the two keeps the bits.
		/// </summary>
		[Flags]
		internal enum CAP_CLIENT : uint {
			UNICODE = (uint) CAP.UNICODE,
			LARGE_FILES = (uint) CAP.LARGE_FILES,
			NT_SMBS = (uint) CAP.NT_SMBS,
			STATUS32 = (uint) CAP.STATUS32,
			LEVEL_II_OPLOCKS = (uint) CAP.LEVEL_II_OPLOCKS,
			CAP_NT_FIND = (uint) CAP.CAP_NT_FIND,
			/// <summary>
			/// support for enhanced security
			/// </summary>
			EXTENDED_SECURITY = (uint) CAP.EXTENDED_SECURITY
		}

		/// <summary>
		/// Not flags: a disposition is exactly one of these values.
		/// </summary>
		internal enum CREATE_DISPOSITION : uint {
			/// <summary>
			/// replace file
			/// </summary>
			FILE_SUPERSEDE = 0x00000000,
			/// <summary>
			/// existing file
			/// </summary>
			FILE_OPEN = 0x00000001,
			/// <summary>
			/// new file
			/// </summary>
			FILE_CREATE = 0x00000002,
			/// <summary>
			/// create- if not exist
			/// </summary>
			FILE_OPEN_IF = 0x00000003,
			/// <summary>
			/// overwrite- must exist
			/// </summary>
			FILE_OVERWRITE = 0x00000004,
			/// <summary>
			/// overwrite- if exist  exist
			/// </summary>
			FILE_OVERWRITE_IF = 0x00000005
		}

		[Flags]
		internal enum CREATE_OPTIONS : uint {
			/// <summary>
			/// Create a directory
			/// </summary>
			DIRECTORY = 0x00000001,
			/// <summary>
			/// write through data or device
			/// </summary>
			WRITE_THROUGH = 0x00000002,
			/// <summary>
			///  only sequential access
			/// </summary>
			WRITE_SEQUENTIAL = 0x00000004,
			DENY_INTERMEDIATE_BUFFER = 0x00000008,
			IO_ALERTS = 0x00000010,
			NO_IO_ALERTS = 0x00000020,
			/// <summary>
			/// must be a data file
			/// </summary>
			FILE = 0x00000040,
			/// <summary>
			/// create a tree connection
			/// </summary>
			TREE_CONNECT = 0x00000080,
			COMPLETE_IF_OPLOCKED = 0x00000100,
			NO_EA_KNOWLEDGE = 0x00000200,
			USE8_3FILENAME = 0x00000400,
			RANDOM_ACCESS = 0x00000800,
			DELETE_ON_CLOSE = 0x00001000,
			OPEN_BY_FILE_ID = 0x00002000,
			OPEN_FOR_BACKUP = 0x00004000
		}
		
		/// <summary>
		/// The class is in bits 16 to 23 and the code in the low 16 bits; the *_CLASS members have
		/// code 0. Apart from SUCCESS, every value is at least 0x10000, so SetError puts it into
		/// both the DOS and the NT form as given unless the Errors table maps it.
		/// </summary>
		internal enum ERROR : int {
			/// <summary>
			/// smb_rcls = 0x00
			/// </summary>
			SUCCESS = 0x00000,
			DOS_CLASS = unchecked((int) 0x00010000),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x01
			/// </summary>
			DOS_BAD_FUNCTION = unchecked((int) 0x00010001),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x02
			/// </summary>
			DOS_BAD_FILE = unchecked((int) 0x00010002),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x03
			/// </summary>
			DOS_BAD_PATH = unchecked((int) 0x00010003),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x04
			/// </summary>
			DOS_NO_FIDS = unchecked((int) 0x00010004),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x05
			/// </summary>
			DOS_ACCESS_DENIED = unchecked((int) 0x00010005),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x06
			/// </summary>
			DOS_BAD_FID = unchecked((int) 0x00010006),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x07
			/// </summary>
			DOS_BAD_MCB = unchecked((int) 0x00010007),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x08
			/// </summary>
			DOS_INSUFFICIENT_MEMORY = unchecked((int) 0x00010008),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x09
			/// </summary>
			DOS_BAD_MEMORY = unchecked((int) 0x00010009),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x0a
			/// </summary>
			DOS_BAD_ENVIRONMENT = unchecked((int) 0x0001000A),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x0b
			/// </summary>
			DOS_BAD_FORMAT = unchecked((int) 0x0001000B),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x0c
			/// </summary>
			DOS_BAD_ACCESS = unchecked((int) 0x0001000C),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x0d
			/// </summary>
			DOS_BAD_DATA = unchecked((int) 0x0001000D),
			DOS_RESERVED = unchecked((int) 0x0001000E),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x0f
			/// </summary>
			DOS_BAD_DRIVE = unchecked((int) 0x0001000F),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x10
			/// </summary>
			DOS_CURRENT_DIRECTORY = unchecked((int) 0x00010010),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x11
			/// </summary>
			DOS_DIFFERENT_DEVICE = unchecked((int) 0x00010011),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x12
			/// </summary>
			DOS_NO_FILES = unchecked((int) 0x00010012),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x20
			/// </summary>
			DOS_BAD_SHARE = unchecked((int) 0x00010020),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x21
			/// </summary>
			DOS_LOCK = unchecked((int) 0x00010021),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x50
			/// </summary>
			DOS_FILE_EXISTS = unchecked((int) 0x00010050),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0xe6
			/// </summary>
			DOS_BAD_PIPE = unchecked((int) 0x000100E6),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0xe7
			/// </summary>
			DOS_PIPE_BUSY = unchecked((int) 0x000100E7),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0xe8
			/// </summary>
			DOS_PIPE_CLOSING = unchecked((int) 0x000100E8),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0xe9
			/// </summary>
			DOS_PIPE_NOT_CONNECTED = unchecked((int) 0x000100E9),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0xea
			/// </summary>
			DOS_MORE_DATA = unchecked((int) 0x000100EA),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x200
			/// </summary>
			DOS_QUOTA = unchecked((int) 0x00010200),
			/// <summary>
			/// smb_rcls = 0x01, smb_reh = 0x201
			/// </summary>
			DOS_NOT_A_LINK = unchecked((int) 0x00010201),
			SERVER_CLASS = unchecked((int) 0x00020000),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x01
			/// </summary>
			SERVER_ERROR = unchecked((int) 0x00020001),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x02
			/// </summary>
			SERVER_BAD_PASSWORD = unchecked((int) 0x00020002),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x03
			/// </summary>
			SERVER_BAD_TYPE = unchecked((int) 0x00020003),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x04
			/// </summary>
			SERVER_ACCESS = unchecked((int) 0x00020004),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x05
			/// </summary>
			SERVER_BAD_TID = unchecked((int) 0x00020005),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x06
			/// </summary>
			SERVER_NET_NAME = unchecked((int) 0x00020006),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x07
			/// </summary>
			SERVER_BAD_DEVICE = unchecked((int) 0x00020007),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x31
			/// </summary>
			SERVER_QUEUE_FULL = unchecked((int) 0x00020031),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x32
			/// </summary>
			SERVER_QUEUE_TOO_BIG = unchecked((int) 0x00020032),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x33
			/// </summary>
			SERVER_QUEUE_EOF = unchecked((int) 0x00020033),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x34
			/// </summary>
			SERVER_BAD_PRINT_FID = unchecked((int) 0x00020034),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x40
			/// </summary>
			SERVER_BAD_SMB_COMMAND = unchecked((int) 0x00020040),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x41
			/// </summary>
			SERVER_SERVER_ERROR = unchecked((int) 0x00020041),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x43
			/// </summary>
			SERVER_FILE_SPECS = unchecked((int) 0x00020043),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x44
			/// </summary>
			SERVER_RESERVED2 = unchecked((int) 0x00020044),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x45
			/// </summary>
			SERVER_PERMITS = unchecked((int) 0x00020045),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x46
			/// </summary>
			SERVER_BAD_PID = unchecked((int) 0x00020046),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x47
			/// </summary>
			SERVER_ATTRIBUTE_MODE = unchecked((int) 0x00020047),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x51
			/// </summary>
			SERVER_SERVER_PAUSED = unchecked((int) 0x00020051),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x52
			/// </summary>
			SERVER_MESSAGE_OFF = unchecked((int) 0x00020052),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x53
			/// </summary>
			SERVER_NO_ROOM = unchecked((int) 0x00020053),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x57
			/// </summary>
			SERVER_TOO_MANY_NAMES = unchecked((int) 0x00020057),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x58
			/// </summary>
			SERVER_TIMEOUT = unchecked((int) 0x00020058),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x59
			/// </summary>
			SERVER_NO_RESOURCE = unchecked((int) 0x00020059),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x5a
			/// </summary>
			SERVER_TOO_MANY_UIDS = unchecked((int) 0x0002005A),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x5b
			/// </summary>
			SERVER_BAD_UID = unchecked((int) 0x0002005B),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x7b
			/// </summary>
			SERVER_INVALID_NAME = unchecked((int) 0x0002007B),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xce
			/// </summary>
			SERVER_INVALID_NAME_RANGE = unchecked((int) 0x000200CE),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xfa
			/// </summary>
			SERVER_USE_MPX = unchecked((int) 0x000200FA),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xfb
			/// </summary>
			SERVER_USE_STANDARD = unchecked((int) 0x000200FB),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xfc
			/// </summary>
			SERVER_CONTINUE_MPX = unchecked((int) 0x000200FC),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xfd
			/// </summary>
			SERVER_RESERVED4 = unchecked((int) 0x000200FD),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xfe
			/// </summary>
			SERVER_RESERVED5 = unchecked((int) 0x000200FE),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xff
			/// </summary>
			SERVER_NO_SUPPORT_INTERNAL = unchecked((int) 0x000200FF),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x400
			/// </summary>
			SERVER_NOTIFY_ENUM_DIR = unchecked((int) 0x00020400),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x8bf
			/// </summary>
			SERVER_ACCOUNT_EXPIRED = unchecked((int) 0x000208BF),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x8c0
			/// </summary>
			SERVER_BAD_CLIENT = unchecked((int) 0x000208C0),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x8c1
			/// </summary>
			SERVER_BAD_LOGON_TIME = unchecked((int) 0x000208C1),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0x8c2
			/// </summary>
			SERVER_PASSWORD_EXPIRED = unchecked((int) 0x000208C2),
			/// <summary>
			/// smb_rcls = 0x02, smb_reh = 0xffff
			/// </summary>
			SERVER_NO_SUPPORT = unchecked((int) 0x0002FFFF),
			HARDWARE_CLASS = unchecked((int) 0x00030000),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x13
			/// </summary>
			HARDWARE_NO_WRITE = unchecked((int) 0x00030013),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x14
			/// </summary>
			HARDWARE_BAD_UNIT = unchecked((int) 0x00030014),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x15
			/// </summary>
			HARDWARE_DRIVE_NOT_READY = unchecked((int) 0x00030015),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x16
			/// </summary>
			HARDWARE_BAD_COMMAND = unchecked((int) 0x00030016),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x17
			/// </summary>
			HARDWARE_DATA = unchecked((int) 0x00030017),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x18
			/// </summary>
			HARDWARE_BAD_REQUEST = unchecked((int) 0x00030018),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x19
			/// </summary>
			HARDWARE_SEEK = unchecked((int) 0x00030019),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x1a
			/// </summary>
			HARDWARE_BAD_MEDIA = unchecked((int) 0x0003001A),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x1b
			/// </summary>
			HARDWARE_BAD_SECTOR = unchecked((int) 0x0003001B),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x1c
			/// </summary>
			HARDWARE_NO_PAPER = unchecked((int) 0x0003001C),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x1d
			/// </summary>
			HARDWARE_WRITE_FAULT = unchecked((int) 0x0003001D),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x1e
			/// </summary>
			HARDWARE_READ_FAULT = unchecked((int) 0x0003001E),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x1f
			/// </summary>
			HARDWARE_GENERAL = unchecked((int) 0x0003001F),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x20
			/// </summary>
			HARDWARE_BAD_SHARE = unchecked((int) 0x00030020),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x21
			/// </summary>
			HARDWARE_LOCK_CONFLICT = unchecked((int) 0x00030021),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x22
			/// </summary>
			HARDWARE_WRONG_DISK = unchecked((int) 0x00030022),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x23
			/// </summary>
			HARDWARE_FCB_UNAVAILABLE = unchecked((int) 0x00030023),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x24
			/// </summary>
			HARDWARE_SHARE_BUFFER_EXCEEDED = unchecked((int) 0x00030024),
			/// <summary>
			/// smb_rcls = 0x03, smb_reh = 0x27
			/// </summary>
			HARDWARE_DISK_FULL = unchecked((int) 0x00030027),
			CLASS_XOS = unchecked((int) 0x00040000),
			/// <summary>
			/// smb_rcls = 0x E1, smb_reh = 0x03
			/// </summary>
			CLASS_RMX1 = unchecked((int) 0x00E10000),
			/// <summary>
			/// smb_rcls = 0xE2, smb_reh = 0x03
			/// </summary>
			CLASS_RMX2 = unchecked((int) 0x00E20000),
			/// <summary>
			/// smb_rcls = 0xE3, smb_reh = 0x03
			/// </summary>
			CLASS_RMX3 = unchecked((int) 0x00E30000),
			/// <summary>
			/// smb_rcls = 0xFF, smb_reh = 0x03
			/// </summary>
			CLASS_COMMAND = unchecked((int) 0x00ff0000)
		}

		/// <summary>
		/// Combined bit by bit in one 16-bit field.
		/// </summary>
		[Flags]
		internal enum FIND_FLAGS : ushort {
			/// <summary>
			///  close resume after request
			/// </summary>
			CLOSE_AFTER_REQUEST = 0x0001,
			/// <summary>
			/// close resume if search at end
			/// </summary>
			CLOSE_AT_EOS = 0x0002,
			/// <summary>
			/// return the resume keyes
			/// </summary>
			RETURN_RESUME_KEYS = 0x0004,
			/// <summary>
			///  pretend last search and continue
			/// </summary>
			CONTINUE_FROM_LAST = 0x0008,
			/// <summary>
			/// backup intent bit. DOES NOT AFFECT FILE SECURITY!!!
			/// </summary>
			WITH_BACKUP_INTENT = 0x0010
		}

		/// <summary>
		/// Header byte 9. Flags always masks out bit 0x04.
		/// </summary>
		[Flags]
		internal enum FLAG : byte {
			/// <summary>
			/// 0= request, 1= response
			/// </summary>
			IS_RESPONSE = 0x80,
			/// <summary>
			/// 0= case sensitiv, 1= case insensitiv pathnames
			/// smb (MSRPC->Service BROWSER)= 1
			/// </summary>
			CASELESS_PATHNAMES = 0x08,
			/// <summary>
			/// canonicalized pathnames
			/// smb (MSRPC->Service BROWSER)= 1
			/// </summary>
			CANONICAL_PATHNAMES = 0x10,

			FLAG_MASK = 0xfb,
		}

		/// <summary>
		/// Header bytes 10 and 11. Dispatch echoes only NT_ERROR_CODES and STRING_AS_UNICODE from a
		/// request.
		/// </summary>
		[Flags]
		internal enum FLAG2 : ushort {
			/// <summary>
			/// request/rsp: server can/client did handle long names
			/// </summary>
			CAN_LONG_NAMES = 0x0001,
			/// <summary>
			/// Same bit as CAN_LONG_NAMES: this is the name used for a request, the other for a
			/// response.
			/// </summary>
			KNOWS_LONG_NAMES = 0x0001,
			/// <summary>
			/// client understands extended attributes
			/// </summary>
			CLIENT_EXT_ATTR = 0x0002,
			/// <summary>
			/// rsp: client can send SMB signature, req: server can get it
			/// </summary>
			SECURITY_SIGNATURE = 0x0004,
			/// <summary>
			/// long file or directory [non]exist in DOS path - RESPONE only
			/// </summary>
			IS_LONG_NAME = 0x0040,
			/// <summary>
			/// communicate with extended security
			/// </summary>
			EXTENDED_SECURITY = 0x0800,
			/// <summary>
			/// return errors in 32bit format
			/// </summary>
			NT_ERROR_CODES = 0x4000,
			/// <summary>
			/// use utf-16 strings
			/// </summary>
			STRING_AS_UNICODE = unchecked((ushort) 0x8000),



			/// <summary>
			/// Bits outside this mask are dropped by Flags2 on both read and write.
			/// </summary>
			FLAG2_MASK = unchecked((ushort) 0xf8c7) // = 1111 1000 1100 0111
		}

		internal enum IMPERSONATION_LEVEL :uint {
			SECURITY_ANONYMOUS = 0x00000000	,
			SECURITY_IDENTIFICATION = 0x00000001,
			SECURITY_IMPERSONATION = 0x00000002,
			SECURITY_DELEGATION = 0x00000003,
		}

		[Flags]
		internal enum LOCK_TYPE : byte {
			SHARED_LOCK = 0x01,
			OPLOCK_RELEASE = 0x02,
			CHANGE_LOCKTYPE = 0x04,
			CANCEL_LOCK = 0x08,
			/// <summary>
			/// lock range > 0xffffffff
			/// </summary>
			LARGE_FILES = 0x10,
		}

		[Flags]
		internal enum NT_CREATE_FLAGS : uint {
			Request_Oplock = 0x00000002,
			Request_OpBatch = 0x00000004,
			Request_DirOpen = 0x00000008, // = true if a directory is requested
			Request_ExtendedResponse = 0x00000010
		}



		[Flags]
		internal enum OPEN_FLAGS : uint {
			Request_AdditionalInfo = 0x00000001,
			Request_ExclusiveOplock = 0x00000002,
			Request_BatchOplock = 0x00000004
		}

		/// <summary>
		/// Not flags: a level is exactly one of these values.
		/// </summary>
		internal enum OPLOCK_LEVEL : byte {
			NONE = 0x00,
			EXCLUSIVE = 0x01,
			BATCH = 0x02,
			LEVEL_II = 0x03
		}

		[Flags]
		internal enum SECURITY_FLAG : byte {
			DYNAMIC_CONTEXT_TRACKING = 0x01,
			EFFECTIVE_CONTEXT_ONLY = 0x02
		}

		[Flags]
		internal enum SECURITY_INFORMATION : ushort {
			OwnerID = 0x0001,
			PrimaryGroupID = 0x0002,
			DiscretionaryACL = 0x0004,
			SystemACL = 0x0008
		}
		/// <summary>
		/// The command byte at header offset 4, and also the next-command byte in an AndX block.
		/// </summary>
		internal enum SMB_COM : byte {
			/// <summary>
			/// Create Directory transaction
			/// </summary>
			CREATE_DIRECTORY = 0x00,
			/// <summary>
			/// Delete directory transaction
			/// </summary>
			DELETE_DIRECTORY = 0x01,
			/// <summary>
			/// Open file transaction
			/// </summary>
			OPEN = 0x02,
			/// <summary>
			/// Create file transaction
			/// </summary>
			CREATE = 0x03,
			/// <summary>
			/// Close file transaction
			/// </summary>
			CLOSE = 0x04,
			/// <summary>
			/// flush connection tree
			/// </summary>
			FLUSH = 0x05,
			/// <summary>
			/// Delete File transaction
			/// </summary>
			DELETE = 0x06,
			/// <summary>
			/// Rename File transaction
			/// </summary>
			RENAME = 0x07,
			/// <summary>
			/// Get File Attributes transaction
			/// </summary>
			QUERY_INFORMATION = 0x08,
			/// <summary>
			/// Set File Attributes transaction
			/// </summary>
			SET_INFORMATION = 0x09,
			/// <summary>
			/// Read from File transaction
			/// </summary>
			READ = 0x0A,
			/// <summary>
			/// Write to File transaction
			/// </summary>
			WRITE = 0x0B,
			/// <summary>
			/// Lock a range of bytes transaction
			/// </summary>
			LOCK_BYTE_RANGE = 0x0C,
			/// <summary>
			/// Unlock a range of bytes transaction
			/// </summary>
			UNLOCK_BYTE_RANGE = 0x0D,
			/// <summary>
			/// Create a Temporary File transaction
			/// </summary>
			CREATE_TEMPORARY = 0x0E,
			/// <summary>
			/// create a new file transaction
			/// </summary>
			CREATE_NEW = 0x0F,
			/// <summary>
			/// Check path for existance
			/// </summary>
			CHECK_DIRECTORY = 0x10,
			/// <summary>
			///  Terminate process tree
			/// </summary>
			PROCESS_EXIT = 0x11,
			/// <summary>
			/// Set File pointer transaction
			/// </summary>
			SEEK = 0x12,
			/// <summary>
			/// Lock and Read file transaction
			/// </summary>
			LOCK_AND_READ = 0x13,
			/// <summary>
			/// Write file and unlock transaction
			/// </summary>
			WRITE_AND_UNLOCK = 0x14,
			/// <summary>
			/// Read Raw transaction
			/// </summary>
			READ_RAW = 0x1A,
			/// <summary>
			/// Read multiplexed transaction
			/// </summary>
			READ_MPX = 0x1B,
			/// <summary>
			/// Read multiplexed transaction(secondary response)
			/// </summary>
			READ_MPX_SECONDARY = 0x1C,
			/// <summary>
			/// Write Raw transaction
			/// </summary>
			WRITE_RAW = 0x1D,
			/// <summary>
			/// Write multiplexed transaction
			/// </summary>
			WRITE_MPX = 0x1E,
			/// <summary>
			/// Write complete transaction
			/// </summary>
			WRITE_COMPLETE = 0x20,
			/// <summary>
			/// Write a file's extended attributes transaction
			/// </summary>
			SET_INFORMATION2 = 0x22,
			/// <summary>
			/// Return a file's extended attributes transaction
			/// </summary>
			QUERY_INFORMATION2 = 0x23,
			/// <summary>
			/// Lock/unlock byte ranges and X
			/// </summary>
			LOCKING_ANDX = 0x24,
			/// <summary>
			/// Transact - obsolte, use SMB_COM_TRANSACTION2
			/// </summary>
			TRANSACTION = 0x25,
			/// <summary>
			/// Transact (secondary request/response) - obsolete
			/// </summary>
			TRANSACTION_SECONDARY = 0x26,
			/// <summary>
			/// IOCTL - obsolete
			/// </summary>
			IOCTL = 0x27,
			/// <summary>
			/// IOCTL (secondary request/response) - obsolete
			/// </summary>
			IOCTL_SECONDARY = 0x28,
			/// <summary>
			/// Copy file transaction
			/// </summary>
			COPY = 0x29,
			/// <summary>
			/// Move file transaction
			/// </summary>
			MOVE = 0x2A,
			/// <summary>
			/// Echo transaction
			/// </summary>
			ECHO = 0x2B,
			/// <summary>
			/// Write and close transaction
			/// </summary>
			WRITE_AND_CLOSE = 0x2C,
			/// <summary>
			/// Open file and X
			/// </summary>
			OPEN_ANDX = 0x2D,
			/// <summary>
			/// Read and X
			/// </summary>
			READ_ANDX = 0x2E,
			/// <summary>
			/// Write and X
			/// </summary>
			WRITE_ANDX = 0x2F,
			/// <summary>
			/// Close file and implcitily tree disconnect on last Close
			/// </summary>
			CLOSE_AND_TREE_DISC = 0x31,
			/// <summary>
			/// Transact2
			/// </summary>
			TRANSACTION2 = 0x32,
			/// <summary>
			/// Transact2 (secondary request/response)
			/// </summary>
			TRANSACTION2_SECONDARY = 0x33,
			/// <summary>
			/// Close a File Search transaction
			/// </summary>
			FIND_CLOSE2 = 0x34,
			/// <summary>
			/// Completes a Find Notify transaction
			/// </summary>
			FIND_NOTIFY_CLOSE = 0x35,
			/// <summary>
			/// Create Connection Tree transaction
			/// </summary>
			TREE_CONNECT = 0x70,
			/// <summary>
			/// Close a Connection transaction
			/// </summary>
			TREE_DISCONNECT = 0x71,
			/// <summary>
			/// Negotiate SMB Protocol transaction
			/// </summary>
			NEGOTIATE = 0x72,
			/// <summary>
			/// Session Setup Transaction
			/// </summary>
			SESSION_SETUP_ANDX = 0x73,
			/// <summary>
			/// LogOff User
			/// </summary>
			LOGOFF_ANDX = 0x74,
			/// <summary>
			/// Tree Connection And X transaction
			/// </summary>
			TREE_CONNECT_ANDX = 0x75,
			/// <summary>
			/// Query Information Disk transaction
			/// </summary>
			QUERY_INFORMATION_DISK = 0x80,
			/// <summary>
			/// Search Directory transaction
			/// </summary>
			SEARCH = 0x81,
			/// <summary>
			/// Find File transaction
			/// </summary>
			FIND = 0x82,
			/// <summary>
			/// Find Unique File transaction
			/// </summary>
			FIND_UNIQUE = 0x83,
			/// <summary>
			/// Close a File Search transaction
			/// </summary>
			FIND_CLOSE = 0x84,
			/// <summary>
			/// NT transact
			/// </summary>
			NT_TRANSACT = 0xA0,
			/// <summary>
			///  NT transact (secondary request/response)
			/// </summary>
			NT_TRANSACT_SECONDARY = 0xA1,
			/// <summary>
			/// NT Create & X 
			/// </summary>
			NT_CREATE_ANDX = 0xA2,
			/// <summary>
			/// NT Cancel
			/// </summary>
			NT_CANCEL = 0xA4,
			/// <summary>
			/// NT rename (for support of hard links)
			/// </summary>
			NT_RENAME = 0xA5,
			/// <summary>
			/// Open print spool file transaction
			/// </summary>
			OPEN_PRINT_FILE = 0xC0,
			/// <summary>
			/// Write print spool file transaction
			/// </summary>
			WRITE_PRINT_FILE = 0xC1,
			/// <summary>
			/// Close print spool file transaction
			/// </summary>
			CLOSE_PRINT_FILE = 0xC2,
			/// <summary>
			/// Return print queue transaction
			/// </summary>
			GET_PRINT_QUEUE = 0xC3,
			/// <summary>
			/// In an AndX block this means no further command; Dispatch then writes offset 0.
			/// </summary>
			END_OF_ANDX = 0xFF
		}
		
		internal enum SMB_COM_NT_TRANS:ushort {
			CREATE = 0x1,
			IOCTL = 0x2,
			SET_SECURITY_DESC = 0x3,	
			NOTIFY_CHANGE = 0x4,
			RENAME = 0x5,
			QUERY_SECURITY_DESC = 0x6
		}

		internal enum SMB_COM_TRANS2:ushort {
			OPEN2 = 0x0,
			FIND_FIRST2 = 0x1,
			FIND_NEXT2 = 0x2,
			QUERY_FS_INFORMATION = 0x3,
			QUERY_PATH_INFORMATION = 0x5,
			SET_PATH_INFORMATION = 0x6,
			QUERY_FILE_INFORMATION = 0x7,
			SET_FILE_INFORMATION = 0x8,
			CREATE_DIRECTORY = 0xD,
			SESSION_SETUP = 0xE,
			GET_DFS_REFERRAL = 0x10,
			REPORT_DFS_INCONSISTENCY = 0x11
		}


		#endregion
		#region HEADER
		/// <summary>
		/// IsSMB compares these four bytes with SMB_HEADER_PROTOCOL.
		/// </summary>
		private const int MAGIC_4 = 0; // size = 4
		private const int COMMAND_1 = 4;  // size= 1
		/// <summary>
		/// Overlaps ERROR_CLASS_1, RESERVED1_1 and ERROR_CODE_2; the NT status uses the same four
		/// bytes.
		/// </summary>
		private const int NT_STATUS_4 = 5;// size= 4
		private const int ERROR_CLASS_1 = 5;// size= 1
		private const int RESERVED1_1 = 6;// size= 1
		private const int ERROR_CODE_2 = 7; // size= 2
		private const int FLAGS_1 = 9;  // size= 1
		private const int FLAGS2_2 = 10; // size= 2
		private const int PID_HIGH_2 = 12; // size= 2
		private const int SECURITY_SIG_8 = 14; // size= 8
		private const int RESERVED2_2 = 22; // size= 2
		private const int TID_2 = 24; // size =2
		private const int PID_2 = 26; // size =2
		private const int UID_2 = 28; // size= 2
		private const int MID_2 = 30;// size =2
		/// <summary>
		/// Also the first value of OFFSET and the size of ZEROS.
		/// </summary>
		public const int LENGTH_SMB_HEADER = 32;

		private const int SMB_HEADER_PROTOCOL  = 0x424D53FF;  /* 0xFF + 'SMB' */
		#endregion HEADER

		#region SMB_PARAM
		// Fields from the SMB_PARAM-Section
		public const int LENGTH_SMB_PARAM = 3;
		#endregion SMB_PARAM

		#region SMB_DATA
		
		/// <summary>
		/// Kept outside the buffer; nothing here resets them.
		/// </summary>
		private int _ParameterBytesLeft;
		private int _DataBytesLeft;
		private int _pByteCount;
		#endregion SMB_DATA	

		/// <summary>
		/// The command byte, reserved byte and 2-byte offset that Dispatch writes at parameter
		/// bytes 1 to 4 of an AndX block.
		/// </summary>
		public const int LENGTH_ANDX = 4;


		
	}
}
