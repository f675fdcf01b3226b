using BrileRel.Sim;
using BrileRel.Sim.Maps;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameColor = Microsoft.Xna.Framework.Color;
using GamePoint = Microsoft.Xna.Framework.Point;
using GameRectangle = Microsoft.Xna.Framework.Rectangle;
using GameVector2 = Microsoft.Xna.Framework.Vector2;
using GameVector3 = Microsoft.Xna.Framework.Vector3;

namespace BrileRel.Client.Maps;

/// <summary>Per-frame mouse/keyboard state the build tools consume in <see cref="BuildRoomTool.Update"/> and <see cref="FurnishCorridorTool.Update"/>.</summary>
/// <remarks>
/// The host samples the device once per frame and hands the controller this snapshot, so the controller never
/// touches MonoGame's input queue directly — that keeps the build logic testable without an input device. Per-frame
/// edge signals are exposed as their own flags rather than packed into a bit set: each names exactly one mode
/// action, which is what the controller's branching needs and what a reader expects to find.
/// </remarks>
/// <param name="Hovered">the tile the cursor is over, or <see langword="null"/> outside the map.</param>
/// <param name="FractionX">fractional X position (0..255, in 256ths of a tile) within the hovered tile.</param>
/// <param name="FractionY">fractional Y position within the hovered tile.</param>
/// <param name="LeftDown">whether the host currently holds the left button down (a drag continues).</param>
/// <param name="LeftPressed">whether the left button transitioned to pressed this frame (a click begins).</param>
/// <param name="LeftReleased">whether the left button transitioned to released this frame (a click ends).</param>
/// <param name="RightClicked">whether the right button was released this frame after a press that barely moved (a click, not a drag).</param>
/// <param name="Confirm">whether the host's confirm action (Enter) was pressed this frame.</param>
/// <param name="Back">whether the host's back action (Escape) was pressed this frame.</param>
/// <param name="PickUp">whether the pick-up action ([P]) was pressed this frame.</param>
/// <param name="Rotate">whether the rotate-object shortcut (Space by default) was pressed this frame; turns the object being placed.</param>
/// <param name="Sell">whether the sell shortcut (Delete by default) was pressed this frame while furnishing the corridors.</param>
internal readonly record struct BuildInput(
	TilePosition? Hovered,
	int FractionX,
	int FractionY,
	bool LeftDown,
	bool LeftPressed,
	bool LeftReleased,
	bool RightClicked,
	bool Confirm,
	bool Back,
	bool PickUp,
	bool Rotate = false,
	bool Sell = false);
