/*
 * File checks used when installing: the signature check of a file, and the check that a list of
 * expected files is on disk as described.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Ixvera.Proglibs.Dus;

namespace Ixvera.Stushd.InstallService
{
    public class FileHelper
    {
        public static bool ValidCertificate(string fileName)
        {
            return SecurityUtils.ValidateCertificate(fileName);
        }

        /// <summary>
        /// Returns the entries whose file under rootDir + subDir is missing, has another length
        /// or, where a hash is given, another SHA-256; an empty list means all are in place.
        /// </summary>
        public List<FileProp> VerifyFiles(List<FileProp> fileList, string rootDir, string subDir)
        {
            List<FileProp> failed = new List<FileProp>();
            foreach (FileProp fileProp in fileList)
            {
                FileInfo fi = new FileInfo(Path.Combine(rootDir + subDir, fileProp.FullFileName));
                if (!fi.Exists || fi.Length != fileProp.Length
                    || (!string.IsNullOrEmpty(fileProp.Sha256Hash) && !string.Equals(Sha256Hash(fi.FullName), fileProp.Sha256Hash, StringComparison.OrdinalIgnoreCase)))
                {
                    Dus.Trace1("VerifyFiles failed: " + fi.FullName);
                    failed.Add(fileProp);
                }
            }
            return failed;
        }

        private static string Sha256Hash(string fileName)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (Stream stream = File.OpenRead(fileName))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
