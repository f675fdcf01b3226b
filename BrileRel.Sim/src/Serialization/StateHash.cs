namespace BrileRel.Sim.Serialization;

/// <summary>FNV-1a over whatever is written to it.</summary>
///
/// <remarks>
/// <para>FNV-1a is not there to resist a crafted save a determined person edits by
/// hand: that hashes fine, because a cheat file could carry a valid digest of
/// itself. A <em>mistake</em> is what it has to catch -- a desynced replay, a
/// nondeterministic engine, a save that carries another build's notion of the
/// rules. A real digest costs more to compute than a comparison note is worth.</para>
///
/// <para>Equal hashes rather than proof of equal state: two different states can hash
/// the same, but one misbehaving system changes essentially everything, and a
/// comparison that failed that often would not be worth having.</para>
/// </remarks>
public sealed class StateHash : Stream
{
    /// <summary>
    /// The standard 64-bit FNV offset basis and prime; changing either changes every hash compared
    /// against.
    /// </summary>
    const ulong OffsetBasis = 14695981039346656037UL;
    const ulong Prime = 1099511628211UL;

    /// <summary>
    /// With nothing written, Value stays at the offset basis.
    /// </summary>
    public ulong Value { get; private set; } = OffsetBasis;
    long _length;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _length;

    public override long Position
    {
        get => _length;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) =>
        Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ulong value = Value;
        // XOR before multiply is what makes this FNV-1a. The result depends on byte order as well
        // as content.
        foreach (byte b in buffer)
            value = (value ^ b) * Prime;
        Value = value;
        _length += buffer.Length;
    }

    /// <summary>
    /// Wraps the single byte in a span so it takes the same path without allocating.
    /// </summary>
    public override void WriteByte(byte value) => Write(new ReadOnlySpan<byte>(in value));
    /// <summary>
    /// Nothing is buffered, so there is nothing to flush.
    /// </summary>
    public override void Flush() { }

    public override int Read(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) =>
        throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();
}
