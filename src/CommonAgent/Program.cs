/*
 * Runs the host from the console, with components in Components and settings in Settings under the
 * program folder, until Enter is pressed.
 */
using System;
using System.IO;

namespace CommonAgent
{
    internal static class Program
    {
        private static void Main()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var host = new CommonAgentHost(Path.Combine(dir, "Components"), Path.Combine(dir, "Settings"), Console.Out);
            host.Load();
            host.Start();
            Console.WriteLine("Common Agent running; press Enter to stop.");
            Console.ReadLine();
            host.Stop();
            // Ends the process even while foreground task threads started by IOStartTask are still
            // running.
            Environment.Exit(0);
        }
    }
}
