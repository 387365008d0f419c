/*
 * Keeps a RIP unit's installed software and patch directories in step with the master, whose data
 * partition is read over a share built from its IP address. HdlRipUnitUpgrade first compares the
 * version strings reported by ReadProducts for the local U:\ partition and for the master. If they
 * differ, DoVorRUpgrade copies everything into a local temp directory, checks the signatures,
 * installs the boot files and replaces the U:\ data. If they match, the patch-file name lists are
 * compared and the code either copies the new patches or resynchronises the patch directories.
 * Progress is reported through one shared RuStatus instance, and the boolean that each step
 * returns gates the next one.
 */
using System;
using System.Collections;
using System.IO;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Hansi;

namespace Ixvera.Stushd.InstallService
{
    /// <summary>
    ///   Implementation of RU Upgrade
    /// </summary>
    public class RuUpgrade
    {

        /// <summary>
        /// UNC root of the master's U share, built once at type initialization from
        /// PRISMAsyncEnvironment.MasterIpAddress; it ends with a backslash, so subdirectory names
        /// are appended directly.
        /// </summary>
        private static readonly string MMasterHansiPlastDrive = @"\\" + PRISMAsyncEnvironment.MasterIpAddress + @"\U\";
        /// <summary>
        /// Account name passed to every Impersonator scope that wraps reads from or copies off the
        /// master share.
        /// </summary>
        private const string MUpgradeUser = "UPG_USER";
        /// <summary>
        /// Local data partition root; like the other directory constants it ends with a backslash,
        /// so callers concatenate "current", "upgrade" and so on without a separator.
        /// </summary>
        private const string MDataPartitionDriveLetter = @"U:\";

        /// <summary>
        /// Older staging location on U:\; the constructor only empties it and never writes to it
        /// again.
        /// </summary>
        private const string MMasterInstallDirOld = @"U:\masterInstall\";

        /// <summary>
        /// Local staging area: files from the master land here first and are validated before
        /// anything on U:\ is replaced.
        /// </summary>
        private const string MMasterInstallDir = @"D:\temp\masterInstall\";

        private const string MUkcinstallFileName = "ukcinstall";
        /// <summary>
        /// Destination folder for individual new patch files moved at the end of DoLorPUpgrade.
        /// </summary>
        private const string MIxveraInstallDir = @"C:\ixvera\repro\installservice\upgrade\";
        /// <summary>
        /// Created lazily by GetRuStatusFeedbackInstance, so every feedback event written during
        /// one upgrade run goes through the same RuStatus object.
        /// </summary>
        private RuStatus _mWriteRuStatus;
        private readonly IClientSession _mClient;

        /// <summary>
        /// Sets up the staging area before any upgrade call. The old U:\ location has its contents
        /// emptied but the directory itself is kept, and the D:\ staging directory is created only
        /// when it does not already exist.
        /// </summary>
        public RuUpgrade(IClientSession client)
        {
            _mClient = client;
            if (Directory.Exists(MMasterInstallDirOld)) Clean(MMasterInstallDirOld);
            if (!Directory.Exists(MMasterInstallDir))

            {
                Dus.Trace1("CreateDirectory: D:\\temp\\masterInstall\\");
                Directory.CreateDirectory(MMasterInstallDir);
            }
        }

        /// <summary>
        /// Recursively deletes every file and subdirectory under dirName while keeping dirName
        /// itself. Any exception ends the whole pass, which is logged, so earlier deletions stay
        /// done and the rest is left in place.
        /// </summary>
        private void Clean(String dirName)
        {
            Dus.Trace1("Emptying: " + dirName);
            try
            {
                // Files go first so that each subdirectory, emptied by the recursive call, can
                // then be removed with the non-recursive Directory.Delete.
                foreach (string filename in Directory.EnumerateFiles(dirName)) {
                    File.Delete(filename);
                }
                
                foreach (string subDirName in Directory.EnumerateDirectories(dirName))
                    if (!(subDirName.Equals(".") || subDirName.Equals("..")))
                    {
                        Clean(subDirName);
                        Dus.Trace1("Deleting folder: " + subDirName);
                        Directory.Delete(subDirName);
                    }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so the constructor carries on and creates the new
                // staging directory even when emptying failed.
                Dus.Trace1("Clean: " + dirName + " not completed, exception: " + e.ToString());
            }
        }

        

        /// <summary>
        /// Reads the product information on the local U:\ partition; both flags come from the same
        /// ReadProducts instance.
        /// </summary>
        public static void IsMasterOrRipUnit(out bool isMaster, out bool isRipUnit)
        {
            ReadProducts rpU = new ReadProducts(MDataPartitionDriveLetter);
            isMaster = rpU.IsMasterProduct();
            isRipUnit = rpU.IsRipUnitProduct();
        }

        /// <summary>
        /// Convenience wrapper that discards the master flag.
        /// </summary>
        public static bool IsRipUnit()
        {
            bool isMaster;
            bool isRipUnit;
            IsMasterOrRipUnit(out isMaster, out isRipUnit);
            return isRipUnit;
        }

        /// <summary>
        /// The three static wrappers forward straight to RuStatus and keep no state in this class.
        /// </summary>
        public static void InitRuStatusDir()
        {
            RuStatus.InitRuStatusDir();
        }

        public static void MasterSyncRemove()
        {
            RuStatus.MasterSyncRemove();
        }

        public static void MasterSyncCreate()
        {
            RuStatus.MasterSyncCreate();
        }

        /// <summary>
        /// Uses a fresh RuStatus rather than the shared feedback instance, so nothing from this
        /// call is held in _mWriteRuStatus.
        /// </summary>
        public void HandleRuStatus(int timeoutTime)
        {
            RuStatus rs = new RuStatus(_mClient);
            rs.HandleRuStatus(timeoutTime);
        }

        
        
        /// <summary>
        /// Entry point for a RIP unit check. When HdlRipUnitUpgrade asks for a reboot, a Dus.Fatal
        /// with the installation category is raised before true is returned.
        /// </summary>
        public bool DoRipUnitUpgrade(string ruIdent)
        {
            bool rebootNeeded = HdlRipUnitUpgrade(ruIdent);
            if (rebootNeeded)
            {
                Dus.Trace1("rebootNeeded");
                //rebootneeded, generate prisma fatal
                Dus.Fatal("rebootNeeded to boot ru", Dus.SDSCat.Ixvera_Stushd_Installation_ESDFatal);
                return rebootNeeded;
            }
            Dus.Trace1("no rebootNeeded");
            return rebootNeeded;
        }


        /// <summary>
        /// Lazy accessor; the first call creates the RuStatus with the session passed to the
        /// constructor, and later calls return that same object.
        /// </summary>
        private RuStatus GetRuStatusFeedbackInstance()
        {
            if (_mWriteRuStatus == null)
                _mWriteRuStatus = new RuStatus(_mClient);
            return _mWriteRuStatus;
        }

        /// <summary>
        ///    Sync allways with master
        ///    
        ///    take software version without cep.
        ///         ripunit not same as master: vchange or rchange request, do it!
        ///         ru same as master compare patches without cep:
        ///             > same numcopfpatches: nothing to do
        ///             > new is superset: copy required patches
        ///             > new is subset: delete required patches
        /// </summary>
        private bool HdlRipUnitUpgrade(string ruIdent)
        {
            Dus.Trace1("HdlRipUnitUpgrade: " + ruIdent);
            bool rebootNeeded = false;
            
            // Reads the local partition; on a device that is not a RIP unit product nothing else
            // runs and false is returned.
            ReadProducts rpU = new ReadProducts(MDataPartitionDriveLetter);

            if (rpU.IsRipUnitProduct())
            {
                Dus.Trace1("This device is a RipUnit");

                // InitRuStatus must succeed for ruIdent before any comparison; if it fails the
                // method returns false without touching any files.
                if (GetRuStatusFeedbackInstance().InitRuStatus(ruIdent))
                {
                    string ruVersion = rpU.GetPrismaSyncVersionOfFirstEntry();
                    // GetMasterVersion returns an empty string when the master share cannot be
                    // read, which the next check turns into "no action, no reboot".
                    string mVersion = GetMasterVersion();

                    // Versions are compared as plain strings, so any difference at all, including
                    // a lower master version, takes the full V-or-R path.
                    if (!string.IsNullOrEmpty(mVersion))
                    {
                        //check ru vs master
                        if (mVersion != ruVersion)
                        {
                            // Log item such as "UpgradeRu_A_To_B" for local version A and master
                            // version B, written before the VRupgrade event.
                            string item = "UpgradeRu_" + ruVersion + "_To_" + mVersion;
                            GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LogText, item);
                            GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.VRupgrade, "");

                            Dus.Trace1("RipUnit VorR upgrade required");
                            // Both outcomes of DoVorRUpgrade set rebootNeeded, so a differing
                            // version always ends in the fatal raised by DoRipUnitUpgrade.
                            if (DoVorRUpgrade())
                            {
                                //handle reboot
                                rebootNeeded = true;
                            }
                            else
                            {
                                //handle error
                                Dus.Trace1("Error detected try again");
                                rebootNeeded = true;

                            }
                            
                        }
                        else
                        {
                            Dus.Trace1("RipUnit VorR is uptodate check patches");

                            // Filled by ComparePatchesWithMaster with the names present on the
                            // master but not locally; only the compareRes == 1 branch uses it.
                            ArrayList newOnMaster = new ArrayList();
                            int compareRes = ComparePatchesWithMaster(newOnMaster);
                            // compareRes is 0 for the same set of names, 1 when the master holds
                            // more names and includes every local one, and -1 or -2 for every
                            // other case, which falls into the final else.
                            if (compareRes == 0)
                            {
                                Dus.Trace1("Patches on ripunit in sync with master, No Action required:");
                                GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LogText, "PatchesInSyncWithMaster");
                            }
                            else if (compareRes == 1)
                            {
                                Dus.Trace1("Upgrade ripunit with patches on master");

                                GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LogText, "PatchesUpgradeRequired");
                                GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LPupgrade, "");
                                // Only a successful patch copy asks for a reboot; a failure here
                                // returns false.
                                if (DoLorPUpgrade(newOnMaster))
                                {
                                    rebootNeeded = true;
                                }
                            }
                            else 
                            {
                                // Reached for -1 (the RIP unit has extra names) and for -2 (the
                                // sets differ with no containment); both are handled by replacing
                                // the local patch directories with the master's.
                                Dus.Trace1("Reinstall ripunit with version retrieved from master: " + compareRes);
                                GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LogText, "PatchesMismatch_reinstall");
                                GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LPdowngrade, "");

                                if (DoLorPSynchronisation())
                                {
                                    rebootNeeded = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // An empty master version means no master data could be read; rebootNeeded
                        // stays false.
                        Dus.Trace1("Installation ERROR can't find master");
                        //no versioninfo on master!! no rebootneeded
                    }
                }
                else
                {
                    Dus.Trace1("RU is unable to synchronize with master so stop checking if software reinstallation is needed");
                }

            }
            // The value returned here is what DoRipUnitUpgrade uses to decide whether to raise its
            // fatal.
            return rebootNeeded;
        }

        
        /// <summary>
        /// Reads the version of the first product entry on the master share while the Impersonator
        /// scope is open.
        /// </summary>
        private string GetMasterVersion()
        {
            Dus.Trace1("GetMasterVersion ");
            // Starts empty so that any exception, including one raised while opening the
            // Impersonator, yields "" to the caller.
            string mVersion = "";

            try
            {
                using (Impersonator impersonator = new Impersonator(MUpgradeUser))
                {
                    ReadProducts rpM = new ReadProducts(MMasterHansiPlastDrive);
                    mVersion = rpM.GetPrismaSyncVersionOfFirstEntry();
                    Dus.Trace1("GetMasterVersion " + mVersion);
                }
            }
            catch (Exception exp)
            {
                Dus.Trace1("GetMasterVersion throw an exception: " + exp);
            }
            return mVersion;
        }

        /// <summary>
        /// Full reinstall from the master. Each stage runs only while changeNeeded is still true:
        /// copy to staging, validate signatures, deploy the boot files, clear the U:\ patch
        /// directories, install the data, then force the boot. Returns true only when every stage
        /// succeeded.
        /// </summary>
        private bool DoVorRUpgrade()
        {
            Dus.Trace1("DoVorRUpgrade ");
            bool changeNeeded = false;

            try
            {
                // Only the reads from the master share run inside the Impersonator scope;
                // validation and all local writes happen after it is disposed.
                using (Impersonator impersonator = new Impersonator(MUpgradeUser))
                {
                    // CopyInstallationFiles wipes the staging directory first and wipes it again
                    // on failure, so a false result leaves no partial copy behind.
                    changeNeeded = CopyInstallationFiles(MMasterHansiPlastDrive, MMasterInstallDir);
                }

                if (changeNeeded)
                {
                    GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LogText, "ValidateInstallationFiles");
                    Dus.Trace1("ValidateInstallationFileDirs");
                    // Checks the executables in each immediate subdirectory of the staging area
                    // before anything from it is installed.
                    changeNeeded = ValidateFilesInSubDirs(MMasterInstallDir);
                }

                if (changeNeeded)
                {
                    GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LogText, "InstallHansiplastBoot");
                    Dus.Trace1("InstallHansiplastBoot");

                    //now boot from temp location
                    HansiPlastBoot hb = new HansiPlastBoot();
                    // Boot files come from the staging copy; Windows paths are case-insensitive,
                    // so "miniWEI" names the "miniwei" directory that was copied.
                    if (hb.InstallHansiplastBoot(MMasterInstallDir + "miniWEI", MMasterInstallDir + "packs"))
                        Dus.Trace1("hansiplast boot correctly done");
                    else
                    {
                        Dus.Trace1("hansiplast boot deployment failed");
                        changeNeeded = false;
                    }
                }

                // U:\ is only cleared after the boot deployment succeeded, so any earlier failure
                // leaves the installed data untouched; a failure from here on leaves those
                // directories emptied or partly filled.
                if (changeNeeded)
                {
                    //remove not needed data from active RIP unit           reading from U
                    changeNeeded = ClearBstAndPatchesDirs(MDataPartitionDriveLetter);
                }

                if (changeNeeded)
                {
                    GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.LogText, "InstallRetrievedFiles");
                    changeNeeded = InstallHansiPlastDataFiles(MMasterInstallDir);
                }

                if (changeNeeded)
                {
                    GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.UpgradeReady4Reboot, "");
                    Dus.Trace1("Installation data correctly copied from master");
                    // Reached only after UpgradeReady4Reboot has been written.
                    DoForceHansiBoot();
                }
                else
                {
                    // Any failed stage ends here with UpgradeFailed, but the caller still reports
                    // that a reboot is needed.
                    GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.UpgradeFailed, "");
                    Dus.Trace1("Installation data NOT correctly copied from master");
                }
            }
            catch (Exception exp)
            {
                // Exceptions that escape the helpers, for example from the file rotation in
                // InstallHansiPlastDataFiles, also end as UpgradeFailed with a false result.
                Dus.Trace1("DoVorRUpgrade throw an exception: " + exp);
                changeNeeded = false;
                GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.UpgradeFailed, "");
            }
            return changeNeeded;
        }

        /// <summary>
        /// Adds patches that the master has and the RIP unit lacks. The three patch directories are
        /// copied master to staging, validated, then copied staging to U:\, and finally the files
        /// named in newOnMaster are moved from staging into MIxveraInstallDir.
        /// </summary>
        private bool DoLorPUpgrade(ArrayList newOnMaster)
        {
            Dus.Trace1("DoLorPUpgrade cnt: " + newOnMaster.Count);
            // Stays false on the first failed stage; that false is also the result when the copy
            // from the master fails.
            bool upgradeNeeded = false;

            try
            {
                using (Impersonator impersonator = new Impersonator(MUpgradeUser))
                {
                    // Each of current, currentbst and upgrade is deleted and recreated in staging,
                    // so files from an earlier run are not kept.
                    upgradeNeeded = CopyPatchesAndBstDir(MMasterHansiPlastDrive, MMasterInstallDir);
                }

                if (upgradeNeeded)
                {
                    Dus.Trace1("ValidatePatches");
                    upgradeNeeded = ValidatePatchesAndBst(MMasterInstallDir);
                }

                if (upgradeNeeded)
                {
                    // CopyDir replaces each U:\ directory wholesale, so after this step U:\ holds
                    // exactly the staging files in those three directories.
                    upgradeNeeded = CopyPatchesAndBstDir(MMasterInstallDir, MDataPartitionDriveLetter);
                }
                
                // newOnMaster holds bare file names; the directory a name came from was not kept,
                // so both staging locations are searched.
                if (upgradeNeeded)
                {
                    //now we are sure that all patches copies are correct 

                    foreach (string fileName in newOnMaster) 
                    {
                        Dus.Trace1("New Patch found on master: " + fileName);
                        bool fnd = true;
                        // The upgrade directory is tried first, so when a name exists in both
                        // places the upgrade copy is the one moved.
                        string fn = MMasterInstallDir + @"upgrade\" + fileName;
                        if (!File.Exists(fn))
                        {
                            fn = MMasterInstallDir + @"current\" + fileName;
                            if (!File.Exists(fn))
                            {
                                Dus.Trace1("file doesn't exixt " + fn);
                                fnd = false;
                            }
                        }
                        if (fnd)
                        {

                            // MIxveraInstallDir already ends with a backslash, so this path
                            // contains a doubled separator.
                            string newfn = MIxveraInstallDir + @"\" + fileName;
                            Dus.Trace1("Move file: " + fn + " to " + newfn);
                            // The destination is deleted first, so a file already present in the
                            // target folder is replaced.
                            if (File.Exists(newfn))
                            {
                                File.Delete( newfn );
                            }

                            // Moving takes the file out of staging, while U:\ keeps its own copy
                            // from the earlier CopyPatchesAndBstDir.
                            File.Move(fn, newfn);

                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // The exception is logged and the value of upgradeNeeded reached so far is
                // returned.
                Dus.Trace1("DoLorPUpgrade throw an exception: " + exp);
            }

            return upgradeNeeded;
        }

        /// <summary>
        /// Replaces the RIP unit's patch directories with the master's when the two name sets are
        /// not in a subset relation. The master is copied to staging and validated, U:\ is cleared
        /// and the staging copy is copied in, then the boot is forced.
        /// </summary>
        private bool DoLorPSynchronisation()
        {
            Dus.Trace1("DoLorPSynchronisation ");
            bool syncNeeded = false;

            try
            {
                using (Impersonator impersonator = new Impersonator(MUpgradeUser))
                {
                    // As in DoLorPUpgrade, only the master reads run inside the Impersonator
                    // scope.
                    syncNeeded = CopyPatchesAndBstDir(MMasterHansiPlastDrive, MMasterInstallDir);
                }

                if (syncNeeded)
                {
                    Dus.Trace1("ValidatePatches");
                    syncNeeded = ValidatePatchesAndBst(MMasterInstallDir);
                }

                if (syncNeeded)
                {
                    // The U:\ directories are emptied only after validation passed, so a bad or
                    // incomplete master copy never removes local patches.
                    syncNeeded = ClearBstAndPatchesDirs(MDataPartitionDriveLetter);
                }


                if (syncNeeded)
                {
                    // After this step U:\current, currentbst and upgrade hold exactly the
                    // top-level files that were on the master.
                    syncNeeded = CopyPatchesAndBstDir(MMasterInstallDir, MDataPartitionDriveLetter);
                }
                
                if (syncNeeded)
                {
                    GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.UpgradeReady4Reboot, "");
                    Dus.Trace1("Patches correctly synchronized with master");
                    // Forces the boot with the same reason code that DoVorRUpgrade uses.
                    DoForceHansiBoot();
                }
                else
                {
                    GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.UpgradeFailed, "");
                    Dus.Trace1("Patches NOT correctly synchronized with master");
                }
            }
            catch (Exception exp)
            {
                Dus.Trace1("DoLorPUpgrade throw an exception: " + exp);
                syncNeeded = false;
                GetRuStatusFeedbackInstance().WriteRuStatusFeedbackEvent(RuStatus.RuStatusEvent.UpgradeFailed, "");
            }
            return syncNeeded;
        }



        /// <summary>
        /// Enables the boot mode unless PRISMAsyncEnvironment.IsCep is set, then forces it with
        /// reason ESA_VorR and logs the resulting status.
        /// </summary>
        private void DoForceHansiBoot()
        {
            Dus.Trace1("ForceHansiBoot");
            HansiCfg hc = new HansiCfg();
            if (!PRISMAsyncEnvironment.IsCep)
            {
                Dus.Trace1("Hansiplast Enable");
                hc.Enable(true);
            }
            hc.ForceHansiPlast(HansiPlastReason.ESA_VorR);
            hc.LogHansiPlastStatus();
        }

        /// <summary>
        /// Gathers the file names in the master's current and upgrade directories into one list and
        /// the local ones into another, then returns the ComparePatches result and fills
        /// newOnMaster. Example: master {a, b, c} and local {a, b} give 1 and newOnMaster {c}.
        /// </summary>
        private int ComparePatchesWithMaster(ArrayList newOnMaster)
        {
            Dus.Trace1("ComparePatchesWithMaster");

            ArrayList masterPatches = new ArrayList();
            ArrayList ripUnitPatches = new ArrayList();

            // If the master share can't be read, masterPatches stays partly or fully empty. The
            // comparison then usually yields -1 or -2 and starts a resynchronisation rather than
            // an upgrade.
            try
            {
                using (Impersonator impersonator = new Impersonator(MUpgradeUser))
                {
                    GetPatches(MMasterHansiPlastDrive + @"current", ref masterPatches);
                    ShowArrayList(masterPatches, "masterPatches_current");
                    GetPatches(MMasterHansiPlastDrive + @"upgrade", ref masterPatches);
                    ShowArrayList(masterPatches, "masterPatches_all");

                }
            }
            catch (Exception exp)
            {
                Dus.Trace1("IsPatchPresentOnMaster throw an exception: " + exp);
            }

            // Local reads run outside any Impersonator scope; a missing local directory simply
            // adds no names.
            GetPatches(MDataPartitionDriveLetter + @"current", ref ripUnitPatches);
            ShowArrayList(ripUnitPatches, "ripUnitPatches_current");
            GetPatches(MDataPartitionDriveLetter + @"upgrade", ref ripUnitPatches);
            ShowArrayList(ripUnitPatches, "ripUnitPatches_upgrade");
            
            // Both lists are compared as flat name lists, so the same file name in current and
            // upgrade counts twice. Example: master current {a} and upgrade {a} against local {a}
            // gives counts 2 and 1 and result 1, while newOnMaster stays empty.
            int ret = ComparePatches(masterPatches, ripUnitPatches);
            //When ret = 1  needed as return param to start lorpu
            GetListOfNewPatches(masterPatches, ripUnitPatches, newOnMaster);

            return ret;
        }

        /// <summary>
        /// Appends the bare names of the top-level files in dirName to patchesFound without
        /// clearing it, so successive calls build one combined list.
        /// </summary>
        private bool GetPatches(string dirName, ref ArrayList patchesFound)
        {
            Dus.Trace1("GetPatches: "+dirName);
            bool ret = true;
            try
            {
                // GetFiles throws when the directory does not exist; that case is logged and
                // returns false, and names already appended stay in the list.
                foreach (string file in System.IO.Directory.GetFiles(dirName))
                {
                    string fileName = Path.GetFileName(file);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        patchesFound.Add(fileName);
                    }
                }
            }
            catch (Exception exp)
            {
                Dus.Trace1("GetPatches " + dirName +" throw an exception: " + exp);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Chooses the result from the counts first and then checks containment. Equal counts with
        /// every B name in A give 0; a larger A holding every B name gives 1; a larger B holding
        /// every A name gives -1; every other case stays at -2.
        /// </summary>
        private int ComparePatches(ArrayList arrA, ArrayList arrB)
        {
            // Default for "no containment"; for example A {a, b} and B {a, c} have equal counts,
            // but c is missing from A, so -2 is returned.
            int ret = -2;

            Dus.Trace1("ComparePatches: " + arrA.Count + " " + arrB.Count);
            
            // With equal counts and containment, and no name repeated, both lists hold the same
            // names.
            if (arrA.Count == arrB.Count)
            {
                if (IsSupersetOf(arrA, arrB))
                {
                    ret = 0;
                }
            }
            else if (arrA.Count > arrB.Count)
            {
                if (IsSupersetOf(arrA, arrB))
                {
                    ret = 1;
                }
            }
            else
            {
                // Arguments are swapped here so the check is "every A name is in B".
                if (IsSupersetOf(arrB, arrA))
                {
                    ret = -1;
                }
            }

            return ret;
        }

        /// <summary>
        /// Appends to newOnMaster each entry of arrM that has no equal in arrRu, keeping arrM's
        /// order; names repeated in arrM are appended as often as they occur.
        /// </summary>
        private void GetListOfNewPatches(ArrayList arrM, ArrayList arrRu, ArrayList newOnMaster)
        {
            foreach (var item in arrM)
            {
                if (!arrRu.Contains(item))
                {
                    newOnMaster.Add(item);
                }
            }
        }

        /// <summary>
        /// Checks that every item of arrB appears in arrA. Unlike HashSet, ArrayList.Contains is a
        /// linear scan, so the check is quadratic in the list sizes.
        /// </summary>
        private bool IsSupersetOf(ArrayList arrA, ArrayList arrB)
        {
            //returns true when all items in B are in A
            bool ret = true;
            
            // An empty arrB gives true; the loop keeps running after the first miss, but the
            // result stays false.
            foreach (var item in arrB)
            {
                if (!arrA.Contains(item))
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes a header line and then one trace line per entry, for diagnostics only.
        /// </summary>
        private void ShowArrayList(ArrayList fileList, string comment)
        {
            Dus.Trace1("fileList: " + comment);

            foreach (string fileName in fileList) 
            {
                Dus.Trace1("fileName: " + fileName); 
            }
        }

        /// <summary>
        /// Copies current, then currentbst, then upgrade from srcDir to destDir and stops at the
        /// first failure. Directories already replaced before the failing one stay replaced, and
        /// both arguments must end with a separator.
        /// </summary>
        private bool CopyPatchesAndBstDir(string srcDir, string destDir)
        {

            Dus.Trace1("CopyPatchesAndBstDir from: " + srcDir + " to: " + destDir);
            string curDir = @"current";
            // CopyDir deletes the destination before copying, so the result mirrors the source's
            // top-level files and not a merge with what was there.
            bool ret = CopyDir(srcDir + curDir, destDir + curDir);
            if (ret)
            {
                curDir = @"currentbst";
                ret = CopyDir(srcDir + curDir, destDir + curDir);
            }
            if (ret)
            {
                curDir = @"upgrade";
                ret = CopyDir(srcDir + curDir, destDir + curDir);
            }

            return ret;
        }

        /// <summary>
        /// Builds a complete staging copy in destDir: the ukcinstall file, the three patch
        /// directories, then miniwei, wei and packs with a file-count check on each. Any failure
        /// clears destDir and returns false.
        /// </summary>
        private bool CopyInstallationFiles(string srcDir, string destDir)
        {
            Dus.Trace1("CopyInstallationFiles");

            // Starts from an empty destination, so nothing from an earlier staging run is mixed
            // in.
            bool ret = ClearDir(destDir);
            //copy base installation files  
            if (ret)
            {
                // destDir already ends with a backslash and CopyFile adds another, which Windows
                // path handling accepts.
                ret = CopyFile(srcDir + MUkcinstallFileName, destDir, MUkcinstallFileName);
            }

            if (ret)
            {
                ret = CopyPatchesAndBstDir(srcDir, destDir);
            }

            string curDir = @"miniwei";
            int fileCountOrg, fileCountCopied;

            if (ret)
            {
                // The count is taken before copying. GetNumOfFiles returns 0 for a missing or
                // unreadable directory, and the zero test below treats that as a failure.
                fileCountOrg = GetNumOfFiles(srcDir + curDir);
                ret = CopyDir(srcDir + curDir, destDir + curDir);
                if (ret)
                {
                    fileCountCopied = GetNumOfFiles(destDir + curDir);
                    Dus.Trace1("fileCountOrg " + fileCountOrg + " fileCountCopied " + fileCountCopied);

                    // Fails when the source had no top-level files or when the copy has a
                    // different count; for example 12 source files with 11 copied gives false.
                    if (fileCountOrg == 0 || fileCountOrg != fileCountCopied)
                    {
                        Dus.Trace1("Err " + fileCountCopied + "files copied. expected: " + fileCountOrg + " files");
                        ret = false;
                    }
                }
            }
            if (ret)
            {
                curDir = @"wei";
                fileCountOrg = GetNumOfFiles(srcDir + curDir);
                ret = CopyDir(srcDir + curDir, destDir + curDir);
                if (ret)
                {
                    fileCountCopied = GetNumOfFiles(destDir + curDir);
                    Dus.Trace1("fileCountOrg " + fileCountOrg + " fileCountCopied " + fileCountCopied);

                    if (fileCountOrg == 0 || fileCountOrg != fileCountCopied)
                    {
                        Dus.Trace1("Err " + fileCountCopied + "files copied. expected: " + fileCountOrg + " files");
                        ret = false;
                    }
                }
            }

            //copy hansiplast functions and data locally
            if (ret)
            {
                curDir = @"packs";
                fileCountOrg = GetNumOfFiles(srcDir + curDir);
                ret = CopyDir(srcDir + curDir, destDir + curDir);
                if (ret)
                {
                    fileCountCopied = GetNumOfFiles(destDir + curDir);
                    Dus.Trace1("fileCountOrg " + fileCountOrg + " fileCountCopied " + fileCountCopied);

                    if (fileCountOrg == 0 || fileCountOrg != fileCountCopied)
                    {
                        Dus.Trace1("Err " + fileCountCopied + "files copied. expected: " + fileCountOrg + " files");
                        ret = false;
                    }
                }
            }

            // On failure the staging directory is emptied again, but the directory itself remains.
            if (!ret)
            {
                ClearDir(destDir);
            }

            return ret;
        }


        private bool InstallHansiPlastDataFiles(string srcDir)
        {
            Dus.Trace1("InstallRetrievedFiles");

            //read hansiplast info and create ukcinstall file
            ReadProducts rpM = new ReadProducts(srcDir);
            // The new ukcinstall content is generated from the product information found in the
            // staging directory, and the "RU" argument is passed to ReadProducts.
            bool ret = rpM.CreateUkcInstallFile("RU", srcDir + "ukcinstallRU");

            string curDir = @"current";
            if (ret)
            {
                // CopyDir stops the chain at the first missing source directory; earlier
                // directories have already been replaced by then.
                ret = CopyDir(srcDir + curDir, MDataPartitionDriveLetter + curDir);
            }
            if (ret)
            {
                curDir = @"currentbst";
                ret = CopyDir(srcDir + curDir, MDataPartitionDriveLetter + curDir);
            }
            if (ret)
            {
                curDir = @"upgrade";
                ret = CopyDir(srcDir + curDir, MDataPartitionDriveLetter + curDir);
            }
            if (ret)
            {
                curDir = @"wei"; //mainWEI
                ret = CopyDir(srcDir + curDir, MDataPartitionDriveLetter + curDir);
            }
            if (ret)
            {
                curDir = @"packs";
                ret = CopyDir(srcDir + curDir, MDataPartitionDriveLetter + curDir);
            }

            if (ret)
            {
                File.Delete("U:\\" + MUkcinstallFileName + ".old");
                // Keeps the previous file as ukcinstall.old before the new one is copied in, so
                // only one earlier version is kept.
                File.Move("U:\\" + MUkcinstallFileName, "U:\\" + MUkcinstallFileName + ".old");
                File.Copy(srcDir + "ukcinstallRU", "U:\\" + MUkcinstallFileName);
            }



            return ret;
        }

        /// <summary>
        /// Validates the executables in the current, currentbst and upgrade directories of baseDir
        /// and returns false at the first directory that fails.
        /// </summary>
        private bool ValidatePatchesAndBst(string baseDir)
        {
            string[] dirNames = new string[3];
            dirNames[0] = baseDir + @"\current";
            dirNames[1] = baseDir + @"\currentbst";
            dirNames[2] = baseDir + @"\upgrade";

            foreach (string dirName in dirNames) 
            {
                
                // A missing directory makes ValidateFilesInDir throw inside its own try and return
                // false, so each of the three directories must exist.
                if (!ValidateFilesInDir(dirName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the top-level files of each immediate subdirectory of baseName. Files directly
        /// in baseName, such as ukcinstall, and deeper levels are not checked.
        /// </summary>
        private bool ValidateFilesInSubDirs(string baseName)
        {
            string[] subdirectoryEntries;
            try
            {
                Dus.Trace1("GetDirectories in: " + baseName);
                // An unreadable baseName counts as a validation failure; an empty one passes
                // because the loop never runs.
                subdirectoryEntries = System.IO.Directory.GetDirectories(baseName);
            }
            catch (Exception exp)
            {
                Dus.Trace1("ValidateInstallationFileDirs throw an exception: " + exp);
                return false;
            }

            // Stops at the first subdirectory that fails.
            foreach (string subdirectory in subdirectoryEntries)
            {
                if (!ValidateFilesInDir(subdirectory))
                {
                    return false;
                } 
            }
            return true;
        }

        /// <summary>
        /// Only files with an .exe extension, in any case, are checked with
        /// FileHelper.ValidCertificate; all other files are logged and skipped. One failing
        /// executable, or any exception, returns false.
        /// </summary>
        private bool ValidateFilesInDir(string dirName)
        {
            Dus.Trace1("ValidateFilesInDir src: " + dirName);
            try
            {
                DirectoryInfo dir = new DirectoryInfo(dirName);

                // Get all the files at the top level.
                foreach (FileInfo fi in dir.GetFiles())
                {
                    Dus.Trace1("validate: " + fi.FullName + " " + fi.Extension);

                    if (fi.Extension.ToLower() == ".exe")
                    {
                        // A valid executable moves on to the next file; the method returns true
                        // only after every top-level file has been seen.
                        if (FileHelper.ValidCertificate(fi.FullName))
                            continue;
                        Dus.Trace1("invalid Certificate : " + fi.FullName);
                        return false;
                    }
                    else
                    {
                        Dus.Trace1("Ignore : " + fi.FullName);
                    }
                }
                return true;
            }
            catch (Exception exp)
            {
                Dus.Trace1("ValidateFilesInDir throw an exception: " + exp);
                return false;
            }
        }


        /// <summary>
        /// Empties current, upgrade and currentbst under baseDir in that order and returns false at
        /// the first one that cannot be cleared, leaving later ones untouched.
        /// </summary>
        private bool ClearBstAndPatchesDirs(string baseDir)
        {
            Dus.Trace1("ClearBstAndPatchesDirs");
            if (!ClearDir(baseDir + "current"))
            {
                Dus.Trace1("Clearing dir current failed");
                return false;
            }
            if (!ClearDir(baseDir + "upgrade"))
            {
                Dus.Trace1("Clearing dir upgrade failed");
                return false;
            }
            if (!ClearDir(baseDir + "currentbst"))
            {
                Dus.Trace1("Clearing dir currentbst failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes dir with all its contents when it exists and recreates it empty. A directory
        /// that was not there is simply created, and the result is also true in that case.
        /// </summary>
        private bool ClearDir(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                Directory.CreateDirectory(dir);
                Dus.Trace1(dir + " dir cleared");
                return true;
            }
            catch (Exception exp)
            {
                Dus.Trace1("ClearDir throw an exception: " + exp);
                return false;
            }
        }

        /// <summary>
        /// Makes destDirName an exact copy of the top-level files of srcDirName; subdirectories of
        /// the source are not copied.
        /// </summary>
        private bool CopyDir(string srcDirName, string destDirName)
        {
            Dus.Trace1("srcdev: " + srcDirName + " destDev: " + destDirName);

            try
            {
                // The source is checked before the destination is touched, so a missing source
                // leaves the destination as it was.
                if (!Directory.Exists(srcDirName))
                {
                    Dus.Trace1("ERR SoureDir: " + srcDirName + "not present");
                    return false;
                }
                // The destination is removed recursively first, so files that exist only at the
                // destination disappear.
                if (Directory.Exists(destDirName))
                {
                    Directory.Delete(destDirName, true);
                    Dus.Trace1(destDirName + " cleared");
                }

                Directory.CreateDirectory(destDirName);
                Dus.Trace1(destDirName + " created");
                // CopyFiles overwrites files, and after a partial failure the destination keeps
                // the files already copied.
                if (!CopyFiles(srcDirName, destDirName))
                {
                    Dus.Trace1("ERR Something went wrong with copying the files.");
                    return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                Dus.Trace1("CopyDir throw an exception: " + exp);
                return false;
            }

        }

        /// <summary>
        /// Copies one file into destPath under destFileName, creating destPath when needed; a
        /// missing source returns false without creating anything.
        /// </summary>
        private bool CopyFile(string srcFileName, string destPath, string destFileName)
        {
            Dus.Trace1("CopyFile copy: " + srcFileName + " to: " + destPath + " " + destFileName);

            try
            {
                if (!File.Exists(srcFileName))
                {
                    Dus.Trace1("ERR " + srcFileName + " not found");
                    return false;
                }
                Dus.Trace1("test");
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                    Dus.Trace1(destPath + " created");
                }
                Dus.Trace1("copy");
                // destPath is joined with a backslash, so a destPath that already ends with one
                // gives a doubled separator.
                string destFile = destPath + "\\" + destFileName;

                Dus.Trace1("destFile: " + destFile);
                // Overwrite is enabled, so an existing destination file is replaced.
                File.Copy(srcFileName, destFile, true);

                return true;
            }
            catch (Exception exp)
            {
                Dus.Trace1("ERR CopyFile throw an exception: " + exp);
                return false;
            }
        }

        /// <summary>
        /// Copies every top-level file of sourcePath into destinationPath, overwriting existing
        /// files. A missing source directory returns false, and an exception stops the loop with
        /// the files copied so far kept.
        /// </summary>
        private bool CopyFiles(string sourcePath, string destinationPath)
        {
            bool ret = true;
            try
            {
                if (Directory.Exists(sourcePath))
                {
                    DirectoryInfo dir = new DirectoryInfo(sourcePath);

                    // Get all the files at the top level.
                    foreach (FileInfo fi in dir.GetFiles())
                    {
                        // A file listed by GetFiles but gone by now is logged and marks the result
                        // false, while the remaining files are still copied.
                        if (File.Exists(fi.FullName))
                        {
                            string newfn = destinationPath + "\\" + fi.Name;
                            Dus.Trace1("Copy file: " + fi.FullName + " to " + newfn);
                            File.Copy(fi.FullName, newfn, true);
                        }
                        else
                        {
                            Dus.Trace1("File not present: " + fi.Name);
                            ret = false;
                        }
                    }
                }
                else
                {
                    Dus.Trace1("Directory doesn't exist: " + sourcePath);
                    ret = false;
                }
            }
            catch (Exception exp)
            {
                Dus.Trace1("CopyFiles throw an exception: " + exp);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Directory.Move throws when the destination exists, so any existing destDir is deleted
        /// recursively first.
        /// </summary>
        private bool MoveDir(string srcDir, string destDir)
        {
            Dus.Trace1(srcDir + " moveto " + destDir );
            try
            {
                if (Directory.Exists(destDir))
                {
                    Directory.Delete(destDir, true);
                    Dus.Trace1(destDir + " cleared");
                }

                // On failure after the delete, the old destDir is already gone.
                Directory.Move(srcDir, destDir);
                return true;
            }
            catch (Exception exp)
            {
                Dus.Trace1("MoveDir throw an exception: " + exp);
                return false;
            }
        }

        /// <summary>
        /// Moves the top-level files of sourcePath into destinationPath. A missing source directory
        /// leaves ret at true.
        /// </summary>
        private bool MoveFilesInDir(string sourcePath, string destinationPath)
        {
            bool ret = true;
            try
            {
                if (Directory.Exists(sourcePath))
                {
                    DirectoryInfo dir = new DirectoryInfo(sourcePath);

                    // Get all the files at the top level.
                    foreach (FileInfo fi in dir.GetFiles())
                    {
                        if (File.Exists(fi.FullName))
                        {
                            string newfn = destinationPath + "\\" + fi.Name;
                            Dus.Trace1("Move file: " + fi.FullName + " to " + newfn);
                            // File.Move throws when the target exists, so an existing target file
                            // is deleted before the move.
                            if (File.Exists(newfn))
                            {
                                File.Delete(newfn);
                            }

                            File.Move(fi.FullName, newfn);
                        }
                        else
                        {
                            Dus.Trace1("file doesn't exixt " + fi.Name);
                            ret = false;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Dus.Trace1("MoveFilesInDir throw an exception: " + exp);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Counts only the top-level files of dirName. It returns 0 both for a missing directory
        /// and on any exception, so callers cannot tell these apart from an empty directory.
        /// </summary>
        private int GetNumOfFiles(string dirName)
        {
            int fileCNT = 0;
            try
            {

                if (Directory.Exists(dirName))
                {
                    DirectoryInfo dir = new DirectoryInfo(dirName);

                    // Get all the files at the top level.
                    fileCNT = dir.GetFiles().Length;

                }
            }
            catch (Exception exp)
            {
                Dus.Trace1("GetNumOfFiles throw an exception: " + exp);
            }
            return fileCNT;
        }

    }
}
