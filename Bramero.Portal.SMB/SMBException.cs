/*
 * Exception that carries an SMBMessage.ERROR code alongside its message text.
 */
using System;

namespace Bramero.Portal.SMB
{
	internal class SMBException : ApplicationException
	{
		internal SMBMessage.ERROR Error;

		private SMBException()
			: base()
		{
		}

		internal SMBException(string ErrorText, SMBMessage.ERROR _Error)
			: base(ErrorText)
		{
			Error = _Error;
		}

	}
}
