/*
 * Builds and clamps to a diamond-shaped region of allowed positions centred at (X, Y), with reach
 * W along x and H along y. For derives the diamond from map size and view size, and Limit projects
 * an outside point onto the nearest edge or corner.
 */
namespace BrileRel.Content.Interface;
public readonly record struct VisibleDiamond(double X, double Y, double W, double H) {
    public static VisibleDiamond For( int mapSize, double width, double height, bool mapEditor = false ) {
        double extra = mapEditor ? System.Math.Max( width / 2.0, height ) : 0.0; //needed for map editor's corner objects
        // For example, mapSize 10, width 100, height 50 and no editor give X = -50, Y = 135, W =
        // 220 and H = 110, so H stays half of W.
        return new(
            X: -width / 2.0,
            Y: 16 * mapSize - height / 2.0,
            W: 32 * mapSize - height - width / 2.0 + extra,
            H: 16 * mapSize - height / 2.0 - width / 4.0 + extra / 2.0 );
    }

    //getting any value above this will let you see the whole map
    public static double MinimumZoom( int mapSize, int width, int height ) =>
        ( width + 2.0 * height ) / ( 64.0 * mapSize ) + 0.001;

    /// <summary>
    /// Goes true once height plus half the width exceeds 32 times mapSize plus extra.
    /// </summary>
    public bool IsEmpty => W < 0.0 || H < 0.0;

    //clamps into the diamond, then floors for display
    public (double, double) Limit( double x, double y ) {
        double baseX = x - X;
        double baseY = y - Y;
        // The inside test uses only W, so it relies on H being W/2, as For builds it.
        if( System.Math.Abs( baseX ) + 2 * System.Math.Abs( baseY ) <= W )
            return ( x, y );

        //normalization
        double v = System.Math.Sqrt( 0.2 );
        double a, b, c;
        double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
        // The quadrant picks the edge. (a, b) is that edge's unit outward normal, and c is the
        // point's distance beyond it.
        switch( ( baseX >= 0, baseY >= 0 ) ) {
            case (true, true):
                x0 = W - 0;
                y1 = H - 0;
                a = v;
                b = 2 * v;
                c = baseX * a + baseY * b - x0 * a;
                break;
            case (true, false):
                x1 = W;
                y0 = -H;
                a = v;
                b = -2 * v;
                c = baseX * a + baseY * b - x1 * a;
                break;
            case (false, true):
                x1 = -W;
                y0 = H;
                a = -v;
                b = 2 * v;
                c = baseX * a + baseY * b - x1 * a;
                break;
            default:
                x0 = -W;
                y1 = -H;
                a = -v;
                b = -2 * v;
                c = baseX * a + baseY * b - x0 * a;
                break;
        }
        double det = a * y1 - b * x1;
        double det_i = a * y0 - b * x0;
        double det_asj = a * baseY - b * baseX;
        // The position along the edge, compared with its two end corners, decides whether to snap
        // to a corner.
        if( det_asj < det_i ) {
            x = x0 + X;
            y = y0 + Y;
        }
        else if( det_asj > det ) {
            x = x1 + X;
            y = y1 + Y;
        }
        else {
            //clamp onto the edge
            x = x - c * a;
            y = y - c * b;
        }
        return ( System.Math.Floor( x ), System.Math.Floor( y ) );
    }
}
