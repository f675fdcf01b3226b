/*
 * Disposable output that takes each message as a read-only byte span.
 */
namespace BrileRel.Client.Audio;

internal interface IMidiOutput : IDisposable
{
	void Send(ReadOnlySpan<byte> message);
}
