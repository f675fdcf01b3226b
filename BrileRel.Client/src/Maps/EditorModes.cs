namespace BrileRel.Client.Maps;

/// <summary>
/// The modes of the map editor.
/// </summary>
internal enum EditorMode
{
	/// <summary>
	/// None is 0, so it is the mode of a field never set.
	/// </summary>
	None,
	Sprite,
	DeleteWall,
	Parcel,
	Camera,
	Heliport,
	Paste
}

/// <summary>
/// Which list of sprites the editor's panel shows.
/// </summary>
internal enum EditorSpriteKind
{
	Floor,
	Road,
	Hospital,
	North,
	West
}

/// <summary>
/// The step the edit panel is on.
/// </summary>
internal enum EditPanelStep
{
	/// <summary>
	/// None is 0, so a fresh field is on no step.
	/// </summary>
	None,
	Walls,
	Door,
	Windows,
	Objects
}
