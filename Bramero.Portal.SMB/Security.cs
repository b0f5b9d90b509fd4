using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Bramero.Interfaces;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// LAN Manager and NT password hashes and the 24 byte challenge response (DES and MD4 from BouncyCastle).
	/// </summary>
	public static class Security
	{
		static readonly byte[] LMMagic = Encoding.ASCII.GetBytes("KGS!@#$%");

		//! LM hash (upper case password, 14 bytes, two DES keys) or NT hash (MD4 of the UTF-16 password)
		public static byte[] MakeHash(string Password, AuthenticaionType Type)
		{
			byte[] Hash = new byte[16];
			if (Type == AuthenticaionType.NTLMHashedPwd)
			{
				byte[] Pwd = Encoding.Unicode.GetBytes(Password);
				MD4Digest MD4 = new MD4Digest();
				MD4.BlockUpdate(Pwd, 0, Pwd.Length);
				MD4.DoFinal(Hash, 0);
				return Hash;
			}
			byte[] Key = new byte[14];
			byte[] Upper = Encoding.ASCII.GetBytes(Password.ToUpper());
			Array.Copy(Upper, Key, Math.Min(14, Upper.Length));
			// Bytes 0-6 and 7-13 of the zero-padded key each encrypt the constant into one half of
			// the hash. Passwords longer than 14 bytes are cut off.
			DES(Key, 0, LMMagic, Hash, 0);
			DES(Key, 7, LMMagic, Hash, 8);
			return Hash;
		}

		//! the 16 byte hash, padded to 21 bytes, encrypts the 8 byte challenge three times
		public static byte[] LMResponse(byte[] Hash, byte[] Challenge)
		{
			byte[] Key = new byte[21];
			// The 16 hash bytes plus five zero bytes form three 7-byte keys, one for each 8-byte
			// block of the response.
			Array.Copy(Hash, Key, Math.Min(21, Hash.Length));
			byte[] Response = new byte[24];
			for (int i = 0; i < 3; i++)
				DES(Key, 7 * i, Challenge, Response, 8 * i);
			return Response;
		}

		// DES with the 56 bit key at Key[Offset..Offset+6], spread to 8 bytes
		static void DES(byte[] Key, int Offset, byte[] Input, byte[] Output, int OutOffset)
		{
			byte[] K = new byte[8];
			for (int i = 0; i < 8; i++)
			{
				int Bit = 7 * i;
				// Output byte i takes key bits 7*i to 7*i+6. For i = 1, bits 7-13 span Key[0] and
				// Key[1] and shift right by 2. The guard keeps reads within the 7 bytes, so i = 7
				// reads only Key[6].
				int Value = (Key[Offset + Bit / 8] << 8) | (Bit / 8 + 1 < 7 ? Key[Offset + Bit / 8 + 1] : 0);
				// The shift left leaves bit 0, the DES parity bit, as zero.
				K[i] = (byte)(((Value >> (9 - Bit % 8)) & 0x7F) << 1);
			}
			DesEngine Engine = new DesEngine();
			Engine.Init(true, new KeyParameter(K));
			Engine.ProcessBlock(Input, 0, Output, OutOffset);
		}
	}
}
