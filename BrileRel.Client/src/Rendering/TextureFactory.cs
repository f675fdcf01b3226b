using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Formats;

namespace BrileRel.Client.Rendering;

/// <summary>
/// Indexed sprite pixels to MonoGame textures.
/// </summary>
/// <remarks>
/// Palette indices are resolved to colours here rather than uploaded as index
/// textures.
/// </remarks>
internal static class TextureFactory
{
    /// <summary>Resolves every pixel through the palette with premultiplied alpha.</summary>
    public static Texture2D? Create(GraphicsDevice device, IndexedImage image, Palette palette)
    {
        // Empty images give no texture, so callers must accept null.
        if (image.IsEmpty)
        {
            return null;
        }

        var colors = new Color[image.Pixels.Length];
        for (int i = 0; i < colors.Length; i++)
        {
            PaletteColor entry = palette[image.Pixels[i]];
            // Premultiplied to match SpriteBatch's default blend. For example, (200, 100, 50, 128)
            // becomes (100, 50, 25, 128).
            colors[i] = new Color(
                entry.R * entry.A / 255,
                entry.G * entry.A / 255,
                entry.B * entry.A / 255,
                (int)entry.A);
        }

        var texture = new Texture2D(device, image.Width, image.Height);
        texture.SetData(colors);
        return texture;
    }
}
