using Microsoft.Xna.Framework.Graphics;
using BrileRel.Formats;

namespace BrileRel.Client.Rendering;

/// <summary>
/// A texture for every sprite of a sheet, in one palette.
/// </summary>
internal sealed class SheetTextures : IDisposable
{
    private readonly Texture2D?[] _textures;

    public SheetTextures(GraphicsDevice device, SpriteSheet sheet, Palette palette)
    {
        Sheet = sheet;
        _textures = new Texture2D?[sheet.Count];
        for (int index = 0; index < sheet.Count; index++)
            _textures[index] = TextureFactory.Create(device, sheet[index], palette);
    }

    public SpriteSheet Sheet { get; }

    public int Count => _textures.Length;

    /// <summary>The sprite's texture; null for an empty sprite.</summary>
    public Texture2D? this[int index] => _textures[index];

    public void Dispose()
    {
        foreach (Texture2D? texture in _textures)
            texture?.Dispose();
    }
}
