// Writes a stand-in for the original game's data folder, which cannot be had here: the folders DATA,
// LEVELS, QDATA, SOUND and ANIMS in the real formats the program reads, so that it starts from the folder
// and its jobs can be tried. Nothing in it is the original's: the art is blank placeholder art (plain
// sprites, box glyphs, framed pictures) of the counts and sizes the program indexes, the levels are small
// hospitals drawn here, the texts, sounds, movies and music are placeholders.
//
//     dotnet run --project stubs/GameFolder -- <folder to write>

using GameFolder;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: GameFolder <folder to write>");
    return 2;
}

string root = Path.GetFullPath(args[0]);
string Folder(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
string data = Folder("DATA"), levels = Folder("LEVELS"), qdata = Folder("QDATA");
string sounds = Folder(Path.Combine("SOUND", "DATA")), music = Folder(Path.Combine("SOUND", "MIDI")), anims = Folder("ANIMS");

// Palettes: the main one, and one for each picture and dialogue that names its own.
byte[] palette = Art.Palette();
File.WriteAllBytes(Path.Combine(data, "MPALETTE.DAT"), palette);
string[] pictures = ["AWARD01V", "AWARD02V", "BANK01V", "STAT01V", "DRUGN01V", "FAX01V", "GRAPH01V", "POL01V",
    "REP01V", "RES01V", "STAFF01V", "TOWN01V"];
foreach (string picture in pictures)
{
    File.WriteAllBytes(Path.Combine(qdata, picture + ".PAL"), palette);
    File.WriteAllBytes(Path.Combine(qdata, picture + ".DAT"), Art.Picture());
}
File.WriteAllBytes(Path.Combine(qdata, "FACE01V.DAT"), Art.Faces());
File.WriteAllBytes(Path.Combine(qdata, "GHOST1.DAT"), Art.Ghost());

// DATA's sheets: blocks, animation sprites, the banknote, cursors, the control panel, menus.
Art.WriteSheet(data, "VBLK-0", Art.Blocks());
Art.WriteSheet(data, "VSPR-0", Art.AnimationSprites());
Art.WriteAnimations(data);
Art.WriteSheet(data, "MONEY01V", Art.Sheet(12, 4, 6, Art.White, index =>
    index == 0 ? Sprite.None : index == 1 ? Sprite.Plain(34, 16, Art.Colour(1, 4, 1)) : null));
Art.WriteSheet(data, "MPOINTER", Art.Sheet(21, 0, 0, 0, index => index == 0 ? Sprite.None : Art.Cursor()));
// The control panel, 640 x 48: buttons with their pressed faces, the money field (3), the reputation
// field (12), the strip piece (13) and its right cap (14), the reputation face (36), the adviser's balloon
// (37-39), the fax bars (40-42), the fax icons (43-56) and the emergency lamp (57-60).
int[] pressed = [2, 5, 7, 9, 11, 16, 18, 20, 22, 24, 26, 28];
Art.WriteSheet(data, "PANEL02V", Art.Sheet(64, 42, 48, Art.Colour(1, 2, 3), index => index switch
{
    3 => Sprite.Plain(166, 48, Art.Colour(1, 1, 1)),
    12 or 14 => Sprite.Plain(13, 48, Art.Colour(1, 1, 2)),
    13 => Sprite.Plain(10, 48, Art.Colour(1, 1, 2)),
    36 => Sprite.Plain(10, 10, Art.Colour(5, 5, 0)),
    >= 37 and <= 39 => Sprite.Plain(16, 40, Art.White),
    40 or 42 => Sprite.Plain(2, 10, Art.Colour(0, 4, 0)),
    41 => Sprite.Plain(1, 10, Art.Colour(0, 4, 0)),
    >= 43 and <= 56 => Sprite.Plain(30, 28, Art.Colour(4, 4, index % 2 * 3)),
    >= 57 and <= 60 => Sprite.Plain(10, 10, Art.Colour(5, index % 2 * 2, 0)),
    _ when pressed.Contains(index) => Sprite.Plain(42, 48, Art.Colour(3, 4, 5)),
    _ => null,
}));
Art.WriteSheet(data, "PULLDV", Art.Sheet(64, 16, 16, Art.Colour(2, 2, 3)));
Art.WriteSheet(data, "WATCH01V", Art.Sheet(32, 24, 24, Art.Colour(2, 2, 3)));

// QDATA's sheets: the dialogues (the confirmation's frame is 183 wide), the pictures' buttons, the fonts.
foreach (string sheet in new[] { "REQ01V", "REQ02V", "REQ03V", "REQ04V", "REQ05V", "REQ06V", "REQ09V", "REQ10V",
    "REQ11V", "REQ12V", "REQ13V" })
    Art.WriteSheet(qdata, sheet, Art.Sheet(420, 24, 24, Art.Colour(1, 2, 3), index => index switch
    {
        357 => Sprite.Plain(183, 22, Art.Colour(1, 2, 3)),
        358 => Sprite.Plain(183, 11, Art.Colour(1, 2, 3)),
        359 => Sprite.Plain(183, 63, Art.Colour(1, 2, 3)),
        >= 360 and <= 363 => Sprite.Plain(82, 34, Art.Colour(index % 2 == 0 ? 2 : 3, 3, 4)),
        _ => null,
    }));
foreach (string sheet in new[] { "AWARD03V", "BANK02V", "DRUGN02V", "FAX02V", "GRAPH02V", "POL02V", "REP02V",
    "RES02V", "STAFF02V", "TOWN02V" })
    Art.WriteSheet(qdata, sheet, Art.Sheet(128, 24, 24, Art.Colour(2, 3, 4)));
Art.WriteSheet(qdata, "SPOINTER", Art.Sheet(25, 0, 0, 0, index => index == 0 ? Sprite.None : Art.Cursor()));
foreach (int font in new[] { 0, 1, 2, 4, 5, 16, 24, 25, 26, 31, 34, 36, 37, 39, 40, 43, 45, 46, 47, 50, 51, 74,
    100, 101, 105, 106, 124 })
    Art.WriteSheet(qdata, $"FONT{font:00}V", Art.Font(font == 50 ? Art.Black : Art.White));

// The language strings of the game's six languages, the same placeholders in each.
byte[] strings = Texts.LanguageFile();
for (int language = 0; language < 6; language++)
    File.WriteAllBytes(Path.Combine(data, $"LANG-{language}.DAT"), strings);

// The campaign's twelve levels and the network levels 20-44 (20 and 22 for two players, which the parcel
// neighbours the program declares for 22 need; the rest for two to four), with their settings.
foreach ((string prefix, int cash) in new[] { ("EASY", 60000), ("FULL", 40000), ("HARD", 30000) })
{
    File.WriteAllBytes(Path.Combine(levels, $"{prefix}00.SAM"), Levels.BaseSettings(cash));
    for (int level = 1; level <= 12; level++)
        File.WriteAllBytes(Path.Combine(levels, $"{prefix}{level:00}.SAM"), Levels.LevelSettings(level));
}
File.WriteAllBytes(Path.Combine(levels, "NET00.SAM"), Levels.BaseSettings(40000));
for (int level = 1; level <= 12; level++)
    File.WriteAllBytes(Path.Combine(levels, $"LEVEL.L{level}"), Levels.Map(1, level));
for (int level = 20; level <= 44; level++)
{
    File.WriteAllBytes(Path.Combine(levels, $"LEVEL.L{level}"), Levels.Map(level is 20 or 22 ? 2 : 2 + level % 3, level));
    File.WriteAllBytes(Path.Combine(levels, $"NET{level:00}.SAM"), Levels.LevelSettings(level));
}

// Sounds, movies (the intro, the demo, winning, the six losing ones and one before each level) and music.
File.WriteAllBytes(Path.Combine(sounds, "SOUND-0.DAT"), Media.SoundArchive());
string[] movies = ["INTRO", "DEMO", "WINGAME", "WINLEVEL", .. Enumerable.Range(1, 6).Select(n => $"LOSE{n}"),
    .. Enumerable.Range(1, 12).Select(n => $"AREA{n:00}V")];
for (int i = 0; i < movies.Length; i++)
    File.WriteAllBytes(Path.Combine(anims, movies[i] + ".SMK"), Media.Movie(i % 3));
File.WriteAllBytes(Path.Combine(music, "TRACK01.XMI"), Media.Music());

Console.WriteLine($"Wrote a stand-in game folder to {root}");
return 0;
