/*
 * Stand-in for the Crestron control system's console (Crestron.SimplSharp), not the real SDK.
 * PrintLine writes to standard output. SendControlSystemCommand answers "version" with the text
 * in versionAnswer, which a run sets (the CRESTRON_VERSION environment variable by default);
 * other commands get the console's refusal.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        private static string _versionAnswer = Environment.GetEnvironmentVariable("CRESTRON_VERSION") ?? string.Empty;
        public static string versionAnswer { get { return _versionAnswer; } set { _versionAnswer = value ?? string.Empty; } }

        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command == "version" && versionAnswer != string.Empty)
            {
                response = versionAnswer;
                return true;
            }
            response = "Bad or Incomplete Command";
            return false;
        }
    }
}
