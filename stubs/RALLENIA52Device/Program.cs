// Starts the plain RALLENIA-52 stand-in (see DeviceServer.cs) on port 502 of 127.0.0.1, or of the
// address given as the first argument, until Ctrl+C.
using System;
using System.Net;
using System.Threading;

namespace RALLENIA52Device
{
    class Program
    {
        static void Main(string[] args)
        {
            IPAddress address = args.Length > 0 ? IPAddress.Parse(args[0]) : IPAddress.Loopback;
            new DeviceServer(address).Start();
            Console.WriteLine($"RALLENIA-52 stand-in listening on {address}:{DeviceServer.Port}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
