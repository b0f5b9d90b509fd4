using System;
using System.Diagnostics;

namespace Bramero.Portal.SMB
{
	/// <summary>
	/// Logon through the domain controller (SMB.DomainController): its challenge goes to the client,
	/// the client's responses go back to it, and its answer decides.
	/// </summary>
	internal partial class SMBCom
	{
		//! opens a connection to the domain controller for this session; null if it cannot be reached
		static byte[] DomainControllerChallenge(Session S)
		{
			// Hangs up any earlier controller connection first, so a session holds at most one and
			// a failed attempt leaves none.
			if (S.DomainController != null)
				S.DomainController.NBHangup();
			S.DomainController = null;
			SMBSend DC = null;
			try
			{
				DC = new SMBSend(SMB.DomainController, UNICODE);
				DC.NBCall(SMB.ServerName.Trim(), false);
				if (DC.Negotiate() != 0 || DC.Server_Challenge == null)
				{
					DC.NBHangup();
					return null;
				}
				// Stored only after Negotiate gave a challenge; DomainControllerLogon relies on
				// S.DomainController being set.
				S.DomainController = DC;
				return DC.Server_Challenge;
			}
			catch (Exception e)
			{
				Trace.WriteLine("Warnung->Domain Controller " + SMB.DomainController + " nicht erreichbar: " + e.Message);
				if (DC != null)
					DC.NBHangup();
				return null;
			}
		}

		//! hands the client's responses on; Valid is false when the controller refuses, a guest logon stays guest
		static int DomainControllerLogon(Session S, User U, byte[] LM, byte[] NT, out bool Valid)
		{
			ushort UID;
			bool Authenticated;
			Valid = S.DomainController.SessionSetupAndX13(U.Domain, U.Name, LM, NT, out UID, out Authenticated) == 0;
			U.Guest = !Authenticated;
			return 0;
		}
	}
}
