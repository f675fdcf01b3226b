using System.Globalization;

namespace BrileRel.Content.Languages;

// The language files: the YAML that names a language, the font its strings are drawn in, and the

// steps that build its strings, which are inheriting another language, reading a table of the

// original strings, naming that table's entries, and setting, removing and copying strings by path.

/// <summary>

/// The language files: which languages there are, and the strings to give them.

/// </summary>

public sealed class CorsixLanguages
{
    /// <summary>

    /// The name of the file that names the original strings' table rather than a language. It is

    /// not listed among the languages.

    /// </summary>

    public const string OriginalStrings = "original_strings";

    /// <summary>

    /// The folder BrileRel' own language files live in, inside the game's one.

    /// </summary>

    public const string OwnStringsFolder = "BrileRel";

    /// <summary>

    /// The folder the voice-over lines sit in, under their language's name.

    /// </summary>

    public const string VoiceFolder = "Voice";

    /// <summary>

    /// The extension of a language file.

    /// </summary>

    public const string Extension = ".yaml";

    /// <summary>
    /// Every name of every file, in any case, maps to the file that first gave it. The original
    /// strings' file is here too, so steps can run it by name even though it is not a language.
    /// </summary>
    private readonly Dictionary<string, LanguageFile> _byName = new(StringComparer.OrdinalIgnoreCase);

    // The languages read, in the order their files were read.

    private readonly List<CorsixLanguage> _languages = [];

    // BrileRel' own files, laid over the game's.

    private readonly CorsixLanguages? _own;

    /// <summary>

    /// Reads its files, by their names: the game's folder, and BrileRel' own on top.

    /// </summary>

    public CorsixLanguages(IEnumerable<(string FileName, string Text)> files, IEnumerable<(string FileName, string Text)>? ownFiles = null)
    {
        // BrileRel' files are read with no own files laid over them, so their _own is always
        // null.
        _own = ownFiles == null ? null : new(ownFiles);

        // Files are read in name order.

        foreach (var (fileName, text) in files.OrderBy(file => file.FileName, StringComparer.Ordinal))
        {
            LanguageFile file;
            try { file = LanguageFile.Parse(fileName, text); }
            catch (YamlDotNet.Core.YamlException exception)
            {
                // The error carries the name of the file it was found in.

                throw new InvalidDataException($"{fileName}: {exception.Message}", exception);
            }

            // A file with no language to name is not a language file.

            if (file.Names.Count == 0)
                continue;

            // Files come in ordinal name order, so of "B.yaml" and "a.yaml" both naming English,
            // "B.yaml" keeps the name, because upper case sorts first.
            foreach (var name in file.Names)
                // A name an earlier file uses stays that file's.

                _byName.TryAdd(name, file);

            // This test is ordinal, while lookups by name ignore case. Only a file whose first
            // name is exactly original_strings is kept out of the list.
            if (!string.Equals(file.Names[0], OriginalStrings, StringComparison.Ordinal))
                _languages.Add(new(file.Names, file.Font));
        }
    }

    /// <summary>

    /// The languages read, in the order of their files' names.

    /// </summary>

    public IReadOnlyList<CorsixLanguage> Languages => _languages;

    /// <summary>

    /// Reads them: every .yaml in the folder, in name order, and BrileRel' own from the folder

    /// inside it, which stands above the game's on any language they share.

    /// </summary>

    public static CorsixLanguages Load(string directory)
        => new(Files(directory), Files(Path.Combine(directory, OwnStringsFolder)));

    /// <summary>

    /// Every .yaml in a folder, with its name and text; none if the folder is missing.

    /// </summary>

    private static List<(string FileName, string Text)> Files(string directory)
        => !Directory.Exists(directory)
            ? []
            : [.. Directory.EnumerateFiles(directory, "*" + Extension)
                .Select(path => (Path.GetFileName(path), File.ReadAllText(path)))];

    /// <summary>

    /// The language that goes by a name, in any case, or none.

    /// </summary>

    public CorsixLanguage? Find(string name)
        => _languages.FirstOrDefault(language

            => language.Names.Any(n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>

    /// The name of the file a language is read from, without its extension, which is what the

    /// voice-over folder is named by; none if no file names the language.

    /// </summary>

    public string? FileStem(string language)
        => _byName.TryGetValue(language.Trim(), out var file)
            ? Path.GetFileNameWithoutExtension(file.FileName)
            : null;

    /// <summary>

    /// The folder a language's voice-over lines sit in, inside a folder: Voice and the name of the

    /// language's file; none for a language no file names.

    /// </summary>

    public string? VoiceDirectory(string directory, string language)
        => FileStem(language) is { } name ? Path.Combine(directory, VoiceFolder, name) : null;

    /// <summary>

    /// The number of the original strings' table a language reads, following the languages it

    /// inherits in the order its steps name them; the last one read counts, and none if none is.

    /// </summary>

    public int? OriginalStringsNumber(string language)
    {
        int? number = null;

        // Unlike Evaluate, this walk never falls back to English and never forgets a file once it
        // has left it. A file that two inherited languages share is read only once here.
        void Walk(string name, HashSet<string> seen)
        {
            // A language file that names itself, or names one that names it back, is read once.

            if (!_byName.TryGetValue(name, out var file) || !seen.Add(file.FileName))
                return;

            foreach (var step in file.Steps)
                switch (step)
                {
                    case InheritStep inherit: Walk(inherit.Language, seen); break;
                    // Later steps overwrite earlier ones. A file that sets 2 and then inherits one
                    // setting 3 gives 3.
                    case OriginalStringsStep original: number = original.Number; break;
                }
        }

        Walk(language, []);
        return number;
    }

    /// <summary>

    /// The game, and BrileRel on top of it: every name is set as the file says, and a name the file

    /// gives a table's string is filled from the table it was read out of.

    /// </summary>

    public LanguageStrings Load(
        string language,
        Func<int, Formats.StringTable> originalStrings)
    {
        var strings = new LanguageStrings();
        Evaluate(language, strings, originalStrings, null, []);

        // Then BrileRel': its own file for the language, by any of the language's names, laid over

        // whatever the game's file set.

        var names = Find(language)?.Names ?? [language];
        // This takes the first of the language's names, in list order, that BrileRel has a file
        // for. A name that Find does not know is tried as given.
        var file = names.Select(name => _own?._byName.GetValueOrDefault(name)).OfType<LanguageFile>().FirstOrDefault();
        // The file is run on _own, so its inherit and original_strings steps resolve among
        // BrileRel' files, not the game's. Its name starts out running so that a loop back to it
        // stops.
        if (file != null)
            _own!.Run(file, strings, originalStrings, null, [file.FileName]);
        return strings;
    }

    /// <summary>

    /// Runs a language's file, or English's if no file names the language; with neither there is

    /// nothing to set.

    /// </summary>

    private void Evaluate(
        string language,
        LanguageStrings strings,
        Func<int, Formats.StringTable> originalStrings,
        int? number,
        HashSet<string> running)
    {
        // The English lookup ignores case like every other one, so "english" among a file's names
        // counts.
        if (!_byName.TryGetValue(language, out var file)
            && !_byName.TryGetValue("English", out file))
            return;

        // A file that is already running, because the files loop back on it, is not run again.

        if (!running.Add(file.FileName))
            return;

        Run(file, strings, originalStrings, number, running);
        // The set holds only the files on the current path. If A inherits B and C and both inherit
        // D, D runs twice, and its second run sets its strings again over whatever B set in
        // between.
        running.Remove(file.FileName);
    }

    /// <summary>

    /// Runs a file's steps, in the order it lists them.

    /// </summary>

    private void Run(
        LanguageFile file,
        LanguageStrings strings,
        Func<int, Formats.StringTable> originalStrings,
        int? number,
        HashSet<string> running)
    {
        foreach (var step in file.Steps)
            switch (step)
            {
                case InheritStep inherit:
                    // An inherited file runs with no table, so its original steps only map single
                    // strings and fill none of them.
                    Evaluate(inherit.Language, strings, originalStrings, null, running);
                    break;
                case OriginalStringsStep original:

                    // Runs the original strings' file with the numbered table to name.

                    Evaluate(OriginalStrings, strings, originalStrings, original.Number, running);
                    break;
                case SetStep set:
                    foreach (var (path, value) in set.Strings)
                        strings.Set(path, value);
                    break;
                case RemoveStep remove:
                    foreach (var path in remove.Paths)
                        strings.Remove(path);
                    break;
                case CopyStep copy:
                    foreach (var (at, from) in copy.Copies)
                    {
                        // This copies what is there when the step runs, and strings set under the
                        // source path later are not followed. No dot is added between the new path
                        // and each name.
                        foreach (var (name, value) in strings.Below(from))
                            strings.Set(at + name, value);
                    }

                    break;
                // The table is fetched anew for each original step.
                case OriginalStep names:

                    // There is a table only while the original strings' file is run for one.

                    Name(names, number == null ? null : originalStrings(number.Value), strings);
                    break;
            }
    }

    /// <summary>

    /// For each path, "<name>" with a section alone names each string of that section, as

    /// "<name>.<n>", and with a string too the one string.

    /// </summary>

    private static void Name(
        OriginalStep names,
        Formats.StringTable? table,
        LanguageStrings strings)
    {
        foreach (var (name, section, @string) in names.Names)
        {
            // Sections and strings count from one in the file and from zero in the table, so
            // section 3, string 5 reads Get(2, 4).
            if (@string is { } number)
            {
                // The one string, mapped even without a table to fill it from.

                strings.MapOriginal(section, number, name);
                // A missing entry leaves whatever the path already held.
                if (table?.Get(section - 1, number - 1) is { } found)
                    strings.Set(name, found);
                continue;
            }

            // A whole section needs the table to know its size, so without a table nothing is
            // mapped.
            if (table == null)
                continue;

            // Section 2 holding four strings, named "menu", gives "menu.1" to "menu.4".
            for (var index = 1; index <= table.SectionSize(section - 1); index++)
            {
                var path = name + "." + index.ToString(CultureInfo.InvariantCulture);
                strings.MapOriginal(section, index, path);
                if (table.Get(section - 1, index - 1) is { } found)
                    strings.Set(path, found);
            }
        }
    }

    /// <summary>

    /// One step of a language file.

    /// </summary>

    private abstract record Step;

    /// <summary>

    /// Which language to run first.

    /// </summary>

    private sealed record InheritStep(string Language) : Step;

    /// <summary>

    /// Which numbered table of the original strings to name.

    /// </summary>

    private sealed record OriginalStringsStep(int Number) : Step;

    /// <summary>

    /// The paths to set and the strings to set them to.

    /// </summary>

    private sealed record SetStep(IReadOnlyList<(string Path, string Value)> Strings) : Step;

    /// <summary>

    /// The paths to take away, each on its own.

    /// </summary>

    private sealed record RemoveStep(IReadOnlyList<string> Paths) : Step;

    /// <summary>

    /// The paths to copy to, each with the path whose strings it copies.

    /// </summary>

    private sealed record CopyStep(IReadOnlyList<(string To, string From)> Copies) : Step;

    /// <summary>

    /// The names to give a table's strings: a name, its section and, if it names one, its string,

    /// each counted from one.

    /// </summary>

    private sealed record OriginalStep(IReadOnlyList<(string Name, int Section, int? String)> Names) : Step;

    /// <summary>

    /// One language file: the language it names, and the steps it takes, in the order it lists them.

    /// </summary>

    private sealed record LanguageFile(string FileName, IReadOnlyList<string> Names, string? Font, IReadOnlyList<Step> Steps)

    {
        /// <summary>

        /// The file's keys, and which step each one opens.

        /// </summary>

        public static LanguageFile Parse(string fileName, string text)
        {
            var stream = new YamlDotNet.RepresentationModel.YamlStream();
            stream.Load(new StringReader(text));

            // Only the first YAML document counts. An empty file, or one whose root is not a
            // mapping, yields a file with no names, which the constructor skips.
            if (stream.Documents.Count == 0 || stream.Documents[0].RootNode
                is not YamlDotNet.RepresentationModel.YamlMappingNode root)
                return new(fileName, [], null, []);

            var names = new List<string>();
            string? font = null;
            var steps = new List<Step>();

            // Keys are handled in the order written, so a top-level strings key placed before
            // steps sets its strings before the steps run. A second language or font key replaces
            // the first.
            foreach (var (key, value) in root.Children)
                switch (Scalar(key))
                {
                    // The names the language this file is goes by.

                    case "language": names = [.. List(value)]; break;

                    // The font its strings are drawn in.

                    case "font": font = Scalar(value); break;
                    case "steps":

                        // A step is a mapping of one key.

                        if (value is YamlDotNet.RepresentationModel.YamlSequenceNode sequence)
                        {
                            foreach (var step in sequence)
                                if (step is YamlDotNet.RepresentationModel.YamlMappingNode step1
                                    && step1.Children is { Count: 1 } single)
                                {
                                    var (kind, argument) = single[0];
                                    steps.Add(ReadStep(fileName, Scalar(kind), argument));
                                }
                                else throw new InvalidDataException(
                                    $"{fileName}, line {step.Start.Line}: a step is a mapping of one key.");
                        }
                        else throw new InvalidDataException(
                            $"{fileName}, line {key.Start.Line}: unknown key '{Scalar(key)}'.");
                        break;
                    case "strings":

                        // The paths and values the tree spells out.

                        steps.Add(new SetStep(Flatten(value).ToList()));
                        break;
                    default:
                        throw new InvalidDataException(
                            $"{fileName}, line {key.Start.Line}: unknown key '{Scalar(key)}'.");
                }

            return new(fileName, names, font, steps);
        }

        private static Step ReadStep(string fileName, string kind, YamlDotNet.RepresentationModel.YamlNode value)
        {
            switch (kind)
            {
                // A non-scalar value reads as empty, which names no file, so Evaluate falls back
                // to English.
                case "inherit": return new InheritStep(Scalar(value));
                case OriginalStrings:
                    // This throws FormatException for text that is not a whole number, and
                    // OverflowException beyond int's range.
                    return new OriginalStringsStep(
                        int.Parse(Scalar(value), NumberStyles.Integer, CultureInfo.InvariantCulture));
                case "strings": return new SetStep(Flatten(value).ToList());
                case "remove": return new RemoveStep(new List<string>(List(value)));
                // Flatten gives the key path and the leaf, so "a: {b: c.d}" copies to "a.b" from
                // "c.d".
                case "copy":

                    // The mapping is <new path>: <existing path>.

                    return new CopyStep(Flatten(value).ToArray());
                case "original":
                    {
                        var names = new List<(string Name, int Section, int? String)>();
                        // This throws InvalidCastException unless the value is a mapping. Each
                        // value is either one number for a whole section or a sequence of section
                        // and string, and numbers past the second are ignored. An empty sequence
                        // throws ArgumentOutOfRangeException.
                        foreach (var (path, numbers) in ((YamlDotNet.RepresentationModel.YamlMappingNode)value).Children)
                            names.Add(OriginalName(Scalar(path), [.. List(numbers)]));
                        return new OriginalStep(new List<(string Name, int Section, int? String)>(names));
                    }
                default: throw new InvalidDataException($"{fileName}, line {value.Start.Line}: unknown step '{kind}'.");
            }
        }

        /// <summary>

        /// A name, the section of the table its first number gives, and the string its second one

        /// gives, if it has one.

        /// </summary>

        private static (string Name, int Section, int? String) OriginalName(string path, List<string> numbers)
            => (path,
                int.Parse(numbers[0], CultureInfo.InvariantCulture),
                numbers.Count > 1 ? int.Parse(numbers[1], CultureInfo.InvariantCulture) : null);

        /// <summary>

        /// A scalar node's text, or nothing for any other kind of node.

        /// </summary>

        private static string Scalar(YamlDotNet.RepresentationModel.YamlNode node)
            => node is YamlDotNet.RepresentationModel.YamlScalarNode scalar ? scalar.Value ?? "" : "";

        /// <summary>

        /// A node as the run of strings it is: a sequence as its scalars, anything else as itself.

        /// </summary>

        private static IEnumerable<string> List(YamlDotNet.RepresentationModel.YamlNode node)
            => node is YamlDotNet.RepresentationModel.YamlSequenceNode sequence
                ? sequence.Select(Scalar)
                : [Scalar(node)];

        /// <summary>

        /// A node's leaves, each at the path the keys spell out to it, joined by dots.

        /// </summary>

        private static List<(string To, string From)> Flatten(YamlDotNet.RepresentationModel.YamlNode node)
        {
            var result = new List<(string, string)>();

            // Top-level keys get no leading dot.
            string Join(string path, string key) => path.Length == 0 ? key : path + "." + key;

            void Walk(YamlDotNet.RepresentationModel.YamlNode current, string path)
            {
                switch (current)
                {
                    case YamlDotNet.RepresentationModel.YamlMappingNode mapping:
                        foreach (var (key, value) in mapping.Children)
                            Walk(value, Join(path, Scalar(key)));
                        break;
                    // "menu: [x, y]" gives "menu.1" and "menu.2". Nested sequences stack, as in
                    // "menu.1.2".
                    case YamlDotNet.RepresentationModel.YamlSequenceNode sequence:

                        // A sequence's entries are numbered from one.

                        for (var index = 0; index < sequence.Children.Count; index++)
                            Walk(sequence.Children[index],
                                Join(path, (index + 1).ToString(CultureInfo.InvariantCulture)));
                        break;

                    // A scalar is taken as its text, whatever it spells.

                    case YamlDotNet.RepresentationModel.YamlScalarNode scalar:
                        result.Add((path, scalar.Value ?? ""));
                        break;
                }
            }

            // A bare scalar at the root lands at the empty path.
            Walk(node, "");
            return result;
        }
    }
}
