using System.Diagnostics;
using BrileRel.Net.Transport;

namespace BrileRel.Net.Lockstep;

/// <summary>Runs a lockstep server on a background thread, accepting players as they arrive and advancing the game all the while.</summary>
public sealed class ServerRunner : IDisposable
{
    private readonly LockstepServer _server;
    private readonly TcpConnectionListener _listener;
    private readonly Thread _thread;
    /// <summary>
    /// It is volatile because Dispose writes it from another thread while Run reads it.
    /// </summary>
    private volatile bool _running = true;

    public ServerRunner(LockstepServer server, TcpConnectionListener listener)
    {
        _server = server;
        _listener = listener;
        // A background thread does not keep the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = "BrileRel server" };
        _thread.Start();
    }

    /// <summary>The port players must connect to.</summary>
    public int Port => _listener.Port;

    /// <summary>Lets the server finish its current tick, then shuts it down (and the listener with it).</summary>
    public void Dispose()
    {
        _running = false;
        // The thread is stopped before the listener and server are disposed, so it never touches
        // them after.
        _thread.Join();
        _listener.Dispose();
        _server.Dispose();
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        while (_running)
        {
            // Every connection waiting is accepted before messages are read.
            while (_listener.TryAccept(out var connection))
                _server.AddConnection(connection);
            _server.ProcessMessages();
            // The game's time runs only while someone has joined.
            var now = clock.Elapsed;
            // With no-one joined, the elapsed time is discarded, not saved up, so the first player
            // to join does not cause a burst of ticks.
            if (_server.JoinedCount > 0) _server.Run(now - last);
            last = now;
            Thread.Sleep(1);
        }
    }
}
