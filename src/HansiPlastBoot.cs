/*
 * Prepares the boot partition in a fixed order. It finds the platform installer, trying the 32-bit
 * file name and then the x64 one, checks its signature and confirms the boot image archive exists.
 * Only then does it format T: as NTFS, extract the archive there, verify the extracted files and
 * run the installer. Every step logs and returns false on failure, so nothing touches the disk
 * until the installer and archive checks have passed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

using Ixvera.Proglibs.Dus;
using Ionic.Zip;

namespace Ixvera.Stushd.InstallService
{
    public class HansiPlastBoot
    {
        /// <summary>
        /// The root that extraction and IsInsideFolder use as the destination directory, so it
        /// keeps its trailing backslash; the format arguments name the same drive separately, so
        /// both must change together.
        /// </summary>
        private const string BootPartitionDriveLetter = "T:\\";

        public bool InstallHansiplastBoot(string miniWeiDir, string platFormInstallerDir)
        {
            try
            {
                string platFormInstaller = platFormInstallerDir + "\\PRISMAsync-setup-platform.exe";

                if (!File.Exists(platFormInstaller))
                {
                    platFormInstaller = platFormInstallerDir + "\\PRISMAsync-setup-platform-x64.exe";
                    if (!File.Exists(platFormInstaller))
                    {
                        Dus.Trace1(platFormInstaller + " not found on USBKEY: " + platFormInstallerDir);
                        return false;
                    }
                }
                // Checked before formatting so that an unsigned installer leaves the partition
                // untouched; this case also raises an SDSMessage besides the trace line.
                if (!FileHelper.ValidCertificate(platFormInstaller))
                {
                    Dus.Trace1("Signing check failed of " + platFormInstaller);
                    Dus.SDSMessage("Signing of installer incorrect: " + platFormInstaller, Dus.SDSMsg.CertificateSigningIncorrect);
                    return false;
                }
                string miniWeiZipFileName = miniWeiDir + "\\miniWEI.zip";

                if (!File.Exists(miniWeiZipFileName))
                {
                    Dus.Trace1("miniWEI not found on USBKEY: " + miniWeiDir);
                    return false;
                }

                FileHelper fileHelper = new FileHelper();

                ApplicationLoader2 apploader = new ApplicationLoader2();

                Dus.Trace1("Start Format");
                // Formats T: as NTFS with volume label HANSI; /y answers the confirmation prompt
                // so the call does not wait for input.
                if (!apploader.StartFile("format", "T: /fs:NTFS /V:HANSI /y"))
                {
                    Dus.Trace1("Format hansiplast failed");
                    return false;
                }

                Dus.Trace1("Start Unzip miniWEI");

                List<FileProp> fileList = UnzipMiniWei(BootPartitionDriveLetter, miniWeiZipFileName);

                if (fileList == null)
                {
                    Dus.Trace1("An error has occured in unzipping miniWEI.");
                    return false;
                }

                Dus.Trace1("Verify miniWEI");
                // Any entries VerifyFiles hands back count as failures, so only an empty list lets
                // the install continue.
                fileList = fileHelper.VerifyFiles(fileList, BootPartitionDriveLetter, "");
                if (fileList.Count > 0)
                {
                    Dus.Trace1("Verifing miniWEI files returned: " + fileList.Count.ToString(CultureInfo.InvariantCulture));
                    return false;
                }

                Dus.Trace1("Start Platform installer.");
                if (!apploader.StartFile(platFormInstaller, "/SWUPI"))
                {
                    Dus.Trace1(platFormInstaller + " failed");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one from format or extraction, ends the
                // install with false and is not passed on.
                Dus.Trace1("InstallHansiplastBoot threw an exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Extracts every entry under destDriveletter, overwriting existing files. It returns one
        /// FileProp per file entry, holding a backslash relative path and the uncompressed length.
        /// It returns null if any entry would land outside the destination or anything throws.
        /// </summary>
        private List<FileProp> UnzipMiniWei(string destDriveletter, string miniWeiZipFileName)
        {
            try
            {
                Dus.Trace1("Start unpacking miniWEI");

                List<FileProp> fileList = new List<FileProp>();

                using (Stream stream = new FileStream(miniWeiZipFileName, FileMode.Open, FileAccess.Read))
                {
                    Dus.Trace1("miniWEI opened");
                    FileProp fileProp = new FileProp();
                    using (ZipFile archive = ZipFile.Read(stream))
                    {
                        foreach (ZipEntry entry in archive)
                        {
                            Dus.Trace1("File in zip: " + entry.FileName);
                            // Checked before each extraction, so a rejected entry stops the run
                            // with the earlier entries already written.
                            if (!IsInsideFolder(destDriveletter, entry.FileName))
                            {
                                Dus.Trace1("Entry in zip points outside " + destDriveletter + ": " + entry.FileName);
                                return null;
                            }
                            entry.Extract(destDriveletter, ExtractExistingFileAction.OverwriteSilently);

                            // Directory entries are still extracted above, which creates the
                            // folders, but they are left out of the verification list.
                            if (!entry.FileName.EndsWith("/", StringComparison.Ordinal))//Directories are listed as filenames on the zip. These are not needed to be further processed
                            {
                                // Zip names use forward slashes; converting them gives Windows
                                // relative paths, so boot/bcd becomes boot\bcd.
                                fileProp.FullFileName = entry.FileName.Replace("/", "\\");
                                fileProp.Length = entry.UncompressedSize;
                                fileProp.Sha256Hash = "";
                                fileList.Add(fileProp);
                            }
                        }
                    }
                }
                return fileList;
            }
            catch (Exception ex)
            {
                Dus.Trace1("UnzipMiniWEI threw an exception: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Resolves the entry against the base and accepts it only if the full path still starts
        /// with the base. Example: base T:\ with entry boot/bcd gives T:\boot\bcd, which is
        /// accepted; entry C:/x resolves to C:\x, which is rejected. Appending the separator stops
        /// a base such as D:\img from matching D:\img2.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string entryName)
        {
            // The "." segment makes Mono (MONO_IOMAP) canonicalise the base as it does the target;
            // on Windows T:\. is T:\.
            string basePath = Path.GetFullPath(Path.Combine(baseDir, "."));
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
