using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Client.Rendering;

/// <summary>
/// The picture the screens draw on: the window's size divided by the interface scale, enlarged to
/// the window when the frame is shown. Screens and the mouse work in its pixels.
/// </summary>
internal static class ScreenCanvas
{
    private static RenderTarget2D? _target;

    /// <summary>The interface scale the settings ask for, 1 to 4; 0 follows the system's.</summary>
    public static int Requested { get; set; }

    /// <summary>The scale that 0 stands for: the system's display scale, rounded, at least 1.</summary>
    public static int AutomaticScale { get; private set; } = 1;

    /// <summary>How many window pixels each canvas pixel takes this frame.</summary>
    public static int Scale { get; private set; } = 1;

    /// <summary>
    /// The system's display scale (its DPI over 96) as SDL reports it; 1 where it reports none.
    /// </summary>
    public static unsafe double SystemDpiScale()
    {
        nint getDisplayDpi = MouseCapture.Function("SDL_GetDisplayDPI");
        float diagonal, horizontal, vertical;
        return getDisplayDpi != 0
               && ((delegate* unmanaged<int, float*, float*, float*, int>)getDisplayDpi)(0, &diagonal, &horizontal, &vertical) == 0
            ? Math.Max(1, horizontal / 96.0)
            : 1;
    }

    /// <summary>
    /// Makes the canvas the device's target, sized for the window and the scale.
    /// </summary>
    public static void Bind(GraphicsDevice device)
    {
        Point window = device.PresentationParameters.Bounds.Size;
        AutomaticScale = Math.Clamp((int)Math.Round(SystemDpiScale()), 1, 4);
        Scale = Requested > 0 ? Requested : AutomaticScale;
        // The game's 640 by 480 picture must fit on the canvas, so the scale gives way first.
        while (Scale > 1 && !MouseGrabPolicy.CoversGame(new Point(window.X / Scale, window.Y / Scale)))
            Scale--;
        int width = Math.Max(1, window.X / Scale), height = Math.Max(1, window.Y / Scale);
        if (_target is null || _target.Width != width || _target.Height != height)
        {
            _target?.Dispose();
            // Kept across target switches: a screen may draw elsewhere and bind the canvas again.
            _target = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0,
                RenderTargetUsage.PreserveContents);
        }
        device.SetRenderTarget(_target);
    }

    /// <summary>The mouse in canvas pixels.</summary>
    public static MouseState ToCanvas(MouseState mouse) => new(
        mouse.X / Scale, mouse.Y / Scale, mouse.ScrollWheelValue,
        mouse.LeftButton, mouse.MiddleButton, mouse.RightButton, mouse.XButton1, mouse.XButton2,
        mouse.HorizontalScrollWheelValue);

    /// <summary>Shows the canvas in the window, each pixel enlarged to a square of the scale.</summary>
    public static void Present(GraphicsDevice device, SpriteBatch batch)
    {
        device.SetRenderTarget(null);
        device.Clear(Color.Black);
        if (_target is null)
            return;
        batch.Begin(blendState: BlendState.Opaque, samplerState: SamplerState.PointClamp);
        batch.Draw(_target, new Rectangle(0, 0, _target.Width * Scale, _target.Height * Scale), Color.White);
        batch.End();
    }

    /// <summary>Writes the canvas to a PNG file, making its folder if need be.</summary>
    public static void SaveAsPng(string path)
    {
        if (_target is null)
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using FileStream file = File.Create(path);
        _target.SaveAsPng(file, _target.Width, _target.Height);
    }
}
