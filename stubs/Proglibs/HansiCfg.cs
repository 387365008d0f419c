/*
 * Stand-in for the machine's boot configuration (Ixvera.Proglibs.Hansi): instead of the boot
 * store, the state is kept as name=value lines in hansicfg.txt in the working directory, so a
 * forced boot can be seen after a run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixvera.Proglibs.Hansi
{
    public enum HansiPlastReason
    {
        ESA_VorR
    }

    public class HansiCfg
    {
        public const string StateFile = "hansicfg.txt";

        public void Enable(bool enable)
        {
            SetState("Enabled", enable.ToString());
        }

        public void ForceHansiPlast(HansiPlastReason reason)
        {
            SetState("ForcedReason", reason.ToString());
        }

        public void LogHansiPlastStatus()
        {
            foreach (KeyValuePair<string, string> entry in ReadState())
            {
                Dus.Dus.Trace1("HansiCfg " + entry.Key + ": " + entry.Value);
            }
        }

        private static void SetState(string name, string value)
        {
            Dictionary<string, string> state = ReadState();
            state[name] = value;
            File.WriteAllLines(StateFile, state.Select(entry => entry.Key + "=" + entry.Value));
            Dus.Dus.Trace1("HansiCfg set " + name + "=" + value);
        }

        private static Dictionary<string, string> ReadState()
        {
            if (!File.Exists(StateFile))
            {
                return new Dictionary<string, string>();
            }
            return File.ReadAllLines(StateFile).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(parts => parts[0], parts => parts[1]);
        }
    }
}
