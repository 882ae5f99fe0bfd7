// A stand-in for the game's lobby server: starts LobbyServer on 127.0.0.1 at the port given on
// the command line (16000 when none is given) and runs until the process is ended.
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 16000;
            new LobbyServer().Start(port);
            Console.WriteLine($"Stand-in lobby server listening on 127.0.0.1:{port}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
