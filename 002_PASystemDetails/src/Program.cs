using System;
using System.Runtime.CompilerServices;

namespace PASystemDetails
{
    class Program
    {
        /// <summary>
        /// Runs every check and sends the details; StartScripts ends the process with its exit
        /// code. What escapes it (such as a missing PowerShell) exits with EXIT_CODE_MAIN_EXCEPTION.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                StartScripts();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Environment.Exit((int)RunScripts.ExitCode.EXIT_CODE_MAIN_EXCEPTION);
            }
        }

        // Kept apart from Main so that a RunScripts that can't load is caught there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartScripts()
        {
            new RunScripts().StartScripts();
        }
    }
}
