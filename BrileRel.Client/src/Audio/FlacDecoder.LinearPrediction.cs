/*
 * Decodes a FLAC linear-prediction subframe in place: warm-up samples and coefficients are read,
 * DecodeResidual fills the later slots, and each prediction from the preceding samples is then
 * added.
 */
namespace BrileRel.Client.Audio;

internal sealed partial class FlacDecoder
{
    // A linear predictor of order 1 to 32 (RFC 9639 9.2.6): warm-up samples, the quantised
    // coefficients and their shift, then the residual.
    private void DecodeLpc(long[] samples, int blockSize, int bitsPerSample, int order)
    {
        for (int i = 0; i < order; i++)
            samples[i] = _bits.ReadSigned(bitsPerSample);
        int precision = (int)_bits.Read(4) + 1;
        // The 4-bit field plus one runs 1 to 16, so field value 15 gives the reserved 16.
        if (precision == 16)
            throw new InvalidDataException("A reserved FLAC coefficient precision.");
        int shift = (int)_bits.ReadSigned(5);
        var coefficients = new long[order];
        for (int i = 0; i < order; i++)
            coefficients[i] = _bits.ReadSigned(precision);
        DecodeResidual(samples, blockSize, order);
        for (int i = order; i < blockSize; i++)
        {
            long prediction = 0;
            for (int j = 0; j < order; j++)
                prediction += coefficients[j] * samples[i - 1 - j];
            // Each step reads samples already rebuilt, so order matters; a prediction sum of 10
            // with shift 2 adds 2.
            samples[i] += prediction >> shift;
        }
    }
}
