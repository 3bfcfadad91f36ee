// Stand-in for the servers the library talks to, which can't be had here: the drug-use review
// engine over HTTP (first argument: its port, default 18080) and, later, the review server.
using System;
using System.Threading;

namespace ServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int enginePort = args.Length > 0 ? int.Parse(args[0]) : 18080;
            EngineStandIn.Start(enginePort);
            Console.WriteLine("engine stand-in on http://127.0.0.1:" + enginePort + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
