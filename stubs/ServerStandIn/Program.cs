// Stand-in for the servers the library talks to, which can't be had here: the drug-use review
// engine over HTTP (first argument: its port, default 18080) and the review server over TCP
// (second argument: its port, default 30099).
using System;
using System.Threading;

namespace ServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int enginePort = args.Length > 0 ? int.Parse(args[0]) : 18080;
            int reviewPort = args.Length > 1 ? int.Parse(args[1]) : 30099;
            EngineStandIn.Start(enginePort);
            ReviewServerStandIn.Start(reviewPort);
            Console.WriteLine("engine stand-in on http://127.0.0.1:" + enginePort + "/, review server stand-in on 127.0.0.1:" + reviewPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
