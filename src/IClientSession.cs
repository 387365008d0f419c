/*
 * Contract with one call, RuInstallationStarted, that receives an ruIdent string.
 */
namespace Ixvera.Stushd.InstallService
{
    public interface IClientSession
    {
        void RuInstallationStarted(string ruIdent);
    }
}
