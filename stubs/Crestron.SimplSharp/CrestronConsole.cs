/*
 * Stand-in for the control processor's console (SimplSharp API), which only the processor has.
 * Lines go to standard output; a console command is answered from an environment variable named
 * after it, CRESTRON_CONSOLE_VER for "ver".
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>true and the variable's text when it is set; false and "" when not.</summary>
        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            reply = Environment.GetEnvironmentVariable("CRESTRON_CONSOLE_" + command.Trim().ToUpperInvariant());
            if (reply != null) return true;

            reply = string.Empty;
            return false;
        }
    }
}
