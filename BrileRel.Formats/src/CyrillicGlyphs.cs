namespace BrileRel.Formats;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
///     <para>
///         Supplies the Cyrillic letters a sprite font leaves out, made from the Latin
///         letters it already has: the width of a stem, the heights of the capitals and
///         small letters, the side bearings and the slant are all read from the font.
///     </para>
///     <para>
///         An accent is set over its own letter.  A small letter is the font's own Latin
///         small letter where the two share a shape, and otherwise the capital brought
///         down to the small letters' height.
///     </para>
/// </summary>
public static class CyrillicGlyphs
{
    /// <summary>
    /// This palette index means no ink. Every new glyph starts filled with it, and every read
    /// outside an image returns it.
    /// </summary>
    private const byte Clear = 255;
    /// <summary>
    /// Build drops every letter when any letter in this string comes out missing.
    /// </summary>
    public const string Russian = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";

    /// <summary>
    ///     The Cyrillic letters made from the font's Latin ones, by code point.  Empty if
    ///     the font has no <c>H</c> to measure, or if any letter of the Russian alphabet
    ///     cannot be made; other letters that cannot be made are left out.
    /// </summary>
    public static IReadOnlyDictionary<int, IndexedImage> Build(BitmapFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var glyphs = new Dictionary<int, IndexedImage>();
        var metrics = Metrics.Find(font);
        if (metrics is null)
        {
            return glyphs;
        }

        var maker = new Maker(font, metrics);
        foreach (var (codepoint, glyph) in maker.All())
        {
            // A letter with no ink counts as not made, the same as a null one.
            if (glyph is not null && glyph.Bounds().Left >= 0)
            {
                // Every letter made gets H's side bearings.
                glyphs[codepoint] = glyph.Fitted(metrics.Bearing, metrics.Padding).ToImage();
            }
            else if (Russian.Contains((char)codepoint))
            {
                // Any missing Russian letter throws away the letters already made, so no font gets
                // part of the alphabet. Є, І, Ї, Ґ and their small letters may be missing on their
                // own.
                return new Dictionary<int, IndexedImage>();
            }
        }

        return glyphs;
    }

    private static Glyph? Source(BitmapFont font, char character)
    {
        if (!font.TryGetGlyph(new Rune(character), out var code))
        {
            return null;
        }

        var image = font.Sheet[code];
        var glyph = Glyph.From(image);
        // A glyph one column wide, or one without ink, is treated as missing.
        return image.Width > 1 && glyph.Bounds().Left >= 0 ? glyph : null;
    }

    /// <summary>The font's measurements, read from its letters.</summary>
    private sealed record Metrics(int CapitalTop, int SmallTop, int Baseline, int Stem,
        int Bearing, int Padding, double Slant, bool CapitalsOnly)
    {
        /// <summary>
        ///     Reads the heights and bearings from <c>H</c>, the stem width from its left
        ///     stem, the small letters' height from <c>x</c> and the slant from <c>I</c> or
        ///     <c>l</c>.  The font is taken to have capitals only where it has no <c>x</c>,
        ///     or where its <c>a</c> draws the same as its <c>A</c>.
        /// </summary>
        public static Metrics? Find(BitmapFont font)
        {
            // Without H nothing can be measured, and Build adds no letters.
            var h = Source(font, 'H');
            if (h is null)
            {
                return null;
            }

            var (left, right, capitalTop, baseline) = h.Bounds();
            var x = Source(font, 'x');
            var smallA = Source(font, 'a');
            // && binds tighter than ||, so the font counts as capitals only when there is no x, or
            // when a and A both exist and match pixel for pixel, colours included.
            var capitalsOnly = x is null
                || smallA is not null && Source(font, 'A') is { } capitalA && smallA.SameAs(capitalA);
            var smallTop = x is not null && !capitalsOnly ? x.Bounds().Top : capitalTop;

            // This row sits a quarter of the height up from the foot, below the crossbar, so only
            // the left stem crosses it. Example: top 2 and foot 10 give row 8.
            var arm = baseline - (baseline - capitalTop) / 4;
            var stem = 0;
            while (left + stem <= right && h.Ink(left + stem, arm))
            {
                stem++;
            }

            var slant = 0.0;
            var letter = Source(font, 'I') ?? Source(font, 'l');
            if (letter is not null)
            {
                var (_, _, thinTop, thinFoot) = letter.Bounds();
                // This is positive when the stem's top sits right of its foot, and the slant is in
                // cells per row. Example: a stem from row 1 to row 11 whose top is 3 cells further
                // right gives 0.3.
                var leftShift = letter.FirstInk(thinTop) - letter.FirstInk(thinFoot);
                // A shift of under two cells counts as upright, so a one-cell step in the stem
                // does not shear every mirrored letter.
                slant = thinFoot > thinTop && Math.Abs(leftShift) >= 2
                    ? leftShift / (double)(thinFoot - thinTop)
                    : 0;
            }

            // Baseline is stored as the first row below H's ink. Stem is at least 1. Bearing and
            // Padding are H's clear columns on the left and on the right. Example: H 9 wide with
            // ink in columns 1 to 6 gives Bearing 1 and Padding 2.
            return new Metrics(capitalTop, smallTop, baseline + 1, Math.Max(stem, 1), left,
                h.Width - 1 - right, slant, capitalsOnly);
        }
    }

    /// <summary>Makes each letter from the font's own letters.</summary>
    private sealed class Maker
    {
        private readonly BitmapFont font;
        private readonly Metrics metrics;

        public Maker(BitmapFont font, Metrics metrics)
        {
            this.font = font;
            this.metrics = metrics;
        }

        private Glyph? S(char character) => Source(this.font, character);

        /// <summary>
        ///     Yields <c>(codepoint, glyph)</c> for every capital, then for every small
        ///     letter.  A glyph is <see langword="null"/> when its parts are not all in place.
        /// </summary>
        public IEnumerable<(int Codepoint, Glyph? Glyph)> All()
        {
            var capitals = new Dictionary<char, Glyph?>
            {
                ['А'] = this.S('A'), ['Б'] = this.Be(), ['В'] = this.S('B'), ['Г'] = this.Ge(),
                ['Д'] = this.De(), ['Е'] = this.S('E'), ['Ж'] = this.Zhe(), ['З'] = this.Ze(),
                ['И'] = this.Mirrored(this.S('N')), ['К'] = this.S('K'), ['Л'] = this.El(),
                ['М'] = this.S('M'), ['Н'] = this.S('H'), ['О'] = this.S('O'), ['П'] = this.Pe(),
                ['Р'] = this.S('P'), ['С'] = this.S('C'), ['Т'] = this.S('T'), ['У'] = this.S('Y'),
                ['Ф'] = this.Ef(), ['Х'] = this.S('X'), ['Ц'] = this.Tse(), ['Ч'] = this.Che(),
                ['Ш'] = this.Sha(), ['Щ'] = this.Tail(this.Sha()), ['Ъ'] = this.Hard(), ['Ы'] = this.Yery(),
                ['Ь'] = this.Soft(), ['Э'] = this.E(reversed: true), ['Ю'] = this.Yu(),
                ['Я'] = this.Mirrored(this.S('R')), ['Є'] = this.E(reversed: false), ['І'] = this.S('I'),
            };
            // These are marks set on letters from the initializer, so they are built after it. A
            // null base stays null, but Dots returns its base unmarked when ë or e is absent.
            capitals['Й'] = this.Breve(capitals['И']);
            capitals['Ё'] = this.Dots(capitals['Е']);
            capitals['Ї'] = this.Dots(capitals['І']);
            capitals['Ґ'] = Upturn(capitals['Г']);
            foreach (var (letter, glyph) in capitals)
            {
                yield return (letter, glyph);
            }

            foreach (var (letter, glyph) in capitals)
            {
                // ToLowerInvariant maps each capital here, the Ukrainian ones included, to its
                // small letter.
                var small = char.ToLowerInvariant(letter);
                // In a capitals-only font each small letter is the capital's own glyph. Otherwise
                // a font without 6, or without a, e, o, p, c, y or x, gets no Cyrillic at all,
                // since those small letters are Russian.
                yield return (small, this.metrics.CapitalsOnly ? glyph : this.Small(small, glyph));
            }
        }

        /// <summary>
        ///     The small letter: the font's own Latin small letter where the shapes agree,
        ///     otherwise the capital brought down to the small letters' height.
        /// </summary>
        private Glyph? Small(char letter, Glyph? capital) => letter switch
        {
            'а' => this.S('a'),
            'е' => this.S('e'),
            'о' => this.S('o'),
            'р' => this.S('p'),
            'с' => this.S('c'),
            'у' => this.S('y'),
            'х' => this.S('x'),
            'і' => this.S('i'),
            'ї' => this.S('ï'),
            'ё' => this.S('ë') ?? this.Dots(this.S('e')),
            'б' => this.S('6'),
            'ф' => this.SmallEf() ?? Height(capital, this.metrics.SmallTop),
            'й' => Breve(Height(this.Mirrored(this.S('N')), this.metrics.SmallTop)),
            'ю' => this.SmallYu() ?? Height(capital, this.metrics.SmallTop),
            _ => Height(capital, this.metrics.SmallTop),
        };

        /// <summary>
        /// Mirroring turns a slant of s into -s, and shearing by 2s brings it back to the font's
        /// own slant. Example: a measured slant of 0.3 becomes -0.3 after the mirror, then 0.3
        /// again.
        /// </summary>
        private Glyph? Mirrored(Glyph? glyph) =>
            glyph is null ? null : Lean(glyph.Mirror(), 2 * this.metrics.Slant);

        /// <summary>
        /// Baseline - 1 is H's foot row, so the letter's foot stays in place and only the rows
        /// above it move.
        /// </summary>
        private Glyph? Lean(Glyph glyph, double slant) =>
            slant == 0 ? glyph : glyph.Shear(slant, this.metrics.Baseline - 1);

        private static Glyph? Height(Glyph? glyph, int top) => glyph?.ToTop(top);

        /// <summary>
        ///     The rows, among those <paramref name="rowFilter"/> lets through, where ink
        ///     runs on for at least two cells past the left stem.
        /// </summary>
        private List<int> BarRows(Glyph glyph, Func<int, bool> rowFilter)
        {
            var (left, _, top, foot) = glyph.Bounds();
            var rows = new List<int>();
            for (var y = top; y <= foot; y++)
            {
                // A row counts only when the two cells right after the left stem are both inked.
                // Ink that stands apart from the stem is not a bar.
                if (rowFilter(y) && glyph.LastInk(y) > left + this.metrics.Stem
                    && glyph.RunFrom(left + this.metrics.Stem, y) > 1)
                {
                    rows.Add(y);
                }
            }

            return rows;
        }

        /// <summary>The rows of a bar along the top of a letter.</summary>
        private List<int> TopBar(Glyph f) => Consecutive(this.BarRows(f, _ => true), first: true);

        /// <summary>The rows of a bar along the foot of a letter.</summary>
        private List<int> FootBar(Glyph l) => Consecutive(this.BarRows(l, _ => true), first: false);

        /// <summary>The first or the last run of consecutive rows.</summary>
        private static List<int> Consecutive(List<int> rows, bool first)
        {
            if (rows.Count == 0)
            {
                return rows;
            }

            var run = new List<int>();
            if (first)
            {
                run.Add(rows[0]);
                for (var i = 1; i < rows.Count && rows[i] == rows[i - 1] + 1; i++)
                {
                    run.Add(rows[i]);
                }
            }
            else
            {
                run.Add(rows[^1]);
                // This walks back from the last row and inserts at the front, so the run stays in
                // ascending order.
                for (var i = rows.Count - 2; i >= 0 && rows[i] == rows[i + 1] - 1; i--)
                {
                    run.Insert(0, rows[i]);
                }
            }

            return run;
        }

        /// <summary>The colour in the middle of the first run of ink past the left stem in row <paramref name="y"/>.</summary>
        private byte BarColour(Glyph glyph, int y)
        {
            // The scan starts at the first column past the stem and skips clear cells. A row with
            // no ink there gives Clear.
            var x = glyph.Bounds().Left + this.metrics.Stem;
            while (x <= glyph.LastInk(y) && !glyph.Ink(x, y))
            {
                x++;
            }

            var inked = glyph.RunFrom(x, y);
            return glyph[x + inked / 2, y];
        }

        /// <summary>Draws rows of <paramref name="source"/> as a bar into <paramref name="target"/>.</summary>
        private void PaintBar(Glyph target, Glyph source, List<int> rows, int x0, int x1)
        {
            // The row numbers belong to source, so the bar lands at the same heights in target,
            // and the two must share their vertical layout. Each row takes its own colour from
            // source.
            foreach (var y in rows)
            {
                var colour = this.BarColour(source, y);
                for (var x = x0; x <= x1; x++)
                {
                    target[x, y] = colour;
                }
            }
        }

        /// <summary>
        ///     <c>H</c> with its crossbar cleared: the stems, the last column of the left
        ///     stem, the first of the right one, and the rows the crossbar was on.
        /// </summary>
        private (Glyph Stems, int X0, int X1, List<int> Crossbar)? Stems()
        {
            var h = this.S('H');
            if (h is null)
            {
                return null;
            }

            var (left, right, top, foot) = h.Bounds();
            var x0 = left + this.metrics.Stem - 1;
            var arm = foot - (foot - top) / 4;
            var x1 = right;
            // This walks left from the right edge while the row below the crossbar stays inked,
            // ending on the right stem's first column. It never passes x0 + 1.
            while (x1 > x0 + 1 && h.Ink(x1 - 1, arm))
            {
                x1--;
            }

            var crossbar = new List<int>();
            var stems = h.Clone();
            for (var y = top; y <= foot; y++)
            {
                // Every row is cleared between the stems, and each row that lost ink is recorded.
                // These are the crossbar rows, in ascending order.
                var carries = false;
                for (var x = x0 + 1; x < x1; x++)
                {
                    carries |= h.Ink(x, y);
                    stems[x, y] = Clear;
                }

                if (carries)
                {
                    crossbar.Add(y);
                }
            }

            return (stems, x0, x1, crossbar);
        }

        /// <summary><c>Г</c> is <c>F</c> with everything right of its stem cleared below the top bar.</summary>
        private Glyph? Ge()
        {
            var f = this.S('F');
            if (f is null)
            {
                return null;
            }

            var top = this.TopBar(f);
            // Without a bar joined to the stem there is no Г, and so no Ґ either.
            if (top.Count == 0)
            {
                return null;
            }

            var result = f.Clone();
            var (left, right, _, foot) = f.Bounds();
            for (var y = top[^1] + 1; y <= foot; y++)
            {
                for (var x = left + this.metrics.Stem; x <= right; x++)
                {
                    result[x, y] = Clear;
                }
            }

            return result;
        }

        /// <summary><c>П</c> is the stems of <c>H</c> with the top bar of <c>F</c> between them.</summary>
        private Glyph? Pe()
        {
            var stems = this.Stems();
            var arm = this.S('F');
            if (stems is null || arm is null)
            {
                return null;
            }

            var (letter, x0, x1, _) = stems.Value;
            // F's bar rows are used as they stand, and the bar fills exactly the cleared crossbar
            // columns.
            this.PaintBar(letter, arm, this.TopBar(arm), x0 + 1, x1 - 1);
            return letter;
        }

        /// <summary><c>Л</c> is <c>П</c> with the lowest quarter of its left stem moved one cell outward.</summary>
        private Glyph? El()
        {
            var pe = this.Pe();
            if (pe is null)
            {
                return null;
            }

            // One clear column on the left makes room for the moved cells at x - 1.
            var letter = pe.Pad(1, 0);
            var (left, _, top, foot) = letter.Bounds();
            // Example: ink 12 rows tall moves its lowest 3 rows. At least one row always moves.
            var height = Math.Max(1, (foot - top + 1) / 4);
            for (var y = foot - height + 1; y <= foot; y++)
            {
                for (var x = left; x < left + this.metrics.Stem; x++)
                {
                    letter[x - 1, y] = letter[x, y];
                }

                // The stem's old last column is cleared, so the moved part keeps the stem's width.
                letter[left + this.metrics.Stem - 1, y] = Clear;
            }

            return letter;
        }

        /// <summary>
        ///     <c>Д</c> is <c>П</c> with the foot bar of <c>L</c> along its foot, one cell
        ///     wider at each side, and short feet below it where there is room.
        /// </summary>
        private Glyph? De()
        {
            var derived = this.Pe();
            var toe = this.S('L');
            if (derived is null || toe is null)
            {
                return null;
            }

            var foot = this.FootBar(toe);
            if (foot.Count == 0)
            {
                return null;
            }

            // A clear column on each side takes the bar's one-cell overhang.
            var letter = derived.Pad(1, 1);
            var (left, right, _, bottom) = letter.Bounds();
            var footColour = BarColour(toe, foot[^1]);
            for (var i = 0; i < foot.Count; i++)
            {
                // L's foot bar rows are laid against the bottom of П by their count, not by L's
                // own row numbers.
                var y = bottom - foot.Count + 1 + i;
                for (var x = left - 1; x <= right + 1; x++)
                {
                    letter[x, y] = this.BarColour(toe, foot[i]);
                }
            }

            // Feet go one row below the foot only where the image has that row. Each is at most
            // two cells wide, in the colour of L's lowest bar row.
            if (bottom + 1 < letter.Height)
            {
                for (var i = 0; i < Math.Min(this.metrics.Stem, 2); i++)
                {
                    letter[left - 1 + i, bottom + 1] = footColour;
                    letter[right + 1 - i, bottom + 1] = footColour;
                }
            }

            return letter;
        }

        /// <summary><c>Ц</c> is the stems of <c>H</c> with the foot bar of <c>L</c> between them and a tail.</summary>
        private Glyph? Tse()
        {
            var stems = this.Stems();
            return stems is null
                ? null
                : this.Tail(this.Foot(stems.Value.Stems, stems.Value.X0 + 1, stems.Value.X1 - 1));
        }

        /// <summary>
        ///     Paints the foot bar of <c>L</c> into <paramref name="glyph"/> from
        ///     <paramref name="x0"/> to <paramref name="x1"/>, where the bar ends on the
        ///     glyph's own bottom row.
        /// </summary>
        private Glyph? Foot(Glyph glyph, int x0, int x1)
        {
            var l = this.S('L');
            if (l is null)
            {
                return null;
            }

            var bar = this.FootBar(l);
            // The bar is painted at L's own rows, so it must end on the glyph's bottom row;
            // otherwise no letter is made.
            if (bar.Count == 0 || bar[^1] != glyph.Bounds().Bottom)
            {
                return null;
            }

            this.PaintBar(glyph, l, bar, x0, x1);
            return glyph;
        }

        /// <summary>
        ///     <paramref name="glyph"/> one column wider, the foot of its last column
        ///     repeated to the right and reaching one row below the letter.
        /// </summary>
        private Glyph? Tail(Glyph? glyph)
        {
            if (glyph is null)
            {
                return null;
            }

            var result = glyph.Pad(0, 1);
            var (_, right, _, bottom) = glyph.Bounds();
            // This is the colour of the last column's bottom cell, read before the tail is drawn.
            var colour = result[right, bottom];
            // At most Stem rows of the last column are copied upward from the bottom, stopping at
            // row 0.
            for (var y = bottom; y > bottom - Math.Max(1, this.metrics.Stem) && y >= 0; y--)
            {
                result[right + 1, y] = result[right, y];
            }

            // The cell below the foot is drawn only where the image has a row for it.
            if (bottom + 1 < result.Height)
            {
                result[right + 1, bottom + 1] = colour;
            }

            return result;
        }

        /// <summary><c>Ш</c> is three copies of the left stem of <c>H</c> with the foot bar of <c>L</c> along them.</summary>
        private Glyph? Sha()
        {
            var stems = this.Stems();
            if (stems is null)
            {
                return null;
            }

            var (stem, left, right, crossbar) = stems.Value;
            var x0 = stem.Bounds().Left;
            var width = right - left - 1;
            // The space between the stems is two thirds of H's counter, and at least 2. Example: a
            // counter 6 columns wide gives (12 + 2) / 3 = 4.
            var space = Math.Max(2, (width * 2 + 2) / 3);
            // The width is the left bearing, three stems, two spaces and one clear column.
            var letter = new Glyph(x0 + 3 * this.metrics.Stem + 2 * space + 1, stem.Height);
            for (var i = 0; i < 3; i++)
            {
                var x = x0 + i * (this.metrics.Stem + space);
                for (var y = 0; y < stem.Height; y++)
                {
                    for (var d = 0; d < this.metrics.Stem; d++)
                    {
                        letter[x + d, y] = stem[x0 + d, y];
                    }
                }
            }

            // The bar runs from just right of the first stem to just before the third.
            return this.Foot(letter, x0 + this.metrics.Stem, x0 + 3 * this.metrics.Stem + 2 * space - this.metrics.Stem - 1);
        }

        /// <summary><c>Ч</c> is <c>H</c> with its left stem cleared below the crossbar.</summary>
        private Glyph? Che()
        {
            var stems = this.Stems();
            var h = this.S('H');
            // An H whose crossbar cannot be found gives no Ч.
            if (stems is null || h is null || stems.Value.Crossbar.Count == 0)
            {
                return null;
            }

            var letter = h.Clone();
            var (left, _, _, bottom) = h.Bounds();
            var crossbar = stems.Value.Crossbar;
            // Below the last crossbar row, the left stem is cleared up to x0.
            for (var y = crossbar[^1] + 1; y <= bottom; y++)
            {
                for (var x = left; x <= stems.Value.X0; x++)
                {
                    letter[x, y] = Clear;
                }
            }

            return letter;
        }

        /// <summary>
        ///     <c>Ж</c> is the strokes of <c>K</c> mirrored, its stem, and the strokes
        ///     again, side by side.
        /// </summary>
        private Glyph? Zhe()
        {
            var k = this.S('K');
            if (k is null)
            {
                return null;
            }

            var (left, _, _, _) = k.Bounds();
            var centre = k.Columns(left, left + this.metrics.Stem - 1);
            var strokes = k.Clone();
            for (var x = left; x < left + this.metrics.Stem; x++)
            {
                for (var y = 0; y < k.Height; y++)
                {
                    strokes[x, y] = Clear;
                }
            }

            // Join leaves no gap, so the mirrored strokes, the stem and the strokes touch. A K
            // with nothing beside its stem gives no Ж.
            return strokes.Bounds().Left < 0 || this.Mirrored(strokes) is not { } mirrored
                ? null
                : Glyph.Join(Glyph.Join(mirrored, centre, 0), strokes, 0);
        }

        /// <summary><c>З</c> is <c>3</c> at the capitals' height, or else <c>B</c> without its stem.</summary>
        private Glyph? Ze()
        {
            // The 3 is moved up to the capitals' top with its foot kept. B is used only where
            // there is no 3 to use.
            var glyph = Height(this.S('3'), this.metrics.CapitalTop);
            if (glyph is not null)
            {
                return glyph;
            }

            var b = this.S('B');
            if (b is null)
            {
                return null;
            }

            var back = b.Bounds().Left;
            var letter = b.Clone();
            for (var y = 0; y < b.Height; y++)
            {
                for (var x = back; x < back + this.metrics.Stem; x++)
                {
                    letter[x, y] = Clear;
                }
            }

            return letter.Bounds().Left < 0 ? null : letter;
        }

        /// <summary>
        ///     <c>Ь</c> is <c>B</c> with everything right of its stem cleared above its
        ///     middle bar; where that bar cannot be found, <c>b</c> at the capitals' height.
        /// </summary>
        private Glyph? Soft()
        {
            var v = this.S('B');
            if (v is null)
            {
                return Height(this.S('b'), this.metrics.CapitalTop);
            }

            var (back, forward, top, foot) = v.Bounds();
            var height = foot - top + 1;
            // Among the inner rows, the one with the longest run right of the stem, ties going to
            // the middle, is taken as B's middle bar. Example: ink rows 0 to 9 are searched from
            // row 1 to row 8, and the middle is row 5.
            var stop = (
                from y in Enumerable.Range(top + 1, Math.Max(1, height - 2))
                orderby v.RunFrom(back + this.metrics.Stem, y) descending, Math.Abs(y - (top + height / 2))
                select y).First();
            // A run of one cell or none is no bar, and b at the capitals' height is used instead.
            if (v.RunFrom(back + this.metrics.Stem, stop) <= 1)
            {
                return Height(this.S('b'), this.metrics.CapitalTop);
            }

            var letter = v.Clone();
            // Right of the stem, everything above the bar is cleared, leaving the bar and the bowl
            // below it.
            for (var y = top; y < stop; y++)
            {
                for (var x = back + this.metrics.Stem; x <= forward; x++)
                {
                    letter[x, y] = Clear;
                }
            }

            return letter;
        }

        /// <summary><c>Б</c> is <c>Ь</c> with the top bar of <c>F</c>, widened to the reach of its arm.</summary>
        private Glyph? Be()
        {
            var b = this.Soft();
            var f = this.S('F');
            if (b is null || f is null)
            {
                return null;
            }

            var above = this.TopBar(f);
            var (back, forward, _, _) = b.Bounds();
            // This is how far F's top arm reaches from F's left ink edge. F's top ink row stands
            // in where no bar is found.
            var armReach = f.LastInk(above.Count > 0 ? above[0] : f.Bounds().Top) - f.Bounds().Left;
            // The letter is widened on the right only when the arm reaches past Ь.
            var letter = b.Pad(0, Math.Max(0, back + armReach - forward));
            this.PaintBar(letter, f, above, back + this.metrics.Stem, Math.Max(forward, back + armReach));
            return letter;
        }

        private Glyph? Hard()
        {
            var b = this.Soft();
            var f = this.S('F');
            if (b is null || f is null)
            {
                return null;
            }

            var above = this.TopBar(f);
            // The arm is one cell longer than the stem, and at least 2.
            var width = Math.Max(2, this.metrics.Stem + 1);
            var letter = b.Pad(width, 0);
            // After padding, the ink's left edge is Ь's stem, and the arm is painted into the
            // added columns before it.
            var stem = letter.Bounds().Left;
            this.PaintBar(letter, f, above, stem - width, stem - 1);
            return letter;
        }

        private Glyph? Yery()
        {
            var b = this.Soft();
            var i = this.S('I');
            return b is null || i is null ? null : Glyph.Join(b, i, 1);
        }

        /// <summary>
        ///     <c>Э</c>, or <c>Є</c> when not <paramref name="reversed"/>, is <c>C</c> with
        ///     the middle bar of <c>E</c>, two thirds of its length, drawn in from the inner
        ///     edge of the curve.
        /// </summary>
        private Glyph? E(bool reversed)
        {
            var c = this.S('C');
            var e = this.S('E');
            if (c is null || e is null)
            {
                return null;
            }

            var top = this.TopBar(e);
            var foot = this.FootBar(e);
            // Rows inside the top and foot bar runs are skipped, leaving E's middle bar.
            var rows = this.BarRows(e, y => !top.Contains(y) && !foot.Contains(y));
            if (rows.Count == 0)
            {
                return null;
            }

            // Mirrored returns null only for a null glyph, so ! holds here. For Э the curve is on
            // the right.
            var letter = reversed ? this.Mirrored(c)! : c.Clone();
            // The arm is two thirds of the middle bar's length past the stem, and at least 2.
            // Example: ink from column 1, stem 2 and a bar to column 7 give a length of 5, so the
            // arm is 3.
            var arm = Math.Max(2, (e.LastInk(rows[0]) - e.Bounds().Left - this.metrics.Stem + 1)
                * 2 / 3);
            foreach (var y in rows)
            {
                var colour = this.BarColour(e, y);
                if (reversed)
                {
                    // From the right stroke's outer edge, this walks left past its ink to the
                    // first clear cell inside the curve, and the arm is drawn leftward from there.
                    int far = letter.LastInk(y);
                    while (far > 0 && letter.Ink(far, y))
                    {
                        far--;
                    }

                    for (var i = 0; i < arm; i++)
                    {
                        letter[far - i, y] = colour;
                    }
                }
                else
                {
                    // For Є, this walks right past the left stroke and the arm is drawn rightward.
                    int far = letter.FirstInk(y);
                    while (far < letter.Width - 1 && letter.Ink(far, y))
                    {
                        far++;
                    }

                    for (var i = 0; i < arm; i++)
                    {
                        letter[far + i, y] = colour;
                    }
                }
            }

            return letter;
        }

        /// <summary><c>Ю</c> is <c>I</c>, a short bar cut from the crossbar of <c>H</c>, and <c>O</c>.</summary>
        private Glyph? Yu()
        {
            var i = this.S('I');
            var o = this.S('O');
            var stems = this.Stems();
            var h = this.S('H');
            if (i is null || o is null || stems is null || stems.Value.Crossbar.Count == 0 || h is null)
            {
                return null;
            }

            var gap = Math.Max(1, this.metrics.Stem);
            var bar = new Glyph(gap, h.Height);
            var (_, x0, x1, crossbar) = stems.Value;
            foreach (var y in crossbar)
            {
                // Each crossbar row takes its colour from the middle of H's crossbar.
                var colour = h[(x0 + x1) / 2, y];
                for (var d = 0; d < gap; d++)
                {
                    bar[d, y] = colour;
                }
            }

            return Glyph.Join(Glyph.Join(i, bar, 0), o, 0);
        }

        /// <summary>
        ///     <c>ю</c> is <c>I</c> at the small letters' height, a short bar from the
        ///     crossbar of <c>H</c> set at the middle of <c>o</c>, and <c>o</c>.
        /// </summary>
        private Glyph? SmallYu()
        {
            var i = Height(this.S('I'), this.metrics.SmallTop);
            var smallO = this.S('o');
            var stems = this.Stems();
            var h = this.S('H');
            if (i is null || smallO is null || stems is null || stems.Value.Crossbar.Count == 0 || h is null)
            {
                return null;
            }

            var (_, _, oTop, oBottom) = smallO.Bounds();
            var waist = (oTop + oBottom) / 2;
            var gap = new Glyph(Math.Max(1, this.metrics.Stem), smallO.Height);
            for (var i2 = 0; i2 < stems.Value.Crossbar.Count; i2++)
            {
                // The crossbar rows are centred on o's middle row. Example: o from row 5 to row 11
                // with two bar rows gives rows 7 and 8.
                var y = waist - stems.Value.Crossbar.Count / 2 + i2;
                var colour = h[(stems.Value.X0 + stems.Value.X1) / 2, stems.Value.Crossbar[i2]];
                for (var x = 0; x < gap.Width; x++)
                {
                    gap[x, y] = colour;
                }
            }

            return Glyph.Join(Glyph.Join(i, gap, 0), smallO, 0);
        }

        private Glyph? Ef()
        {
            var o = this.S('O');
            var i = this.S('I');
            return o is null || i is null ? null : this.Through(o, i, i.Bounds().Top, i.Bounds().Bottom);
        }

        /// <summary><c>ф</c> is <c>o</c> crossed by the stem of <c>l</c>, with the descender of <c>p</c> under its middle.</summary>
        private Glyph? SmallEf()
        {
            var o = this.S('o');
            var l = this.S('l');
            var p = this.S('p');
            if (o is null || l is null || p is null)
            {
                return null;
            }

            var result = this.Through(o, l, l.Bounds().Top, l.Bounds().Bottom);
            var stem = p.Bounds().Left;
            var middle = (o.Bounds().Left + o.Bounds().Right) / 2;
            // The descender is centred under o, at the same columns as the stem drawn through it.
            var stemX = middle - this.metrics.Stem / 2;
            // The descender runs from the first row below H's foot down to p's lowest ink, and p's
            // stem is read from its left ink edge.
            for (var y = this.metrics.Baseline; y <= p.Bounds().Bottom; y++)
            {
                for (var d = 0; d < this.metrics.Stem; d++)
                {
                    result[stemX + d, y] = p[stem + d, y];
                }
            }

            return result;
        }

        /// <summary>The round letter crossed at its middle by the other letter's stem, from <paramref name="top"/> to <paramref name="bottom"/>.</summary>
        private Glyph Through(Glyph round, Glyph stem, int top, int bottom)
        {
            var result = round.Clone();
            var (left, right, _, _) = round.Bounds();
            var middle = (left + right) / 2;
            var stemX = middle - this.metrics.Stem / 2;
            // The stem's start column and width are read at the middle row between top and bottom,
            // and the width is never more than the measured Stem.
            var stemY = (top + bottom) / 2;
            var stemLeft = stem.FirstInk(stemY);
            var stemWidth = Math.Max(1, Math.Min(this.metrics.Stem, stem.RunFrom(stemLeft, stemY)));
            for (var y = top; y <= bottom; y++)
            {
                // Each row is read from where its own ink starts, if that is within two cells of
                // the middle row's start, and otherwise from that start. It is written to the same
                // columns, so a stem that drifts is set straight.
                var lineLeft = stem.FirstInk(y) >= 0 && Math.Abs(stem.FirstInk(y) - stemLeft) <= 2
                    ? stem.FirstInk(y)
                    : stemLeft;
                for (var d = 0; d < stemWidth; d++)
                {
                    // Only inked cells are copied, so the round letter shows between them. Cells
                    // beyond the round letter's size are dropped.
                    if (stem.Ink(lineLeft + d, y))
                    {
                        result[stemX + d, y] = stem[lineLeft + d, y];
                    }
                }
            }

            return result;
        }

        private Glyph? Dots(Glyph? glyph)
        {
            var eDiaeresis = this.S('ë');
            var e = this.S('e');
            if (glyph is null || eDiaeresis is null || e is null)
            {
                return glyph;
            }

            var dots = eDiaeresis.Rows(0, e.Bounds().Top - 1);
            // When ë has no ink above e's top, the letter comes back unmarked rather than null.
            return dots.Bounds().Left < 0 ? glyph : Above(glyph, dots);
        }

        /// <summary>A breve, half the letter's width and at least three cells, in the colour most used along its top row.</summary>
        private Glyph? Breve(Glyph? glyph)
        {
            if (glyph is null)
            {
                return null;
            }

            var (left, right, top, _) = glyph.Bounds();
            var letterColour = glyph.MostUsed(top);
            var width = Math.Max(3, (right - left + 1) / 2);
            var mark = new Glyph(width, 2);
            // The mark is two rows: the end cells on the top row and the middle cells on the row
            // under them. Example: width 5 inks columns 0 and 4, then columns 1 to 3.
            mark[0, 0] = mark[width - 1, 0] = letterColour;
            for (var x = 1; x < width - 1; x++)
            {
                mark[x, 1] = letterColour;
            }

            return Above(glyph, mark);
        }

        /// <summary><c>Ґ</c> is <c>Г</c> with one cell added above the end of its arm.</summary>
        private static Glyph? Upturn(Glyph? ге)
        {
            if (ге is null)
            {
                return null;
            }

            var top = ге.Bounds().Top;
            // With ink on row 0 there is no room above, and Г comes back unchanged.
            if (top == 0)
            {
                return ге;
            }

            var glyph = ге.Clone();
            var x = ге.LastInk(top);
            glyph[x, top - 1] = ге[x, top];
            return glyph;
        }

        /// <summary>
        ///     <paramref name="mark"/> centred over the letter's ink with one clear row
        ///     between them; a letter too tall for the mark is first brought down.
        /// </summary>
        private static Glyph Above(Glyph glyph, Glyph mark)
        {
            var (markLeft, markRight, markTop, markBottom) = mark.Bounds();
            var markHeight = markBottom - markTop + 1;
            // The mark needs its own rows plus one clear row. A letter whose ink starts higher
            // than that is brought down first, with its foot kept.
            var letter = glyph.Bounds().Top < markHeight + 1 ? glyph.ToTop(markHeight + 1) : glyph;
            var (left, right, top, _) = letter.Bounds();
            // This centres the mark on the ink. Example: ink columns 2 to 9 and a mark 3 wide give
            // 12 / 2 - 1 = 5, so the mark covers columns 5 to 7.
            var x0 = (left + right + 1) / 2 - (markRight - markLeft + 1) / 2;
            var result = letter.Clone();
            for (var row = 0; row < markHeight; row++)
            {
                for (var x = markLeft; x <= markRight; x++)
                {
                    if (mark.Ink(x, markTop + row))
                    {
                        // The mark's last row lands at top - 2, leaving row top - 1 clear.
                        result[x0 + x - markLeft, top - 1 - markHeight + row] = mark[x, markTop + row];
                    }
                }
            }

            return result;
        }
    }

    /// <summary>A letter held as its palette indices, <see cref="Clear"/> where there is no ink.</summary>
    private sealed class Glyph
    {
        private readonly byte[] _pixels;

        public Glyph(int width, int height)
        {
            this._pixels = Enumerable.Repeat(Clear, width * height).ToArray();
            this.Width = width;
            this.Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public byte this[int x, int y]
        {
            // Reads outside the image give Clear and writes outside are dropped. The builders that
            // draw past the edges rely on this.
            get => x < 0 || y < 0 || x >= this.Width || y >= this.Height ? Clear : this._pixels[y * this.Width + x];
            set
            {
                if (x >= 0 && y >= 0 && x < this.Width && y < this.Height)
                {
                    this._pixels[y * this.Width + x] = value;
                }
            }
        }

        public static Glyph From(IndexedImage image)
        {
            var glyph = new Glyph(image.Width, image.Height);
            image.Pixels.CopyTo(glyph._pixels, 0);
            return glyph;
        }

        /// <summary>
        ///     <paramref name="first"/> with <paramref name="second"/> after it, <paramref name="gap"/>
        ///     clear columns apart, each kept its own width.
        /// </summary>
        public static Glyph Join(Glyph first, Glyph second, int gap)
        {
            var firstRight = first.Bounds().Right;
            var (secondLeft, secondRight, _, _) = second.Bounds();
            // This places second's first ink gap columns after first's last ink. Example: first
            // ending at column 5, second's ink starting at column 1 and gap 1 give shift 6, so
            // second's ink starts at column 7.
            var shift = firstRight + 1 + gap - secondLeft;
            var joined = new Glyph(Math.Max(firstRight + 1, shift + second.Width),
                Math.Max(first.Height, second.Height));
            for (var y = 0; y < joined.Height; y++)
            {
                // first keeps its left bearing, the columns right of its ink are left off, and
                // only second's ink is copied.
                for (var x = 0; x <= firstRight; x++)
                {
                    joined[x, y] = first[x, y];
                }

                for (var x = secondLeft; x <= secondRight; x++)
                {
                    if (second.Ink(x, y))
                    {
                        joined[shift + x, y] = second[x, y];
                    }
                }
            }

            return joined;
        }

        public bool Ink(int x, int y) => this[x, y] != Clear;

        public Glyph Clone()
        {
            var glyph = new Glyph(this.Width, this.Height);
            this._pixels.CopyTo(glyph._pixels, 0);
            return glyph;
        }

        public bool SameAs(Glyph other) =>
            this.Width == other.Width
            && this.Height == other.Height
            && this._pixels.AsSpan().SequenceEqual(other._pixels);

        /// <summary>Left, right, top and bottom of the ink, or all four <c>-1</c> when there is none.</summary>
        public (int Left, int Right, int Top, int Bottom) Bounds()
        {
            var left = this.Width;
            var right = -1;
            var top = this.Height;
            var bottom = -1;
            for (var y = 0; y < this.Height; y++)
            {
                for (var x = 0; x < this.Width; x++)
                {
                    if (this.Ink(x, y))
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = y;
                    }
                }
            }

            // Callers test Left < 0 to find a glyph without ink.
            return right < 0 ? (-1, -1, -1, -1) : (left, right, top, bottom);
        }

        /// <summary>The first column with ink in row <paramref name="y"/>, or <c>-1</c> where there is none.</summary>
        public int FirstInk(int y)
        {
            for (var x = 0; x < this.Width; x++)
            {
                if (this.Ink(x, y))
                {
                    return x;
                }
            }

            return -1;
        }

        /// <summary>The last column with ink in row <paramref name="y"/>, or <c>-1</c> where there is none.</summary>
        public int LastInk(int y)
        {
            for (var x = this.Width - 1; x >= 0; x--)
            {
                if (this.Ink(x, y))
                {
                    return x;
                }
            }

            return -1;
        }

        /// <summary>How many inked cells there are from column <paramref name="x"/> along row <paramref name="y"/>.</summary>
        public int RunFrom(int x, int y)
        {
            var run = 0;
            // The run ends at the first clear cell, and the indexer gives Clear past the edge, so
            // the loop always stops.
            while (this.Ink(x + run, y))
            {
                run++;
            }

            return run;
        }

        /// <summary>The colour used most along row <paramref name="y"/>.</summary>
        public byte MostUsed(int y)
        {
            var counts = new Dictionary<byte, int>();
            for (var x = 0; x < this.Width; x++)
            {
                if (this.Ink(x, y))
                {
                    counts[this[x, y]] = counts.GetValueOrDefault(this[x, y]) + 1;
                }
            }

            return counts.Count == 0 ? Clear : counts.MaxBy(pair => pair.Value).Key;
        }

        /// <summary>The glyph reflected across a vertical axis through its ink.</summary>
        public Glyph Mirror()
        {
            var (left, right, _, _) = this.Bounds();
            var mirrored = new Glyph(this.Width, this.Height);
            for (var y = 0; y < this.Height; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    // The reflection is about the middle of the ink, so the ink keeps the same
                    // columns.
                    mirrored[left + right - x, y] = this[x, y];
                }
            }

            return mirrored;
        }

        /// <summary>
        ///     The glyph set slanted: a row moves sideways in proportion to its distance
        ///     from <paramref name="baseRow"/> and the measured slant, and the glyph widens
        ///     enough for the part that moves.
        /// </summary>
        public Glyph Shear(double slant, int baseRow)
        {
            // A row moves right by the slant times its height above baseRow, rounded, and baseRow
            // itself stays put. Example: slant 0.3, baseRow 10, height 12: row 0 moves 3 and row
            // 11 moves round(-0.3) = 0, so the glyph gains 3 columns.
            var shift = Enumerable.Range(0, this.Height).Select(y => (int)Math.Round(slant * (baseRow - y))).ToArray();
            // Subtracting the smallest shift keeps every shift at zero or more, so rows below
            // baseRow that would move left still land inside the glyph.
            var leftmost = shift.Min();
            var sheared = new Glyph(this.Width + shift.Max() - leftmost, this.Height);
            for (var y = 0; y < this.Height; y++)
            {
                for (var x = 0; x < this.Width; x++)
                {
                    sheared[x + shift[y] - leftmost, y] = this[x, y];
                }
            }

            return sheared;
        }

        /// <summary>Columns <paramref name="x0"/> to <paramref name="x1"/> of the glyph, with everything else cleared.</summary>
        public Glyph Columns(int x0, int x1)
        {
            var result = new Glyph(this.Width, this.Height);
            for (var y = 0; y < this.Height; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    result[x, y] = this[x, y];
                }
            }

            return result;
        }

        /// <summary>Rows <paramref name="y0"/> to <paramref name="y1"/> of the glyph, with everything else cleared.</summary>
        public Glyph Rows(int y0, int y1)
        {
            var result = new Glyph(this.Width, this.Height);
            for (var y = Math.Max(0, y0); y <= Math.Min(this.Height - 1, y1); y++)
            {
                for (var x = 0; x < this.Width; x++)
                {
                    result[x, y] = this[x, y];
                }
            }

            return result;
        }

        /// <summary>The glyph with clear columns added at both sides.</summary>
        public Glyph Pad(int left, int right)
        {
            var padded = new Glyph(this.Width + left + right, this.Height);
            for (var y = 0; y < this.Height; y++)
            {
                for (var x = 0; x < this.Width; x++)
                {
                    padded[x + left, y] = this[x, y];
                }
            }

            return padded;
        }

        /// <summary>The ink set a fixed <paramref name="bearing"/> in with a <paramref name="padding"/> after it.</summary>
        public Glyph Fitted(int bearing, int padding)
        {
            var (left, right, _, _) = this.Bounds();
            // Example: bearing 1, ink 6 columns wide and padding 2 give a width of 9.
            var fitted = new Glyph(bearing + (right - left + 1) + padding, this.Height);
            for (var y = 0; y < this.Height; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    fitted[bearing + x - left, y] = this[x, y];
                }
            }

            return fitted;
        }

        /// <summary>
        ///     The letter squeezed or stretched, its foot kept in place, until its ink
        ///     starts on row <paramref name="top"/>: to squeeze, the row most like the one
        ///     above it, nearest the middle, goes each time; to stretch, the row under the
        ///     top is repeated.
        /// </summary>
        public Glyph ToTop(int top)
        {
            var rows = Enumerable.Range(0, this.Height).Select(this.RowAt).ToList();
            var (_, _, inkTop, bottom) = this.Bounds();
            // Squeezing drops one inner row and pushes a clear row in at the top, so the ink top
            // moves down one row per pass. It stops once the ink is two rows tall, so the result
            // can still start above top.
            while (inkTop < top && bottom - inkTop > 1)
            {
                var middle = (inkTop + bottom) / 2d;
                // Only rows strictly between the ink top and bottom may go. Difference ignores
                // colour, so the row whose ink outline best repeats the one above goes first, with
                // ties going to the row nearest the middle.
                var spare = Enumerable.Range(inkTop + 1, Math.Max(0, bottom - inkTop - 1))
                    .OrderBy(y => Difference(rows[y], rows[y - 1]))
                    .ThenBy(y => Math.Abs(y - middle))
                    .First();
                rows.RemoveAt(spare);
                rows.Insert(0, Enumerable.Repeat(Clear, this.Width).ToArray());
                inkTop++;
            }

            // Stretching repeats the row under the ink top and drops row 0, which is clear while
            // inkTop > 0, so the letter grows upward with its foot in place.
            while (inkTop > top && inkTop > 0)
            {
                // The clamp to bottom covers ink that is only one row tall.
                var row = rows[Math.Min(inkTop + 1, bottom)].ToArray();
                rows.Insert(inkTop + 1, row);
                rows.RemoveAt(0);
                inkTop--;
            }

            var glyph = new Glyph(this.Width, this.Height);
            for (var y = 0; y < this.Height; y++)
            {
                rows[y].CopyTo(glyph._pixels, y * this.Width);
            }

            return glyph;
        }

        private byte[] RowAt(int y) => this._pixels.AsSpan(y * this.Width, this.Width).ToArray();

        private static int Difference(byte[] a, byte[] b)
        {
            var apart = 0;
            for (var x = 0; x < a.Length; x++)
            {
                if ((a[x] == Clear) != (b[x] == Clear))
                {
                    apart++;
                }
            }

            return apart;
        }

        public IndexedImage ToImage() => new(this.Width, this.Height, this._pixels.ToArray());
    }
}
