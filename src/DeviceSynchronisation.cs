/*
 * Polls until the master host answers a ping, until the master's upgrade share U opens as a
 * directory, or until a given file appears, and reports the outcome as a bool. Each public wait
 * method repeats a private probe that turns any error into false and sleeps between attempts. It
 * logs a miss on the first failure and again whenever a countdown worth ten seconds of intervals
 * runs out. The master address is read once into a static field, so every call probes the same
 * host for the life of the process.
 */
namespace Ixvera.Stushd.InstallService
{
    using System;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Threading;

    public class DeviceSynchronisation
    {
        /// <summary>
        /// Read once when the type initializes, so a later change to the setting behind this
        /// address is not seen by this class.
        /// </summary>
        private static readonly string MMasterIpAddress = PRISMAsyncEnvironment.MasterIpAddress;
        private const string MUpgradeUser = "UPG_USER";
        /// <summary>
        /// Each failed probe counts this down by intervalTime. With the default 1000 ms interval, a
        /// miss is logged on attempts 1, 12, 23 and so on.
        /// </summary>
        private const int MLogPingFailureTime = 10000;
        private const int MLogShareFailureTime = 10000;

        /// <summary>
        /// Returns false both on timeout and when the wait throws. A timeoutTime of 0 waits until
        /// the master answers.
        /// </summary>
        public bool Wait4Ping2Master(int timeoutTime, int intervalTime = 1000)
        {
            bool reachable = false;

            try
            {
                reachable = Wait4Ping2Host(MMasterIpAddress, timeoutTime, intervalTime);
            }
            catch (Exception ex)
            {
                Ixvera.Proglibs.Dus.Dus.Trace1("Wait4Ping2Master throw an exception: " + ex);
            }

            return reachable;
        }

        /// <summary>
        /// There is no timeout here. The method returns true only once the share exists, and false
        /// only if an exception escapes, for instance while creating the Impersonator.
        /// </summary>
        public bool Wait4UpgradeShare()
        {
            bool result = false;
            const int intervalTime = 1000;

            Ixvera.Proglibs.Dus.Dus.Trace2($"Wait4UpgradeShare: \\\\{MMasterIpAddress}\\U");
            try
            {
                // The share probes run inside this using block, so they happen while the
                // Impersonator for the upgrade user is alive, and it is disposed whether the loop
                // ends or throws.
                using (Impersonator impersonator = new Impersonator(MUpgradeUser))
                {
                    int logfailureTimeOut = 0;
                    // The assignment inside the condition keeps the last probe result, which is
                    // what the method returns.
                    while (!(result = IsSystemSharePresent(MMasterIpAddress, "U")))
                    {
                        logfailureTimeOut -= intervalTime;
                        if (logfailureTimeOut < 0)
                        {
                            Ixvera.Proglibs.Dus.Dus.Trace2($"\\\\{MMasterIpAddress}\\U not present");
                            logfailureTimeOut = MLogShareFailureTime;
                        }
                        System.Threading.Thread.Sleep(intervalTime);
                    }
                    Ixvera.Proglibs.Dus.Dus.Trace2($"Wait4UpgradeShare: \\\\{MMasterIpAddress}\\U accessable on master");
                }
            }
            catch (Exception ex)
            {
                Ixvera.Proglibs.Dus.Dus.Trace1("Wait4UpgradeShare throw an exception: " + ex);
            }

            return result;
        }

        /// <summary>
        /// The file is checked first, and after each miss the elapsed wall-clock time is compared
        /// with timeoutTime. For example, a timeout of 3000 with a 1000 interval checks near 0,
        /// 1000, 2000 and 3000 ms, and the first miss after more than 3000 ms ends the wait with
        /// false. A timeout of 0 never ends the wait, and a negative one stops after the first
        /// miss.
        /// </summary>
        public bool WaitForFileExist(string fileName, int timeoutTime, int intervalTime = 1000)
        {
            Ixvera.Proglibs.Dus.Dus.Trace2("WaitForFileExist: " + fileName + " timeout: " + timeoutTime);

            bool result = false;
            DateTime getTimeFirstTime = DateTime.Now;
            double useTimeoutTime = timeoutTime;
            int logfailureTimeOut = 0;

            try
            {
                while (!(result = File.Exists(fileName)))
                {
                    logfailureTimeOut -= intervalTime;
                    if (logfailureTimeOut < 0)
                    {
                        Ixvera.Proglibs.Dus.Dus.Trace2(fileName + " not exists");
                        // Uses the share constant, so file misses are logged on the same cadence
                        // as share misses.
                        logfailureTimeOut = MLogShareFailureTime;
                    }

                    System.TimeSpan diff = DateTime.Now - getTimeFirstTime;
                    Ixvera.Proglibs.Dus.Dus.Trace3("runningTime: " + diff.TotalMilliseconds + " useTimeoutTime: " + useTimeoutTime);
                    if (diff.TotalMilliseconds > useTimeoutTime && timeoutTime != 0)
                        break;

                    Thread.Sleep(intervalTime);
                }
            }
            catch (Exception ex)
            {
                Ixvera.Proglibs.Dus.Dus.Trace1("WaitForFileExist throw an exception: " + ex);
            }

            if (result)
                Ixvera.Proglibs.Dus.Dus.Trace2("WaitForFileExist succeeds: ");
            else
                Ixvera.Proglibs.Dus.Dus.Trace2("WaitForFileExist timeout: ");

            return result;
        }

        /// <summary>
        /// Same loop shape as WaitForFileExist but with no try block, so an exception here reaches
        /// the catch in Wait4Ping2Master. Ping2Host handles its own exceptions.
        /// </summary>
        private bool Wait4Ping2Host(string hostName, int timeoutTime, int intervalTime = 1000)
        {
            bool result = false;
            Ixvera.Proglibs.Dus.Dus.Trace2("Wait4Ping2Host: " + hostName + " timeout: " + timeoutTime);

            DateTime getTimeFirstTime = DateTime.Now;
            double useTimeoutTime = timeoutTime;
            int logfailureTimeOut = 0;
            while (!(result = Ping2Host(hostName)))
            {
                logfailureTimeOut -= intervalTime;
                if (logfailureTimeOut < 0)
                {
                    Ixvera.Proglibs.Dus.Dus.Trace2("Ping2Host: " + hostName + " fails: ");
                    logfailureTimeOut = MLogPingFailureTime;
                }
                System.TimeSpan diff = DateTime.Now - getTimeFirstTime;
                Ixvera.Proglibs.Dus.Dus.Trace3("runningTime: " + diff.TotalMilliseconds + " useTimeoutTime: " + useTimeoutTime);
                if (diff.TotalMilliseconds > useTimeoutTime && timeoutTime != 0)
                    break;
                System.Threading.Thread.Sleep(intervalTime);
            }

            if (result)
                Ixvera.Proglibs.Dus.Dus.Trace2("Wait4Ping2Host succeeds: ");
            else
                Ixvera.Proglibs.Dus.Dus.Trace2("Wait4Ping2Host timeout: ");

            return result;
        }

        /// <summary>
        /// Any exception from Send is swallowed and reported as false, and any reply status other
        /// than Success is also false.
        /// </summary>
        private bool Ping2Host(string hostName)
        {
            bool result = false;

            Ping pingSender = new Ping();
            try
            {
                PingReply reply = pingSender.Send(hostName);
                if (reply.Status == IPStatus.Success)
                    result = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Disposed in finally so the Ping is released even when Send throws.
                pingSender.Dispose();
            }

            return result;
        }

        private bool IsSystemSharePresent(string hostName, string systemShareName)
        {
            bool result = false;
            // For host h and share U this builds \\h\U. The only presence test is whether that
            // path opens as a directory, and any exception counts as absent.
            string fullShareName = @"\\" + hostName + @"\" + systemShareName;

            try
            {
                if (Directory.Exists(fullShareName))
                    result = true;
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
