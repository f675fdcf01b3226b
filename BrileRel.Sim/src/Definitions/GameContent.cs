/*
 * Holds the loaded room, object, wall-sprite and per-humanoid animation definitions and answers
 * lookups against them. The constructor arguments are copied into private dictionaries and sets
 * once, and every Find and Is method reads only from those. Sorted room and object lists and the
 * window-sprite set are built on first access and then reused.
 */
using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Definitions;

public sealed class GameContent(IEnumerable<RoomDefinition> rooms, IEnumerable<ushort> externalWallSprites, IEnumerable<ObjectDefinition>? objects = null, IReadOnlyDictionary<HumanoidType, DoorAnimations>? doorAnimations = null, IReadOnlyDictionary<HumanoidType, PatientAnimations>? patientAnimations = null)
{
    /// <summary>
    /// Walks every HumanoidType and copies only the types whose supplied entry is present and
    /// non-null, so a missing or null argument gives an empty table.
    /// </summary>
    private readonly Dictionary<HumanoidType, PatientAnimations> _patientAnimations = Enum.GetValues<HumanoidType>().Aggregate(new Dictionary<HumanoidType, PatientAnimations>(), (x, type) =>
    {
        if (patientAnimations?.GetValueOrDefault(type) is PatientAnimations animations)
        {
            x[type] = animations;
        }

        return x;
    });

    private readonly Dictionary<HumanoidType, DoorAnimations> _doorAnimations = Enum.GetValues<HumanoidType>().Aggregate(new Dictionary<HumanoidType, DoorAnimations>(), (x, type) =>
   {
       if (doorAnimations?.GetValueOrDefault(type) is DoorAnimations animations)
       {
           x[type] = animations;
       }

       return x;
   });

    /// <summary>
    /// Ids are matched case-sensitively, and ToDictionary throws if two rooms share an id.
    /// </summary>
    private readonly Dictionary<string, RoomDefinition> _rooms = rooms.ToDictionary(room => room.Id, StringComparer.Ordinal);
    private readonly Dictionary<string, ObjectDefinition> _objects = (objects ?? []).ToDictionary(obj => obj.Id, StringComparer.Ordinal);
    /// <summary>
    /// Repeated sprite numbers collapse into one entry.
    /// </summary>
    private readonly HashSet<ushort> _externalWallSprites = externalWallSprites.Aggregate(new HashSet<ushort>(), (x, y) => { x.Add(y); return x; });
    /// <summary>
    /// Sorted by id on first read and cached, so later reads return the same list.
    /// </summary>
    public IReadOnlyList<RoomDefinition> Rooms => field ??= [.. _rooms.Values.OrderBy(room => room.Id, StringComparer.Ordinal)];
    public IReadOnlyList<ObjectDefinition> Objects => field ??= [.. _objects.Values.OrderBy(obj => obj.Id, StringComparer.Ordinal)];
    /// <summary>
    /// Takes the north and west window sprites of every room, dropping 0, and caches the set on
    /// first use by IsWindowWall.
    /// </summary>
    private HashSet<ushort> _windowSprites => field ??= [.. _rooms.Values.OrderBy(room => room.Id, StringComparer.Ordinal).SelectMany(room => new[] { room.Walls.WindowNorth, room.Walls.WindowWest }).Where(sprite => sprite != 0)];
    public IReadOnlyDictionary<HumanoidType, DeathAnimations> DeathAnimations { get; init; } = new Dictionary<HumanoidType, DeathAnimations>();
    public SwingDoorAnimations SwingDoor { get; init; }
    public DeathAnimations FindDeathAnimations(HumanoidType type)
    {
        // Stripped and gowned patients share the standard patient's death animations, so
        // StrippedFemalePatient2 is looked up as StandardFemalePatient.
        var normalised = type switch
        {
            HumanoidType.StrippedMalePatient or HumanoidType.StrippedMalePatient2 or HumanoidType.StrippedMalePatient3 or HumanoidType.GownedMalePatient => HumanoidType.StandardMalePatient,
            HumanoidType.StrippedFemalePatient or HumanoidType.StrippedFemalePatient2 or HumanoidType.StrippedFemalePatient3 or HumanoidType.GownedFemalePatient => HumanoidType.StandardFemalePatient,
            _ => type,
        };

        // Gives null when no entry exists for the normalised type.
        return DeathAnimations.GetValueOrDefault(normalised);
    }
    public ObjectDefinition? FindObject(string id)
    {
        return _objects.GetValueOrDefault(id);
    }
    public RoomDefinition? FindRoom(string id)
    {
        return _rooms.GetValueOrDefault(id);
    }
    public bool IsExternalWall(ushort sprite)
    {
        return _externalWallSprites.Contains(sprite);
    }
    public bool IsWindowWall(ushort sprite)
    {
        return _windowSprites.Contains(sprite);
    }
    public DoorAnimations FindDoorAnimations(HumanoidType type)
    {
        return _doorAnimations.GetValueOrDefault(type);
    }
    public PatientAnimations FindPatientAnimations(HumanoidType type)
    {
        return _patientAnimations.GetValueOrDefault(type);
    }

    /// <summary>
    /// Has no rooms, objects or sprites, so every Find gives its default and every Is check gives
    /// false.
    /// </summary>
    public static readonly GameContent Empty = new([], []);
}
