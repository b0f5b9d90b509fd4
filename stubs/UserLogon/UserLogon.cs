// STAND-IN for the sign-in module Bramero.UserLogon (assembly UserLogon), which is not part of this code.
// It knows the accounts of the program's config (appSettings "Logon.<user>" = password) and checks
// the client's LM or NT response to the challenge against them; nothing more.
using System;
using System.Configuration;
using Bramero.Interfaces;
using Bramero.Portal.SMB;

namespace Bramero
{
    public class UserLogon : IAuth
    {
        public bool Logon(string Domain, string UserName, byte[] Challenge, byte[] LMResponse, byte[] NTResponse)
        {
            string Password = null;
            foreach (string Key in ConfigurationManager.AppSettings.AllKeys)
                if (String.Compare(Key, "Logon." + UserName, true) == 0)
                    Password = ConfigurationManager.AppSettings[Key];
            if (Password == null)
                return false;
            return Same(NTResponse, Security.LMResponse(Security.MakeHash(Password, AuthenticaionType.NTLMHashedPwd), Challenge))
                || Same(LMResponse, Security.LMResponse(Security.MakeHash(Password, AuthenticaionType.LanManHashedPwd), Challenge));
        }

        static bool Same(byte[] A, byte[] B)
        {
            if (A == null || A.Length != B.Length)
                return false;
            for (int i = 0; i < A.Length; i++)
                if (A[i] != B[i])
                    return false;
            return true;
        }
    }
}
