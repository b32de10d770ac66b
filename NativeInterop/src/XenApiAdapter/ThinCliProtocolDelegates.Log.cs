/*
 * Writes adapter log text as one line to the Trace listeners.
 */
using System.Diagnostics;

namespace XenApiAdapter
{
    partial class ThinCliProtocolDelegates
    {
        public static void Log(string s)
        {
            Trace.WriteLine(s);
        }
    }
}
