/*
 * Maps an animation frame to a figure's screen position. Callers get a marker from one of the
 * static factories and ask At for each frame. A static marker ignores the frame. A per-frame
 * marker reads a table. A linear marker spreads the move evenly over the animation's length. A
 * keyframe marker interpolates between keyed frames.
 */
namespace BrileRel.Client.Maps;

// where a mood's figure stands each frame of an animation
internal abstract record MoodMarker
{
	/// <summary>
	/// length is the animation's frame count, and only the linear marker reads it.
	/// </summary>
	public abstract (int X, int Y) At(int frame, int length);

	public static MoodMarker Static(int x, int y) => new StaticMarker((x, y));
	public static MoodMarker PerFrame(params (int X, int Y)[] positions) => new PerFrameMarker(positions);
	public static MoodMarker Linear((int X, int Y) from, (int X, int Y) to) => new LinearMarker(from, to);
	public static MoodMarker Keyframes((int X, int Y) start, params (int Frame, int X, int Y)[] keys) => new KeyframeMarker(start, keys);

	private sealed record StaticMarker((int X, int Y) Position) : MoodMarker
	{
		public override (int X, int Y) At(int frame, int length) => Position;
	}

	private sealed record PerFrameMarker((int X, int Y)[] Positions) : MoodMarker
	{
		/// <summary>
		/// Frames below 0 get the first position, and frames past the end get the last.
		/// </summary>
		public override (int X, int Y) At(int frame, int length) => Positions[Math.Clamp(frame, 0, Positions.Length - 1)];
	}

	private sealed record LinearMarker((int X, int Y) From, (int X, int Y) To) : MoodMarker
	{
		public override (int X, int Y) At(int frame, int length)
		{
			// Dividing by length - 1 makes the last frame land exactly on To. With length 5 and
			// frame 2, n is 0.5, so X going from 0 to 10 gives 5. A length of 1 or less stays on
			// From.
			double n = length <= 1 ? 0.0 : (double)frame / (length - 1);
			// Flooring matters for negative moves: from 0 to -3 at n 0.5 is -1.5, which gives -2.
			return (Lerp(From.X, To.X, n), Lerp(From.Y, To.Y, n));
		}
	}

	// moves between keyed positions, holding the last one after the final key
	private sealed record KeyframeMarker((int X, int Y) Start, (int Frame, int X, int Y)[] Keys) : MoodMarker
	{
		public override (int X, int Y) At(int frame, int length)
		{
			int fromFrame = 0, fromX = Start.X, fromY = Start.Y;
			// Keys must be in rising frame order. With Start (0,0) and one key (4,8,0), frame 2
			// gives X 4, and frame 4 onward gives (8,0).
			foreach((int toFrame, int toX, int toY) in Keys)
			{
				if(frame < toFrame)
				{
					double n = (double)(frame - fromFrame) / (toFrame - fromFrame);
					return (Lerp(fromX, toX, n), Lerp(fromY, toY, n));
				}

				fromFrame = toFrame;
				fromX = toX;
				fromY = toY;
			}

			return (fromX, fromY);
		}
	}

	// floor rather than truncation
	private static int Lerp(int from, int to, double n) => (int)Math.Floor((to - from) * n + from);
}
