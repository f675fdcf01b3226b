/*
 * Builds the base game's content for the Sim. Static readonly fields describe each object and room
 * in this catalogue's own terms through Define and Room, and Create gathers them, with the door,
 * patient and death animation tables, into one GameContent. Define records each object's catalogue
 * number in Bases as it runs, and FromBase reads those numbers back when a later room lists the
 * objects it needs. Fields initialise in textual order, so every object must stay above the rooms
 * that name it. Inside the class, the nested HumanoidType, FootprintFlags and FootprintTile types
 * hide the Sim's types of the same names, which is why the Sim's are reached through the
 * Sim-prefixed aliases. The conversions at the Sim boundary (ToSim, the tile's implicit operator
 * and WithUse) turn catalogue values into the Sim's records.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using SimFootprintFlags = BrileRel.Sim.Definitions.FootprintFlags;
using SimFootprintTile = BrileRel.Sim.Definitions.FootprintTile;
using SimHumanoidType = BrileRel.Sim.Entities.HumanoidType;

namespace BrileRel.Content;

/// <summary>
/// Every definition is built once, during type initialisation, and Create hands those same
/// instances to each GameContent it builds. A failure in any initialiser, such as a repeated
/// catalogue number in Define or an unknown one in FromBase, surfaces as a
/// TypeInitializationException on the first use of the class.
/// </summary>
public static class BaseGameContent
{
	/// <summary>
	/// Each set's four ids run consecutively from 129 + 4 × index. White (0) gives 129–132 and
	/// Green (3) gives 141–144. The window pair follows the four sets, from 145 + 2 × index: White
	/// gives 145–146 and Green 151–152. Static fields initialise in textual order, so these must
	/// stay above every room that uses them, or that room captures null.
	/// </summary>
	public static readonly WallSet WhiteWalls = new(129, 130, 131, 132, 145, 146);
	/// <summary>
	/// Yellow is index 1: its four ids start at 129 + 4 = 133 and its window pair at 145 + 2 = 147.
	/// </summary>
	public static readonly WallSet YellowWalls = new(133, 134, 135, 136, 147, 148);
	/// <summary>
	/// Blue is index 2: its ids run 129 + 8 = 137 through 140, and its windows are 145 + 4 = 149
	/// and 150.
	/// </summary>
	public static readonly WallSet BlueWalls = new(137, 138, 139, 140, 149, 150);
	public static readonly WallSet GreenWalls = new(141, 142, 143, 144, 151, 152);

	/// <summary>
	/// Object ids by the catalogue's own numbers, filled as each object is defined. Like the wall
	/// sets, it must stay above every object.
	/// </summary>
	static readonly Dictionary<int, string> Bases = [];

	/// <summary>
	/// What every machine takes as the Sim's machine record. The catalogue has no crashed, smoke or
	/// repair animations, so the first two are animation 0 and the repair plays none: a handyman's
	/// repair ends as soon as he starts it. Like the bases, it must stay above every object.
	/// </summary>
	static readonly MachineDefinition PlainMachine = new(new(0, 0), new(0, 0), new(null, [], null));

	// ── Generic furniture objects ──

	public static readonly ObjectDefinition Desk = Define("desk", 0, 23, MultiUse: true, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)], MoveOnFrame: 0),
		UseAnimationsByHumanType: Seated(HumanoidType.Doctor, HumanoidType.Nurse));

	/// <summary>
	/// With no use table and no second user, WithUse gives each facing only one use tile, the first
	/// cell in front of the single body tile: (0, 1) facing north, (0, -1) facing south, (-1, 0)
	/// facing east and (1, 0) facing west.
	/// </summary>
	public static readonly ObjectDefinition Cabinet = Define("cabinet", 0, 27, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)], MoveOnFrame: 0));

	/// <summary>
	/// Seated gives each of these ten looks its own zero-frame use entry. If a look were named
	/// twice in the call, ToDictionary would throw during initialisation.
	/// </summary>
	public static readonly ObjectDefinition Chair = Define("chair", 0, 319, MultiUse: true, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)], MoveOnFrame: 0),
		UseAnimationsByHumanType: Seated(HumanoidType.Male, HumanoidType.Female, HumanoidType.SlackMale, HumanoidType.SlackFemale,
			HumanoidType.Chewbacca, HumanoidType.TransparentMale, HumanoidType.TransparentFemale, HumanoidType.Fractured,
			HumanoidType.Elvis, HumanoidType.Invisible));

	/// <summary>
	/// SecondUse.Behind makes WithUse step away from the front until it leaves the body. Facing
	/// north, the front is (0, 1), so the user stands at (0, 1) and the second user at (0, -1).
	/// </summary>
	public static readonly ObjectDefinition ReceptionDesk = Define("reception_desk", 10, 391, CorridorObject: true, Default: true, Second: SecondUse.Behind, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)], MoveOnFrame: 0));

	/// <summary>
	/// The (1, 0) tile obstructs nothing, so it converts to a use position, and for north and east,
	/// where the layout sets no use position, it becomes the user's tile. South and west take
	/// SideOrientations' single tile instead, so there the user stands in front of the origin: (0,
	/// -1) facing south and (1, 0) facing west. BenchUsage(north: false) takes the second choice of
	/// each pair.
	/// </summary>
	public static readonly ObjectDefinition Bench = Define("bench", 0, 520, CorridorObject: true, Default: true, MultiUse: true, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(1, 0, Obstruction: FootprintFlags.None)
		],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West),
		MoveOnFrame: 0), UseAnimationsByHumanType: BenchUsage(north: false));

	/// <summary>
	/// Every tile sits on cell (0, 0) and differs only in the side it needs. WithUse's body is
	/// therefore that one cell, and the user stands on the first cell in front of it. The use table
	/// has only an in-use part: (954, 18) for men and (988, 22) for women, with no begin or finish.
	/// </summary>
	public static readonly ObjectDefinition DrinksMachine = Define("drinks_machine", 0, 410, CorridorObject: true, Default: true, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Direction.North, FootprintFlags.ObstructWalk),
			new FootprintTile(0, 0, Direction.South, FootprintFlags.ObstructWalk),
			new FootprintTile(0, 0, Direction.East, FootprintFlags.ObstructWalk),
			new FootprintTile(0, 0, Direction.East, FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West),
		MoveOnFrame: 0), UseAnimationsByHumanType: DrinksMachineUse(male: 954, maleLength: 18, female: 988, femaleLength: 22));

	/// <summary>
	/// MoveOnFrame is left null here. Define reads only the footprint's orientations, so the move
	/// frame goes no further either way.
	/// </summary>
	public static readonly ObjectDefinition FireExtinguisher = Define("extinguisher", 0, 403, CorridorObject: true, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	public static readonly ObjectDefinition Radiator = Define("radiator", 0, 400, CorridorObject: true, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	/// <summary>
	/// 50 is the type that Define passes on as the level-file number. 365 is the catalogue number
	/// that Bases records for FromBase.
	/// </summary>
	public static readonly ObjectDefinition Bin = Define("bin", 50, 365, CorridorObject: true, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	public static readonly ObjectDefinition Plant = Define("plant", 0, 398, CorridorObject: true, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)], MoveOnFrame: 0));

	/// <summary>
	/// Facing north, the use tile is the unobstructing (1, 0). The first of WithUse's three
	/// candidates beside it, (2, 0), is free, so the second user takes it. Facing south,
	/// SideOrientations leaves only the body cell, so the user stands at (0, -1) and the second
	/// user at (-1, -1). The pharmacy table built by Use is shared by both keyed facings.
	/// </summary>
	public static readonly ObjectDefinition PharmacyCabinet = Define("pharmacy_cabinet", 39, 157, MultiUse: true, Default: true, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(1, 0, Obstruction: FootprintFlags.None)
		],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West),
		MoveOnFrame: 0), MultiUseAnimationsByTypeAndFacing: PharmacyMultiUsage());

	/// <summary>
	/// Define passes neither PatientUsable, the blink frames nor the patient use table into the
	/// record. In the Sim this is a single body tile with one use tile in front.
	/// </summary>
	public static readonly ObjectDefinition Screen = Define("screen", 0, 352, PatientUsable: true, MultiUse: true, PatientBlink: new PatientBlink(4, 28, 14, 20), PatientUseTable: 8, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	/// <summary>
	/// This is a single body tile with a second user beside. Facing north, the user stands at (0,
	/// 1) and the second user at (1, 1), the first cell WithUse tries. TrolleyMultiUsage gives each
	/// stripped patient look three variants.
	/// </summary>
	public static readonly ObjectDefinition CrashTrolley = Define("crash_trolley", 20, 341, MultiUse: true, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]),
		MultiUseAnimationsByTypeAndFacing: TrolleyMultiUsage());

	/// <summary>
	/// These are ids, not catalogue numbers, so rooms take them as written, without FromBase. This
	/// one array is handed to every room that names it. Because it is a static field, it must sit
	/// above those rooms or they capture null.
	/// </summary>
	static readonly string[] AdditionalRoomObjects = ["radiator", "plant", "bin", "extinguisher"];

	/// <summary>
	/// Facing south, the body runs (0, 0), (0, -1), (0, -2), so WithUse walks past all three and
	/// stands the user at (0, -3). Facing east, (-1, 0) is free because the body's western cell is
	/// (-1, -1), so the user stands there.
	/// </summary>
	public static readonly ObjectDefinition Loo = Define("loo", 0, 345, Default: true, Optimisation: OptimisationFlags.LastAnim, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -2, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, -1, Obstruction: FootprintFlags.ObstructWalk)
		], MoveOnFrame: 0), UseAnimationsByHumanType: LooUse());

	/// <summary>
	/// Define accepts BottomLayer and the Split hint but drops both. SinkUse builds a new table on
	/// each call, so this sink and the operating sink do not share a dictionary.
	/// </summary>
	public static readonly ObjectDefinition Sink = Define("sink", 0, 350, Default: true, Optimisation: OptimisationFlags.Split, BottomLayer: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)], MoveOnFrame: 0), UseAnimationsByHumanType: SinkUse());

	/// <summary>
	/// Each FromBase id repeats the catalogue number of an object above, here 345 for the
	/// loo and 350 for the sink. Toilets fills the slots after the three zeros positionally with
	/// 186 and an empty list, where most rooms pass defaultEntryCase: false.
	/// </summary>
	public static readonly RoomDefinition Toilets = Room("toilets", 61, "Toilets", YellowWalls, 10, 0, 312, 313, 314, 315,
		[FromBase(345), FromBase(350)], 0, 0, 0, 186, [], AdditionalObjects: AdditionalRoomObjects, MinimumSize: 4);

	/// <summary>
	/// North and east use the default tiles, and no use position is set for them. The two
	/// unobstructing tiles therefore stay walkable, and the first, (0, 0), is the use tile. Facing
	/// north, the second user goes to (1, 0), the first free cell beside it. The h marks are not
	/// carried into the Sim's tiles.
	/// </summary>
	public static readonly ObjectDefinition Ultrascanner = Define("ultrascanner", 22, 765, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, FootprintFlags.None, h: true),
			new FootprintTile(-1, 0, FootprintFlags.None, h: true),
			new FootprintTile(0, 1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, 2, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, 1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, 2, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None),
				new FootprintTile(-1, 0, FootprintFlags.None),
				new FootprintTile(0, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(0, 2, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(-1, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(-1, 2, Obstruction: FootprintFlags.ObstructWalk)
			], (1, 1), null, null, null, false, null, Direction.North, true)),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 0, FootprintFlags.None),
				new FootprintTile(0, 1, FootprintFlags.None),
				new FootprintTile(2, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(2, 1, Obstruction: FootprintFlags.ObstructWalk)
			], (1, 1), null, null, null, false, null, Direction.South, true))]), MoveOnFrame: 0), MultiUseAnimationsByTypeAndFacing: UltrascanMultiUsage());

	/// <summary>
	/// FromBase(350) and FromBase(765) resolve to "sink" and "ultrascanner", so Room's CountBy
	/// makes the needed table { sink: 1, ultrascanner: 1 }. A number repeated in the list would
	/// count 2. Of the four sprite numbers after the level-file room, only the floor, 312, reaches
	/// the record.
	/// </summary>
	public static readonly RoomDefinition Ultrascan = Room("ultrascan", 57, "Ultrascanner", YellowWalls, 9, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(765)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 4);

	// ── Research room ──

	public static readonly ObjectDefinition Computer = Define("computer", 40, 500, MultiUse: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	public static readonly ObjectDefinition Analyser = Define("analyser", 41, 397, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	/// <summary>
	/// Both tiles obstruct nothing, so the body is empty and every cell counts as free. The user
	/// stands on (0, 0), the first use tile, and facing north the second user stands on (1, 0). Its
	/// multi-use table is keyed with the doctor first.
	/// </summary>
	public static readonly ObjectDefinition Autopsy = Define("autopsy", 55, 330, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None), new FootprintTile(0, -1, FootprintFlags.None)]),
		MultiUseAnimationsByTypeAndFacing: AutopsyMultiUsage());

	/// <summary>
	/// Researchers are called to a research room while there are fewer of them than desks, so it
	/// needs a desk. It may take the autopsy, which patients sent for research lie on.
	/// </summary>
	public static readonly RoomDefinition ResearchRoom = Room("research", 59, "Research", YellowWalls, 8, 0, 312, 313, 314, 315,
		[FromBase(397), FromBase(500), FromBase(23)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: ["autopsy"], MinimumSize: 3);

	// ── X-Ray ──

	public static readonly ObjectDefinition XRay = Define("x_ray", 27, 648, MultiUse: true, Machine: PlainMachine, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None)],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West)), UseAnimationsByHumanType: XRayUse());

	/// <summary>
	/// All four tiles sit on cell (0, 0) with sides, so the body is that one cell. For south and
	/// west, SideOrientations replaces them with a plain tile that needs no side.
	/// </summary>
	public static readonly ObjectDefinition RadiationShield = Define("radiation_shield", 28, 630,
		Footprint: new FootprintDefinition(
			[
				new FootprintTile(0, 0, Direction.South, FootprintFlags.ObstructWalk),
				new FootprintTile(0, 0, Direction.North, FootprintFlags.ObstructWalk),
				new FootprintTile(0, 0, Direction.West, FootprintFlags.ObstructWalk),
				new FootprintTile(0, 0, Direction.West, FootprintFlags.ObstructWalk)
			],
			OrientationByFacing: SideOrientations(Direction.South, Direction.West),
			MoveOnFrame: 0), UseAnimationsByHumanType: ShieldUse());

	/// <summary>
	/// Needs one each of the sink, the X-ray and the radiation shield, by catalogue numbers 350,
	/// 648 and 630. The level-file room is 12.
	/// </summary>
	public static readonly RoomDefinition XRayRoom = Room("x_ray", 55, "XRay", WhiteWalls, 12, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(648), FromBase(630)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Inflation ──

	public static readonly ObjectDefinition Inflator = Define("inflator", 9, 447, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(1, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(3, 0, Obstruction: FootprintFlags.ObstructWalk)
		], MoveOnFrame: 0), MultiUseAnimationsByTypeAndFacing: InflatorMultiUsage());

	/// <summary>
	/// Needs one each of the loo, the sink and the inflator. It leaves defaultEntryCase at true,
	/// which Room accepts and drops like the other settings the Sim's record has no field for.
	/// </summary>
	public static readonly RoomDefinition Inflation = Room("inflation", 62, "Inflation", WhiteWalls, 11, 0, 312, 313, 314, 315,
		[FromBase(345), FromBase(350), FromBase(447)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 4);

	// ── Psych ──

	public static readonly ObjectDefinition Couch = Define("couch", 18, 322, MultiUse: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk), new FootprintTile(0, -1, FootprintFlags.None)]),
		UseAnimationsByHumanType: CouchUse());

	/// <summary>
	/// Only the doctor has a use entry in this table, so a lookup for any other look finds none.
	/// </summary>
	public static readonly ObjectDefinition ComfortableChair = Define("comfortable_chair", 0, 313, MultiUse: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]), UseAnimationsByHumanType: ComfortableChairUse());

	public static readonly ObjectDefinition Bookcase = Define("bookcase", 0, 51, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	/// <summary>
	/// A single unobstructing tile leaves an empty body, so the user stands on (0, 0) itself.
	/// </summary>
	public static readonly ObjectDefinition Skeleton = Define("skeleton", 0, 645, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None)]));

	/// <summary>
	/// Four needed objects, one each: the couch, comfortable chair, bookcase and skeleton, by
	/// catalogue numbers 322, 313, 51 and 645.
	/// </summary>
	public static readonly RoomDefinition Psych = Room("psych", 60, "Psych", WhiteWalls, 13, 0, 312, 313, 314, 315,
		[FromBase(322), FromBase(313), FromBase(51), FromBase(645)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Ward ──

	public static readonly ObjectDefinition Bed = Define("bed", 8, 358, Default: true, PatientUsable: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]), UseAnimationsByHumanType: new Dictionary<HumanoidType, UseAnimations>
	{
		[HumanoidType.Male] = new(null, [new AnimationRef(538, 2), new AnimationRef(542, 2)],
			new AnimationRef(596, 16), null, new AnimationRef(1336, 21)),
		[HumanoidType.Female] = new(null, [new AnimationRef(1364, 50), new AnimationRef(1368, 49)],
			new AnimationRef(1432, 46), null, new AnimationRef(1800, 28))
	});

	/// <summary>
	/// Ward fills the same positional slots with null and two ParameterDefinitions. Patients lie in
	/// its beds, and its nurses are called while there are fewer of them than desks, so beside the
	/// sink it needs a bed and a desk.
	/// </summary>
	public static readonly RoomDefinition Ward = Room("ward", 58, "Ward", GreenWalls, 1, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(358), FromBase(23)], 0, 0, 0, null, [new ParameterDefinition(3, 0, 0, 32), new ParameterDefinition(7, -1, 0, 1)], AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Blood machine room ──

	public static readonly ObjectDefinition BloodMachine = Define("blood_machine", 42, 452, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, FootprintFlags.None, h: true),
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, 1, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None),
				new FootprintTile(-1, 0, FootprintFlags.None, h: true),
				new FootprintTile(-1, 1, Obstruction: FootprintFlags.ObstructWalk)
			], (-1, 0), null, null, null, false, null, Direction.South)),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 0, FootprintFlags.None, h: true),
				new FootprintTile(2, 0, FootprintFlags.None),
				new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk)
			], (1, 0), null, null, null, false, null, Direction.South))]), MoveOnFrame: 0),
		MultiUseAnimationsByTypeAndFacing: BloodMachineMultiUsage());

	/// <summary>
	/// As with the blood machine, the h-marked unobstructing tile shares cell (0, 0) with a body
	/// tile and WithUse drops it. Facing north, the first cell past the body is (0, 1), with the
	/// second user at (1, 1). Facing east, the walk passes (-1, 0) and (-2, 0) and stands the user
	/// at (-3, 0).
	/// </summary>
	public static readonly ObjectDefinition JellyMoulder = Define("jelly_moulder", 47, 776, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Optimisation: OptimisationFlags.Split, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, FootprintFlags.None, h: true),
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-2, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, -1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-2, -1, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None),
				new FootprintTile(1, 0, FootprintFlags.None, h: true),
				new FootprintTile(0, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(-1, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, -1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 1, Obstruction: FootprintFlags.ObstructWalk)
			], (1, 0), null, null, null, false, null, Direction.South, true)),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None),
				new FootprintTile(1, 0, FootprintFlags.None),
				new FootprintTile(2, 0, FootprintFlags.None),
				new FootprintTile(1, -1, FootprintFlags.None, h: true),
				new FootprintTile(0, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(2, -1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk)
			], (1, -1), null, null, null, false, null, Direction.East, true))]), MoveOnFrame: 0),
		MultiUseAnimationsByTypeAndFacing: JellyMoulderMultiUsage());

	public static readonly RoomDefinition JellyVat = Room("jelly_vat", 56, "Jelly Vat", WhiteWalls, 15, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(776)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 4);

	/// <summary>
	/// Needs only the blood machine, with no sink, unlike most treatment rooms defined here.
	/// </summary>
	public static readonly RoomDefinition BloodMachineRoom = Room("blood_machine", 72, "Blood machine", WhiteWalls, 15, 0, 312, 313, 314, 315,
		[FromBase(452)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Decontamination ──

	public static readonly ObjectDefinition DoctorConsole = Define("console", 0, 328, Default: true, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, 0, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: SideOrientations(Direction.West, Direction.North),
		MoveOnFrame: 0));

	/// <summary>
	/// Its one tile obstructs nothing, so the body is empty and the user stands on the origin. It
	/// takes a plain use table rather than a multi-use one, though it is a machine.
	/// </summary>
	public static readonly ObjectDefinition Shower = Define("shower", 54, 349, Default: true, Machine: PlainMachine, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None, h: true)], MoveOnFrame: 0), UseAnimationsByHumanType: ShowerUse());

	public static readonly RoomDefinition Decontamination = Room("decontamination", 64, "Decontamination", WhiteWalls, 18, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(328), FromBase(349)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Cardiogram ──

	public static readonly ObjectDefinition Cardio = Define("cardio", 13, 386, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None)],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West)),
		MultiUseAnimationsByTypeAndFacing: CardioMultiUsage());

	/// <summary>
	/// The patient undresses behind a screen before the cardiogram, so the room needs one.
	/// </summary>
	public static readonly RoomDefinition Cardiogram = Room("cardiogram", 69, "Cardiogram", WhiteWalls, 22, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(386), FromBase(352)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Scanner ──

	public static readonly ObjectDefinition Scanner = Define("scanner", 14, 804, MultiUse: true, Machine: PlainMachine, Optimisation: OptimisationFlags.Split, SurgeonScreensToLayer: 5, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, FootprintFlags.None, h: true),
			new FootprintTile(1, 0, FootprintFlags.None),
			new FootprintTile(-1, 1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, 2, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 2, Obstruction: FootprintFlags.ObstructWalk)
			], (0, 0))),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None, h: true),
				new FootprintTile(1, 0, FootprintFlags.None),
				new FootprintTile(-1, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(-1, 2, Obstruction: FootprintFlags.ObstructWalk)
			], (0, 0), null, null, null, false))]), MoveOnFrame: 0), UseAnimationsByHumanType: ScannerUse());

	/// <summary>
	/// The catalogue names no number or level-file room for it, so both are 0. It needs the
	/// scanner, the doctor's console and the screen the patient changes behind.
	/// </summary>
	public static readonly RoomDefinition ScannerRoom = Room("scanner", 0, "Scanner", WhiteWalls, 0, 0, 312, 313, 314, 315,
		[FromBase(804), FromBase(328), FromBase(352)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	/// <summary>
	/// PatientBlinkAlways, PatientUseTable and SurgeonScreensToLayer all stop at Define. In the Sim
	/// it is a single body tile with one use tile in front.
	/// </summary>
	public static readonly ObjectDefinition SurgeonScreen = Define("surgeon_screen", 0, 793, MultiUse: true, Default: true, PatientUsable: true, PatientBlinkAlways: true, PatientUseTable: 3, SurgeonScreensToLayer: 5,
		Footprint: new FootprintDefinition([new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]));

	/// <summary>
	/// It has the same tile shape and facings as the bench. Facing north, the user therefore stands
	/// on the unobstructing (1, 0); facing south, the user stands at (0, -1).
	/// </summary>
	public static readonly ObjectDefinition OperatingSink = Define("op_sink1", 0, 812, Default: true, Optimisation: OptimisationFlags.Split, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(1, 0, FootprintFlags.None)
		],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West),
		MoveOnFrame: 0), UseAnimationsByHumanType: SinkUse());

	/// <summary>
	/// North and east keep the single unobstructing tile, so the user stands on the origin. South
	/// and west take a body tile from SideOrientations, so the user stands in front of it.
	/// </summary>
	public static readonly ObjectDefinition XRayViewer = Define("x_ray_viewer", 0, 810, Default: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None)],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West)));

	/// <summary>
	/// Where the Sim stands the assisting surgeon at the operating table
	/// (RoomVisits.OperatingTableSlaveTile). Like the wall sets, it must stay above the table.
	/// </summary>
	static readonly Dictionary<Direction, (int dx, int dy)> AssistantTiles = new()
	{
		[Direction.North] = (1, -1),
		[Direction.East] = (-1, 1),
		[Direction.South] = (1, -1),
		[Direction.West] = (-1, 1),
	};

	/// <summary>
	/// Facing east, the default layout's use tile is (0, 1). WithUse's first two cells beside it,
	/// (0, 2) and (0, 0), are both body, so the second user falls to the third candidate, (1, 1).
	/// AssistantTiles then adds (-1, 1) as a further use position. Facing north, the cells are (0,
	/// 1), (1, 1) and (1, -1).
	/// </summary>
	public static readonly ObjectDefinition OperatingTable = Define("operating_table", 30, 807, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Assistant: AssistantTiles, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, 1, FootprintFlags.None),
			new FootprintTile(0, 2, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, 3, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 0, FootprintFlags.None),
				new FootprintTile(2, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(3, 0, Obstruction: FootprintFlags.ObstructWalk)
			], (1, 0), null, null, null, false, null, Direction.East)),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None),
				new FootprintTile(0, -1, FootprintFlags.None),
				new FootprintTile(0, -2, FootprintFlags.None),
				new FootprintTile(0, 1, FootprintFlags.None)
			], (0, 0), null, null, null, false, null, Direction.South, true))]), MoveOnFrame: 0),
		MultiUseAnimationsByTypeAndFacing: OperatingTableMultiUsage());

	/// <summary>
	/// Needs five objects, one each: the operating sink, X-ray viewer, operating table, surgeon
	/// screen and scanner, resolved by FromBase to op_sink1, x_ray_viewer, operating_table,
	/// surgeon_screen and scanner.
	/// </summary>
	public static readonly RoomDefinition OperatingTheatre = Room("operating_theatre", 70, "Operating Theatre", BlueWalls, 18, 0, 312, 313, 314, 315,
		[FromBase(812), FromBase(810), FromBase(807), FromBase(793), FromBase(804)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 4);

	// ── Staff room ──

	public static readonly ObjectDefinition Sofa = Define("sofa", 0, 324, Default: true, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, 0, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West),
		FlipHorizontalWithThis: 323, MoveOnFrame: 0));

	/// <summary>
	/// North and east take the four-cell square. Facing north, the user stands at (0, 1); facing
	/// east, at (-1, 0). The doctor and the handyman each have a use entry.
	/// </summary>
	public static readonly ObjectDefinition PoolTable = Define("pool_table", 0, 404, MultiUse: true, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(1, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(1, -1, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(0, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 1, Obstruction: FootprintFlags.ObstructWalk)
			], (1, 1), null, null, null, false, null, Direction.East, true)),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(-1, 0, FootprintFlags.None),
				new FootprintTile(-2, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(-3, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(-4, 0, Obstruction: FootprintFlags.ObstructWalk)
			], (1, -1), null, null, null, false, null, Direction.West))]), MoveOnFrame: 0),
		UseAnimationsByHumanType: PoolTableUse());

	/// <summary>
	/// Both default tiles obstruct nothing, so for north and east the body is empty and the user
	/// stands on (0, 0). The Wall hint is dropped. Only the doctor and the nurse have entries, each
	/// with an in-use part alone.
	/// </summary>
	public static readonly ObjectDefinition VideoGame = Define("video_game", 0, 747, MultiUse: true, Optimisation: OptimisationFlags.Wall, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, FootprintFlags.None),
			new FootprintTile(0, 1, FootprintFlags.None, h: true)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None),
				new FootprintTile(0, -1, FootprintFlags.None, h: true)
			], (0, -1), null, null, null, false, null, Direction.South)),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, FootprintFlags.None),
				new FootprintTile(0, -1, FootprintFlags.None, h: true)
			], (0, -1), null, null, null, false, null, Direction.South))]), MoveOnFrame: 0), UseAnimationsByHumanType: VideoGameUse());

	/// <summary>
	/// FlipHorizontalWithThis stays in the footprint record. Define reads only the orientations, so
	/// the value reaches no field of the Sim's record.
	/// </summary>
	public static readonly ObjectDefinition Television = Define("tv", 0, 749, Default: true, Optimisation: OptimisationFlags.Wall, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, 0, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West),
		FlipHorizontalWithThis: 748, MoveOnFrame: 0));

	public static readonly RoomDefinition StaffRoom = Room("staff_room", 63, "Staff Room", WhiteWalls, 14, 0, 312, 313, 314, 315,
		[FromBase(324), FromBase(404), FromBase(747), FromBase(749)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 4);

	// ── Slack tongue ──

	public static readonly ObjectDefinition Slicer = Define("slicer", 26, 771, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None)],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West)),
		MultiUseAnimationsByTypeAndFacing: SlicerMultiUsage());

	public static readonly RoomDefinition SlackTongue = Room("slack_tongue", 66, "Slack Tongue", WhiteWalls, 24, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(771)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Hair ──

	public static readonly ObjectDefinition HairRestorer = Define("hair_restorer", 25, 390, MultiUse: true, Machine: PlainMachine, Footprint: new FootprintDefinition(
		[
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -2, Obstruction: FootprintFlags.ObstructWalk)
		],
		OrientationByFacing: ImmutableDictionary.CreateRange([KeyValuePair.Create(Direction.South, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(1, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(2, 0, Obstruction: FootprintFlags.ObstructWalk)
			], (0, 0), null, null, null, false, null, Direction.East)),
			KeyValuePair.Create(Direction.West, new ObjectOrientation(
			[
				new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(0, 1, Obstruction: FootprintFlags.ObstructWalk),
				new FootprintTile(0, 2, Obstruction: FootprintFlags.ObstructWalk)
			], (0, 0), null, null, null, false, null, Direction.South))]), MoveOnFrame: 0), UseAnimationsByHumanType: HairRestorerUse());

	/// <summary>
	/// The doctor works the machine from a console, so the room needs one.
	/// </summary>
	public static readonly RoomDefinition HairRestoration = Room("hair_restoration", 68, "Hair restoration", WhiteWalls, 16, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(390), FromBase(328)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Electrolysis ──

	public static readonly ObjectDefinition Electrolyser = Define("electrolyser", 46, 33, MultiUse: true, Machine: PlainMachine, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None)],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West)), UseAnimationsByHumanType: ElectrolyserUse());

	/// <summary>
	/// The doctor works the machine from a console, so the room needs one.
	/// </summary>
	public static readonly RoomDefinition Electrolysis = Room("electrolysis", 71, "Electrolysis", WhiteWalls, 19, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(33), FromBase(328)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── DNA fixer ──

	public static readonly ObjectDefinition DnaFixer = Define("dna_fixer", 23, 156, AddInList: false, Default: true, Machine: PlainMachine, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West),
		MoveOnFrame: 0), UseAnimationsByHumanType: DnaFixerUse());

	/// <summary>
	/// The doctor works the machine from a console, so the room needs one.
	/// </summary>
	public static readonly RoomDefinition DnaFixerRoom = Room("dna_fixer", 73, "DNA Fixer", WhiteWalls, 23, 0, 312, 313, 314, 315,
		[FromBase(156), FromBase(328)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Cast remover ──

	public static readonly ObjectDefinition CastRemover = Define("cast_remover", 24, 153, MultiUse: true, Machine: PlainMachine, Second: SecondUse.Beside, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, FootprintFlags.None)],
		OrientationByFacing: SideOrientations(Direction.South, Direction.West)),
		MultiUseAnimationsByTypeAndFacing: CastRemoverMultiUsage());

	public static readonly RoomDefinition FractureClinic = Room("fracture_clinic", 74, "Fracture clinic", BlueWalls, 17, 0, 312, 313, 314, 315,
		[FromBase(350), FromBase(153)], 0, 0, 0, defaultEntryCase: false, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Training ──

	public static readonly ObjectDefinition LectureChair = Define("lecture_chair", 0, 641, MultiUse: true, Footprint: new FootprintDefinition(
		[new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk)]),
		UseAnimationsByHumanType: LectureChairUse());

	/// <summary>
	/// This Optimisation belongs to the footprint, not to Define, and nothing reads it. Facing
	/// south, WithUse walks through (0, 0) and (0, -1) and stands the user at (0, -2).
	/// </summary>
	public static readonly ObjectDefinition Projector = Define("projector", 0, 642, PatientUsable: true, MultiUse: true, PatientBlink: new PatientBlink(14, 20, 14, 20), Footprint: new FootprintDefinition(
		[
			new FootprintTile(-1, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, 0, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(0, -1, Obstruction: FootprintFlags.ObstructWalk),
			new FootprintTile(-1, -1, Obstruction: FootprintFlags.ObstructWalk)
		],
		Optimisation: OptimisationFlags.Remove), UseAnimationsByHumanType: ProjectorUse());

	/// <summary>
	/// CountBy gives one lecture chair and one projector. The list would have to repeat 641 to ask
	/// for more chairs.
	/// </summary>
	public static readonly RoomDefinition Training = Room("training", 67, "Training", WhiteWalls, 20, 0, 312, 313, 314, 315,
		[FromBase(641), FromBase(642)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── GP Office (from AV.DAT) ──

	public static readonly RoomDefinition GpOffice = Room("gp", 53, "GP Office", GreenWalls, 4, 0, 312, 313, 314, 315,
		[FromBase(23), FromBase(27), FromBase(319)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── Pharmacy (from AV.DAT) ──

	public static readonly RoomDefinition Pharmacy = Room("pharmacy", 54, "Pharmacy", YellowWalls, 6, 0, 312, 313, 314, 315,
		[FromBase(157)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── General Diagnosis (from AV.DAT) ──

	public static readonly RoomDefinition GeneralDiagnosis = Room("general_diag", 50, "General Diagnosis", GreenWalls, 2, 0, 312, 313, 314, 315,
		[FromBase(352), FromBase(341)], 0, 0, 0, AdditionalObjects: AdditionalRoomObjects, MinimumSize: 3);

	// ── External walls ──

	static readonly ushort[] ExternalWalls = [711, 712, 713, 714, 715, 716, 717];

	// ── Animation tables ──

	public static readonly IReadOnlyDictionary<HumanoidType, DoorAnimations> DoorAnimations = new Dictionary<HumanoidType, DoorAnimations>
	{
		[HumanoidType.Male] = new(new AnimationRef(1030, 7), new AnimationRef(1037, 6), new AnimationRef(1043, 6), new AnimationRef(1049, 4)),
		[HumanoidType.Female] = new(new AnimationRef(1592, 7), new AnimationRef(1599, 7), new AnimationRef(1856, 29), new AnimationRef(1862, 5)),
		[HumanoidType.Tramp] = new(new AnimationRef(1260, 4), new AnimationRef(1265, 6), new AnimationRef(1271, 7), new AnimationRef(1278, 3)),
		[HumanoidType.Terrorist] = new(new AnimationRef(1220, 3), new AnimationRef(1223, 4), new AnimationRef(1227, 4), new AnimationRef(1231, 3)),
		[HumanoidType.Cat] = new(new AnimationRef(3068, 5), new AnimationRef(3073, 5), new AnimationRef(3078, 3), new AnimationRef(3081, 2)),
		[HumanoidType.Ghost] = new(new AnimationRef(1232, 2), new AnimationRef(1234, 4), new AnimationRef(1238, 3), new AnimationRef(1241, 2)),
		[HumanoidType.Funky] = new(new AnimationRef(1220, 3), new AnimationRef(1223, 4), new AnimationRef(1227, 4), new AnimationRef(1231, 3)),
		[HumanoidType.Faith] = new(new AnimationRef(1248, 4), new AnimationRef(1252, 4), new AnimationRef(1256, 3), new AnimationRef(1259, 2)),
		[HumanoidType.DrCrippen] = new(new AnimationRef(1280, 3), new AnimationRef(1284, 4), new AnimationRef(1287, 3), new AnimationRef(1290, 2)),
		[HumanoidType.Lusty] = new(new AnimationRef(1493, 3), new AnimationRef(1496, 4), new AnimationRef(1500, 4), new AnimationRef(1504, 3)),
		[HumanoidType.Fireman] = new(new AnimationRef(4308, 4), new AnimationRef(4312, 4), new AnimationRef(4316, 3), new AnimationRef(4319, 2)),
		[HumanoidType.Table] = new(new AnimationRef(1084, 20), new AnimationRef(1104, 20), new AnimationRef(1124, 10), new AnimationRef(1134, 20)),
		[HumanoidType.Clowny] = new(new AnimationRef(1192, 2), new AnimationRef(1194, 3), new AnimationRef(1197, 3), new AnimationRef(1200, 1)),
		[HumanoidType.Bag] = new(new AnimationRef(1201, 14), new AnimationRef(1215, 14), new AnimationRef(1229, 7), new AnimationRef(1236, 8), null),
		[HumanoidType.Terrorist3] = new(new AnimationRef(3942, 3), new AnimationRef(3945, 4), new AnimationRef(3949, 4), new AnimationRef(3953, 3)),
		[HumanoidType.Dragon] = new(new AnimationRef(1220, 3), new AnimationRef(1223, 4), new AnimationRef(1227, 4), new AnimationRef(1231, 3)),
		[HumanoidType.Fish] = new(new AnimationRef(1220, 3), new AnimationRef(1223, 4), new AnimationRef(1227, 4), new AnimationRef(1231, 3)),
		[HumanoidType.Robot] = new(new AnimationRef(1998, 1), new AnimationRef(1999, 3), new AnimationRef(2002, 4), new AnimationRef(2006, 3)),
		[HumanoidType.Cactus] = new(new AnimationRef(1200, 4), new AnimationRef(1204, 8), new AnimationRef(1212, 4), new AnimationRef(1216, 3)),
		[HumanoidType.Broom] = new(new AnimationRef(1081, 1), new AnimationRef(1082, 2), new AnimationRef(1084, 1), new AnimationRef(1085, 1)),
		[HumanoidType.Chewbacca] = new(new AnimationRef(3869, 3), new AnimationRef(3872, 6), new AnimationRef(3878, 5), new AnimationRef(3883, 2)),
		[HumanoidType.Stork] = new(new AnimationRef(1320, 3), new AnimationRef(1323, 3), new AnimationRef(1326, 4), new AnimationRef(1330, 2)),
		[HumanoidType.XmasBoy] = new(new AnimationRef(1342, 3), new AnimationRef(1345, 4), new AnimationRef(1349, 4), new AnimationRef(1353, 3)),
		[HumanoidType.Police] = new(new AnimationRef(1280, 3), new AnimationRef(1284, 4), new AnimationRef(1287, 3), new AnimationRef(1290, 2)),
	}.AsReadOnly();

	/// <summary>
	/// MaleDeath varies only fall and riseHell, and FemaleDeath varies only fall. Cat, Ghost,
	/// Clowny, Bag and Robot call the constructor directly with between four and six refs, the
	/// rest left default. Types not listed, such as Tramp, Table, Broom, Stork and Police, have no
	/// entry. As in the other tables, a repeated key keeps its later value.
	/// </summary>
	public static readonly IReadOnlyDictionary<HumanoidType, DeathAnimations> DeathAnimations = new Dictionary<HumanoidType, DeathAnimations>
	{
		[HumanoidType.Male] = MaleDeath(new(1809, 7), new(1816, 16)),
		[HumanoidType.Female] = FemaleDeath(new(2456, 7)),
		[HumanoidType.Terrorist] = MaleDeath(new(4166, 7), new(3712, 17)),
		[HumanoidType.Cat] = new(new(3484, 7), new(3538, 6), new(3528, 16), new(3532, 6), new(3540, 5), default),
		[HumanoidType.Ghost] = new(new(3612, 7), new(3616, 6), new(3564, 16), new(3622, 6), new(3590, 13), new(3586, 4)),
		[HumanoidType.Funky] = MaleDeath(new(4306, 7), new(4228, 17)),
		[HumanoidType.Faith] = MaleDeath(new(4414, 7), new(3856, 17)),
		[HumanoidType.DrCrippen] = MaleDeath(new(4320, 7), new(4134, 17)),
		[HumanoidType.Lusty] = MaleDeath(new(2440, 7), new(2445, 17)),
		[HumanoidType.Fireman] = MaleDeath(new(4294, 7), new(2390, 17)),
		[HumanoidType.Clowny] = new(new(2415, 7), new(2423, 6), new(2431, 16), new(2427, 4), default, default),
		[HumanoidType.Bag] = new(new(2470, 7), new(2474, 6), new(2464, 16), new(2466, 4), default, default),
		[HumanoidType.Terrorist3] = MaleDeath(new(4143, 7), new(4103, 17)),
		[HumanoidType.Dragon] = MaleDeath(new(4262, 7), new(4191, 17)),
		[HumanoidType.Fish] = MaleDeath(new(4238, 7), new(4253, 17)),
		[HumanoidType.Robot] = new(new(2413, 4), new(2507, 6), new(2496, 16), new(2500, 6), new(2503, 4), default),
		[HumanoidType.Cactus] = FemaleDeath(new(2477, 7)),
		[HumanoidType.Chewbacca] = FemaleDeath(new(4202, 7)),
		[HumanoidType.XmasBoy] = MaleDeath(new(2398, 7), new(2406, 17)),
	}.AsReadOnly();

	/// <summary>
	/// Each entry takes five refs in a fixed order. Create passes this table through ToSim, which
	/// re-keys it by the Sim's types through the looks' byte values.
	/// </summary>
	public static readonly IReadOnlyDictionary<HumanoidType, PatientAnimations> PatientAnimations = new Dictionary<HumanoidType, PatientAnimations>
	{
		[HumanoidType.Male] = new(new(1086, 10), new(1130, 6), new(1136, 10), new(1180, 30), new(1210, 5)),
		[HumanoidType.Female] = new(new(1738, 6), new(1782, 6), new(1788, 10), new(1832, 30), new(1862, 5)),
		[HumanoidType.Tramp] = new(new(1244, 6), new(1288, 6), new(1296, 10), new(1342, 22), new(1370, 5)),
		[HumanoidType.Terrorist] = new(new(1136, 6), new(1180, 5), new(1190, 10), new(1236, 27), new(1264, 5)),
		[HumanoidType.Ghost] = new(new(1296, 6), new(1340, 6), new(1346, 10), new(1390, 30), new(1420, 5)),
		[HumanoidType.DrCrippen] = new(new(1198, 6), new(1242, 5), new(1252, 10), new(1298, 28), new(1326, 5)),
		[HumanoidType.Faith] = new(new(1186, 6), new(1230, 5), new(1240, 10), new(1286, 28), new(1314, 5)),
		[HumanoidType.Chewbacca] = new(new(4106, 6), new(1236, 5), new(1252, 10), new(1298, 28), new(1326, 5)),
	}.AsReadOnly();

	// ── Factory methods ──

	static Dictionary<HumanoidType, UseAnimations> BenchUsage(bool north)
	{
		// Begin and finish are two long and the in-use part one long. For example, Use(98, 148,
		// 218) gives (98, 2), [(148, 1)], (218, 2).
		static UseAnimations Use(int begin, int inUse, int finish) =>
			new(new(begin, 2), [new(inUse, 1)], new(finish, 2));

		// north picks the first triple of each pair. Bench passes false, so men take Use(98, 148,
		// 218).
		var male = north ? Use(96, 146, 216) : Use(98, 148, 218);
		// The female entry is also stored under SlackFemale and TransparentFemale, so those keys
		// hold one UseAnimations object, as TransparentMale holds the male one.
		var female = north ? Use(232, 224, 240) : Use(234, 226, 242);

		// Ghost's entry is written out because its north in-use ref is two long, which Use's fixed
		// length of 1 cannot give.
		return new()
		{
			[HumanoidType.Male] = male,
			[HumanoidType.Female] = female,
			[HumanoidType.SlackFemale] = female,
			[HumanoidType.SlackMale] = north ? Use(1500, 1508, 1516) : Use(1502, 1510, 1518),
			[HumanoidType.Broom] = north ? Use(2732, 2724, 2740) : Use(2734, 2726, 2742),
			[HumanoidType.Chewbacca] = north ? Use(3744, 3760, 3752) : Use(3746, 3762, 3754),
			[HumanoidType.Lightning] = north ? Use(1080, 1088, 1096) : Use(1082, 1090, 1098),
			[HumanoidType.Ghost] = north
				? new(new(3028, 2), [new(3036, 2)], new(3044, 2))
				: new(new(3030, 2), [new(3038, 1)], new(3046, 2)),
			[HumanoidType.Terrorist3] = north ? Use(1812, 1820, 1828) : Use(1814, 1822, 1830),
			[HumanoidType.XmasBoy] = north ? Use(3642, 4110, 4102) : Use(3644, 4112, 4104),
			[HumanoidType.TransparentMale] = male,
			[HumanoidType.TransparentFemale] = female
		};
	}

	/// <summary>
	/// Each call builds new arrays and a new GameContent around the same static definitions.
	/// </summary>
	public static GameContent Create()
	{
		// The 23 room fields defined above, each listed once, in the order given here.
		var rooms = new[] { GpOffice, Pharmacy, GeneralDiagnosis, Toilets, Ultrascan, ResearchRoom,
			XRayRoom, Inflation, Psych, Ward, BloodMachineRoom,
			Decontamination, Cardiogram, ScannerRoom, OperatingTheatre,
			StaffRoom, SlackTongue, HairRestoration, Electrolysis, FractureClinic, JellyVat, Training, DnaFixerRoom };

		// The 48 object fields defined above, each listed once. DnaFixer is included even though
		// it was defined with AddInList: false, because Define keeps no list setting.
		var baseObjects = new[] {
			Desk, Cabinet, Chair, PharmacyCabinet, Screen, CrashTrolley,
			ReceptionDesk, Bench, DrinksMachine, FireExtinguisher, Radiator, Bin, Plant,
			Loo, Sink,
			Ultrascanner,
			Computer, Analyser, Autopsy, XRay, RadiationShield,
			Inflator, Couch, ComfortableChair, Bookcase, Skeleton,
			Bed,
			BloodMachine, DoctorConsole, Shower,
			Cardio, Scanner, SurgeonScreen, OperatingSink, XRayViewer, OperatingTable,
			Sofa, PoolTable, VideoGame, Television,
			Slicer, HairRestorer, Electrolyser, CastRemover,
			JellyMoulder, LectureChair, Projector, DnaFixer
		};

		// ToSim re-keys the door and patient tables from the catalogue's looks to the Sim's types
		// by byte value, as it does the death table set in the initializer. SwingDoor takes its
		// four refs directly.
		return new(rooms, ExternalWalls, baseObjects, ToSim(DoorAnimations), ToSim(PatientAnimations))
		{
			SwingDoor = new SwingDoorAnimations(new(2032, 27), new(2034, 22), new(2048, 19), new(2052, 17)),
			DeathAnimations = ToSim(DeathAnimations),
		};
	}

	// ── Death animation factory helpers ──

	static DeathAnimations MaleDeath(AnimationRef fall, AnimationRef riseHell) =>
		new(fall, new(2434, 11), riseHell,
			new(2438, 11), new(2446, 17), new(2450, 2));

	/// <summary>
	/// Only the first ref varies, and the other five are fixed. Female, Cactus and Chewbacca
	/// therefore differ only in fall.
	/// </summary>
	static DeathAnimations FemaleDeath(AnimationRef fall) =>
		new(fall, new(3208, 13), new(580, 13), new(3212, 11), new(3216, 17), new(3220, 2));

	// ── Multi-use animation factory helpers ──

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> PharmacyMultiUsage()
	{
		// Keyed with the nurse first and the patient second. A tuple key matches only in that
		// order, so a lookup with the pair reversed finds nothing.
		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>();
		// The man's entry passes four refs. idle2 defaults to idle, so the last finish phase pairs
		// (1598, 9) with (26, 0) again.
		a[(HumanoidType.Nurse, HumanoidType.Male)] = Use(new AnimationRef(1630, 25), new AnimationRef(1638, 10),
			new AnimationRef(26, 0), new AnimationRef(1662, 26));
		a[(HumanoidType.Nurse, HumanoidType.Female)] = Use(new AnimationRef(3104, 25), new AnimationRef(3112, 10),
			new AnimationRef(10, 0), new AnimationRef(3108, 26));
		// Terrorist3 also passes morphInto and idle2. The in-use phase becomes (1666, 1) with
		// (1700, 26) and (1662, 26), and the last finish phase pairs (1598, 9) with (26, 0) rather
		// than with the idle ref (1842, 0).
		a[(HumanoidType.Nurse, HumanoidType.Terrorist3)] = Use(new AnimationRef(1704, 25), new AnimationRef(1638, 10),
			new AnimationRef(1842, 0), new AnimationRef(1700, 26), new AnimationRef(1662, 26) , new AnimationRef(26, 0));
		a[(HumanoidType.Nurse, HumanoidType.Lightning)] = Use(new AnimationRef(1686, 25), new AnimationRef(1638, 10),
			new AnimationRef(1074, 0), new AnimationRef(1694, 26), new AnimationRef(1662, 26), new AnimationRef(26, 0));
		a[(HumanoidType.Nurse, HumanoidType.Ghost)] = Use(new AnimationRef(3120, 25), new AnimationRef(3112, 10),
			new AnimationRef(3022, 0), new AnimationRef(3124, 26), new AnimationRef(3108, 26), new AnimationRef(10, 0));

		// Both keyed facings share the same inner dictionary. Define converts each facing into its
		// own Sim-keyed dictionary.
		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> UltrascanMultiUsage()
	{
		// Builds two begin phases, one in-use phase and two finish phases, each holding a single
		// ref, wrapped in a one-element array.
		static MultiUseAnimations[] Use(AnimationRef begin, AnimationRef begin2, AnimationRef inUse, AnimationRef finish, AnimationRef finish2) =>
		[
			new([
				new(begin), new(begin2)
			],
			new(inUse),
			[
				new(finish), new(finish2)
			])
		];

		// Keyed with the patient first and the doctor second, the reverse of the pharmacy's
		// nurse-first keys.
		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			[(HumanoidType.Male, HumanoidType.Doctor)] = Use(new AnimationRef(1560, 7), new AnimationRef(1568, 20), new AnimationRef(1614, 28), new AnimationRef(1574, 32), new AnimationRef(1610, 11)),
			[(HumanoidType.Female, HumanoidType.Doctor)] = Use(new AnimationRef(3084, 7), new AnimationRef(3092, 16), new AnimationRef(3096, 19), new AnimationRef(3100, 22), new AnimationRef(1618, 12))
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> InflatorMultiUsage()
	{
		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>();

		// Three begin phases and one finish phase surround the in-use ref (496, 38). The one
		// object is wrapped in an array for the only key below.
		MultiUseAnimations inviteIn = new(
		[
			new(new AnimationRef(464, 11)),
			new(new AnimationRef(478, 27)),
			new(new AnimationRef(482, 36))
		],
		new(new AnimationRef(496, 38)),
		[
			new(new AnimationRef(576, 14))
		]);

		// Only the man-and-doctor pair has an entry, so any other pair finds none.
		a[(HumanoidType.Male, HumanoidType.Doctor)] = [inviteIn];

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<HumanoidType, UseAnimations> CouchUse()
	{
		return new()
		{
			[HumanoidType.Male] = new(new(2528, 15), [new(2536, 1)], new(2532, 8)),
			[HumanoidType.Female] = new(new(3180, 12), [new(3330, 1)], new(3326, 7)),
			[HumanoidType.XmasBoy] = new(new(1014, 16), [new(942, 1)], new(938, 7))
		};
	}

	static Dictionary<HumanoidType, UseAnimations> ComfortableChairUse()
	{
		return new()
		{
			[HumanoidType.Doctor] = new(new(2516, 10), [new(2544, 1)], new(2520, 5), new(2512, 9))
		};
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> BloodMachineMultiUsage()
	{
		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// UseBloodMachine turns each of the five begin refs and five finish refs into a phase
			// of its own, with the fixed (2566, 8) between them. The woman's and the slack man's
			// begin phases share their first two refs with the man's.
			[(HumanoidType.Doctor, HumanoidType.Male)] = [UseBloodMachine(
				[new(2232, 13), new(2236, 31), new(2554, 19), new(2220, 38), new(2224, 23)],
				[new(2252, 17), new(2256, 19), new(2558, 14), new(2204, 38), new(2274, 23)])],
			[(HumanoidType.Doctor, HumanoidType.Female)] = [UseBloodMachine(
				[new(2232, 13), new(2236, 31), new(4614, 19), new(3232, 38), new(3236, 27)],
				[new(1172, 19), new(4738, 39), new(4618, 13), new(2204, 38), new(2274, 23)])],
			[(HumanoidType.Doctor, HumanoidType.SlackMale)] = [UseBloodMachine(
				[new(2232, 13), new(2236, 31), new(5146, 19), new(5150, 38), new(2224, 23)],
				[new(2252, 17), new(5154, 19), new(622, 14), new(2204, 38), new(2274, 23)])],
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> JellyMoulderMultiUsage()
	{
		// Wraps the five given refs in fixed ones. The begin phases run (1382, 9), (1310, 18),
		// climb, suck, (1314, 23). The in-use phase is (1322, 21). The finish phases run (1326,
		// 20), onSkeleton, doorOpens, stepOut, (1306, 20).
		static MultiUseAnimations Use(AnimationRef climb, AnimationRef suck, AnimationRef onSkeleton, AnimationRef doorOpens, AnimationRef stepOut) => new(
		[
			new(new AnimationRef(1382, 9)),
			new(new AnimationRef(1310, 18)),
			new(climb),
			new(suck),
			new(new AnimationRef(1314, 23))
		],
		new(new AnimationRef(1322, 21)),
		[
			new(new AnimationRef(1326, 20)),
			new(onSkeleton),
			new(doorOpens),
			new(stepOut),
			new(new AnimationRef(1306, 20))
		]);

		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// The doctor comes first in each key and the patient second.
			[(HumanoidType.Doctor, HumanoidType.Male)] = [Use(new(1334, 24), new(1342, 10), new(1346, 8), new(1354, 18), new(1358, 25))],
			[(HumanoidType.Doctor, HumanoidType.Female)] = [Use(new(3958, 25), new(3966, 10), new(3970, 9), new(3978, 18), new(3982, 25))]
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<HumanoidType, UseAnimations> LectureChairUse()
	{
		return new()
		{
			[HumanoidType.Doctor] = new(new(2632, 27), [new(2622, 1)], new(2636, 18))
		};
	}

	static Dictionary<HumanoidType, UseAnimations> ProjectorUse()
	{
		// The doctor's entry takes five refs and a More part of four, with the middle two null.
		return new()
		{
			[HumanoidType.Doctor] = new(new(2594, 7), [new(2602, 39)], new(2606, 7),
				new(2590, 12), new(2610, 17))
			{
				More = new(new(2598, 16), null, null, new(2684, 10))
			}
		};
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> AutopsyMultiUsage()
	{
		// The begin phases are (2154, 22), inviteIn and configure; the in-use phase is takenIn;
		// the finish phases are closing, then (4010, 10). Each call returns a new one-element
		// list.
		static IReadOnlyList<MultiUseAnimations> Use(AnimationRef inviteIn, AnimationRef configure, AnimationRef takenIn, AnimationRef closing) =>
		[
			new([new(new(2154, 22)), new(inviteIn), new(configure)],
				new(takenIn),
				[new(closing), new(new(4010, 10))])
		];

		// a serves men only. b is stored under both women and slack women, so those keys hold the
		// same list.
		var a = Use(new(2166, 8), new(3334, 13), new(4548, 12), new(4552, 10));
		var b = Use(new(3196, 8), new(3200, 4), new(3188, 12), new(3192, 10));

		var forDirection = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// Broom's entry repeats all of a's refs except the first, and the slack man's entry
			// reuses a's closing ref, (4552, 10).
			[(HumanoidType.Doctor, HumanoidType.Male)] = a,
			[(HumanoidType.Doctor, HumanoidType.Female)] = b,
			[(HumanoidType.Doctor, HumanoidType.Broom)] = Use(new(4544, 8), new(3334, 13), new(4548, 12), new(4552, 10)),
			[(HumanoidType.Doctor, HumanoidType.Chewbacca)] = Use(new(4118, 8), new(4126, 13), new(4130, 12), new(4134, 10)),
			[(HumanoidType.Doctor, HumanoidType.SlackMale)] = Use(new(4332, 8), new(4336, 2), new(4340, 12), new(4552, 10)),
			[(HumanoidType.Doctor, HumanoidType.SlackFemale)] = b,
			[(HumanoidType.Doctor, HumanoidType.Lightning)] = Use(new(4460, 8), new(4856, 13), new(4456, 12), new(4626, 9)),
			[(HumanoidType.Doctor, HumanoidType.Ghost)] = Use(new(4860, 8), new(4804, 4), new(4796, 12), new(4800, 10)),
			[(HumanoidType.Doctor, HumanoidType.Terrorist3)] = Use(new(4212, 8), new(4224, 2), new(4216, 12), new(4220, 10)),
			[(HumanoidType.Doctor, HumanoidType.XmasBoy)] = Use(new(4086, 16), new(4090, 13), new(4094, 12), new(4098, 10))
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = forDirection,
			[Direction.West] = forDirection
		};
	}

	static Dictionary<HumanoidType, UseAnimations> ShowerUse()
	{
		return new()
		{
			[HumanoidType.Male] = new(new(2018, 21), [new(2150, 27)], new(2026, 14)),
			[HumanoidType.Female] = new(new(2852, 27), [new(2856, 42)], new(2860, 15))
		};
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> CardioMultiUsage()
	{
		// Each phase pairs its own ref with a second one: begin and finish with (1030, 1), and
		// in-use with (656, 6).
		static MultiUseAnimations Use(AnimationRef begin, AnimationRef inUse, AnimationRef finish) =>
			new([new MultiUsePhase(begin, new AnimationRef(1030, 1))], new MultiUsePhase(inUse, new AnimationRef(656, 6)),
				[new MultiUsePhase(finish, new AnimationRef(1030, 1))]);

		// This one array serves all three stripped male looks below, and femaleUse serves the
		// three female ones.
		MultiUseAnimations[] maleUse = [Use(new(1018, 16), new(652, 6), new(3282, 10))];
		MultiUseAnimations[] femaleUse = [Use(new(3008, 16), new(2840, 6), new(4556, 10))];

		var forDirection = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// Each key puts the patient first and the doctor second.
			[(HumanoidType.AlternateMale, HumanoidType.Doctor)] = maleUse,
			[(HumanoidType.FatMale, HumanoidType.Doctor)] = maleUse,
			[(HumanoidType.SkinnyMale, HumanoidType.Doctor)] = maleUse,
			[(HumanoidType.AlternateFemale, HumanoidType.Doctor)] = femaleUse,
			[(HumanoidType.FatFemale, HumanoidType.Doctor)] = femaleUse,
			[(HumanoidType.SkinnyFemale, HumanoidType.Doctor)] = femaleUse
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = forDirection,
			[Direction.West] = forDirection
		};
	}

	static Dictionary<HumanoidType, UseAnimations> ScannerUse()
	{
		// Every entry has an empty in-use list. The first four come from ScannerSet. SlackMale
		// through AlternateFemale have the same shape written out; SlackMale, for example, equals
		// ScannerSet(4974, 4978, 4982, 4986). The fat and skinny bodies begin, finish and end
		// their More part on other refs.
		return new()
		{
			[HumanoidType.Lightning] = ScannerSet(874, 878, 882, 886),
			[HumanoidType.Ghost] = ScannerSet(4926, 4930, 4934, 4938),
			[HumanoidType.Terrorist3] = ScannerSet(4942, 4946, 4950, 4954),
			[HumanoidType.XmasBoy] = ScannerSet(4914, 4916, 4918, 4922),

			[HumanoidType.SlackMale] = new(new(4974, 1), [], new(4974, 1), new(4974, 1), new(4978, 5)) { More = new(new(4978, 5), new(4986, 1), new(4982, 5), new(4986, 1), new(4982, 5), new(4974, 1)) },
			[HumanoidType.Broom] = new(new(4958, 1), [], new(4958, 1), new(4958, 1), new(4962, 5)) { More = new(new(4962, 5), new(4970, 1), new(4966, 5), new(4970, 1), new(4966, 5), new(4958, 1)) },
			[HumanoidType.Chewbacca] = new(new(1176, 1), [], new(1176, 1), new(1176, 1), new(1180, 5)) { More = new(new(1180, 5), new(1188, 1), new(1184, 5), new(1188, 1), new(1184, 5), new(1176, 1)) },
			[HumanoidType.SlackFemale] = new(new(5158, 1), [], new(5158, 1), new(5158, 1), new(5162, 5)) { More = new(new(5162, 5), new(5166, 1), new(5170, 5), new(5166, 1), new(5170, 5), new(5158, 1)) },
			[HumanoidType.AlternateMale] = new(new(1402, 1), [], new(1402, 1), new(1402, 1), new(1406, 5)) { More = new(new(1406, 5), new(1410, 1), new(1414, 5), new(1410, 1), new(1414, 5), new(1402, 1)) },
			[HumanoidType.AlternateFemale] = new(new(1442, 1), [], new(1442, 1), new(1442, 1), new(1446, 5)) { More = new(new(1446, 5), new(1450, 1), new(1454, 5), new(1450, 1), new(1454, 5), new(1442, 1)) },
			[HumanoidType.FatMale] = new(new(1406, 5), [], new(1422, 1), new(1410, 1), new(1426, 6))
				{ More = new(new(1414, 5), new(1402, 1), new(1418, 6), new(1430, 1), new(1434, 6), new(1438, 6)) },
			[HumanoidType.FatFemale] = new(new(1446, 5), [], new(1462, 1), new(1450, 1), new(1466, 6))
				{ More = new(new(1454, 5), new(1442, 1), new(1458, 6), new(1470, 1), new(1474, 6), new(1478, 6)) },
			[HumanoidType.SkinnyMale] = new(new(1402, 1), [], new(1430, 1), new(1402, 1), new(1434, 6))
				{ More = new(new(1418, 6), new(1422, 1), new(1426, 6), new(1422, 1), new(1422, 1), new(1438, 6)) },
			[HumanoidType.SkinnyFemale] = new(new(1442, 1), [], new(1470, 1), new(1442, 1), new(1474, 6))
				{ More = new(new(1458, 6), new(1462, 1), new(1466, 6), new(1462, 1), new(1462, 1), new(1478, 6)) },
		};
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> OperatingTableMultiUsage()
	{
		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// Each key puts the surgeon first and the gowned patient second. The first begin phase
			// and the last finish phase carry a second ref: (416, 1) for men and (2886, 1) for
			// women.
			[(HumanoidType.Surgeon, HumanoidType.SurgicalMale)] = [new(
				[
					new(new AnimationRef(2318, 9), new AnimationRef(416, 1)),
					new(new AnimationRef(2322, 21))
				],
				new(new AnimationRef(2348, 1)),
				[
					new(new AnimationRef(2346, 14)),
					new(new AnimationRef(2338, 12), new AnimationRef(416, 1))
				])],
			[(HumanoidType.Surgeon, HumanoidType.SurgicalFemale)] = [new(
				[
					new(new AnimationRef(2318, 9), new AnimationRef(2886, 1)),
					new(new AnimationRef(2932, 20))
				],
				new(new AnimationRef(2938, 1)),
				[
					new(new AnimationRef(2936, 14)),
					new(new AnimationRef(2338, 12), new AnimationRef(2886, 1))
				])]
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<HumanoidType, UseAnimations> PoolTableUse()
	{
		var result = new Dictionary<HumanoidType, UseAnimations>();
		// Both entries take four refs and a More part holding one ref.
		result[HumanoidType.Doctor] = new(new(1244, 3), [new(1234, 18)], new(1248, 3), new(1238, 21))
			{ More = new(new(1230, 8)) };
		result[HumanoidType.Handyman] = new(new(3936, 2), [new(3928, 18)], new(3940, 2), new(3932, 21))
			{ More = new(new(3924, 8)) };
		return result;
	}

	static Dictionary<HumanoidType, UseAnimations> VideoGameUse()
	{
		var result = new Dictionary<HumanoidType, UseAnimations>();
		// The in-use ref is the only part; begin, finish and the two later parts are null.
		result[HumanoidType.Doctor] = new(null, [new(3700, 40)], null, null, null);
		result[HumanoidType.Nurse] = new(null, [new(4764, 40)], null, null, null);
		return result;
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> SlicerMultiUsage()
	{
		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// Neither pair has begin or finish phases. The in-use phase is the only one: (1390,
			// 27) for men and (1394, 27) for women.
			[(HumanoidType.SlackMale, HumanoidType.Doctor)] = [new([], new(new(1390, 27)), [])],
			[(HumanoidType.SlackFemale, HumanoidType.Doctor)] = [new([], new(new(1394, 27)), [])]
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<HumanoidType, UseAnimations> HairRestorerUse()
	{
		return new()
		{
			[HumanoidType.SlackMale] = new(new(2074, 14), [new(2082, 4)], new(2086, 10), new(2078, 11))
		};
	}

	static Dictionary<HumanoidType, UseAnimations> DnaFixerUse()
	{
		var result = new Dictionary<HumanoidType, UseAnimations>();
		// Men and women share the begin and in-use refs. The initializer sets FlipFinish and a
		// Morph part, whose ref is (3618, 1) for men and (1150, 1) for women.
		result[HumanoidType.Male] = new(new(3614, 28), [new(3594, 1)], new(3622, 9))
			{ Morph = new(new(3618, 1), 10, true, true), FlipFinish = true };
		result[HumanoidType.Female] = new(new(3614, 28), [new(3594, 1)], new(1154, 9))
			{ Morph = new(new(1150, 1), 10, true, true), FlipFinish = true };
		return result;
	}

	static Dictionary<HumanoidType, UseAnimations> ElectrolyserUse()
	{
		var result = new Dictionary<HumanoidType, UseAnimations>();
		// More gets its first ref only; the other five are null.
		result[HumanoidType.Male] = new(new(1266, 24), [new(1274, 3)], new(1278, 10), null, new(1286, 13))
			{ More = new(new(1294, 16), null, null, null, null, null) };
		result[HumanoidType.Female] = new(new(1266, 24), [new(1274, 3)], new(1278, 10), null, new(2940, 13))
			{ More = new(new(2944, 16), null, null, null, null, null) };
		return result;
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> CastRemoverMultiUsage()
	{
		var a = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// Keyed with Broom first and Nurse second, with three begin phases, one in-use phase
			// and two finish phases.
			[(HumanoidType.Broom, HumanoidType.Nurse)] = [new(
				[
					new(new AnimationRef(2720, 8)),
					new(new AnimationRef(2696, 16)),
					new(new AnimationRef(2692, 31))
				],
				new(new AnimationRef(2688, 18)),
				[
					new(new AnimationRef(3662, 35)),
					new(new AnimationRef(3658, 16))
				])]
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = a,
			[Direction.West] = a
		};
	}

	static Dictionary<HumanoidType, UseAnimations> XRayUse()
	{
		return new()
		{
			[HumanoidType.SlackMale] = new(new(5178, 27), [new(5174, 2)], new(5182, 16)),
			[HumanoidType.Chewbacca] = new(new(5132, 27), [new(610, 2)], new(5136, 16)),
			[HumanoidType.Male] = new(new(1964, 27), [new(1960, 2)], new(1992, 16)),
			[HumanoidType.Female] = new(new(2948, 27), [new(2952, 2)], new(2956, 16)),
			[HumanoidType.Terrorist3] = new(new(614, 27), [new(5140, 2)], new(618, 16)),
			[HumanoidType.XmasBoy] = new(new(5120, 27), [new(5128, 2)], new(5124, 16)),
		};
	}

	static Dictionary<HumanoidType, UseAnimations> ShieldUse()
	{
		var result = new Dictionary<HumanoidType, UseAnimations>();
		// The doctor is the only look with an entry here, and it has two in-use refs.
		result[HumanoidType.Doctor] = new(new(798, 13), [new(810, 19), new(814, 20)], new(802, 8), new(806, 20));
		return result;
	}

	/// <summary>
	/// ScannerSet(874, 878, 882, 886) gives (874, 1) for begin, finish and the fourth part, and
	/// (878, 5) for the fifth. More gets (878, 5), (886, 1), (882, 5), (886, 1), (882, 5), (874,
	/// 1). So forwards comes before back in More, though it is the last parameter.
	/// </summary>
	static UseAnimations ScannerSet(int down, int up, int back, int forwards) =>
		new(new(down, 1), [], new(down, 1), new(down, 1), new(up, 5))
			{ More = new(new(up, 5), new(forwards, 1), new(back, 5), new(forwards, 1), new(back, 5), new(down, 1)) };

	/// <summary>
	/// Sitting at a desk or on a chair, for each of the types. The catalogue has no animations for
	/// either, so each part is animation 0 of no frames; with a begin, an in-use and a finish part the
	/// use still goes round until it is stopped, as the doctor's desk and the patient's chair need.
	/// </summary>
	static Dictionary<HumanoidType, UseAnimations> Seated(params HumanoidType[] types) =>
		types.ToDictionary(type => type, _ => new UseAnimations(new(0, 0), [new(0, 0)], new(0, 0)));

	static Dictionary<HumanoidType, UseAnimations> WithSlackMale(Dictionary<HumanoidType, UseAnimations> table, UseAnimations slackMale)
	{
		// Sets or replaces the slack man's entry in the table passed in and returns that same
		// table, so calls can wrap a factory's result.
		table[HumanoidType.SlackMale] = slackMale;
		return table;
	}

	static Dictionary<HumanoidType, UseAnimations> With(Dictionary<HumanoidType, UseAnimations> table, HumanoidType type, UseAnimations animations)
	{
		// The general form of the two neighbouring helpers: it sets or replaces one look's entry
		// in place and returns the same table.
		table[type] = animations;
		return table;
	}

	static Dictionary<HumanoidType, UseAnimations> WithChewbacca(Dictionary<HumanoidType, UseAnimations> table, UseAnimations chewbacca)
	{
		table[HumanoidType.Chewbacca] = chewbacca;
		return table;
	}

	static Dictionary<HumanoidType, UseAnimations> LooUse()
	{
		var result = new Dictionary<HumanoidType, UseAnimations>();
		// Each entry takes five refs. Only the man's entry has two in-use refs, (1728, 45) then
		// (1732, 32).
		result[HumanoidType.SlackMale] = new(new(4292, 15), [new(4308, 32)], new(4316, 27), new(4296, 25), new(4320, 18));
		result[HumanoidType.Chewbacca] = new(new(4158, 15), [new(4170, 39)], new(4174, 27), new(4162, 25), new(4740, 18));
		result[HumanoidType.Broom] = new(new(4520, 15), [new(4528, 45)], new(4536, 27), new(4524, 25), new(4540, 18));
		result[HumanoidType.Male] = new(new(1712, 15), [new(1728, 45), new(1732, 32)], new(1740, 27), new(1716, 25), new(1744, 18));
		result[HumanoidType.Female] = new(new(3132, 18), [new(3144, 48)], new(3152, 26), new(3136, 25), new(3156, 18));
		result[HumanoidType.Lightning] = new(new(4388, 15), [new(4400, 45)], new(4404, 21), new(4392, 25), new(4408, 18));
		result[HumanoidType.Ghost] = new(new(4432, 18), [new(4440, 1)], new(4444, 26), new(4436, 25), new(4448, 18));
		result[HumanoidType.Terrorist3] = new(new(4256, 15), [new(4272, 32)], new(4280, 27), new(4260, 25), new(4284, 18));
		result[HumanoidType.XmasBoy] = new(new(950, 15), [new(962, 45)], new(966, 27), new(954, 25), new(1158, 18));
		return result;
	}

	static Dictionary<HumanoidType, UseAnimations> SinkUse()
	{
		return new()
		{
			[HumanoidType.Male] = new(new(1776, 18), [new(1780, 4)], new(1784, 39)),
			[HumanoidType.Female] = new(new(3160, 18), [new(3164, 5)], new(3168, 39))
		};
	}

	static Dictionary<HumanoidType, UseAnimations> DrinksMachineUse(int male, int maleLength, int female, int femaleLength)
	{
		// Builds a new two-entry table on each call from the numbers given. DrinksMachine passes
		// 954 with 18 and 988 with 22.
		var result = new Dictionary<HumanoidType, UseAnimations>();
		result[HumanoidType.Male] = new(null, [new(male, maleLength)], null, null, null);
		result[HumanoidType.Female] = new(null, [new(female, femaleLength)], null, null, null);
		return result;
	}

	static Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>> TrolleyMultiUsage()
	{
		// Pairs the three arrays by index, so variant i is begin[i], inUse[i], finish[i]. The
		// count comes from begin alone, so inUse and finish need at least as many entries or
		// indexing throws, and any extra entries are ignored.
		static MultiUseAnimations[] Variants(AnimationRef[] begin, AnimationRef[] inUse, AnimationRef[] finish) =>
			Enumerable.Range(0, begin.Length).Select(i => new MultiUseAnimations([new(begin[i])], new(inUse[i]), [new(finish[i])])).ToArray();

		// Three variants for the male looks. The first is (3740, 14), (540, 25), (3802, 12).
		var a = Variants([new(3740, 14), new(3736, 14), new(3818, 11)],
			[new(540, 25), new(544, 41), new(552, 29)],
			[new(3802, 12), new(3806, 12), new(3826, 6)]);

		var b = Variants([new(3732, 14), new(3728, 14), new(3822, 11)],
			[new(524, 22), new(528, 35), new(536, 29)],
			[new(3810, 12), new(3814, 12), new(3830, 6)]);

		var forDirection = new Dictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>
		{
			// Each key puts the patient first and the doctor second. a serves the three stripped
			// male looks and b the three female ones.
			[(HumanoidType.AlternateMale, HumanoidType.Doctor)] = a,
			[(HumanoidType.FatMale, HumanoidType.Doctor)] = a,
			[(HumanoidType.SkinnyMale, HumanoidType.Doctor)] = a,
			[(HumanoidType.AlternateFemale, HumanoidType.Doctor)] = b,
			[(HumanoidType.FatFemale, HumanoidType.Doctor)] = b,
			[(HumanoidType.SkinnyFemale, HumanoidType.Doctor)] = b
		};

		return new Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>
		{
			[Direction.South] = forDirection,
			[Direction.West] = forDirection
		};
	}

	/// <summary>
	/// Gives each named facing a one-tile layout that obstructs sitting. That tile converts to a
	/// side-less body tile, and FootprintDefinition falls back to the object's own tiles for
	/// facings not named. A facing named twice makes ToDictionary throw.
	/// </summary>
	static Dictionary<Direction, ObjectOrientation> SideOrientations(params Direction[] facings) =>
		facings.ToDictionary(facing => facing, _ => new ObjectOrientation(
		[
			new FootprintTile(0, 0, FootprintFlags.ObstructSit)
		]));

	static AnimationRef[] ChairTalk(AnimationRef quiet, AnimationRef nodding, AnimationRef talking)
	{
		// Builds a 20-entry sequence in this order: 16 copies of quiet, 3 of nodding, then talking
		// once.
		List<AnimationRef> refs = [];
		refs.AddRange(Enumerable.Repeat(quiet, 16));
		refs.AddRange(Enumerable.Repeat(nodding, 3));
		refs.Add(talking);
		return refs.ToArray();
	}

	/// <summary>
	/// The begin phases are (1590, 22) with idle, (1594, 42) with idle, then begin alone. The
	/// in-use phase pairs (1666, 1) with inUse and morphInto. The finish phases are finish alone,
	/// then (1598, 9) with idle2, or with idle when idle2 is null.
	/// </summary>
	internal static MultiUseAnimations[] Use(AnimationRef begin, AnimationRef finish, AnimationRef idle, AnimationRef inUse, AnimationRef? morphInto = null, AnimationRef? idle2 = null) =>
		[
			new([
				new(new AnimationRef(1590, 22), idle),
				new(new AnimationRef(1594, 42), idle),
				new (begin)
			],
			new(new AnimationRef(1666, 1), inUse, morphInto),
			[
				new(finish),
				new(new AnimationRef(1598, 9), idle2 ?? idle)
			])
		];

	/// <summary>
	/// Each begin ref and each finish ref becomes a phase of its own, in the order given, around
	/// the fixed in-use (2566, 8). Five of each gives ten phases around one in-use phase.
	/// </summary>
	internal static MultiUseAnimations UseBloodMachine(AnimationRef[] begin, AnimationRef[] finish) =>
		new(begin.Select(a => new MultiUsePhase(a)).ToList().AsReadOnly(),
		new(new AnimationRef(2566, 8)),
		finish.Select(a => new MultiUsePhase(a)).ToList().AsReadOnly());

	// ── The catalogue's entries as the Sim's records ──

	/// <summary>
	/// The looks this catalogue's animation tables are keyed by. A look the Sim has a type for takes
	/// that type's number: the alternate, fat and skinny bodies are the three stripped patients and
	/// the surgical ones the gowned patients. The others are numbered past the Sim's last type, so
	/// they name no type of the Sim's and GameContent leaves their door and patient animations out.
	/// </summary>
	public enum HumanoidType : byte
	{
		/// <summary>
		/// Each of these members takes the byte value of a Sim type, so casting the look to
		/// SimHumanoidType in ToSim or Define yields that type.
		/// </summary>
		Male = (byte)SimHumanoidType.StandardMalePatient,
		Female = (byte)SimHumanoidType.StandardFemalePatient,
		Doctor = (byte)SimHumanoidType.Doctor,
		Nurse = (byte)SimHumanoidType.Nurse,
		Handyman = (byte)SimHumanoidType.Handyman,
		/// <summary>
		/// The three stripped pairs enter here as Alternate, Fat and Skinny. The cardio, crash
		/// trolley and scanner tables key on them.
		/// </summary>
		AlternateMale = (byte)SimHumanoidType.StrippedMalePatient,
		AlternateFemale = (byte)SimHumanoidType.StrippedFemalePatient,
		FatMale = (byte)SimHumanoidType.StrippedMalePatient2,
		SkinnyMale = (byte)SimHumanoidType.StrippedMalePatient3,
		FatFemale = (byte)SimHumanoidType.StrippedFemalePatient2,
		SkinnyFemale = (byte)SimHumanoidType.StrippedFemalePatient3,
		Surgeon = (byte)SimHumanoidType.Surgeon,
		SurgicalMale = (byte)SimHumanoidType.GownedMalePatient,
		SurgicalFemale = (byte)SimHumanoidType.GownedFemalePatient,
		SlackMale = (byte)SimHumanoidType.SlackMalePatient,
		SlackFemale = (byte)SimHumanoidType.SlackFemalePatient,
		Chewbacca = (byte)SimHumanoidType.ChewbaccaPatient,
		TransparentMale = (byte)SimHumanoidType.TransparentMalePatient,
		TransparentFemale = (byte)SimHumanoidType.TransparentFemalePatient,
		/// <summary>
		/// Fractured takes the Sim's AlternateMalePatient value, not one of the stripped ones
		/// above.
		/// </summary>
		Fractured = (byte)SimHumanoidType.AlternateMalePatient,
		Invisible = (byte)SimHumanoidType.InvisiblePatient,
		Elvis = (byte)SimHumanoidType.ElvisPatient,
		/// <summary>
		/// Set explicitly to 29; each later member counts up by one, so Terrorist is 30 and
		/// Lightning 50, all within byte.
		/// </summary>
		Tramp = 29,
		Terrorist,
		Cat,
		Ghost,
		Funky,
		Faith,
		DrCrippen,
		Lusty,
		Fireman,
		Table,
		Clowny,
		Bag,
		Terrorist3,
		Dragon,
		Fish,
		Robot,
		Cactus,
		Broom,
		Stork,
		XmasBoy,
		Police,
		Lightning,
	}

	/// <summary>What a footprint tile of this catalogue obstructs.</summary>
	private enum FootprintFlags
	{
		/// <summary>
		/// Only this member makes the tile conversion produce a use position.
		/// </summary>
		None,
		/// <summary>
		/// Walk and sit obstruction both convert to a plain body tile, so the difference between
		/// them does not reach the Sim.
		/// </summary>
		ObstructWalk,
		ObstructSit,
	}

	/// <summary>Where a second user of an object stands, when the Sim sends one there.</summary>
	private enum SecondUse
	{
		/// <summary>Nobody: the Sim sends a second user to the use position, if at all.</summary>
		None,

		/// <summary>Beside the first user.</summary>
		Beside,

		/// <summary>On the far side of the object, as the receptionist behind the reception desk.</summary>
		Behind,
	}

	/// <summary>The catalogue's drawing hints. The Sim's records take none of them.</summary>
	[Flags]
	private enum OptimisationFlags
	{
		/// <summary>
		/// Powers of two, so the [Flags] values could combine. Each object above passes at most
		/// one.
		/// </summary>
		None = 0,
		LastAnim = 1,
		Split = 2,
		Wall = 4,
		Remove = 8,
	}

	/// <summary>The frames of a patient's blink, as the catalogue gives them.</summary>
	private sealed record PatientBlink(params int[] Frames);

	/// <summary>A room parameter, as the catalogue gives it.</summary>
	private sealed record ParameterDefinition(params int[] Values);

	/// <summary>
	/// A footprint tile as this catalogue writes it: what it obstructs, its h mark, and for a tile
	/// on one side of its cell, that side. As the Sim's tile, a tile that obstructs walking or
	/// sitting is the object's body, one that obstructs nothing stays walkable (the Sim's use
	/// position), and a sided tile needs that side of its cell.
	/// </summary>
	private readonly record struct FootprintTile(int X, int Y, FootprintFlags Obstruction = FootprintFlags.None, bool h = false, Direction? Side = null)
	{
		/// <summary>
		/// Puts the side before the obstruction. For example, new FootprintTile(0, 0,
		/// Direction.North, FootprintFlags.ObstructWalk) is a body tile that needs the north side.
		/// </summary>
		public FootprintTile(int x, int y, Direction side, FootprintFlags obstruction)
			: this(x, y, obstruction, Side: side)
		{
		}

		/// <summary>
		/// Keeps X and Y. An unobstructing tile becomes UsePosition and any other becomes None, and
		/// the side ORs in its Need flag; the h mark is dropped. For example, (0, 0, ObstructWalk,
		/// Side: North) converts to NeedNorthSide, and (1, 0, None) converts to UsePosition. A null
		/// side adds nothing.
		/// </summary>
		public static implicit operator SimFootprintTile(FootprintTile tile) => new(tile.X, tile.Y,
			(tile.Obstruction == FootprintFlags.None ? SimFootprintFlags.UsePosition : SimFootprintFlags.None)
			| tile.Side switch
			{
				Direction.North => SimFootprintFlags.NeedNorthSide,
				Direction.East => SimFootprintFlags.NeedEastSide,
				Direction.South => SimFootprintFlags.NeedSouthSide,
				Direction.West => SimFootprintFlags.NeedWestSide,
				_ => SimFootprintFlags.None,
			});
	}

	/// <summary>
	/// An object's tiles, and the facings that have a layout of their own. Every other facing
	/// takes the tiles as they are.
	/// </summary>
	private sealed record FootprintDefinition(IReadOnlyList<SimFootprintTile> Tiles,
		IReadOnlyDictionary<Direction, ObjectOrientation>? OrientationByFacing = null, int? MoveOnFrame = null,
		int? FlipHorizontalWithThis = null, OptimisationFlags Optimisation = OptimisationFlags.None)
	{
		/// <summary>The layout for each of the four facings.</summary>
		public IReadOnlyDictionary<Direction, ObjectOrientation> Orientations { get; } = Enum.GetValues<Direction>()
			.ToDictionary(facing => facing, facing => OrientationByFacing?.GetValueOrDefault(facing) ?? new ObjectOrientation(Tiles));
	}

	/// <summary>
	/// One object as the Sim's record. <paramref name="type"/> is its number in the level files
	/// (objects[n]), 0 where the program names none; <paramref name="number"/> is the catalogue's
	/// own, which <see cref="FromBase"/> finds it by. Its use table serves the north and east
	/// facings, which the Sim mirrors for south and west. An object without a footprint takes no
	/// tiles in any facing but the ones its users stand on (<see cref="WithUse"/>), where
	/// <paramref name="Assistant"/> names a third user's tile by facing. A machine takes
	/// <paramref name="Machine"/>. The catalogue's multi-use, default, drawing, blink, layer and
	/// list settings have no field in the Sim's record.
	/// </summary>
	static ObjectDefinition Define(string id, byte type, int number, bool CorridorObject = false, bool MultiUse = false,
		bool Default = false, FootprintDefinition? Footprint = null,
		Dictionary<HumanoidType, UseAnimations>? UseAnimationsByHumanType = null,
		Dictionary<Direction, IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>>? MultiUseAnimationsByTypeAndFacing = null,
		OptimisationFlags Optimisation = OptimisationFlags.None, bool BottomLayer = false, bool PatientUsable = false,
		PatientBlink? PatientBlink = null, int PatientUseTable = 0, bool PatientBlinkAlways = false,
		int SurgeonScreensToLayer = 0, bool AddInList = true, MachineDefinition? Machine = null,
		SecondUse Second = SecondUse.None, IReadOnlyDictionary<Direction, (int dx, int dy)>? Assistant = null)
	{
		// Dictionary.Add throws on a repeated catalogue number, which fails the whole static
		// initialisation. FromBase relies on this entry being made before any room reads it.
		Bases.Add(number, id);
		// The converted table is built once and passed into two slots of the record below.
		var usage = UseAnimationsByHumanType is null ? null : ToSim(UseAnimationsByHumanType);
		// The display name upper-cases the id's first letter and turns underscores into spaces, so
		// "reception_desk" gives "Reception desk"; an empty id would throw at id[0]. Without a
		// footprint, each facing starts from an empty layout. Every facing then goes through
		// WithUse with this object's second-user rule and its assistant tile for that facing, if
		// any. Multi-use keys are cast pair by pair to the Sim's types.
		return new(id, char.ToUpperInvariant(id[0]) + id[1..].Replace('_', ' '), type,
			(Footprint?.Orientations ?? Enum.GetValues<Direction>().ToDictionary(facing => facing, _ => new ObjectOrientation([])))
				.ToDictionary(facing => facing.Key, facing => WithUse(facing.Value, facing.Key, Second, Assistant?.GetValueOrDefault(facing.Key))),
			CorridorObject, usage, usage,
			MultiUsage: MultiUseAnimationsByTypeAndFacing?.ToDictionary(facing => facing.Key,
				facing => (IReadOnlyDictionary<(SimHumanoidType, SimHumanoidType), IReadOnlyList<MultiUseAnimations>>)facing.Value
					.ToDictionary(pair => ((SimHumanoidType)pair.Key.Item1, (SimHumanoidType)pair.Key.Item2), pair => pair.Value)),
			Machine: Machine);
	}

	/// <summary>
	/// A facing's layout with the tiles its users stand on. An object's back is to the side it
	/// faces (the Sim puts a north-facing one against the north wall), so its front is the other
	/// way. The user stands on the layout's own use position, else on the first tile that obstructs
	/// nothing, else on the first tile in front of the origin that the body does not cover; a second
	/// user beside the first (behind them where the body is on both sides), or behind the object;
	/// and any <paramref name="assistant"/>. All are use positions of the footprint, so a placement
	/// keeps them walkable and reachable. An unobstructing tile on a cell the body also covers is
	/// left out, as nobody could stand there.
	/// </summary>
	static ObjectOrientation WithUse(ObjectOrientation layout, Direction facing, SecondUse second, (int dx, int dy)? assistant)
	{
		// Body cells are the tiles that are not use positions, collected as a set, so tiles
		// repeated on one cell with different sides count once. For example, the blood machine
		// facing north has the body {(0, 0), (0, 1)}.
		var body = layout.Footprint.Where(tile => !tile.IsUsePosition).Select(tile => (tile.X, tile.Y)).ToHashSet();
		// The blood machine's h-marked (0, 0) is dropped here, since its body also covers (0, 0).
		// Its user then stands past the body instead, at (0, 2) facing north.
		List<SimFootprintTile> footprint = [.. layout.Footprint.Where(tile => !tile.IsUsePosition || !body.Contains((tile.X, tile.Y)))];
		(int dx, int dy) front = facing switch
		{
			Direction.North => (0, 1),
			Direction.East => (-1, 0),
			Direction.South => (0, -1),
			_ => (1, 0),
		};

		(int dx, int dy) Past((int dx, int dy) step)
		{
			(int dx, int dy) tile = (0, 0);
			// Walks from the origin one step at a time until it leaves the body; the body is
			// finite, so the loop ends. With the body {(0, 0), (0, 1)} and step (0, 1), it returns
			// (0, 2). An empty body, or one without the origin, returns (0, 0) at once.
			while (body.Contains(tile))
			{
				tile = (tile.dx + step.dx, tile.dy + step.dy);
			}

			return tile;
		}

		(int dx, int dy) use = layout.UsePosition ?? footprint.Where(tile => tile.IsUsePosition)
			.Select(tile => ((int, int)?)(tile.X, tile.Y)).FirstOrDefault() ?? Past(front);
		(int dx, int dy)[] besides = [(use.dx + front.dy, use.dy - front.dx), (use.dx - front.dy, use.dy + front.dx),
			(use.dx - front.dx, use.dy - front.dy)];
		(int dx, int dy)? secondary = second switch
		{
			SecondUse.Beside => besides.First(tile => !body.Contains(tile)),
			SecondUse.Behind => Past((-front.dx, -front.dy)),
			_ => null,
		};
		// For Beside, the second user's cell is the first non-body cell among (use.dx + front.dy,
		// use.dy − front.dx), its mirror, and use − front; First throws if all three are body.
		// Facing north with the use tile at (0, 1), these are (1, 1), (−1, 1), then (0, 0). OfType
		// drops the null entries, so an absent second user or assistant adds nothing.
		foreach ((int dx, int dy) tile in new[] { use, secondary, assistant }.OfType<(int dx, int dy)>())
		{
			// A cell that any footprint tile already holds, body or use, gets no second tile. So a
			// layout's own use position on a body cell stays body.
			if (!footprint.Any(part => (part.X, part.Y) == tile))
			{
				footprint.Add(new SimFootprintTile(tile.dx, tile.dy, SimFootprintFlags.UsePosition));
			}
		}

		// Returns a copy of the layout with the new footprint and the chosen cells, leaving the
		// layout passed in unchanged. The secondary is null for SecondUse.None.
		return layout with { Footprint = footprint, UsePosition = use, SecondaryUsePosition = secondary };
	}

	/// <summary>
	/// One room as the Sim's record: its id, the catalogue's number, its name and walls, its room
	/// in the level files (rooms[n]), floor sprite, the objects it needs, one entry an object, and
	/// its minimum size: the side of the smallest square room its needed objects stand in, 3, or 4
	/// where they need more. The catalogue's 0 after the level-file room is 0 for every room, like
	/// the three zeros after the objects, so it is not read as the size. The catalogue's other
	/// sprites and numbers, its parameters and defaultEntryCase have no field in the Sim's record.
	/// </summary>
	static RoomDefinition Room(string id, int number, string name, WallSet walls, int levelConfigId, int number1,
		ushort floor, ushort sprite2, ushort sprite3, ushort sprite4, IReadOnlyList<string> needed, int number2, int number3,
		int number4, int? number5 = null, IReadOnlyList<ParameterDefinition>? parameters = null, bool defaultEntryCase = true,
		IReadOnlyList<string>? AdditionalObjects = null, int MinimumSize = 0) =>
		new(id, name, MinimumSize, floor, walls, needed.CountBy(objectId => objectId).ToDictionary(), AdditionalObjects, levelConfigId);

	/// <summary>The id of the object the catalogue numbers <paramref name="number"/>.</summary>
	static string FromBase(int number) => Bases[number];

	/// <summary>A table keyed by this catalogue's looks, keyed by the Sim's types.</summary>
	static IReadOnlyDictionary<SimHumanoidType, T> ToSim<T>(IReadOnlyDictionary<HumanoidType, T> table) =>
		table.ToDictionary(pair => (SimHumanoidType)pair.Key, pair => pair.Value);
}
