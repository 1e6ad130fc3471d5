// Stand-in for the DriveMate Ethernet unit, run as a program: serves 127.0.0.1 until Ctrl+C,
// announcing itself every second to the discovery listener on this machine.
using System;
using System.Net;
using System.Threading;

namespace DSEthernetUnit
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var unit = new EthernetUnit();
            unit.Start();
            Console.WriteLine("DriveMate Ethernet unit stand-in on 127.0.0.1 (ports 3333, 4444, 4445, 5555, 6666, 4774, 5775); Ctrl+C stops it.");

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            while (!stopped.WaitOne(1000))
                unit.Announce(IPAddress.Loopback);
            unit.Stop();
        }
    }
}
