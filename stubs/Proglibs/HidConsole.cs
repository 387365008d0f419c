/*
 * Stand-in for the printer console's HID device (Ixvera.Proglibs.ConsoleLib): there is no device
 * here, so each command only traces what it would send.
 */
namespace Ixvera.Proglibs.ConsoleLib
{
    public class HidConsole
    {
        public void CmdYellowBlinkLedOn()
        {
            Dus.Dus.Trace1("HidConsole: yellow LED blinking");
        }

        public void CloseDevice()
        {
            Dus.Dus.Trace1("HidConsole: device closed");
        }
    }
}
