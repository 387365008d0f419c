/*
 * The install service's part, and no more, for trying the library on one machine:
 *   Example master        prepares the status folder, tells the units the master is ready and
 *                         prints each unit whose installation starts, until Enter.
 *   Example ru <ruIdent>  upgrades this RIP unit from the master.
 */
using System;

namespace Ixvera.Stushd.InstallService.Example
{
    class Program
    {
        private class PrintingClient : IClientSession
        {
            public void RuInstallationStarted(string ruIdent)
            {
                Console.WriteLine("RU installation started: " + ruIdent);
            }
        }

        static int Main(string[] args)
        {
            IClientSession client = new PrintingClient();
            if (args.Length == 1 && args[0] == "master")
            {
                RuUpgrade.InitRuStatusDir();
                RuUpgrade.MasterSyncCreate();
                new RuUpgrade(client).HandleRuStatus(0);
                Console.WriteLine("Master waiting for units; press Enter to stop.");
                Console.ReadLine();
                return 0;
            }
            if (args.Length == 2 && args[0] == "ru")
            {
                Console.WriteLine("IsRipUnit: " + RuUpgrade.IsRipUnit());
                Console.WriteLine("DoRipUnitUpgrade: " + new RuUpgrade(client).DoRipUnitUpgrade(args[1]));
                return 0;
            }
            Console.WriteLine("usage: Example master | Example ru <ruIdent>");
            return 1;
        }
    }
}
