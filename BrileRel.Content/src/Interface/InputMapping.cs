namespace BrileRel.Content.Interface;

/// <summary>User-facing scrolling options.</summary>
public sealed record ScrollSettings(
    double ScrollSpeed = 2, double ShiftScrollSpeed = 4, double ZoomSpeed = 80,
    double Momentum = .8, bool PreventEdgeScrolling = false);

/// <summary>All input samples that influence one fixed 18ms scrolling step.</summary>
public readonly record struct ScrollInput(
    int KeyX, int KeyY, bool Shift, int EdgeX, int EdgeY, bool Dragging);

public readonly record struct ScrollStep(double X, double Y, double Zoom);

/// <summary>
/// Keyboard, edge, drag and wheel deceleration: keyboard speed 10, edge power 7, momentum threshold .2,
/// zoom momentum limited to 12, and zoom reverting when scaled-window width drops below 200.
/// </summary>
public sealed class MapScrolling(ScrollSettings settings)
{
    public ScrollSettings Settings { get; } = settings;
    public const int TickMilliseconds = 18;

    const double KeyScrollSpeed = 10;
    const int EdgeScrollPower = 7;
    const double MomentumThreshold = .2;
    const double MaxZoomMomentum = 12;
    double _scrollMultiplier = 1;
    double _momentumX, _momentumY, _momentumZ;

    /// <returns>The edge offset; zero when edge scrolling is prevented or the pointer is outside the window.</returns>
    public (int X, int Y) EdgePull(
        int x, int y, int width, int height, bool fullscreen)
    {
        // The edge band is 1 pixel in fullscreen and 8 pixels in a window.
        var border = fullscreen ? 1 : 8;
        if (Settings.PreventEdgeScrolling || x < 0 || y < 0 || x >= width || y >= height) return (0, 0);
        var scrollX = x < border ? -EdgeScrollPower : x >= width - border ? EdgeScrollPower : 0;
        var scrollY = y < border ? -EdgeScrollPower : y >= height - border ? EdgeScrollPower : 0;
        return (scrollX, scrollY);
    }

    /// <summary>Accumulates drag motion and returns its whole part, keeping the fractional remainder.</summary>
    public (int X, int Y) Drag(double dx, double dy, double zoom)
    {
        // Moves opposite the pointer, in map units; momentum left on release becomes the fling
        // that Tick decays.
        _momentumX -= dx / zoom;
        _momentumY -= dy / zoom;
        // Rounds half up, not away from zero.
        var deltaX = (int)Math.Floor(_momentumX + .5);
        var deltaY = (int)Math.Floor(_momentumY + .5);
        _momentumZ = 0;
        _momentumX -= deltaX;
        _momentumY -= deltaY;
        return (deltaX, deltaY);
    }

    public void Wheel(double clicks)
    {
        // Wheel input only counts below 12, so momentum can reach just under 12 plus one wheel's
        // clicks.
        if (Math.Abs(_momentumZ) < MaxZoomMomentum) _momentumZ += clicks;
    }

    public ScrollStep Tick(ScrollInput input)
    {
        double panX = 0, panY = 0, zoom = 0;
        // While dragging, momentum is neither applied nor decayed here.
        if (!input.Dragging)
        {
            // Both axes must drop below .2 to stop; otherwise both decay, by .8 per step by
            // default.
            if (Math.Abs(_momentumX) < MomentumThreshold && Math.Abs(_momentumY) < MomentumThreshold)
                _momentumX = _momentumY = 0;
            else
            {
                _momentumX *= Settings.Momentum;
                _momentumY *= Settings.Momentum;
                panX += _momentumX;
                panY += _momentumY;
            }
            if (Math.Abs(_momentumZ) > MomentumThreshold) zoom = _momentumZ;
            _momentumZ *= Settings.Momentum;
        }

        double keyX = 0, keyY = 0;
        if (input.KeyX != 0 || input.KeyY != 0)
        {
            // Normalised so diagonals are no faster: (1, 1) gives about 7.07 per axis, not 10.
            var length = Math.Sqrt(input.KeyX * input.KeyX + input.KeyY * input.KeyY);
            keyX = input.KeyX / length * KeyScrollSpeed;
            keyY = input.KeyY / length * KeyScrollSpeed;
        }

        if (input.KeyX != 0 || input.KeyY != 0 || input.EdgeX != 0 || input.EdgeY != 0)
        {
            // Held scrolling gains .02 per step, reaching 2 after 50 steps; a step without key or
            // edge input resets it.
            _scrollMultiplier = Math.Min(_scrollMultiplier + .02, 2);
            double horizontal = input.Dragging ? -input.EdgeX : input.EdgeX;
            double vertical = input.Dragging ? -input.EdgeY : input.EdgeY;
            horizontal += keyX;
            vertical += keyY;
            // With defaults, multiplier 1 and one arrow key: 10 × 2 × .25 = 5 per step.
            var speed = _scrollMultiplier * (input.Shift
                ? Settings.ShiftScrollSpeed : Settings.ScrollSpeed) * .25;
            panX += horizontal * speed;
            panY += vertical * speed;
        }
        else _scrollMultiplier = 1;

        return new(panX, panY, zoom);
    }

    /// <returns>The new zoom, or null when the scaled window would be narrower than 200.</returns>
    public double? Zoomed(double zoom, double delta, int screenWidth)
    {
        var screenSize = screenWidth / zoom;
        // Gaussian density of zoom, about .399 at zoom 1, floored at .05. At width 1280, one click
        // gives zoom about 1.0256.
        var exponent = Math.Exp(-((zoom - 1) * (zoom - 1)) / 2) / Math.Sqrt(2 * Math.PI);
        if (exponent < .05 || exponent > 1) exponent = .05;
        screenSize -= delta * Settings.ZoomSpeed * exponent;
        if (screenSize < 200) return null;
        var exact = screenWidth / screenSize;
        return Math.Abs(exact - 1) < .001 ? 1 : exact;
    }
}
