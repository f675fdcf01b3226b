/*
 * Enumerates three string encoding choices; the enum itself converts nothing.
 */
using System.Collections.Immutable;

namespace BrileRel.Formats;

public enum StringEncoding
{
    Cp437,
    Cp936,
    Mik,
}
