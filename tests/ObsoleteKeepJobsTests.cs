/*
 * Saving moves each jobs folder's contents into a sibling whose name ends in _HansiKeepjobs.
 * Restoring moves them back only while the restore marker file exists and deletes the marker only
 * when the move succeeds, so a failed restore can be retried.
 */
using System.IO;
using Xunit;

namespace Ixvera.Stushd.InstallService.Tests
{
    public class ObsoleteKeepJobsTests : FreshDirectory
    {
        /// <summary>
        /// On this machine the C: path lies inside the fresh working directory.
        /// </summary>
        private const string RestoreMarker = @"c:\ixvera\repro\bur\CheckRestoreKeepJobs.txt";

        [Fact]
        public void SaveMovesJobsAsideAndRestoreMovesThemBackOnlyWithTheMarker()
        {
            WriteFile(@"D:\Wfm\jobs\job1.pdf", "1");
            WriteFile(@"D:\Wfm\jobs\job2.pdf", "2");
            WriteFile(@"E:\PFEDP\pfeq\queued.ps", "3");
            ObsoleteKeepJobs keepJobs = new ObsoleteKeepJobs();

            keepJobs.DoSaveKeepjobsDirs();
            Assert.Equal(2, Directory.GetFiles(@"D:\Wfm\jobs_HansiKeepjobs").Length);
            Assert.True(File.Exists(@"E:\PFEDP\pfeq_HansiKeepjobs\queued.ps"));
            Assert.Empty(Directory.GetFileSystemEntries(@"D:\Wfm\jobs"));
            // D:\0 must exist after saving, since GetFileSystemEntries throws on a missing folder,
            // and it must be empty.
            Assert.Empty(Directory.GetFileSystemEntries(@"D:\0"));

            // Without the marker, the jobs stay in the _HansiKeepjobs folder.
            keepJobs.DoRestoreKeepjobsDirsIfRequired();
            Assert.Empty(Directory.GetFileSystemEntries(@"D:\Wfm\jobs"));

            WriteFile(RestoreMarker);
            keepJobs.DoRestoreKeepjobsDirsIfRequired();
            Assert.Equal(2, Directory.GetFiles(@"D:\Wfm\jobs").Length);
            Assert.True(File.Exists(@"E:\PFEDP\pfeq\queued.ps"));
            Assert.False(Directory.Exists(@"D:\Wfm\jobs_HansiKeepjobs"));
            Assert.False(File.Exists(RestoreMarker));
        }

        [Fact]
        public void FailedRestoreKeepsTheMarkerAndTheSavedJobs()
        {
            WriteFile(@"D:\Wfm\jobs\job1.pdf", "1");
            ObsoleteKeepJobs keepJobs = new ObsoleteKeepJobs();
            keepJobs.DoSaveKeepjobsDirs();
            // A file where the jobs folder goes makes the move back fail.
            Directory.Delete(@"D:\Wfm\jobs");
            WriteFile(@"D:\Wfm\jobs", "in the way");
            WriteFile(RestoreMarker);

            keepJobs.DoRestoreKeepjobsDirsIfRequired();
            // The failed move leaves both the marker and the saved jobs in place.
            Assert.True(File.Exists(RestoreMarker));
            Assert.True(File.Exists(@"D:\Wfm\jobs_HansiKeepjobs\job1.pdf"));

            File.Delete(@"D:\Wfm\jobs");
            // With the blocking file gone, the same call succeeds and consumes the marker.
            keepJobs.DoRestoreKeepjobsDirsIfRequired();
            Assert.True(File.Exists(@"D:\Wfm\jobs\job1.pdf"));
            Assert.False(File.Exists(RestoreMarker));
        }
    }
}
