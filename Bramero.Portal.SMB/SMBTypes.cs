using System;
using System.Text;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// The answers of TRANSACTION2 queries that SMBSend parses, laid out as the CIFS info levels give them.
	/// </summary>
	public class SMBTypes
	{
		/// <summary>
		/// Writes S as UTF-16 followed by a two-byte terminator and returns the bytes used, so "AB"
		/// takes 6. Buffer needs that much room from Pos.
		/// </summary>
		public static int SetZTUnicodeStringAt(byte[] Buffer, int Pos, string S)
		{
			Encoding.Unicode.GetBytes(S, 0, S.Length, Buffer, Pos);
			Buffer[Pos + 2 * S.Length] = 0;
			Buffer[Pos + 2 * S.Length + 1] = 0;
			return 2 * S.Length + 2;
		}

		/// <summary>
		/// Code page 850 uses one byte per character, so S.Length is also the byte count and "AB"
		/// takes 3 bytes with the terminator.
		/// </summary>
		public static int SetZTAsciiStringAt(byte[] Buffer, int Pos, string S)
		{
			Encoding.GetEncoding(850).GetBytes(S, 0, S.Length, Buffer, Pos);
			Buffer[Pos + S.Length] = 0;
			return S.Length + 1;
		}

		// SMB_DATE and SMB_TIME (local time)
		static DateTime DosTime(byte[] Data, int Pos)
		{
			int Date = BitConverter.ToUInt16(Data, Pos), Time = BitConverter.ToUInt16(Data, Pos + 2);
			if (Date == 0)
				return DateTime.MinValue;
			// Year minus 1980 is in bits 9-15, month in 5-8 and day in 0-4. Hour is in bits 11-15,
			// minute in 5-10 and seconds/2 in 0-4. Date 0x3A67 with time 0x73CA gives 2009-03-07
			// 14:30:20. A nonzero date with month or day 0 throws.
			return new DateTime(1980 + (Date >> 9), (Date >> 5) & 0x0F, Date & 0x1F, Time >> 11, (Time >> 5) & 0x3F, 2 * (Time & 0x1F));
		}

		static DateTime FileTime(byte[] Data, int Pos)
		{
			// The value is 100 ns ticks since 1601 UTC and comes back as local time; a negative
			// value throws.
			return DateTime.FromFileTime(BitConverter.ToInt64(Data, Pos));
		}

		static string Text(byte[] Data, int Pos, int Length, bool Unicode)
		{
			// Caps the count at the bytes left, so a length that runs past the buffer gives a
			// shorter string and a negative one gives an empty string. Pos must not exceed
			// Data.Length.
			Length = Math.Max(0, Math.Min(Length, Data.Length - Pos));
			return (Unicode ? Encoding.Unicode : Encoding.GetEncoding(850)).GetString(Data, Pos, Length).TrimEnd('\0');
		}

		//! SMB_INFO_QUERY_EA_SIZE (level 2)
		public class FindBuffer2
		{
			public DateTime CreationTime, LastAccessTime, LastWriteTime;
			public int DataSize, AllocationSize, EaSize;
			public ushort Attributes;
			public string FileName = "";

			public FindBuffer2(byte[] Data, bool Unicode)
			{
				CreationTime = DosTime(Data, 0);
				LastAccessTime = DosTime(Data, 4);
				LastWriteTime = DosTime(Data, 8);
				DataSize = BitConverter.ToInt32(Data, 12);
				AllocationSize = BitConverter.ToInt32(Data, 16);
				Attributes = BitConverter.ToUInt16(Data, 20);
				EaSize = BitConverter.ToInt32(Data, 22);
				// The length byte at 26 counts bytes in both encodings. A record without a byte
				// after it keeps the empty name.
				if (Data.Length > 27)
					FileName = Text(Data, 27, Data[26], Unicode);
			}
		}

		//! SMB_QUERY_FILE_BASIC_INFO (0x101)
		public class QueryFileBasic
		{
			public DateTime CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
			public uint Attributes;

			public QueryFileBasic(byte[] Data)
			{
				CreationTime = FileTime(Data, 0);
				LastAccessTime = FileTime(Data, 8);
				LastWriteTime = FileTime(Data, 16);
				ChangeTime = FileTime(Data, 24);
				Attributes = BitConverter.ToUInt32(Data, 32);
			}
		}

		//! SMB_QUERY_FILE_STANDARD_INFO (0x102)
		public class QueryFileStandard
		{
			public long AllocationSize, EndOfFile;
			public uint NumberOfLinks;
			public bool DeletePending, Directory;

			public QueryFileStandard(byte[] Data)
			{
				AllocationSize = BitConverter.ToInt64(Data, 0);
				EndOfFile = BitConverter.ToInt64(Data, 8);
				NumberOfLinks = BitConverter.ToUInt32(Data, 16);
				DeletePending = Data[20] != 0;
				Directory = Data[21] != 0;
			}
		}

		//! SMB_INFO_ALLOCATION (1)
		public class FileSystemAllocation
		{
			public uint FileSystemID, SectorsPerUnit, Units, UnitsAvailable;
			public ushort BytesPerSector;

			public FileSystemAllocation(byte[] Data)
			{
				FileSystemID = BitConverter.ToUInt32(Data, 0);
				SectorsPerUnit = BitConverter.ToUInt32(Data, 4);
				Units = BitConverter.ToUInt32(Data, 8);
				UnitsAvailable = BitConverter.ToUInt32(Data, 12);
				BytesPerSector = BitConverter.ToUInt16(Data, 16);
			}
		}

		//! SMB_INFO_VOLUME (2)
		public class FileSystemInfoVolume
		{
			public uint SerialNumber;
			public string VolumeLabel;

			public FileSystemInfoVolume(byte[] Data, bool Unicode)
			{
				SerialNumber = BitConverter.ToUInt32(Data, 0);
				// This count is in characters and is doubled to bytes for Unicode; for example, 5
				// becomes 10.
				VolumeLabel = Text(Data, 5, Unicode ? 2 * Data[4] : Data[4], Unicode);
			}
		}

		//! SMB_QUERY_FS_VOLUME_INFO (0x102)
		public class FileSystemInfoVolumeNT
		{
			public DateTime VolumeCreationTime;
			public uint SerialNumber;
			public string VolumeLabel;

			public FileSystemInfoVolumeNT(byte[] Data)
			{
				VolumeCreationTime = FileTime(Data, 0);
				SerialNumber = BitConverter.ToUInt32(Data, 8);
				// Bytes 16-17 are skipped. The label is always read as UTF-16, whatever mode was
				// negotiated.
				VolumeLabel = Text(Data, 18, BitConverter.ToInt32(Data, 12), true);
			}
		}

		//! SMB_QUERY_FS_ATTRIBUTE_INFO (0x105)
		public class FileSystemAttributeInformation
		{
			public uint Attributes;
			public int MaxFileNameLength;
			public string FileSystemName;

			public FileSystemAttributeInformation(byte[] Data)
			{
				Attributes = BitConverter.ToUInt32(Data, 0);
				MaxFileNameLength = BitConverter.ToInt32(Data, 4);
				// The name length at 8 counts bytes and the name is always UTF-16.
				FileSystemName = Text(Data, 12, BitConverter.ToInt32(Data, 8), true);
			}
		}
	}
}
