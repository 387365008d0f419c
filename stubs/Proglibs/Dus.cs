/*
 * Stand-in for the maker's diagnostics library (Ixvera.Proglibs.Dus): every trace, assertion and
 * event becomes one line on standard output, so a run can be followed from its console.
 */
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public enum SDSMsg
        {
            CertificateSigningIncorrect
        }

        public enum SDSCat
        {
            Ixvera_Stushd_Installation_ESDFatal
        }

        public static void Trace1(string text)
        {
            Write("Trace1", text);
        }

        public static void Trace2(string text)
        {
            Write("Trace2", text);
        }

        public static void Trace3(string text)
        {
            Write("Trace3", text);
        }

        public static void Assert(bool condition, string text)
        {
            if (!condition)
            {
                Write("Assert", text);
            }
        }

        public static void Fatal(string text)
        {
            Write("Fatal", text);
        }

        public static void Fatal(string text, SDSCat category)
        {
            Write("Fatal " + category, text);
        }

        public static void FatalException(Exception exception)
        {
            Write("FatalException", exception.ToString());
        }

        public static void SDSMessage(string text, SDSMsg message)
        {
            Write("SDSMessage " + message, text);
        }

        private static void Write(string level, string text)
        {
            Console.WriteLine(level + ": " + text);
        }
    }
}
