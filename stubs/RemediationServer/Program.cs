// Stand-in for the remediation server: the program that runs it until it is stopped.
using System;
using System.Threading;

namespace Torritix.Remediation.Server
{
    /// <summary>
    /// Runs the stand-in remediation server.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves on the base URL given as first argument (default http://127.0.0.1:5080/) until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            new RemediationServer(baseUrl).Start();
            Console.WriteLine($"Remediation server stand-in listening on {baseUrl}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
