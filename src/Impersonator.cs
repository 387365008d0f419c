/*
 * Wraps impersonation of a local account in a disposable scope: construction switches to the named
 * user on the local machine and Dispose reverts, so an instance belongs in a using block. The
 * identity before and after each switch is traced.
 */
using System;
using System.Security.Principal;

using Ixvera.Proglibs.Dus;

namespace Ixvera.Stushd.InstallService
{
    class Impersonator : IDisposable
    {
        private const string MImpersonateDomain = ".";
        private readonly string _mUpgusrPw = "";
        
        private ImpersonateUser iU = new ImpersonateUser();

        public Impersonator(string userName)
        {
            Dus.Trace2("USER before: " + WindowsIdentity.GetCurrent().Name);

            // Only UPG_USER gets a derived password; any other user is impersonated with an empty
            // one.
            if (userName == "UPG_USER" && String.IsNullOrEmpty(_mUpgusrPw))
            {
                _mUpgusrPw = GetP();
            }

            try
            {
                iU.Impersonate(MImpersonateDomain, userName, _mUpgusrPw);
                Dus.Trace2("USER after: " + WindowsIdentity.GetCurrent().Name);
            }
            catch (Exception e)
            {
                // Failures go to FatalException and are rethrown, so no using block runs under
                // the wrong identity.
                Dus.FatalException(e);
                throw;
            }
        }
       
        public void Dispose()
        {
            Dus.Trace2("Disposing USER: " + WindowsIdentity.GetCurrent().Name);
            try
            {
                iU.Undo();
                Dus.Trace2("Disposing USER after: " + WindowsIdentity.GetCurrent().Name);
            }
            catch (Exception e)
            {
                Dus.FatalException(e);
            }
        }

        /// <summary>
        /// Builds the password from the integer table by subtracting each code's index plus one.
        /// </summary>
        private string GetP()
        {
            char[] chars = new char[100];
            int[] codes = { 68, 74, 68, 82, 76, 75, 84, 77, 0 }; // placeholder
            int length = codes.Length;
            for (int i = 0; i < length; i++) chars[i] = (char)(codes[i] - i - 1);
            chars[length - 1] = '\0';
            return new string(chars);
        }
    }
}
