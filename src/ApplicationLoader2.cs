/*
 * Starts a program without a shell and waits for it to end; only exit code 0 counts as success.
 */
using System;
using System.Diagnostics;

using Ixvera.Proglibs.Dus;

namespace Ixvera.Stushd.InstallService
{
    /// <summary>
    /// StartFile blocks the caller with no timeout until the child exits and traces the command
    /// line with its exit code. Any exception from starting or waiting, such as a missing file, is
    /// traced and turned into false instead of being thrown.
    /// </summary>
    public class ApplicationLoader2
    {
        public bool StartFile(string fileName, string arguments)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
                // With the shell off, fileName must be an executable that is run directly, not a
                // document opened through its file association.
                startInfo.UseShellExecute = false;
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    Dus.Trace1("StartFile: " + fileName + " " + arguments + " exit code: " + process.ExitCode);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Dus.Trace1("StartFile: " + fileName + " threw an exception: " + ex);
                return false;
            }
        }
    }
}
