using System;
using System.Runtime.InteropServices;

namespace DBManager.Tests
{
    static class Program
    {
        [DllImport("libc")]
        private static extern void _exit(int status);

        /// <summary>
        /// Runs the tests with xunit's console runner. Mono 6.8 now and then aborts while it stops
        /// the runner's pool threads at exit (an assertion in ThreadAbortException's class init),
        /// so the process ends here, with the runner's result.
        /// </summary>
        static int Main(string[] args)
        {
            int result = Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
            Console.Out.Flush();
            Console.Error.Flush();
            _exit(result);
            return result;
        }
    }
}
