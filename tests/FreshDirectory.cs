using System;
using System.IO;
using Xunit;

// Tests change the working directory and environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.Stushd.InstallService.Tests
{
    /// <summary>
    /// Runs each test in a fresh working directory, which holds the drives (D:, U:, T:, ...), with
    /// the master and the status host at this machine; shares (\\127.0.0.1\X) are /127.0.0.1/X.
    /// </summary>
    public abstract class FreshDirectory : IDisposable
    {
        protected const string ShareRoot = "/127.0.0.1";
        private readonly string _previous = Directory.GetCurrentDirectory();
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "installservice-" + Guid.NewGuid().ToString("N"));

        protected FreshDirectory()
        {
            Environment.SetEnvironmentVariable("MASTER_IP_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("RU_STATUS_IP_ADDRESS", "127.0.0.1");
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(_previous);
            Directory.Delete(Root, true);
            if (Directory.Exists(ShareRoot))
            {
                Directory.Delete(ShareRoot, true);
            }
        }

        protected static void WriteFile(string path, string text = "")
        {
            // Mono's GetDirectoryName gives \\host/share for a share, which GetFullPath refuses.
            Directory.CreateDirectory(path.Substring(0, path.LastIndexOf('\\')));
            File.WriteAllText(path, text);
        }

        protected static string UkcInstall(params string[] products)
        {
            string xml = "<CD><CDVersion>1.0</CDVersion>";
            foreach (string product in products)
            {
                string[] p = product.Split(' ');
                xml += "<Product><Name>" + p[0] + " product</Name><ShortName>" + p[0] + "</ShortName><Version>" + p[1]
                    + "</Version><Section>BU</Section><CInst>Y</CInst><KeepJobs>" + p[2] + "</KeepJobs><PRISMAsyncVersion>" + p[3]
                    + "</PRISMAsyncVersion><NumberOfDisks>1</NumberOfDisks></Product>";
            }
            return xml + "</CD>";
        }
    }
}
