using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using BrileRel.Client.Rendering;
using BrileRel.Formats;
using BrileRel.Sim.Maps;

namespace BrileRel.Client.Maps;

/// <summary>
/// Drawing for the room blueprint: the floor tiles being dragged, at half opacity where
/// marked translucent, and the wall pieces, the invalid ones drawn red through a palette
/// remap of their sprites.
/// </summary>
internal sealed class BlueprintDrawing : IDisposable
{
    // The GHOST1.DAT remap table that turns the wall sprites red.
    private const int RedTable = 6;
    private static readonly byte[] NoLayers = [];

    // The wall-piece animations whose sprites get the red remap.
    private static readonly int[] Animations = [RoomBlueprint.WallAnimation, RoomBlueprint.TopCornerAnimation, RoomBlueprint.DoorAnimation, RoomBlueprint.WindowAnimation];

    private readonly SpriteAtlas _blocks;
    private readonly AnimationRenderer _blue;
    private readonly AnimationRenderer _red;

    public BlueprintDrawing(
        GraphicsDevice device,
        ThemeHospitalInstall install,
        SpriteAtlas blocks,
        AnimationRenderer animations,
        SpriteSheet sprites,
        Palette palette)
    {
        _blocks = blocks;
        _blue = animations;
        AnimationSet set = animations.Animations;
        HashSet<int> used = [];
        // Collects every sprite used by any frame of the wall animations, so only those sprites
        // are remapped.
        foreach (int animation in Animations)
        {
            int first = set.FirstFrame(animation);
            for (int time = 0; time < set.Length(first); time++)
                foreach (AnimationElement element in set.Elements(set.Advance(first, time)))
                    used.Add(element.Sprite);
        }
        byte[] table = PaletteRemaps.Parse(install.ReadDataFile("QDATA", "GHOST1.DAT"))[RedTable].ToArray();
        // Unused sprites become empty images, which keeps the indexes aligned with the original
        // sheet.
        SpriteSheet red = SpriteSheet.FromImages(Enumerable.Range(0, sprites.Count)
            .Select(i => used.Contains(i) ? sprites[i].Remap(table) : IndexedImage.Empty));
        // The red renderer shares the blue one's animation set and scale.
        _red = new AnimationRenderer(device, set, red, palette, animations.Scale);
    }

    /// <summary>Keeps the red renderer at the given scale.</summary>
    public void SetScale(int scale) => _red.SetScale(scale);

    public void DrawTile(SpriteBatch batch, RoomBlueprint blueprint, TilePosition tile, int anchorX, int anchorY)
    {
        if (blueprint.FloorAt(tile) is { } floor)
            _blocks.Draw(batch, floor.Sprite, anchorX - 32, anchorY,
                floor.Translucent ? Color.White * 0.50f : Color.White);

        if (blueprint.WallAt(tile) is { } piece)
        {
            // An invalid piece draws the same frame, only through the red sprites.
            AnimationRenderer renderer = piece.Invalid ? _red : _blue;
            int frame = renderer.Animations.FirstFrame(piece.Animation);
            renderer.DrawFrame(batch, frame, anchorX + piece.OffsetX, anchorY + piece.OffsetY,
                NoLayers, piece.West);
        }
    }

    /// <inheritdoc />
    public void Dispose()
        => _red.Dispose();
}
