using System;
using System.Collections.Generic;

using Bramero.Interfaces;

namespace Bramero.Portal.SMB
{
	internal partial class SMBCom
	{
		internal partial class Session
		{
			bool InUse(ushort Id)
			{
				return false;
			}
		}

		static readonly SMBMessage.SMB_COM[] FileCommands = {};

		static void CloseFiles(Session S, ushort TID)
		{
		}

		static int FileCommand(SMBMessage.SMB_COM Command, Session S, User U, IFilesystem FS, SMBMessage In, SMBMessage Out)
		{
			return STATUS_NOT_IMPLEMENTED;
		}
	}
}
