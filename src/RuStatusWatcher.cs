/*
 * Wraps a FileSystemWatcher on one directory and forwards file creations and deletions to two
 * delegates given at construction. Run makes sure the directory exists, traces the files already
 * in it and then starts watching; those existing files never reach the callbacks. Stop disables
 * and disposes the watcher. Exceptions from setup, teardown and the callbacks are traced and not
 * rethrown.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Stushd.InstallService
{
    class RuStatusWatcher
    {
        private FileSystemWatcher _mWatcher;
        private readonly String _mWatchDir;
        /// <summary>
        /// Both callbacks get the directory of the changed file and its name relative to the
        /// watched path.
        /// </summary>
        internal CallbackOnCreate MOnCreateCallback;
        internal CallbackOnDelete MOnDeleteCallback;

        public delegate void CallbackOnCreate(String dirName, String fileName);
        public delegate void CallbackOnDelete(String dirName, String fileName);

        #region constructor

        public RuStatusWatcher(String watchDir, CallbackOnCreate createCallback, CallbackOnDelete deleteCallback)
        {
            Dus.Trace1("RuStatusWatcher");
            _mWatchDir = watchDir;
            MOnCreateCallback = createCallback;
            MOnDeleteCallback = deleteCallback;
        }

        #endregion

        #region public member functions

        public void Run()
        {
            Dus.Trace1("RuStatusWatcher Run");
            try
            {
                if (!Directory.Exists(_mWatchDir))
                {
                    Dus.Trace1("CreateDirectory: " + _mWatchDir);
                    Directory.CreateDirectory(_mWatchDir);
                }

                LogFilesInDir(_mWatchDir);

                _mWatcher = new FileSystemWatcher();
                // watchDir ends in a backslash, so GetDirectoryName returns the directory itself:
                // c:\x\ruStatus\ becomes c:\x\ruStatus. Without the trailing backslash, the parent
                // directory would be watched instead.
                _mWatcher.Path = Path.GetDirectoryName(_mWatchDir);
                _mWatcher.Filter = "*.*";
                // Only Created and Deleted are handled; the other notify flags only widen what the
                // watcher tracks.
                _mWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                _mWatcher.Created += OnCreate;
                _mWatcher.Deleted += OnDelete;
                // From here on the handlers run on thread pool threads, separate from the caller
                // of Run.
                _mWatcher.EnableRaisingEvents = true;
                _mWatcher.IncludeSubdirectories = false;
                Dus.Trace1("Directory watcher started:  " + _mWatchDir);
            }
            catch(Exception e)
            {
                Dus.Trace2("Directory watcher threw an exception: " + e.Message);
            }
        }

        public void Stop()
        {
            try
            {
                Dus.Trace1("Stop Directory watcher:  " + _mWatchDir);
                // If Run never set _mWatcher, this access throws and is caught like any other
                // failure.
                _mWatcher.EnableRaisingEvents = false;
                _mWatcher.Dispose();
            }
            catch (Exception e)
            {
                Dus.Trace2("Directorywatcher Stop threw an exception: " + e.Message);
            }
        }

        #endregion

        #region member functions

        private void OnCreate(object source, FileSystemEventArgs e)
        {
            try
            {
                Dus.Trace1("OnCreate: " + e.FullPath + " " + e.Name);
                String watchDirName = Path.GetDirectoryName(e.FullPath);
                // A throwing callback is caught here and only its message is traced, so the
                // watcher keeps running.
                MOnCreateCallback(watchDirName, e.Name);
            }
            catch (Exception exc)
            {
                Dus.Trace2("OnCreat threw an exception:: " + exc.Message);
            }
        }

        private void OnDelete(object source, FileSystemEventArgs e)
        {
            try
            {
                Dus.Trace1("OnDelete: " + e.FullPath + " " + e.Name);
                String watchDirName = Path.GetDirectoryName(e.FullPath);
                MOnDeleteCallback(watchDirName, e.Name);
            }
            catch (Exception exc)
            {
                Dus.Trace2("OnDelete threw an exception:: " + exc.Message);
            }
        }

        private void LogFilesInDir(String dirName)
        {
            DirectoryInfo di = new DirectoryInfo(dirName);
            foreach (FileInfo fi in di.GetFiles())
            {
                Dus.Trace1(fi.Name);
            }
        }

        #endregion
    }
}
