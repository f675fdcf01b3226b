using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace BrileRel.Net.Transport;

/// <summary>Listens for players on a TCP port and hands each as a <see cref="TcpConnection"/>.</summary>
public sealed class TcpConnectionListener : IDisposable
{
    private readonly TcpListener _listener;

    /// <param name="port">The port to listen on; 0 takes any free one (see <see cref="Port"/>).</param>
    /// <param name="publicHost">Accept connections from other machines too, not only from this one.</param>
    public TcpConnectionListener(int port, bool publicHost = false)
    {
        _listener = new TcpListener(publicHost ? IPAddress.Any : IPAddress.Loopback, port);
        _listener.Start();
    }

    /// <summary>The port being listened on.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Takes a waiting connection, if there is one; never waits for one.</summary>
    public bool TryAccept([NotNullWhen(true)] out IConnection? connection)
    {
        connection = _listener.Pending() ? new TcpConnection(_listener.AcceptTcpClient()) : null;
        return connection is not null;
    }

    public void Dispose() => _listener.Dispose();
}
