using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Formats;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Maps;

/// <summary>The money sign rising over the map: sprite 1 is the note, sprites 2-11 the digits 0-9
/// of the amount written below it.</summary>
internal sealed class FloatingDollarDrawing : IDisposable
{
    private const int NoteSprite = 1, FirstDigitSprite = 2;
    private const string SpritesFile = "MONEY01V";
    private const int NoteXOffset = -17, NoteYOffset = -60, NoteSpriteHeight = 5;
    private const long RiseTicks = 100;

    private readonly SpriteAtlas _green, _blue;

    public FloatingDollarDrawing(GraphicsDevice device, ThemeHospitalInstall install,
        Palette palette, int scale)
    {
        SpriteSheet sheet = install.LoadSpriteSheet("DATA", SpritesFile, false);
        _green = new SpriteAtlas(device, sheet, palette, scale);
        // Same sprites with the banknote palette turned blue, used for insurance payments.
        _blue = new SpriteAtlas(device, sheet,
            Palette.Parse(BanknotePalette.MakeBlue(
                install.ReadDataFile("DATA", "MPALETTE.DAT"))), scale);
    }

    public void SetScale(int scale) { _green.SetScale(scale); _blue.SetScale(scale); }

    public void Draw(SpriteBatch batch, FloatingDollarSign sign, int anchorX, int anchorY,
        long tick, bool insuranceBlue = true)
    {
        // Passing false for insuranceBlue draws insurance signs green too.
        SpriteAtlas atlas = sign.Insurance && insuranceBlue ? _blue : _green;
        int noteX = anchorX + NoteXOffset;
        // Rises one pixel per tick for 100 ticks, then holds; negative age counts as zero.
        int noteY = anchorY + NoteYOffset - (int)Math.Clamp(sign.Age(tick), 0L, RiseTicks);
        atlas.Draw(batch, NoteSprite, noteX, noteY, Microsoft.Xna.Framework.Color.White);

        string digits = sign.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Centres the 5-pixel-wide digits: one digit starts at 18, three at 13, four at 10.
        int wordX = (int)Math.Floor(10.5 + (20 - 5 * digits.Length) / 2.0);
        for (int i = 0; i < digits.Length; i++)
            if (digits[i] is >= '0' and <= '9')
                atlas.Draw(batch, FirstDigitSprite + (digits[i] - '0'),
                    noteX + wordX + 5 * i, noteY + NoteSpriteHeight, Microsoft.Xna.Framework.Color.White);
    }

    public void Dispose()
    {
        _green.Dispose();
        _blue.Dispose();
    }
}

/// <summary>The game palette with its greens turned blue, for the insurance banknote.</summary>
internal static class BanknotePalette
{
    /// <summary>A copy of the RGB palette data in which every entry that is more green than red
    /// and blue has its green and blue swapped.</summary>
    public static byte[] MakeBlue(byte[] palette)
    {
        byte[] blue = (byte[])palette.Clone();
        int stride = palette.Length / Palette.Size;
        for (int i = 0; i + 2 < blue.Length; i += stride)
            if (blue[i + 1] > blue[i] && blue[i + 1] > blue[i + 2])
                (blue[i + 1], blue[i + 2]) = (blue[i + 2], blue[i + 1]);
        return blue;
    }
}
