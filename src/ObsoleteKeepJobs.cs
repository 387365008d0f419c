/*
 * Moves seven job and queue directories on drives D and E aside to sibling backup directories and
 * recreates the originals empty. Later, when a marker file under the root directory says a restore
 * is pending, it moves the backups back. Both directions go through DoMoveKeepjobsDir, which
 * clears an existing destination before moving. Saving ignores the move results, while restoring
 * deletes the marker only when every move reported success.
 */
namespace Ixvera.Stushd.InstallService
{
    using System;
    using System.IO;

    public class ObsoleteKeepJobs
    {
        /// <summary>
        /// Appended to IxveraRootDir, so with the default root this becomes
        /// c:\ixvera\repro\bur\CheckRestoreKeepJobs.txt.
        /// </summary>
        const string MCheckRestoreKeepJobs = @"\bur\CheckRestoreKeepJobs.txt";

        public void DoSaveKeepjobsDirs()
        {
            Ixvera.Proglibs.Dus.Dus.Trace1("DoSaveKeepjobsDirs");
            DoMoveKeepjobsDir(@"D:\\Wfm\jobs", @"D:\\Wfm\jobs_HansiKeepjobs");
            // Recreated right after each move so the original path exists again, empty. If the
            // move failed, the directory is still there and CreateDirectory leaves it as it is.
            Directory.CreateDirectory(@"D:\\Wfm\jobs");
            DoMoveKeepjobsDir(@"D:\\Wfm\docbox", @"D:\\Wfm\docbox_HansiKeepjobs");
            Directory.CreateDirectory(@"D:\\Wfm\docbox");
            DoMoveKeepjobsDir(@"D:\\0", @"D:\\0_HansiKeepjobs");
            Directory.CreateDirectory(@"D:\\0");
            DoMoveKeepjobsDir(@"E:\\PFEDP\pfeq", @"E:\\PFEDP\pfeq_HansiKeepjobs");
            Directory.CreateDirectory(@"E:\\PFEDP\pfeq");
            DoMoveKeepjobsDir(@"E:\\PFEDP\pfeSmbHFq", @"E:\PFEDP\pfeSmbHFq_HansiKeepjobs");
            Directory.CreateDirectory(@"E:\\PFEDP\pfeSmbHFq");
            DoMoveKeepjobsDir(@"D:\\PFEDP\pfeq", @"D:\\PFEDP\pfeq_HansiKeepjobs");
            Directory.CreateDirectory(@"D:\\PFEDP\pfeq");
            DoMoveKeepjobsDir(@"D:\\PFEDP\pfeSmbHFq", @"D:\PFEDP\pfeSmbHFq_HansiKeepjobs");
            Directory.CreateDirectory(@"D:\\PFEDP\pfeSmbHFq");
        }

        public void DoRestoreKeepjobsDirsIfRequired()
        {
            Ixvera.Proglibs.Dus.Dus.Trace1("DoRestoreKeepjobsDirsIfRequired");
            string checkRestoreFile = PRISMAsyncEnvironment.IxveraRootDir + MCheckRestoreKeepJobs;
            if (File.Exists(checkRestoreFile))
            {
                Ixvera.Proglibs.Dus.Dus.Trace1("DoRestoreKeepjobsDirsIfRequired: " + checkRestoreFile);
                // The marker stays until every move succeeded, so a failed restore is tried again.
                bool restored = DoMoveKeepjobsDir(@"D:\\Wfm\jobs_HansiKeepjobs", @"D:\\Wfm\jobs");
                // &= does not short-circuit, so every remaining directory is still moved back
                // after an earlier failure.
                restored &= DoMoveKeepjobsDir(@"D:\\Wfm\docbox_HansiKeepjobs", @"D:\\Wfm\docbox");
                restored &= DoMoveKeepjobsDir(@"D:\\0_HansiKeepjobs", @"D:\\0");
                restored &= DoMoveKeepjobsDir(@"E:\\PFEDP\pfeq_HansiKeepjobs", @"E:\\PFEDP\pfeq");
                restored &= DoMoveKeepjobsDir(@"E:\\PFEDP\pfeSmbHFq_HansiKeepjobs", @"E:\\PFEDP\pfeSmbHFq");
                restored &= DoMoveKeepjobsDir(@"D:\\PFEDP\pfeq_HansiKeepjobs", @"D:\\PFEDP\pfeq");
                restored &= DoMoveKeepjobsDir(@"D:\\PFEDP\pfeSmbHFq_HansiKeepjobs", @"D:\\PFEDP\pfeSmbHFq");
                if (restored)
                    File.Delete(checkRestoreFile);
            }
        }

        /// <summary>
        /// Returns true when the source is missing as well as after a move, so a directory that was
        /// never saved does not hold back deletion of the marker. Only an exception gives false.
        /// </summary>
        private bool DoMoveKeepjobsDir(string sourceDir, string destinationDir)
        {
            try
            {
                if (System.IO.Directory.Exists(sourceDir))
                {
                    if (System.IO.Directory.Exists(destinationDir))
                    {
                        Ixvera.Proglibs.Dus.Dus.Trace1("DoMoveJobDir destinationDir: " + destinationDir + " already exist.");
                        // Cleared first because Directory.Move fails when the destination already
                        // exists. If DoDeleteDir leaves anything behind, the Move below throws and
                        // the call returns false.
                        DoDeleteDir(destinationDir);
                        Ixvera.Proglibs.Dus.Dus.Trace1("DoMoveJobDir destinationDir: " + destinationDir + " deleted.");
                    }

                    System.IO.Directory.Move(sourceDir, destinationDir);
                }
                else
                {
                    Ixvera.Proglibs.Dus.Dus.Trace1("DoMoveJobDir sourceDir: " + sourceDir + " does not exist.");
                }
            }
            catch (Exception ex)
            {
                Ixvera.Proglibs.Dus.Dus.Trace1("DoMoveJobDir " + sourceDir + " threw an exception: " + ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the files, recurses into subdirectories, then removes the now-empty directory,
        /// because Directory.Delete without the recursive flag only removes an empty one. Any
        /// exception stops work at that level and is only logged, so the tree can be left partly
        /// deleted with no signal to the caller.
        /// </summary>
        private void DoDeleteDir(string path)
        {
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    // Remove all files
                    foreach (string fileName in System.IO.Directory.GetFiles(path))
                    {
                        File.Delete(fileName);
                    }

                    // Remove all directories
                    foreach (string subdirectory in System.IO.Directory.GetDirectories(path))
                    {
                        DoDeleteDir(subdirectory);
                    }

                    // Remove the directory itself
                    System.IO.Directory.Delete(path);
                }
            }
            catch(Exception ex)
            {
                Ixvera.Proglibs.Dus.Dus.Trace1("DoDeleteDir " + path + " threw an exception: " + ex);
            }
        }
    }
}
