using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Ixvera.Stushd.InstallService.Tests
{
    /// <summary>
    /// Test data made with openssl, mcs and osslsigncode: a small managed installer that writes
    /// its arguments to installer.log in its working directory, unsigned and signed by an "Ixvera
    /// Technologies", an "Other Company" and a "Microsoft Corporation" leaf under a root that is
    /// trusted (in the CurrentUser root store while the fixture lives), and by an Ixvera and a
    /// Microsoft leaf under an untrusted root; and the Ixvera- and Microsoft-signed ones with a
    /// byte of their code changed after signing.
    /// </summary>
    public sealed class SignedFiles : IDisposable
    {
        public readonly string Unsigned, IxveraSigned, IxveraSignedChanged, OtherSigned, UntrustedSigned;
        public readonly string MicrosoftSigned, MicrosoftSignedChanged, UntrustedMicrosoftSigned;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "signedfiles-" + Guid.NewGuid().ToString("N"));
        private readonly X509Certificate2 _root;

        public SignedFiles()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "installer.cs"),
                "class Installer { static void Main(string[] args) { System.IO.File.WriteAllText(\"installer.log\", string.Join(\" \", args)); } }");
            Unsigned = Path.Combine(_dir, "installer.exe");
            Run("mcs", "-out:installer.exe installer.cs");
            IxveraSigned = Sign("root", "/CN=Ixvera Technologies/O=Ixvera Technologies");
            IxveraSignedChanged = Changed(IxveraSigned);
            OtherSigned = Sign("root", "/CN=Other Company");
            MicrosoftSigned = Sign("root", "/CN=Microsoft Corporation/O=Microsoft Corporation");
            MicrosoftSignedChanged = Changed(MicrosoftSigned);
            UntrustedSigned = Sign("untrusted", "/CN=Ixvera Technologies");
            UntrustedMicrosoftSigned = Sign("untrusted", "/CN=Microsoft Corporation");
            _root = new X509Certificate2(Path.Combine(_dir, "root.pem"));
            Root(store => store.Add(_root));
        }

        public void Dispose()
        {
            Root(store => store.Remove(_root));
            Directory.Delete(_dir, true);
        }

        private static void Root(Action<X509Store> change)
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                change(store);
            }
        }

        /// <summary>
        /// Signs the installer with a new leaf of the given subject under the named root, which is
        /// made on first use.
        /// </summary>
        private string Sign(string root, string subject)
        {
            string leaf = "leaf" + Guid.NewGuid().ToString("N");
            if (!File.Exists(Path.Combine(_dir, root + ".pem")))
            {
                Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN={root} -keyout {root}.key -out {root}.pem");
            }
            Run("openssl", $"req -newkey rsa:2048 -nodes -subj \"{subject}\" -keyout {leaf}.key -out {leaf}.csr");
            Run("openssl", $"x509 -req -days 3650 -in {leaf}.csr -CA {root}.pem -CAkey {root}.key -CAcreateserial -out {leaf}.pem");
            Run("osslsigncode", $"sign -certs {leaf}.pem -key {leaf}.key -in installer.exe -out {leaf}.exe");
            // Windows runs any .exe; Mono only one with the run bit.
            Run("chmod", $"+x {leaf}.exe");
            return Path.Combine(_dir, leaf + ".exe");
        }

        /// <summary>
        /// A copy of the signed file with a byte of its code changed.
        /// </summary>
        private string Changed(string signed)
        {
            // mcs writes Main's IL at 0x258; its first opcode (ldstr) follows the one-byte header.
            byte[] changed = File.ReadAllBytes(signed);
            changed[0x259] ^= 0xff;
            string path = Path.Combine(_dir, "changed-" + Path.GetFileName(signed));
            File.WriteAllBytes(path, changed);
            return path;
        }

        private void Run(string program, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments) { WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " " + arguments + ": " + error);
                }
            }
        }
    }
}
