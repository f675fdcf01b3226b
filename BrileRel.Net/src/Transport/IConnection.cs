using BrileRel.Net.Protocol;

namespace BrileRel.Net.Transport;

/// <summary>A way to send and receive protocol messages.  Every method must be safe to call from any thread.</summary>
public interface IConnection : IDisposable
{
    /// <summary>
    /// The server checks this after draining messages; once it is false, the connection is dropped
    /// and Error, if any, is logged.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>Why the connection failed, or null if it was closed deliberately.</summary>
    string? Error { get; }

    /// <summary>Sends a message.  Never blocks.</summary>
    void Send(Message message);

    /// <summary>Returns the next message if one has arrived.</summary>
    bool TryReceive(out Message message);
}
