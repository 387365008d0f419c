/*
 * Names the WinTrust flag and choice values that AuthenticodeTools passes to WinVerifyTrust, with
 * every member numbered explicitly.
 */
namespace Ixvera.Stushd.InstallService
{
    internal enum AllocMethod
    {
        HGlobal = 0,
        CoTaskMem = 1
    }

    internal enum RevocationCheckFlags
    {
        None = 0,
        WholeChain = 1
    }

    internal enum StateAction
    {
        Ignore = 0,
        Verify = 1,
        Close = 2,
        AutoCache = 3,
        AutoCacheFlush = 4
    }

    internal enum TrustProviderFlags
    {
        UseIe4Trust = 1,
        NoIe4Chain = 2,
        NoPolicyUsage = 4,
        RevocationCheckNone = 16,
        RevocationCheckEndCert = 32,
        RevocationCheckChain = 64,
        RevocationCheckChainExcludeRoot = 128,
        Safer = 256,
        HashOnly = 512,
        UseDefaultOsVerCheck = 1024,
        LifetimeSigning = 2048
    }

    internal enum UiChoice
    {
        All = 1,
        NoUi = 2,
        NoBad = 3,
        NoGood = 4
    }

    internal enum UiContext
    {
        Execute = 0,
        Install = 1
    }

    internal enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5
    }
}
