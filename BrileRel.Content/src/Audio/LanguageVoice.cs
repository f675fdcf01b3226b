namespace BrileRel.Content.Audio;
public sealed class LanguageVoice {
    //lookup keyed by file name, case insensitive because the trigger folder names words any way the author felt like
    readonly Dictionary<string, string> _files;

    LanguageVoice( Dictionary<string, string> files ) {
        _files = files;
    }

    public int Count => _files.Count;

    //mission loudspeaker voice inside: [resource name]/VoiceBank/[language]/
    public static LanguageVoice Load( string? folder ) {
        // A null or missing folder gives the shared empty bank, never null.
        if( folder is null || !Directory.Exists( folder ) )
            return None;
        Dictionary<string, string> files = new( StringComparer.OrdinalIgnoreCase );
        foreach( string path in Directory.EnumerateFiles( folder ) ) {
            // Only .wav files count, with the extension in any case.
            if( !string.Equals( Path.GetExtension( path ), ".wav", StringComparison.OrdinalIgnoreCase ) )
                continue;
            // Names that differ only by case keep whichever file was enumerated first.
            files.TryAdd( Path.GetFileName( path ), path );
        }
        return new( files );
    }

    public string? Find( string name ) =>
        _files.GetValueOrDefault( name );

    // named voice clips cannot be missing, lack of file means silence
    public static readonly LanguageVoice None = new( new() );
}
