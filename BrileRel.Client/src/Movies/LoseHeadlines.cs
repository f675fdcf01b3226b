using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using BrileRel.Client.Rendering;
using BrileRel.Client.Ui;
using BrileRel.Content;

namespace BrileRel.Client.Movies;

/// <summary>
/// The ''Bad news'' headlines of the losing movies: TEXT 38 holds six lists of headline
/// indexes, one per movie. The print is the transparent <c>LOSE.PL8</c> stamp in
/// <c>FONT39V</c> (<c>FONT40V</c> for a wide headline), centred with its top row at 132 —
/// 138 for the taller stamp. The print is rendered once on a 640x480 canvas, enlarged
/// when the headline is too wide, and overlaid on the movie.
/// </summary>
internal static class LoseHeadlines
{
    public const int Width = 640;
    public const int Height = 480;

    /// <summary>The headline strings of the list-th <c>BAD NEWS</c> movie (1..6), in list order.</summary>
    public static IReadOnlyList<string> For(int number, OriginalTexts? texts)
    {
        // No texts, or a number outside 1..6, gives an empty list.
        if (texts is null || number < 1 || number > Strings.Length)
            return [];
        List<string> headlines = [];
        // Missing or empty strings are dropped, so the result can be shorter than the index list.
        headlines.AddRange(Strings[number - 1].Select(index => texts.String(38, index))
                                              .OfType<string>()
                                              .Where(text => text.Length > 0));
        return headlines;
    }

    /// <summary>When the movie's headline appears: just before its last frame.</summary>
    public static TimeSpan Before(int number)
        => TimeSpan.FromMilliseconds(number >= 1 && number <= MillisecondsBeforeEnd.Length
            ? MillisecondsBeforeEnd[number - 1] : 1000);

    /// <summary>
    /// The headline printed on a transparent canvas of the screen's shape, enlarged when the
    /// headline is too wide to fit. Null when the stamp font is missing.
    /// </summary>
    public static Texture2D? Render(GraphicsDevice device, OriginalGraphics? graphics, string headline)
    {
        TextRenderer? stamp = graphics?.Font("FONT39V", "LOSE.PL8");
        if (stamp is null)
            return null;
        bool tall = false;
        (int width, int glyphHeight) = stamp.Measure(headline);
        // A bitmap headline wider than 590 pixels is set in the taller FONT40V stamp instead.
        bool trueType = stamp.IsTrueTypeFor(headline);
        // A TrueType headline never switches stamp. Graphics is non-null here because the first
        // stamp came from it.
        if (!trueType && width > 590 && graphics!.Font("FONT40V", "LOSE.PL8") is { } wider)
        {
            stamp = wider;
            tall = true;
            (width, glyphHeight) = stamp.Measure(headline);
        }

        // For example, a width of 700 gives 708/618 ≈ 1.146, which makes a 734x550 canvas. Any
        // width up to 610 keeps a scale of 1.
        double scale = Math.Max(1.0, (width + 8) / 618.0);
        // A TrueType print is centred in a 52-pixel band starting at 132. A glyph height of 40 at
        // scale 1 gives a top row of 138.
        double topRow = trueType ? 132 + (52 - glyphHeight / scale) / 2
                      : tall ? 138 : 132;
        int canvasWidth = (int)Math.Ceiling(Width * scale);
        int canvasHeight = (int)Math.Ceiling(Height * scale);
        RenderTarget2D target = new(device, canvasWidth, canvasHeight);
        // The caller's render targets are saved and restored, so its drawing continues on its own
        // target.
        RenderTargetBinding[]? bindings = device.GetRenderTargets();
        device.SetRenderTarget(target);
        device.Clear(Color.Transparent);
        using (SpriteBatch batch = new(device))
        {
            batch.Begin(samplerState: SamplerState.PointClamp);
            stamp.Draw(batch, headline, new Vector2((canvasWidth - width) / 2, (int)(topRow * scale)),
                outline: trueType ? Color.Black : null);
            batch.End();
        }
        device.SetRenderTargets(bindings);
        // The caller owns the target. SetOverlay disposes it when replaced.
        return target;
    }

    // Six headline lists (they count 5, 6, 4, 4, 6 and 5 entries).
    private static readonly int[][] Strings =
    [
        [1, 2, 3, 4, 5],
        [7, 8, 9, 10, 11, 12],
        [14, 15, 16, 17],
        [19, 20, 21, 22],
        [24, 25, 26, 27, 28, 29],
        [36, 37, 38, 39, 40],
    ];

    /// <summary>The original start points (milliseconds before the end).</summary>
    private static readonly int[] MillisecondsBeforeEnd = [1760, 860, 1600, 1000, 860, 780];
}
