/*
 * One file expected on disk: its path relative to a root, its length and, where known, its
 * SHA-256 as hex. A value type, so a list keeps a copy of each entry that is added.
 */
namespace Ixvera.Stushd.InstallService
{
    public struct FileProp
    {
        public string FullFileName;
        public long Length;
        public string Sha256Hash;
    }
}
