/*
 * Passes upgrade status between units through files in a ruStatus directory. A unit calls
 * InitRuStatus with its ident. Under the upgrade user's impersonation, that call clears the unit's
 * old files on the remote share and waits for the master sync file. WriteRuStatusFeedbackEvent
 * then drops one file per event, named by sequence number, ident and event. On the watching side,
 * InitRuStatusDir and MasterSyncCreate prepare the local ruStatus directory, and HandleRuStatus
 * starts a RuStatusWatcher whose create callback parses each new file name back into ident and
 * event and reacts to it. Failures are traced and swallowed rather than thrown.
 */
using System;
using System.IO;
using System.Threading;
using Ixvera.Proglibs.ConsoleLib;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Stushd.InstallService
{
    class RuStatus
    {
        /// <summary>
        /// Account given to Impersonator in both methods that touch the remote share.
        /// </summary>
        private const String MUpgradeUser = "UPG_USER";

        /// <summary>
        /// UNC root of the remote share, built once from the address in PRISMAsyncEnvironment; it
        /// ends in a backslash, so MRuStatusDir is appended directly.
        /// </summary>
        private static readonly String MRemoteFeedbackDir = "\\\\" + PRISMAsyncEnvironment.RuStatusIpAddress + "\\G\\";
        /// <summary>
        /// Local counterpart used by the static setup methods and the watcher; the trailing
        /// backslash lets MRuStatusDir be appended directly.
        /// </summary>
        private const String MLocalFeedbackDir = "c:\\ixvera\\repro\\log\\";
        private const String MRuStatusDir = "ruStatus";
        private const String MMasterSyncFile = "masterSyncWithRu.trc";
        private const String MEventNamePrefix = "_@_";
        private const String MRuIdentPrefix = "_#_";

        /// <summary>
        /// Each event maps to a fixed file suffix in Event2FileName and back again in
        /// FileName2Event; LogText is the only event whose file carries content.
        /// </summary>
        public enum RuStatusEvent
        {
            VRupgrade = 0,
            LPupgrade,
            LPdowngrade,
            UpgradeReady4Reboot,
            UpgradeFailed,
            LogText 
        };

        private readonly IClientSession _mClient;
        /// <summary>
        /// Starts at 1 and grows with each write, so repeated events of the same kind get distinct
        /// file names.
        /// </summary>
        private int _mWriteRuStatusSequence = 1;
        private String _mRuStatusIdent = "";

        #region constructors

        /// <summary>
        /// The client receives the RuInstallationStarted calls made from the create callback.
        /// </summary>
        public RuStatus(IClientSession client)
        {
            _mClient = client;
        }

        #endregion

        // static functions
        #region public static functions

        static public void InitRuStatusDir()
        {
            Dus.Trace1("InitRuStatusDir");
            try
            {
                // An existing directory is emptied of its files (subdirectories are left), so
                // stale events are not seen; a missing one is created. Any exception is traced and
                // the method returns normally.
                if (Directory.Exists(MLocalFeedbackDir + MRuStatusDir))
                {
                    DirectoryInfo di = new DirectoryInfo(MLocalFeedbackDir + MRuStatusDir);
                    foreach (FileInfo fi in di.GetFiles())
                    {
                        Dus.Trace1("InitRuStatusDir delete: " + fi.FullName);
                        FileDeleteWithRetry(fi.FullName);
                    }
                }
                else
                {
                    Dus.Trace1("CreateDirectory: " + MLocalFeedbackDir + MRuStatusDir);
                    Directory.CreateDirectory(MLocalFeedbackDir + MRuStatusDir);
                }
            }
            catch (Exception e)
            {
                Dus.Trace1("InitRuStatusDir threw an exception: " + e);
            }
        }

        static public void MasterSyncRemove()
        {
            Dus.Trace1("MasterSyncRemove");
            // A missing file is not an error; deletion goes through FileDeleteWithRetry, which
            // itself never throws.
            String fullFileName = MLocalFeedbackDir + MRuStatusDir + "\\" + MMasterSyncFile;
            try
            {
                if (File.Exists(fullFileName))
                {
                    Dus.Trace1("delete: " + fullFileName);
                    FileDeleteWithRetry(fullFileName);
                }
            }
            catch (Exception e)
            {
                Dus.Trace1("MasterSyncRemove threw an exception: " + e);
            }
        }

        static public void MasterSyncCreate()
        {
            Dus.Trace1("MasterSyncCreate");
            try
            {
                if (!Directory.Exists(MLocalFeedbackDir + MRuStatusDir))
                {
                    Dus.Trace1("CreateDirectory: " + MLocalFeedbackDir + MRuStatusDir);
                    Directory.CreateDirectory(MLocalFeedbackDir + MRuStatusDir);
                }
                // Creates or truncates an empty file; its presence alone is the signal, and
                // InitRuStatus waits for a file of this name under the remote ruStatus directory.
                Dus.Trace1("create: " + MLocalFeedbackDir + MRuStatusDir + "\\" + MMasterSyncFile);
                using (File.CreateText(MLocalFeedbackDir + MRuStatusDir + "\\" + MMasterSyncFile))
                {
                }
            }
            catch (Exception e)
            {
                Dus.Trace1("MasterSyncCreate threw an exception: " + e);
            }
        }

        #endregion

        // member functions
        #region public member functions

        public bool InitRuStatus(String ruIdent)
        {
            // Stored before anything that can throw, so later writes use this ident even if the
            // remote setup fails.
            _mRuStatusIdent = ruIdent;
            String ruStatusDirRemote = MRemoteFeedbackDir + MRuStatusDir;
            bool masterSync = false;

            try
            {
                // The impersonation covers directory creation, cleanup and the wait, and ends when
                // the using block exits.
                using (new Impersonator(MUpgradeUser))
                {
                    Dus.Trace1("InitRuStatus: " + ruStatusDirRemote);
                    if (!Directory.Exists(ruStatusDirRemote))
                    {
                        Dus.Trace1("CreateDirectory: " + ruStatusDirRemote);
                        Directory.CreateDirectory(ruStatusDirRemote);
                    }
                    
                    // Only this unit's files, whose ident stands between "_#_" and "_@_", are
                    // deleted.
                    ClearFilesInDir(ruStatusDirRemote, ruIdent);

                    DeviceSynchronisation devSync = new DeviceSynchronisation();
                    String masterFile = ruStatusDirRemote + "\\" + MMasterSyncFile;
                    // Whether the master sync file appeared is what the method returns; an
                    // exception anywhere above leaves it false.
                    masterSync = devSync.WaitForFileExist(masterFile, 300000, 1000);
                } 
            }
            catch (Exception e)
            {
                Dus.Trace1("InitRuStatus threw an exception: " + e);
            }
            return masterSync;
        }

        public void WriteRuStatusFeedbackEvent(RuStatusEvent ruEvent, String logText = "")
        {
            Dus.Trace1("WriteRuStatusEvent: " + ruEvent + " txt: " + logText);

            try
            {
                using (new Impersonator(MUpgradeUser))
                {
                    String ruStatusFileName = Event2FileName(ruEvent);
                    String fileName = _mWriteRuStatusSequence + MRuIdentPrefix + _mRuStatusIdent + MEventNamePrefix + ruStatusFileName;
                    String fullFileName = MRemoteFeedbackDir + MRuStatusDir + "\\" + fileName;
                    // Incremented before the file is written, so a write that throws still uses up
                    // its number.
                    _mWriteRuStatusSequence++;

                    Dus.Trace1("WriteRuStatusFile: " + fullFileName);
                    // Only LogText files carry text; for the other events the file is empty and
                    // its name is the whole message.
                    if (ruEvent == RuStatusEvent.LogText)
                    {
                        File.WriteAllText(fullFileName, logText);
                    }
                    else
                    {
                        using (File.CreateText(fullFileName))
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Dus.Trace1("WriteRuStatusEvent threw an exception: " + e);
            }
        }

        public void HandleRuStatus(int durationTime)
        {
            Dus.Trace1("HandleRuStatus: ");
            // Watches the local ruStatus directory, not the remote share that
            // WriteRuStatusFeedbackEvent writes to. Run returns once the watcher is set up; the
            // callbacks then arrive as files appear.
            RuStatusWatcher watcher = new RuStatusWatcher(MLocalFeedbackDir + MRuStatusDir + "\\", RuStatusOnCreate, RuStatusOnDelete);
            watcher.Run();
        }

        #endregion

        // private functions
        #region private functions

        private void RuStatusOnCreate(string dirName, string fileName)
        {
            Dus.Trace1("RuStatusOnCreate: " + dirName + "    " + fileName);
            // The master sync file sits in the same directory but has no ident or event marker, so
            // it must be skipped before parsing.
            if (fileName == MMasterSyncFile)
                return; // ignore this one as it is a local file.

            // Names missing a marker go to Dus.Fatal inside the find methods; FindEvent also maps
            // an unknown suffix to LogText.
            String ruIdent = FindRuIdent(fileName);
            RuStatusEvent ruEvent = FindEvent(fileName);

            switch (ruEvent)
            {
                // All three installation kinds report the start to the client and turn on the
                // yellow blinking LED.
                case RuStatusEvent.VRupgrade:
                    {
                        Dus.Trace1("VRupgrade event RU: " + ruIdent);
                        _mClient.RuInstallationStarted(ruIdent);
                        YellowBlinkLedOn();
                        break;
                    }
                case RuStatusEvent.LPupgrade:
                    {
                        Dus.Trace1("LPupgrade event RU: " + ruIdent);
                        _mClient.RuInstallationStarted(ruIdent);
                        YellowBlinkLedOn();
                        break;
                    }
                case RuStatusEvent.LPdowngrade:
                    {
                        Dus.Trace1("LPdowngrade event RU: " + ruIdent);
                        _mClient.RuInstallationStarted(ruIdent);
                        YellowBlinkLedOn();
                        break;
                    }
                // UpgradeReady4Reboot and UpgradeFailed are only traced.
                case RuStatusEvent.UpgradeReady4Reboot:
                    {
                        Dus.Trace1("UpgradeReady4Reboot event RU: " + ruIdent);
                        break;
                    }
                case RuStatusEvent.UpgradeFailed:
                    {
                        Dus.Trace1("UpgradeFailed event RU: " + ruIdent);
                        break;
                    }
                case RuStatusEvent.LogText:
                    {
                        String ruStatusFileNameFull = MLocalFeedbackDir + MRuStatusDir + "\\" + fileName;
                        // Created can fire while the writer is still writing, so there is a short
                        // pause before reading; a read that still fails is traced, not rethrown.
                        Thread.Sleep(50);
                        try
                        {
                            String ruLogTxt = File.ReadAllText(ruStatusFileNameFull);
                            Dus.Trace1("LogEvt RU: " + ruIdent + " " + ruLogTxt);
                        }
                        catch (Exception e)
                        {
                            Dus.Trace1("ReadAllText threw an exception: " + e);
                        }
                        break;
                    }

                default:
                    {
                        Dus.Trace1("Unknown ru status feedback event: " + ruEvent);
                        break;
                    }
            }
        }

        private void RuStatusOnDelete(string dirName, string fileName)
        {
            Dus.Trace1("RuStatusOnDelete: " + dirName + "    " + fileName);
        }

        /// <summary>
        /// Deletes every file whose name holds fileIdent between "_#_" and "_@_". Other files are
        /// logged and left.
        /// </summary>
        private void ClearFilesInDir(String dirName, String fileIdent)
        {
            DirectoryInfo di = new DirectoryInfo(dirName);
            foreach (FileInfo fi in di.GetFiles())
            {
                // Matching on the whole _#_ident_@_ fragment keeps ident unit1 from removing the
                // files of unit10.
                if (fi.Name.Contains(MRuIdentPrefix + fileIdent + MEventNamePrefix))
                {
                    Dus.Trace1("ClearFilesInDir delete: " + fi.FullName);
                    FileDeleteWithRetry(fi.FullName);
                }
                else Dus.Trace1("ClearFilesInDir saw: " + fi.FullName);
            }
        }

        private String Event2FileName(RuStatusEvent ruEvent)
        {
            // Unknown is returned only for values outside the enum, after Dus.Fatal has been
            // called.
            String fileStr = "Unknown";
            switch (ruEvent)
            {
                case RuStatusEvent.VRupgrade:
                    {
                        fileStr = "VRupgrade.trc";
                        break;
                    }
                case RuStatusEvent.LPupgrade:
                    {
                        fileStr = "LPupgrade.trc";
                        break;
                    }
                case RuStatusEvent.LPdowngrade:
                    {
                        fileStr = "LPdowngrade.trc";
                        break;
                    }
                case RuStatusEvent.UpgradeReady4Reboot:
                    {
                        fileStr = "UpgradeReady4Reboot.trc";
                        break;
                    }
                case RuStatusEvent.UpgradeFailed:
                    {
                        fileStr = "UpgradeFailed.trc";
                        break;
                    }
                case RuStatusEvent.LogText:
                    {
                        fileStr = "RuLogging.trc";
                        break;
                    }
                default:
                    {
                        Dus.Fatal("Unknown ru status feedback event: " + ruEvent);
                        break;
                    }
            }
            return fileStr;
        }

        private RuStatusEvent FileName2Event(String fileName)
        {
            // An unrecognised suffix is traced and falls back to LogText, so the caller then tries
            // to read that file as log text.
            RuStatusEvent evEnum = RuStatusEvent.LogText;
            switch (fileName)
            {
                case "VRupgrade.trc":
                    {
                        evEnum = RuStatusEvent.VRupgrade;
                        break;
                    }
                case "LPupgrade.trc":
                    {
                        evEnum = RuStatusEvent.LPupgrade;
                        break;
                    }
                case "LPdowngrade.trc":
                    {
                        evEnum = RuStatusEvent.LPdowngrade;
                        break;
                    }
                case "UpgradeReady4Reboot.trc":
                    {
                        evEnum = RuStatusEvent.UpgradeReady4Reboot;
                        break;
                    }
                case "UpgradeFailed.trc":
                    {
                        evEnum = RuStatusEvent.UpgradeFailed;
                        break;
                    }
                case "RuLogging.trc":
                    {
                        evEnum = RuStatusEvent.LogText;
                        break;
                    }
                default:
                    {
                        Dus.Trace1("Unknown ru status feedback filename: " + fileName);
                        break;
                    }
            }
            return evEnum;
        }

        private RuStatusEvent FindEvent(String pathName)
        {
            RuStatusEvent ruEvent = RuStatusEvent.UpgradeFailed;
            int ix = pathName.IndexOf(MEventNamePrefix);
            if (ix != -1)
            {
                String evString = pathName.Substring(ix + MEventNamePrefix.Length);
                ruEvent = FileName2Event(evString);
            }
            else
            {
                Dus.Fatal("Event prefix not found filename: " + pathName);
            }
            return ruEvent;
        }

        private String FindRuIdent(String pathName)
        {
            // Stays empty when either marker is missing.
            String ruIdent = "";
            int ixEvt = pathName.IndexOf(MEventNamePrefix);
            int ixIdent = pathName.IndexOf(MRuIdentPrefix);
            if (ixIdent != -1 && ixEvt != -1)
            {
                int len = ixEvt - ixIdent - MRuIdentPrefix.Length;
                ruIdent = pathName.Substring(ixIdent + MRuIdentPrefix.Length, len);
            }
            else
            {
                Dus.Fatal("Ru Ident not found filename: " + pathName);
            }
            return ruIdent;
        }

        private void YellowBlinkLedOn()
        {
            // The LED is driven through a HidConsole device only when IsCep is false, and the
            // device is opened and closed on each call.
            if (!PRISMAsyncEnvironment.IsCep)
            {
                HidConsole cep = new HidConsole();
                cep.CmdYellowBlinkLedOn();
                cep.CloseDevice();
            }
        }

        static private void FileDeleteWithRetry(String fullFileName)
        {
            // Allows up to 15 attempts 50 ms apart. A success, or a file that is already gone,
            // sets retry to 0 and ends the loop. After the last failed attempt the method simply
            // returns, so callers never see an exception.
            int retry = 15; // sleep some time in between
            while (retry-- > 0)
            {
                try
                {
                    if (File.Exists(fullFileName))
                    {
                        File.Delete(fullFileName);
                        Dus.Trace1(fullFileName + " deleted");
                    }
                    else
                    {
                        Dus.Trace1(fullFileName + " does not exists");
                    }
                    retry = 0;
                }
                catch(Exception e)
                {
                    Dus.Trace1("FileDeleteWithRetry threw an exception: " + e);
                    // retry has already been decremented, so the first failure reports 14.
                    Dus.Trace1("Retries left: " + retry);
                    Thread.Sleep(50);
                }
            }
        }
        #endregion
    }
}
