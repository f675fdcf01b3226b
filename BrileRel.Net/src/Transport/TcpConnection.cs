using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
using BrileRel.Net.Protocol;
using BrileRel.Sim.Serialization;

namespace BrileRel.Net.Transport;

/// <summary>
/// A connection over TCP: messages go out in the order sent and come in in the order received,
/// each encoded by <see cref="MessageCodec"/>. A background task writes what is queued and a
/// background thread reads, so neither Send nor TryReceive ever waits on the network.
/// </summary>
public sealed class TcpConnection : IConnection
{
    /// <summary>How long a closed connection waits for the other side to close in turn, so nothing it sent last is cut off.</summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

    private readonly TcpClient _client;
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly ConcurrentQueue<Message> _incoming = new();
    private readonly TaskCompletionSource _received = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _closed;
    private volatile string? _error;

    /// <summary>Connects to a server. Messages sent before the connection is up wait for it.</summary>
    public TcpConnection(string host, int port) : this(new TcpClient(), host, port) { }

    /// <summary>Wraps a connection a <see cref="TcpConnectionListener"/> has accepted.</summary>
    internal TcpConnection(TcpClient accepted) : this(accepted, null, 0) { }

    private TcpConnection(TcpClient client, string? host, int port)
    {
        _client = client;
        _ = RunAsync(host, port);
    }

    /// <summary>True while connecting and connected; false once closed, by either side, or failed.</summary>
    public bool IsConnected => !_closed;

    public string? Error => _error;

    public void Send(Message message)
    {
        // Encoded on the caller's thread, so a message changed afterwards is sent as it was.
        using var frame = new MemoryStream();
        MessageCodec.Write(new SimWriter(frame), message);
        // Once the connection is closed the queue refuses, and the message is dropped.
        _outgoing.Writer.TryWrite(frame.ToArray());
    }

    public bool TryReceive(out Message message) => _incoming.TryDequeue(out message!);

    /// <summary>Closes the connection once everything already sent has gone out.</summary>
    public void Dispose()
    {
        _closed = true;
        _outgoing.Writer.TryComplete();
    }

    private async Task RunAsync(string? host, int port)
    {
        try
        {
            if (host is not null) await _client.ConnectAsync(host, port);
            _client.NoDelay = true;
            var stream = _client.GetStream();
            new Thread(() => Receive(stream)) { IsBackground = true, Name = "BrileRel receive" }.Start();
            await foreach (var frame in _outgoing.Reader.ReadAllAsync())
                await stream.WriteAsync(frame);
            // Everything queued is out. Ending our half lets the other side read to the end;
            // closing before it has closed too could reset the connection and lose the last messages.
            _client.Client.Shutdown(SocketShutdown.Send);
            await Task.WhenAny(_received.Task, Task.Delay(CloseTimeout));
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException)
        {
            Fail(error.Message);
        }
        finally
        {
            _client.Dispose();
        }
    }

    private void Receive(NetworkStream stream)
    {
        try
        {
            var input = new BufferedStream(stream);
            var reader = new SimReader(input);
            // The stream ending between two messages is the other side closing; ending inside one is a fault.
            for (int tag; (tag = input.ReadByte()) >= 0;)
                _incoming.Enqueue(MessageCodec.Read((byte)tag, reader));
            // Set only after the last message is queued, so whoever sees it closed has all it sent.
            _closed = true;
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException or InvalidDataException)
        {
            Fail(error.Message);
        }
        finally
        {
            _received.TrySetResult();
            // Nothing more will be read, so what is queued goes out and the connection closes.
            _outgoing.Writer.TryComplete();
        }
    }

    /// <summary>Records why the connection failed, unless it had already been closed.</summary>
    private void Fail(string error)
    {
        if (!_closed) _error = error;
        _closed = true;
        _outgoing.Writer.TryComplete();
    }
}
