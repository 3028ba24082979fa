/*
 * Runs the stand-in for the SwitchBot cloud as a console program, for the tests and the example:
 * SwitchBotCloud <port> <token> <secret> [dataFile]. It prints the root it listens on, then each
 * command or scene run it receives, and runs until the process is killed.
 */
using System;
using System.IO;
using System.Threading;

namespace SwitchBotCloud
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SwitchBotCloud <port> <token> <secret> [dataFile]");
                return 2;
            }
            string dataFile = args.Length > 3 ? args[3] : Path.Combine(AppContext.BaseDirectory, "cloud.json");
            SwitchBotCloud cloud = new SwitchBotCloud(dataFile, args[1], args[2]);
            cloud.onRequest = line => Console.WriteLine(line);
            cloud.Start(int.Parse(args[0]));
            Console.WriteLine("cloud stand-in listening on " + cloud.Root);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
