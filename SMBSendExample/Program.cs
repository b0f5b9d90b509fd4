using System;
using System.Collections.Generic;
using System.Reflection;
using Bramero.Interfaces;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// Example of the client SMBSend: calls each of its public calls once against a running server
	/// and prints what comes back.
	/// SMBSendExample server share user password path [new file]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			// Exit codes: 2 for usage, 1 for a refused first logon, 0 otherwise.
			if (args.Length < 5)
			{
				Console.WriteLine("SMBSendExample server share user password path [new file]");
				return 2;
			}
			string Server = args[0], Share = args[1], User = args[2], Password = args[3], Path = args[4];
			string NewFile = args.Length > 5 ? args[5] : "SMBSendExample.txt";
			ushort UID, TID;
			bool Authenticated;

			SMBSend Client = new SMBSend(Server, true);
			Client.NBCall("SMBSENDEXAMPLE", false);
			Console.WriteLine("NBCall: connected to " + Server);
			Console.WriteLine("Negotiate: " + Client.Negotiate());

			// Only this first logon is checked. Later calls run whatever they return, and only
			// their codes are printed.
			int Result = Client.SessionSetupAndX10("", User, Password, out UID, out Authenticated);
			Console.WriteLine("SessionSetupAndX10: " + Code(Result) + " UID " + UID + " authenticated " + Authenticated);
			if (Result != 0)
			{
				Console.WriteLine("Logon refused.");
				Client.NBHangup();
				return 1;
			}
			Result = Client.SessionSetupAndX13("", User, Password, out UID, out Authenticated);
			Console.WriteLine("SessionSetupAndX13 (password): " + Code(Result) + " UID " + UID + " authenticated " + Authenticated);
			// Both responses are computed from Client.Server_Challenge, which is read after
			// Negotiate.
			byte[] LM = Security.LMResponse(Security.MakeHash(Password, AuthenticaionType.LanManHashedPwd), Client.Server_Challenge);
			byte[] NT = Security.LMResponse(Security.MakeHash(Password, AuthenticaionType.NTLMHashedPwd), Client.Server_Challenge);
			Result = Client.SessionSetupAndX13("", User, LM, NT, out UID, out Authenticated);
			Console.WriteLine("SessionSetupAndX13 (responses): " + Code(Result) + " UID " + UID + " authenticated " + Authenticated);
			Result = Client.SessionSetupAndX10TreeConnect("", User, Password, Share, "?????", out UID, out Authenticated, out TID);
			Console.WriteLine("SessionSetupAndX10TreeConnect: " + Code(Result) + " UID " + UID + " TID " + TID);
			Result = Client.SessionSetupAndX13TreeConnect("", User, Password, Share, "?????", out UID, out Authenticated, out TID);
			Console.WriteLine("SessionSetupAndX13TreeConnect: " + Code(Result) + " UID " + UID + " TID " + TID);
			// Uses the UID from the last session setup.
			Result = Client.TreeConnectAndX(UID, Share, "", "?????", out TID);
			Console.WriteLine("TreeConnectAndX: " + Code(Result) + " TID " + TID);

			object Answer;
			// The levels are decimal; 258 is 0x102 and 261 is 0x105.
			foreach (ushort Level in new ushort[] { 1, 2, 258, 261 })
			{
				Result = Client.Trans2QueryFileSystemInfo(UID, TID, Level, out Answer);
				Print("Trans2QueryFileSystemInfo " + Level, Result, Answer);
			}
			foreach (ushort Level in new ushort[] { 2, 0x101, 0x102, 0x103 })
			{
				Result = Client.Trans2QueryPathInfo(UID, TID, Path, Level, out Answer);
				// The level is printed in hex, so 0x101 shows as 101.
				Print("Trans2QueryPathInfo 0x" + Level.ToString("X"), Result, Answer);
			}
			ushort FID;
			Console.WriteLine("NT_CreateAndX " + NewFile + ": " + Code(Client.NT_CreateAndX(UID, TID, NewFile, out FID)));
			Console.WriteLine("TreeDisconnect: " + Code(Client.TreeDisconnect(UID, TID)));
			Console.WriteLine("LogOffAndX: " + Code(Client.LogOffAndX(UID)));
			Client.NBHangup();
			Console.WriteLine("NBHangup: done");

			List<SMBSend.ShareList> Shares;
			// These static calls run after NBHangup; they take the server name, not the
			// connection.
			Console.WriteLine("EnumShares: " + SMBSend.EnumShares(Server, out Shares) + " (not supported)");
			List<SMBSend.ServerList> Servers;
			Console.WriteLine("EnumServers: " + SMBSend.EnumServers(out Servers) + " (not supported)");
			return 0;
		}

		static string Code(int Result)
		{
			// Pads to eight hex digits: 0 gives 0x00000000, and -1 gives 0xFFFFFFFF.
			return "0x" + Result.ToString("X8");
		}

		static void Print(string Call, int Result, object Answer)
		{
			Console.WriteLine(Call + ": " + Code(Result));
			if (Answer == null)
				return;
			// An int answer is printed as EaSize. Other answers are listed by their public fields
			// only, so properties are not shown.
			if (!(Answer is int))
				foreach (FieldInfo F in Answer.GetType().GetFields())
					Console.WriteLine("    " + F.Name + " = " + F.GetValue(Answer));
			else
				Console.WriteLine("    EaSize = " + Answer);
		}
	}
}
