/*
 * Checks that a signed file's signing certificate builds a chain, that its subject names the
 * expected publisher, and that AuthenticodeTools.IsTrusted accepts the file. The checks run in
 * that order, and each runs only if the one before it passed. When the chain cannot be built, each
 * chain element is logged for diagnosis instead. The outcome is a single bool, with one trace line
 * stating whether the file is valid.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixvera.Stushd.InstallService
{
    public class SecurityUtils
    {
        #region Static Methods

        /// <summary>
        /// msPatch picks which publisher name the subject must contain. Expired certificates still
        /// pass the chain step and revocation is not checked, so a file signed while its
        /// certificate was valid keeps passing this step later.
        /// </summary>
        public static bool ValidateCertificate(string file, bool msPatch = false)
        {
            bool certificateStatus = false;
            Ixvera.Proglibs.Dus.Dus.Assert(File.Exists(file), $"File does not exist:{file}");
            Ixvera.Proglibs.Dus.Dus.Trace1($"Validating certificate for file {file}...");
            try
            {
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(file);
                X509Certificate2 certificate2 = new X509Certificate2(certificate);
                X509Chain chain = new X509Chain();
                // Uses |= so time validity is ignored while any other verification flags already
                // on the policy stay in force.
                chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreNotTimeValid;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                certificateStatus = chain.Build(certificate2);
                if (certificateStatus)
                {
                    // Upper-casing with the invariant culture makes the match case-insensitive: a
                    // subject containing O=Microsoft Corporation passes when msPatch is true.
                    // Contains matches anywhere in the subject string, not a particular field.
                    certificateStatus = certificate2.Subject.ToUpper(CultureInfo.InvariantCulture).Contains(msPatch ? "MICROSOFT CORPORATION" : "IXVERA TECHNOLOGIES");
                    if (certificateStatus)
                    {
                        Ixvera.Proglibs.Dus.Dus.Trace1("Certificate is " + (msPatch ? "Microsoft" : "Ixvera") + " and valid, now check signature");
                        certificateStatus = AuthenticodeTools.IsTrusted(file);
                        Ixvera.Proglibs.Dus.Dus.Trace1("Digital signature status: " + certificateStatus);
                    }
                }
                else
                {
                    Ixvera.Proglibs.Dus.Dus.Trace1("Chain Element Information");
                    Ixvera.Proglibs.Dus.Dus.Trace1($"Number of chain elements: {chain.ChainElements.Count}");
                    Ixvera.Proglibs.Dus.Dus.Trace1($"Chain elements synchronized? {chain.ChainElements.IsSynchronized}");

                    X509ChainElementEnumerator enumerator = chain.ChainElements.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        X509ChainElement element = enumerator.Current;
                        Ixvera.Proglibs.Dus.Dus.Trace1($"Element issuer name: {element.Certificate.Issuer}");
                        Ixvera.Proglibs.Dus.Dus.Trace1($"Element certificate valid until: {element.Certificate.NotAfter}");
                        Ixvera.Proglibs.Dus.Dus.Trace1($"Element certificate is valid: {element.Certificate.Verify()}");
                        Ixvera.Proglibs.Dus.Dus.Trace1($"Element error status length: {element.ChainElementStatus.Length}");
                        Ixvera.Proglibs.Dus.Dus.Trace1($"Element information: {element.Information}");
                        Ixvera.Proglibs.Dus.Dus.Trace1($"Number of element extensions: {element.Certificate.Extensions.Count}");

                        // Per-element status lines are only written when the whole chain reports
                        // more than one status entry.
                        if (chain.ChainStatus.Length > 1)
                        {
                            for (int index = 0; index < element.ChainElementStatus.Length; index++)
                            {
                                Ixvera.Proglibs.Dus.Dus.Trace1(element.ChainElementStatus[index].Status.ToString());
                                Ixvera.Proglibs.Dus.Dus.Trace1(element.ChainElementStatus[index].StatusInformation);
                            }
                        }
                    }
                }
                chain.Dispose();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack, and the method still
                // returns normally with the status assigned so far.
                Ixvera.Proglibs.Dus.Dus.Trace1($"Exception raised during certificate verification of file {file}");
                Ixvera.Proglibs.Dus.Dus.Trace1($"Exception message:{ex.Message}");
            }
            Ixvera.Proglibs.Dus.Dus.Trace1($"Certificate for file {file} is{(certificateStatus ? string.Empty : " NOT")} valid");
            return certificateStatus;
        }

        #endregion
    }
}
