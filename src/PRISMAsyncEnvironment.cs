using System;

namespace Ixvera.Stushd.InstallService
{
    public static class PRISMAsyncEnvironment
    {
        static string _oceroot = "";

        public static bool IsCep
        {
            get; private set;
        }

        public static bool IsFatCep
        {
            get; private set;
        }

        public static bool IsClosedSimulator
        {
            get; private set;
        }

        public static string IxveraRootDir
        {
            get
            {
                if (_oceroot == "")
                {
                    _oceroot = (System.Environment.GetEnvironmentVariable("OCEROOT"));
                    if (String.IsNullOrEmpty(_oceroot))
                    {
                        _oceroot = @"c:\ixvera\repro";
                    }
                }

                return _oceroot;
            }
        }

        // Static constructor is called at most one time, before any
        // instance constructor is invoked or member is accessed.
        static PRISMAsyncEnvironment()
        {
            IsCep = (System.Environment.GetEnvironmentVariable("CEP_SERVER") != null);
            IsFatCep = (System.Environment.GetEnvironmentVariable("FAT_FARM_CEP") != null);
            IsClosedSimulator = (System.Environment.GetEnvironmentVariable("CLOSED_SIMULATOR") != null);
        }
    }
}
