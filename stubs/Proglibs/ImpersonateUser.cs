/*
 * Stand-in for the maker's sign-in helper: no account is switched here. Each call only traces
 * the switch it stands for; the password is never written.
 */
namespace Ixvera.Proglibs.Dus
{
    public class ImpersonateUser
    {
        public void Impersonate(string domain, string userName, string password)
        {
            Dus.Trace2("ImpersonateUser: " + domain + "\\" + userName);
        }

        public void Undo()
        {
            Dus.Trace2("ImpersonateUser: undo");
        }
    }
}
