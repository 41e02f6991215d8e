/*
 * Runs StubServer in the test process on a port picked at construction, so that it can serve as an
 * xUnit class fixture shared by one test class and stopped on dispose.
 */
using System.Net;
using System.Net.Sockets;
using DalbeVik.ServiceStubs;

namespace DalbeVik.Windows.Tests;

/// <summary>
/// The stand-ins of stubs/ServiceStubs, started in-process on a free loopback port.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly StubServer _server;

    public StandIn()
    {
        Port = FreePort();
        _server = new StubServer(Port);
        _server.Start();
    }

    public int Port { get; }

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so that the server can
        // bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _server.Dispose();
}
