namespace BrileRel.Sim;

/// <summary>
/// The simulation's seeded random source: a 64-bit permuted congruential generator with a
/// state and a stream (the odd increment). Integer arithmetic only, so every machine draws
/// the same numbers, and <see cref="State"/> and <see cref="Increment"/> restore the stream
/// exactly through <see cref="FromState"/>.
/// </summary>
public sealed class SimRandom
{
    const ulong Multiplier = 6364136223846793005UL;

    /// <summary>Seeds stream <paramref name="sequence"/> with <paramref name="seed"/>; two
    /// sequences from the same seed draw unrelated numbers.</summary>
    public SimRandom(ulong seed, ulong sequence)
    {
        Increment = (sequence << 1) | 1UL;
        NextUInt32();
        State += seed;
        NextUInt32();
    }

    SimRandom() { }

    /// <summary>The generator's state, saved beside <see cref="Increment"/>.</summary>
    public ulong State { get; private set; }

    /// <summary>The stream: an odd number fixed at seeding.</summary>
    public ulong Increment { get; private set; }

    /// <summary>Restores a generator saved as its <see cref="State"/> and <see cref="Increment"/>.</summary>
    public static SimRandom FromState(ulong state, ulong increment) =>
        new() { State = state, Increment = increment };

    /// <summary>A number in 0..<paramref name="maxExclusive"/>-1, without modulo bias.</summary>
    public int Next(int maxExclusive)
    {
        var bound = (uint)maxExclusive;
        // Draws below 2^32 mod bound are thrown away, so every result is equally likely.
        var threshold = (0u - bound) % bound;
        while (true)
        {
            var value = NextUInt32();
            if (value >= threshold)
                return (int)(value % bound);
        }
    }

    /// <summary>A number in <paramref name="min"/>..<paramref name="max"/>, both included.</summary>
    public int NextInclusive(int min, int max) => min + Next(max - min + 1);

    /// <summary>The mean of two draws in <paramref name="min"/>..<paramref name="max"/>: still in
    /// that range, but most often near its middle.</summary>
    public int Triangular(int min, int max) => (NextInclusive(min, max) + NextInclusive(min, max)) / 2;

    uint NextUInt32()
    {
        var old = State;
        State = unchecked(old * Multiplier + Increment);
        var xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        var rotation = (int)(old >> 59);
        return (xorShifted >> rotation) | (xorShifted << (-rotation & 31));
    }
}
