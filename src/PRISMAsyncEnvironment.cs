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

        /// <summary>
        /// Address of the master, which serves the upgrade share U.
        /// </summary>
        public static string MasterIpAddress
        {
            get
            {
                return Setting("MASTER_IP_ADDRESS", "203.0.113.66");
            }
        }

        /// <summary>
        /// Address of the host that serves the ru status share G.
        /// </summary>
        public static string RuStatusIpAddress
        {
            get
            {
                return Setting("RU_STATUS_IP_ADDRESS", "203.0.113.10");
            }
        }

        private static string Setting(string variable, string defaultValue)
        {
            string value = System.Environment.GetEnvironmentVariable(variable);
            return String.IsNullOrEmpty(value) ? defaultValue : value;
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
