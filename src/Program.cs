/*
 * Reads one console line: "1" runs discovery, anything else runs only the TCP server, and either
 * call blocks indefinitely.
 */
using System;
using System.Net.Sockets;


using Alpha4;

internal class Program
{
    static void Main(string[] args)
    {
        UDPDiscovery discovery = UDPDiscovery.GetInstance(null);

        string ? ask = Console.ReadLine();
        if(ask == "1") {
            Console.WriteLine("Discovering");
            discovery.Discover();
            return;
        }
        discovery.StartServer();
    }
}
