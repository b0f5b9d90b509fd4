/*
 * Wraps a fixed-size byte array for building and parsing SMB messages at explicit offsets. Setters
 * write integers, shorts, byte runs and zero-terminated strings at a position and return the
 * number of bytes written, so callers can advance an offset by the result. Getters read the same
 * layouts back, and the string readers also return how many bytes they consumed. Integers go
 * through BitConverter and so follow the machine's byte order. Size is a logical length that
 * callers set; nothing in this class updates it.
 */
using System;

namespace Bramero.Portal.SMB
{
	internal class MarshalBuffer
	{
		const int MASK = 0xFF;

		/// <summary>
		/// Backing storage; its length is fixed at construction and is what Capacity reports.
		/// </summary>
		protected byte[] fBuffer;
		protected int fSize;


		internal MarshalBuffer(int capacity)
		{
			fBuffer = new Byte[capacity];
		}

		internal int Capacity
		{
			get { return fBuffer.Length; }
		}
		internal int Size
		{
			get { return fSize; }
			set { fSize = value; }
		}

		/// <summary>
		/// Returns the backing array itself, so changes made through it are seen by this buffer.
		/// </summary>
		internal byte[] getBytes()
		{
			return(fBuffer);
		}

		/// <summary>
		/// Clears the first len bytes, clamped to Capacity: zero(1000) on a 512-byte buffer clears
		/// 512. Size is left as it was.
		/// </summary>
		internal void zero(int len)
		{
			if (len > fBuffer.Length) len=fBuffer.Length;
			for (int i = 0 ; i < len ; i++)
				fBuffer[i] = 0;
		}

		public int setIntAt(int pos, int val)
		{
			BitConverter.GetBytes(val).CopyTo(fBuffer,pos);
			return (4);
		}
		public int setIntAt(int pos, uint val)
		{
			BitConverter.GetBytes(val).CopyTo(fBuffer,pos);
			return (4);
		}
		
		public int setLongAt(int pos, long val)
		{
			BitConverter.GetBytes(val).CopyTo(fBuffer,pos);
			return (8);
		}
		public int setLongAt(int pos, ulong val)
		{
			BitConverter.GetBytes(val).CopyTo(fBuffer,pos);
			return (8);
		}
		public int getIntAt(int pos)
		{
			// Getters check the end bound before reading; setters rely on CopyTo, which throws
			// when the value would not fit.
			if ((pos + 4) > fBuffer.Length) throw new ArgumentOutOfRangeException();
			return BitConverter.ToInt32(fBuffer,pos);
		}
		public uint getUIntAt(int pos)
		{
			if ((pos + 4) > fBuffer.Length) throw new ArgumentOutOfRangeException();
			return BitConverter.ToUInt32(fBuffer,pos);
		}
		public long getLongAt(int pos)
		{
			if ((pos + 8) > fBuffer.Length) throw new ArgumentOutOfRangeException();
			return BitConverter.ToInt64(fBuffer,pos);
		}
		public int setShortAt(int pos, short val)
		{
			BitConverter.GetBytes(val).CopyTo(fBuffer,pos);
			
			return (2);
		}
		public int setShortAt(int pos, int val)
		{
			// Keeps only the low 16 bits, so 0x12345 is written as 0x2345.
			return setShortAt(pos, (short)(val & 0xFFFF));
		}
		public ushort getShortAt(int pos)
		{
			if (pos < 0 || (pos + 2) > fBuffer.Length) throw new ArgumentOutOfRangeException();
			return BitConverter.ToUInt16(fBuffer,pos);
		}
		public short getSignedShortAt(int pos)
		{
			if (pos < 0 || (pos + 2) > fBuffer.Length) throw new ArgumentOutOfRangeException();
			return BitConverter.ToInt16(fBuffer,pos);
		}
		public int getBytesAt(out byte[] Result, int pos, int length)
		{
			if (pos < 0 || length < 0 || pos > fBuffer.Length || length > fBuffer.Length - pos)
				throw new ArgumentOutOfRangeException();
			Result = new byte[length];
			for (int i=0; i<length; i++)
				Result[i] = fBuffer[i+pos];
			return (length);
		}
		/// <summary>
		/// Reads a zero-terminated string in code page 850 from at most maximum bytes, or hands off
		/// to the Unicode reader. Returns the bytes consumed including the terminator: "AB"
		/// followed by 0 gives "AB" and 3. If no terminator lies within the limit, Result is empty
		/// and 1 is returned.
		/// </summary>
		public int getZTAsciiStringAt(out String Result, int pos,int maximum,bool WildcardReplacement,bool Unicode)
		{
			if (Unicode)
				return(this.getUnicodeStringAt(out Result, pos,maximum,WildcardReplacement));

			if (pos < 0 || pos > fBuffer.Length)
				throw new ArgumentOutOfRangeException();
			int end = (maximum > fBuffer.Length - pos) ? fBuffer.Length : pos + maximum;
			int cEnd=pos;
			while(cEnd < end && fBuffer[cEnd] != 0)
			{
				// With WildcardReplacement, a double quote directly before an asterisk is
				// overwritten in place with a period, so the buffer itself changes.
				if(WildcardReplacement && fBuffer[cEnd]==0x22 && cEnd + 1 < fBuffer.Length && fBuffer[cEnd+1]==0x2A)
					fBuffer[cEnd]=0x2E;
				cEnd++;
			}
			if (cEnd<end) 
			{
				Result = System.Text.Encoding.GetEncoding(850).GetString(fBuffer, pos, cEnd-pos);
				return cEnd-pos+1;
			}
			Result="";
			return 1;

		}
		/// <summary>
		/// Reads a zero-terminated UTF-16LE string. An odd pos is first moved up one byte, and that
		/// byte is counted in the result. "AB" plus terminator at an even pos returns 2*2+2 = 6;
		/// without a terminator the two terminator bytes are not added.
		/// </summary>
		private int getUnicodeStringAt(out String Result, int pos, int bytes,bool WildcardReplacement)
		{
			int padding=0;
			if ((pos & 0x1) == 0x01)
			{
				pos++;
				padding=1;
			}

			int length = bytes >> 1;
			if (pos < 0 || pos > fBuffer.Length)
				length = 0;
			else if (length > ((fBuffer.Length - pos) >> 1))
				length = (fBuffer.Length - pos) >> 1;
			if (length < 0)
				length = 0;
			int ch = 0;
			bool afterQuote=false;
			
			System.Text.StringBuilder chars = new System.Text.StringBuilder(length);
			for (int i=0; i<length;i++)
			{
				ch = (this.getByteAt(pos+i*2)) | (this.getByteAt(pos+i*2+1) <<8);
				if (ch == 0) 
				{
					break;
				}
				// A quote sets afterQuote; if the next character is an asterisk, the quote already
				// appended becomes a period, so quote-asterisk reads as period-asterisk.
				if((WildcardReplacement) && (ch == 0x22))
				{
					afterQuote=true;
				}
				else
				{
					if(afterQuote==true)
					{
						if(ch==0x002A)
						{
							chars[chars.Length-1]='.';
						}
						afterQuote=false;
					}
					
				}
				chars.Append((char) ch);
			}
			
			Result= chars.ToString();
			// ch is still 0 when the loop read no characters, so an empty range also counts two
			// terminator bytes.
			if (ch == 0) return (Result.Length * 2 + 2 + padding);
			else return (Result.Length * 2 + padding);
		}
		public int setZTAsciiStringAt(int pos, String s)
		{
			System.Text.Encoding U = System.Text.Encoding.Unicode;

			System.Array.Copy(System.Text.Encoding.Convert(U,System.Text.Encoding.GetEncoding(850),U.GetBytes(s)) ,0 ,fBuffer ,pos,s.Length);

			fBuffer[pos+s.Length]=0;
			
			return (s.Length+1);
		}

		/// <summary>
		/// Aligns pos up to even, writes each char low byte first, then two zero bytes. "AB" at pos
		/// 5 is written at 6..11 and returns 2*2+2+1 = 7.
		/// </summary>
		public int setZTAsciiStringAt(int pos, String s, bool Unicode)
		{
			if(!Unicode)
				return (this.setZTAsciiStringAt(pos,s));
			int padding=0;
			if ((pos & 0x1) == 0x01)
			{
				pos++;
				padding=1;
			}

			for (int i=0;i<s.Length;i++)
			{
				fBuffer[pos++]= (byte) (s[i] & 0xFF);
				fBuffer[pos++]= (byte) (s[i] >> 8);
			}
			fBuffer[pos++]=0;
			fBuffer[pos++]=0;

			return (s.Length*2+2+padding);
		}
		public int setAsciiStringAt(int pos, String s)
		{
			int i;
			for (i=0; i<s.Length;i++)
				fBuffer[pos+i]= (byte) (s[i] & MASK);
			return s.Length;
		}
		public int setByteAt(int off, byte val)
		{
			fBuffer[off] = val;
			return (1);
		}
		public byte getByteAt(int off)
		{
			return fBuffer[off];
		}

		public int setBytesAt(int pos, byte[] bytes, int off, int len)
		{
			Array.Copy(bytes,off,fBuffer,pos,len);
			return (len);
		}
		public int setBytesAt(int pos, char[] bytes, int off, int len)
		{
			for (int i=0;i<len;i++)
				fBuffer[pos+i]=(byte) (bytes[off+i] & MASK);
			return (len);
		}
		public void setBytesAt(int pos, MarshalBuffer bytes,int from, int len)
		{
			Array.Copy(bytes.fBuffer,from,fBuffer,pos,len);
		}
		/// <summary>
		/// Rounds p up to a multiple of a, which must be a power of two: align(13,4) = 16 and
		/// align(12,4) = 12.
		/// </summary>
		public static int align(int p, int a)
		{
			return (p + a - 1) & ~(a - 1);
		}
	}
}
