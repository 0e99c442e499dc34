// Stand-in for the game's server, started from the command line: dotnet run -- PORT
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GameServer PORT");
                Environment.Exit(2);
            }

            using (var server = new StandInServer(int.Parse(args[0])))
            {
                Console.WriteLine("stand-in game server listening on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
