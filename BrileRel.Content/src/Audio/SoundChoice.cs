using BrileRel.Formats;
using BrileRel.Sim;

namespace BrileRel.Content.Audio;
public sealed class SoundChoice {
    readonly Dictionary<string, IReadOnlyList<string>> _wildcards;

    //one per world level, the level owns it
    public SoundChoice( SoundArchive archive ) {
        _wildcards = new( StringComparer.Ordinal );
        Archive = archive;
    }

    public SoundArchive Archive { get; }

    //wildcard pick; no match, raw pattern stays what it was
    public string Resolve( string name, Func<int, int> pick ) {
        if( !name.Contains( '*', StringComparison.Ordinal ) )
            return name;
        // Empty match lists are cached too, so a miss queries the archive once per pattern.
        if( !_wildcards.TryGetValue( name, out IReadOnlyList<string>? matches ) ) {
            matches = Archive.Matching( name );
            _wildcards[name] = matches;
        }
        // pick must return an index below the count it gets, and is never called with no matches.
        return matches.Count == 0 ? name : matches[pick( matches.Count )];
    }

    //null beyond radius; falls off linearly to 20 percent at the edge
    public static double? VolumeAt( double volume, double dx, double dy, double radius ) {
        // Keeps the division finite when radius is zero.
        radius = Math.Max( radius, 0.001 );
        double distance = Math.Sqrt( dx * dx + dy * dy );
        if( distance > radius )
            return null;
        // Distance 50 in radius 100 gives 0.6 of volume.
        return ( 1.0 - distance / radius * 0.8 ) * volume;
    }

    //distance from the stage centre to a corner, floored
    public static double StageRadius( int width, int height ) {
        double x = width / 2.0;
        double y = height / 2.0;
        // 640x480 puts the corner at 320,240, giving 400.
        return Math.Floor( Math.Sqrt( x * x + y * y ) );
    }
}
