/*
 * Runs each hospital room once per update: Update sends a room to the branch for its type, which
 * makes the door queue, calls staff when none is assigned and admits the next queued patient once
 * staff are present. Toilets, wards, research rooms and operating theatres have their own
 * admission rules. Staff are picked by CallScore, where the lowest score wins, from unassigned
 * staff of the kind the Rules table names or from idle staff who may be called away. Patients pick
 * rooms through FindBest, which adds path distance to UsageScore. The shared state is each room's
 * StaffId, StaffPresent, PatientId and DoorQueue, which UpdateClosing clears again when a room
 * closes.
 */
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>
/// Runs the hospital's rooms: calls staff to them, lets queued patients in and
/// scores them for patients choosing where to go.
/// </summary>
public static class RoomVisits
{
    /// <summary>
    /// How many patients a room other than the toilets takes at once.
    /// </summary>
    public const int MaximumPatients = 1;

    /// <summary>
    /// Capacity of each door queue that EnsureQueue creates. A full queue adds 1000 to UsageScore,
    /// so patients will walk a long way round to avoid it.
    /// </summary>
    public const int MaxQueue = 6;
    /// <summary>
    /// In UsageScore, each queued, walking or admitted patient beyond the room's capacity weighs as
    /// much as ten tiles of walking.
    /// </summary>
    private const int TileFactor = 10;
    /// <summary>
    /// Taken off UsageScore for rooms with staff present and for toilets, and off CallScore for
    /// staff with no room, so it is worth 50 tiles of path either way.
    /// </summary>
    private const int ReadinessBonus = 50;

    internal const int GpMaxTimes = 3;
    /// <summary>
    /// Room type keys, compared ordinally with Room.RoomType and with the keys of Rules and
    /// ExaminingObjects; "training" and "staff_room" are compared as literals further down.
    /// </summary>
    internal const string PharmacyRoom = "pharmacy";
    internal const string GeneralDiagnosisRoom = "general_diag";
    internal const string CardiogramRoom = "cardiogram";
    internal const string ScannerRoom = "scanner";
    internal const string ToiletsRoom = "toilets";
    /// <summary>
    /// An object type rather than a room type: the examining object of general diagnosis in
    /// ExaminingObjects.
    /// </summary>
    internal const string TrolleyType = "crash_trolley";
    internal const string ResearchRoom = "research";
    internal const string UltrascanRoom = "ultrascan";
    internal const string DnaFixerRoom = "dna_fixer";
    internal const string DecontaminationRoom = "decontamination";
    internal const string BloodMachineRoom = "blood_machine";
    internal const string JellyVatRoom = "jelly_vat";
    internal const string OperatingTheatreRoom = "operating_theatre";
    internal const string InflationRoom = "inflation";
    internal const string SlackTongueRoom = "slack_tongue";
    internal const string HairRestorationRoom = "hair_restoration";
    internal const string ElectrolysisRoom = "electrolysis";
    internal const string FractureClinicRoom = "fracture_clinic";
    internal const string XRayRoom = "x_ray";
    internal const string WardRoom = "ward";
    internal const string PsychRoom = "psych";

    /// <summary>
    /// True only for these four room types; every other type returns false.
    /// </summary>
    internal static bool UndressesFirst(string roomType) =>
        roomType == GeneralDiagnosisRoom || roomType == CardiogramRoom ||
        roomType == ScannerRoom || roomType == OperatingTheatreRoom;

    /// <summary>
    /// The tile is one step off the table on both axes, and the direction of the step depends on
    /// which axis the table faces. Example: a table at (10,10) facing South gives (11,9), and the
    /// same table facing East gives (9,11).
    /// </summary>
    internal static BrileRel.Sim.Maps.TilePosition OperatingTableSlaveTile(
        Simulation simulation, RoomObject table)
    {
        Direction orientation = table.Orientation;
        // Only North and South take the first offset; every other direction takes the second.
        bool xAxis = orientation == Direction.South || orientation == Direction.North;
        return xAxis
            ? new BrileRel.Sim.Maps.TilePosition(table.Tile.X + 1, table.Tile.Y - 1)
            : new BrileRel.Sim.Maps.TilePosition(table.Tile.X - 1, table.Tile.Y + 1);
    }

    /// <summary>
    /// The X-ray room stands its doctor at the radiation shield and five room types use a console;
    /// null sends DoctorStation on to its machine or examining-object checks.
    /// </summary>
    internal static string? DoctorConsole(string roomType) => roomType switch
    {
        XRayRoom => "radiation_shield",
        DecontaminationRoom or ScannerRoom or HairRestorationRoom or ElectrolysisRoom
            or DnaFixerRoom => "console",
        _ => null,
    };

    /// <summary>
    /// In these three rooms the doctor works the examining object itself, so DoctorStation uses its
    /// main use tile.
    /// </summary>
    internal static bool DoctorUsesMachine(string roomType) =>
        roomType == BloodMachineRoom || roomType == JellyVatRoom ||
        roomType == ResearchRoom;

    /// <summary>
    /// Adds the RenderAttach offset for the object's orientation to its tile; with no definition or
    /// no entry for that orientation the offset is (0,0), giving the object's own tile.
    /// </summary>
    internal static BrileRel.Sim.Maps.TilePosition RenderTile(Simulation simulation, RoomObject placed)
    {
        ObjectDefinition? definition = simulation.Content.FindObject(placed.ObjectType);
        (int x, int y) = definition?.Orientations.GetValueOrDefault(placed.Orientation)?.RenderAttach ?? (0, 0);
        return new BrileRel.Sim.Maps.TilePosition(placed.Tile.X + x, placed.Tile.Y + y);
    }

    /// <summary>
    /// Whether someone is at a device, either using it or walking to it.
    /// </summary>
    internal static bool IsObjectBusy(Simulation simulation, RoomObject placed, Humanoid except) =>
        simulation.Entities.Any(e => e is Humanoid humanoid && humanoid.ActionAnimation != null &&
            humanoid.Id != except.Id && humanoid.HiddenObjectId == placed.Id);

    /// <summary>
    /// Re-lines all the queues, for when the game is paused so they still look
    /// right.
    /// </summary>
    internal static void ArrangeAllQueues(Simulation simulation)
    {
        // The queues are gathered first, so the pass over the entities ends before any queue is
        // arranged.
        var queues = new List<HumanoidQueue>();

        foreach (Entity entity in simulation.Entities)
        {
            switch (entity)
            {
                // Placed objects with a desk bring that desk's queue; rooms bring their door queue
                // only once EnsureQueue has made it.
                case RoomObject placed when placed.Desk != null:
                    queues.Add(placed.Desk.Queue);
                    break;
                case Room room when room.DoorQueue != null:
                    queues.Add(room.DoorQueue);
                    break;
            }
        }

        foreach (HumanoidQueue queue in queues)
        {
            queue.Arrange(simulation);
        }
    }

    /// <summary>
    /// Counts only humanoids whose type is already Surgeon, unlike Surgeons below, which also takes
    /// assigned doctors of any type who are not fired.
    /// </summary>
    internal static int SurgeonsInScrubs(Simulation simulation, Room room) =>
        simulation.Entities.Count(e => e is Humanoid h && h.Type == HumanoidType.Surgeon &&
            h.Behaviour is DoctorBehaviour d && d.RoomId == room.Id);

    /// <summary>
    /// Every doctor bound to the room and not fired, whatever their current type, so it includes
    /// surgeons still walking in or not yet changed.
    /// </summary>
    internal static List<Humanoid> Surgeons(Simulation simulation, Room room) =>
        simulation.Entities.OfType<Humanoid>()
            .Where(h => h is { Behaviour: DoctorBehaviour d, IsFired: false } &&
                d.RoomId == room.Id)
            .ToList();

    /// <summary>
    /// A theatre needs two surgeons: a lead in StaffId and a second doctor found by CallExtraStaff.
    /// Both must be in the OtReady phase before one queued patient is let in.
    /// </summary>
    private static void UpdateOperatingTheatre(Simulation simulation, Room room)
    {
        HumanoidQueue? queue = EnsureQueue(simulation, room);
        List<Humanoid> surgeons = Surgeons(simulation, room);

        // When the recorded lead is no longer among the surgeons, the lead passes to the first one
        // left, or to 0 when none is left.
        if (room.StaffId != 0 && !surgeons.Any(surgeon => surgeon.Id == room.StaffId))
        {
            room.StaffId = surgeons.FirstOrDefault()?.Id ?? 0;
        }

        // With no lead the full CallStaff search runs; with a lead but only one surgeon, a second
        // is asked for.
        if (room.StaffId == 0)
        {
            CallStaff(simulation, room);
        }
        else if (surgeons.Count < 2)
        {
            CallExtraStaff(simulation, room, BehaviourKind.Doctor);
        }

        // A theatre only goes ahead as a pair and only once both surgeons are
        // scrubbed in and ready.
        room.StaffPresent = surgeons.Count == 2 &&
            surgeons.All(s => room.Area.Contains(s.Tile) &&
                s.Behaviour is DoctorBehaviour d && d.Phase != DoctorPhase.WalkingToRoom);
        // Being in the room is not enough to start: both surgeons must already be Surgeon type and
        // in OtReady, which a stricter test than StaffPresent.
        bool ready = surgeons.Count == 2 &&
            surgeons.All(s => s.Type == HumanoidType.Surgeon &&
                s.Behaviour is DoctorBehaviour d && d.Phase == DoctorPhase.OtReady);

        // Admission also waits while a patient is inside, the queue is missing or empty, a
        // handyman is repairing here or the door cannot be found.
        if (!ready || room.PatientId != 0 || queue == null || queue.Count == 0 ||
            HandymanBehaviour.IsRepairingIn(simulation, room) ||
            simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            return;
        }

        // The patient is popped and counted before the lookup; PatientId is set only if the id
        // still resolves to a patient, so otherwise the theatre stays free for the next update.
        int patientId = queue.Pop(simulation);
        queue.VisitorCount++;

        if (simulation.FindEntity(patientId) is Humanoid patient && patient.Behaviour is PatientBehaviour behaviour)
        {
            room.PatientId = patientId;
            behaviour.LetIn(simulation, patient, room, door);
        }
    }

    /// <summary>
    /// Where a doctor stands in a room: at its console or shield, at its
    /// machine, or beside its examining object.
    /// </summary>
    internal static BrileRel.Sim.Maps.TilePosition? DoctorStation(Simulation simulation, Room room)
    {
        // Console rooms return the console's use tile, or null while no console of that type is in
        // the room.
        string? consoleType = DoctorConsole(room.RoomType);
        if (consoleType != null)
        {
            RoomObject? console = FindObject(simulation, room.Id, consoleType);
            return console == null
                ? null
                : UseTile(simulation, console);
        }

        // Machine rooms stand the doctor at the examining object's main use tile.
        if (DoctorUsesMachine(room.RoomType))
        {
            RoomObject? device = ExaminingObject(simulation, room);
            return device == null ? null : UseTile(simulation, device);
        }

        // The rest stand at the secondary use tile of the examining object; room types missing
        // from ExaminingObjects, such as gp, get null.
        RoomObject? furniture = ExaminingObject(simulation, room);
        return furniture == null ? null : SecondaryUseTile(simulation, furniture);
    }

    /// <summary>
    /// A ward takes several patients at once, one per free bed, and never sets PatientId. Its
    /// nurses are counted against its desks, and StaffPresent holds once any nurse is inside and
    /// past walking there.
    /// </summary>
    private static void UpdateWard(Simulation simulation, Room room)
    {
        HumanoidQueue? queue = EnsureQueue(simulation, room);
        List<Humanoid> nurses = WardNurses(simulation, room).ToList();
        room.StaffPresent = nurses.Any(nurse =>
            room.Area.Contains(nurse.Tile) && nurse.Behaviour is NurseBehaviour n && n.Phase != NursePhase.WalkingToRoom);

        // As in the theatre, a lead who has left the nurse list is replaced by the first nurse
        // left, or by 0.
        if (room.StaffId != 0 && !nurses.Any(nurse => nurse.Id == room.StaffId))
        {
            room.StaffId = nurses.FirstOrDefault()?.Id ?? 0;
        }

        if (room.StaffId == 0)
        {
            CallStaff(simulation, room);
        }
        else if (nurses.Count < CountObjects(simulation, room, "desk"))
        {
            CallExtraStaff(simulation, room, BehaviourKind.Nurse);
        }

        // Two bed checks guard admission: fewer ward patients than beds, and a bed that no ward
        // patient has claimed. A nurse must also be present.
        if (queue == null || queue.Count == 0 || !room.StaffPresent ||
            simulation.FindEntity(room.DoorId) is not RoomDoor door ||
            WardPatients(simulation, room).Count() >= CountObjects(simulation, room, "bed") ||
            FindFreeBed(simulation, room) == null)
        {
            return;
        }

        int patientId = queue.Pop(simulation);
        queue.VisitorCount++;

        // PatientId stays 0 here, so ward occupancy is known only through WardPatients and their
        // WardBedId.
        if (simulation.FindEntity(patientId) is Humanoid patient &&
            patient.Behaviour is PatientBehaviour behaviour)
        {
            behaviour.LetIn(simulation, patient, room, door);
        }
    }

    /// <summary>
    /// Nurses bound to this room who are not fired, whether they have arrived or not.
    /// </summary>
    private static IEnumerable<Humanoid> WardNurses(Simulation simulation, Room room) =>
        simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Behaviour is NurseBehaviour n && n.RoomId == room.Id && !h.IsFired);

    /// <summary>The patients who are in this ward, on a bed or not.</summary>
    internal static IEnumerable<Humanoid> WardPatients(Simulation simulation, Room room) =>
        simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Behaviour is PatientBehaviour p && p.TargetId == room.Id &&
                p.Phase >= PatientPhase.EnteringRoom && p.Phase < PatientPhase.LeavingRoom);

    /// <summary>
    /// Finds the lowest CallScore among unassigned, qualified staff of the given kind. Unlike
    /// CallStaff it neither pulls busy staff away nor checks PrefersAnotherRoom; a theatre asks
    /// only while it is wanted.
    /// </summary>
    private static void CallExtraStaff(Simulation simulation, Room room, BehaviourKind kind)
    {
        if (simulation.FindEntity(room.DoorId) is not RoomDoor door ||
            (room.RoomType == OperatingTheatreRoom && !IsWanted(simulation, room)))
        {
            return;
        }

        int owner = Owner(simulation, room);
        BrileRel.Sim.Maps.TilePosition entrance = door.InsideTile(room.Area);
        Humanoid? best = null;
        decimal bestScore = 0;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid candidate || !IsFreeFor(candidate, kind, owner) ||
                !IsQualifiedFor(room.RoomType, candidate))
            {
                continue;
            }

            // A null score means no path to the entrance, so that staffer is skipped; on equal
            // scores the first one found is kept.
            decimal? score = CallScore(simulation, room, entrance, candidate);
            if (score is decimal value && (best == null || value < bestScore))
            {
                best = candidate;
                bestScore = value;
            }
        }

        ((IRoomStaff?)best?.Behaviour)?.GoToRoom(simulation, best!, room, entrance);
    }

    /// <summary>
    /// A bed counts as taken when a current ward patient holds its id in WardBedId; the first
    /// untaken bed in entity order is returned, or null.
    /// </summary>
    internal static RoomObject? FindFreeBed(Simulation simulation, Room room)
    {
        HashSet<int> taken = WardPatients(simulation, room)
            .Select(h => ((PatientBehaviour)h.Behaviour).WardBedId)
            .ToHashSet();

        return simulation.Entities.OfType<RoomObject>()
            .FirstOrDefault(o => o.RoomId == room.Id && o.ObjectType == "bed" && !taken.Contains(o.Id));
    }

    /// <summary>
    /// Leaves out desks held by other nurses, then picks the nearest by Manhattan distance and the
    /// lowest Id on a tie. Example: a nurse at (5,5) with desks at (7,5) id 9 and (5,3) id 4, both
    /// 2 away, gets desk 4.
    /// </summary>
    internal static RoomObject? FindFreeWardDesk(Simulation simulation, Room room, Humanoid nurse)
    {
        HashSet<int> taken = WardNurses(simulation, room)
            .Where(h => h.Id != nurse.Id)
            .Select(h => ((NurseBehaviour)h.Behaviour).WardDeskId)
            .ToHashSet();

        return simulation.Entities.OfType<RoomObject>()
            .Where(o => o.RoomId == room.Id && o.ObjectType == "desk" && !taken.Contains(o.Id))
            .OrderBy(o => Math.Abs(o.Tile.X - nurse.Tile.X) + Math.Abs(o.Tile.Y - nurse.Tile.Y))
            .ThenBy(o => o.Id)
            .FirstOrDefault();
    }

    /// <summary>What a ward's nurses heal a patient by, this simulation second.</summary>
    public static decimal WardHealingAmount(Simulation simulation, Room room)
    {
        // Each nurse inside the ward and past walking adds 0.5 plus their ServiceQuality.
        decimal total = 0;
        foreach (Humanoid nurse in WardNurses(simulation, room))
        {
            if (room.Area.Contains(nurse.Tile) &&
                nurse.Behaviour is NurseBehaviour n && n.Phase != NursePhase.WalkingToRoom)
            {
                total += (decimal)0.5 + NurseBehaviour.ServiceQuality(nurse);
            }
        }

        // With no working nurse the ward heals nothing, and the division below is skipped.
        if (total == 0)
        {
            return 0;
        }

        // One more than the patients standing inside, so healing thins out as the ward fills.
        int patients = 1 +
            WardPatients(simulation, room).Count(h => room.Area.Contains(h.Tile));
        // Difficulty is cast to int: 0.8 at the lowest value, rising 0.1 per step.
        decimal speed = (decimal)0.8 + (int)simulation.Rules.Difficulty * (decimal)0.1;
        // Example: two nurses of quality 0.5 make 2; three patients inside give 4 and ln 4 ≈
        // 1.386; difficulty 2 gives speed 1.0, so about 1.44. With no patient inside the divisor
        // is ln 2 ≈ 0.693.
        return total / DecimalMath.Ln(int.Max(2, patients)) / speed;
    }

    /// <summary>Whether <paramref name="staff"/> has the skills to work this room.</summary>
    internal static bool IsQualifiedFor(string roomType, Humanoid staff)
    {
        // Staff without a profile can work only rooms that need no specialist.
        StaffProfile? profile = staff.Profile;
        return profile == null ? !NeedsSpecialist(roomType) : IsQualifiedFor(roomType, profile);
    }

    /// <summary>
    /// Psych needs a psychiatrist, the theatre a surgeon, and research and DNA fixing a researcher;
    /// every other room type accepts any profile.
    /// </summary>
    public static bool IsQualifiedFor(string roomType, StaffProfile profile) => roomType switch
    {
        PsychRoom => profile.IsPsychiatrist,
        OperatingTheatreRoom => profile.IsSurgeon,
        ResearchRoom or DnaFixerRoom => profile.IsResearcher,
        _ => true,
    };

    /// <summary>
    /// The same four room types as the switch above; CallScore also uses this list to serve
    /// specialist rooms first.
    /// </summary>
    private static bool NeedsSpecialist(string roomType) =>
        roomType == PsychRoom || roomType == OperatingTheatreRoom || roomType == ResearchRoom ||
        roomType == DnaFixerRoom;

    /// <summary>
    /// Null for room types that have no entry in Rules, such as toilets, training and the staff
    /// room.
    /// </summary>
    public static BehaviourKind? RequiredStaff(string roomType) =>
        Rules.TryGetValue(roomType, out var rule) ? rule.Kind : null;

    /// <summary>
    /// The first object in the room of the type listed in ExaminingObjects, or null when the type
    /// has no entry or no such object is placed.
    /// </summary>
    internal static RoomObject? ExaminingObject(Simulation simulation, Room room) =>
        ExaminingObjects.TryGetValue(room.RoomType, out var type)
            ? FindObject(simulation, room.Id, type)
            : null;

    /// <summary>
    /// Whether <paramref name="roomType"/> has an examining object.
    /// </summary>
    internal static bool HasExaminingObject(string roomType) =>
        ExaminingObjects.ContainsKey(roomType);

    /// <summary>
    /// The keys are matched case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, string> ExaminingObjects =
        new(StringComparer.Ordinal)
        {
            ["general_diag"] = TrolleyType,
            ["cardiogram"] = "cardio",
            ["scanner"] = "scanner",
            ["operating_theatre"] = "operating_table",
            ["ultrascan"] = "ultrascanner",
            ["x_ray"] = "x_ray",
            ["inflation"] = "inflator",
            ["slack_tongue"] = "slicer",
            ["hair_restoration"] = "hair_restorer",
            ["electrolysis"] = "electrolyser",
            ["fracture_clinic"] = "cast_remover",
            ["blood_machine"] = "blood_machine",
            ["decontamination"] = "shower",
            ["jelly_vat"] = "jelly_moulder",
            ["dna_fixer"] = "dna_fixer",
            ["research"] = "autopsy",
        };

    /// <summary>The tile on the outer side of the room's door.</summary>
    public static BrileRel.Sim.Maps.TilePosition OutsideTile(Room room, RoomDoor door) =>
        room.Area.Contains(door.Tile) ? door.OtherSide : door.Tile;

    /// <summary>
    /// Puts staff standing in a room to work there if the room needs them,
    /// otherwise sends them out of it.
    /// </summary>
    internal static bool SettleIdleStaff(Simulation simulation, Humanoid staff, bool placed = false)
    {
        // Returns false without moving the staffer when the tile is off the map or not in a room,
        // when the room has no door, or when the behaviour has no room to go to; otherwise the
        // result says whether they were put to work or set walking out.
        BrileRel.Sim.Maps.TilePosition position = staff.Tile;
        if (!simulation.Map.Contains(position.X, position.Y) ||
            simulation.Map[position.X, position.Y].RoomId is 0 ||
            simulation.FindEntity(simulation.Map[position.X, position.Y].RoomId) is not Room room ||
            simulation.FindEntity(room.DoorId) is not RoomDoor door ||
            staff.Behaviour is not IRoomStaff roomStaff)
        {
            return false;
        }

        // Only active rooms owned by the staffer's employer can keep them; in any other case they
        // walk out at the end.
        if (room.IsActive && Owner(simulation, room) == staff.Employer)
        {
            if (string.Equals(room.RoomType, "training", StringComparison.Ordinal))
            {
                // Only when someone has just put this one down, so as not to
                // drag back those who wander into a lecture to listen.
                if (placed && staff.Behaviour is DoctorBehaviour &&
                    staff.Profile is { } profile && SettleInTraining(simulation, room, staff, profile,
                        roomStaff, position))
                {
                    return true;
                }
            }
            else if (string.Equals(room.RoomType, ResearchRoom, StringComparison.Ordinal))
            {
                // Researchers are taken on whether placed or not, one per desk; the first one
                // becomes the room's lead.
                if (staff is { Behaviour: DoctorBehaviour, Profile.IsResearcher: true } &&
                    CountResearchers(simulation, room) < CountObjects(simulation, room, "desk"))
                {
                    if (room.StaffId == 0)
                    {
                        room.StaffId = staff.Id;
                    }

                    roomStaff.GoToRoom(simulation, staff, room, position);
                    return true;
                }
            }
            else if (string.Equals(room.RoomType, OperatingTheatreRoom, StringComparison.Ordinal))
            {
                // Doctors go into a theatre only when placed by hand, up to two surgeons; the
                // first one becomes the lead.
                if (placed && staff.Behaviour is DoctorBehaviour &&
                    IsQualifiedFor(room.RoomType, staff) && Surgeons(simulation, room).Count < 2)
                {
                    if (room.StaffId == 0)
                    {
                        room.StaffId = staff.Id;
                    }

                    roomStaff.GoToRoom(simulation, staff, room, position);
                    return true;
                }
            }
            else if (Rules.TryGetValue(room.RoomType, out var rule) && rule.Kind == staff.Behaviour.Kind &&
                     IsQualifiedFor(room.RoomType, staff))
            {
                // Dropping a staffer onto a room whose lead is someone else, with no patient in
                // session, detaches that lead and gives them a new behaviour for their class; the
                // room is then taken below only if StaffId reads 0.
                if (placed && room.StaffId is var stafferId && stafferId != 0 && stafferId != staff.Id &&
                    room.PatientId == 0 && simulation.FindEntity(stafferId) is Humanoid currentStaffer &&
                    currentStaffer.Profile != null)
                {
                    StaffEmployment.Detach(simulation, currentStaffer);
                    currentStaffer.Behaviour = StaffHiring.NewBehaviour(currentStaffer.Profile.Class);
                }

                // An empty lead slot goes to this staffer, who is sent to their current tile
                // inside the room.
                if (room.StaffId == 0)
                {
                    room.StaffId = staff.Id;
                    roomStaff.GoToRoom(simulation, staff, room, position);
                    return true;
                }
            }
        }

        // Everyone not put to work walks to the tile outside the door; the return value is
        // whatever WalkTo reports.
        return staff.WalkTo(simulation, OutsideTile(room, door));
    }

    /// <summary>
    /// Puts a doctor into a training room: a consultant takes over teaching it,
    /// anyone else takes a lecture chair if one is free.
    /// </summary>
    private static bool SettleInTraining(
        Simulation simulation, Room room, Humanoid staff, StaffProfile profile,
        IRoomStaff roomStaff, BrileRel.Sim.Maps.TilePosition position)
    {
        // A consultant always takes the teaching slot. A different teacher is detached, given a
        // new behaviour and passed back through SettleIdleStaff without placed, which sends them
        // out of the room.
        if (profile.IsConsultant)
        {
            if (room.StaffId != 0 && room.StaffId != staff.Id &&
                simulation.FindEntity(room.StaffId) is Humanoid current && current.Profile is { } currentProfile)
            {
                StaffEmployment.Detach(simulation, current);
                current.Behaviour = StaffHiring.NewBehaviour(currentProfile.Class);
                SettleIdleStaff(simulation, current);
            }

            room.StaffId = staff.Id;
            room.StaffPresent = true;
            roomStaff.GoToRoom(simulation, staff, room, position);
            return true;
        }

        // Seats in use are the doctors bound to the room other than the teacher; when that count
        // has reached the number of lecture chairs, nobody more is taken.
        int occupied = simulation.Entities.Count(e => e is Humanoid h && !h.IsFired &&
            h.Behaviour is DoctorBehaviour d && d.RoomId == room.Id && h.Id != room.StaffId);
        if (occupied >= CountObjects(simulation, room, "lecture_chair"))
        {
            return false;
        }

        roomStaff.GoToRoom(simulation, staff, room, position);
        return true;
    }

    /// <summary>
    /// Takes a staff member who has just stopped resting back to a room of the
    /// kind they worked.
    /// </summary>
    internal static bool ReturnAfterRest(Simulation simulation, Humanoid staff, RestReturn returnTo)
    {
        // Only staff whose behaviour has RoomId 0 and who have a profile can go back;
        // RestReturn.None does nothing.
        if (returnTo == RestReturn.None || staff.Behaviour is not IRoomStaff { RoomId: 0 } roomStaff ||
            staff.Profile is not { } profile)
        {
            return false;
        }

        // Candidate rooms are active, not closing, not crashed, owned by the staffer's employer
        // and have a door.
        var rooms = simulation.Entities.OfType<Room>()
            .Where(room => room != null && room.IsActive && !room.IsClosing && !room.IsCrashed &&
                Owner(simulation, room) == staff.Employer &&
                simulation.FindEntity(room.DoorId) is RoomDoor)
            .ToList();

        Room? target = null;
        switch (returnTo)
        {
            case RestReturn.Research:
                if (staff.Behaviour is DoctorBehaviour && profile.IsResearcher)
                {
                    // Researchers go to the research room with the most desks left over its
                    // researchers, even when that margin is zero or less.
                    target = MostRoomLeft(rooms, ResearchRoom,
                        room => CountObjects(simulation, room, "desk") -
                            CountResearchers(simulation, room));
                }
                break;

            case RestReturn.Training:
                if (staff.Behaviour is DoctorBehaviour && profile.IsConsultant)
                {
                    // A consultant goes only to a training room that has no teacher yet.
                    target = rooms.FirstOrDefault(room =>
                        string.Equals(room.RoomType, "training", StringComparison.Ordinal) && room.StaffId == 0);
                }
                else if (staff.Behaviour is DoctorBehaviour)
                {
                    // Other doctors go to the training room with the most lecture chairs free,
                    // counting in the same way as SettleInTraining.
                    target = MostRoomLeft(rooms, "training",
                        room => CountObjects(simulation, room, "lecture_chair") -
                            simulation.Entities.Count(entity => entity is Humanoid h && !h.IsFired &&
                                h.Behaviour is DoctorBehaviour d && d.RoomId == room.Id && h.Id != room.StaffId));
                }
                break;

            case RestReturn.Ward:
                if (staff.Behaviour is NurseBehaviour)
                {
                    List<Room> wards = rooms.Where(room => string.Equals(
                        room.RoomType, WardRoom, StringComparison.Ordinal)).ToList();
                    // Nurses are sent to a ward drawn at random, with both ends of 0 to Count-1
                    // possible.
                    target = wards.Count == 0 ? null : wards[simulation.Random.NextInclusive(0, wards.Count - 1)];
                }
                break;
        }

        if (target == null || simulation.FindEntity(target.DoorId) is not RoomDoor door)
        {
            return false;
        }

        // An empty lead slot is taken, except that a non-consultant going to training never
        // becomes its teacher.
        if (target.StaffId == 0 && (returnTo != RestReturn.Training || profile.IsConsultant))
        {
            target.StaffId = staff.Id;
        }

        // The staffer is sent to the tile just inside the door.
        roomStaff.GoToRoom(simulation, staff, target, door.InsideTile(target.Area));
        return true;
    }

    /// <summary>Of the rooms of a kind, the one with the most places free.</summary>
    private static Room? MostRoomLeft(List<Room> rooms, string roomType, Func<Room, int> roomLeft)
    {
        // The first room of the type is always taken, because best starts null, and later rooms
        // replace it only with strictly more left. Example: lefts of 2, 3 and 3 pick the second
        // room.
        Room? best = null;
        int bestLeft = 0;
        foreach (Room room in rooms)
        {
            if (string.Equals(room.RoomType, roomType, StringComparison.Ordinal))
            {
                int left = roomLeft(room);
                if (best == null || left > bestLeft)
                {
                    best = room;
                    bestLeft = left;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Counts every non-fired doctor bound to the room, whether or not their profile marks them as
    /// a researcher.
    /// </summary>
    private static int CountResearchers(Simulation simulation, Room room) =>
        simulation.Entities.Count(e => e is Humanoid h && !h.IsFired &&
            h.Behaviour is DoctorBehaviour d && d.RoomId == room.Id);

    /// <summary>
    /// Counts objects whose type matches exactly, using an ordinal comparison.
    /// </summary>
    private static int CountObjects(Simulation simulation, Room room, string objectType) =>
        simulation.Entities.Count(e => e is RoomObject o && o.RoomId == room.Id &&
            string.Equals(o.ObjectType, objectType, StringComparison.Ordinal));

    /// <summary>
    /// Read from the parcel under the room's corner tile at Area.X, Area.Y. Minus one gives the
    /// index compared with Employer and HospitalPlayer, and CanBeCalledAway checks it against the
    /// bounds of Hospitals.
    /// </summary>
    public static int Owner(Simulation simulation, Room room) =>
        simulation.Map.GetParcelOwner(simulation.Map[room.Area.X, room.Area.Y].Parcel) - 1;

    /// <summary>Where someone stands to use an object.</summary>
    public static BrileRel.Sim.Maps.TilePosition UseTile(Simulation simulation, RoomObject placed)
    {
        (int x, int y) = simulation.Content.FindObject(placed.ObjectType)?.Orientations[placed.Orientation].Use ?? (0, 0);
        // The Use offset for the object's orientation added to its tile, or the tile itself when
        // the object has no definition.
        return new BrileRel.Sim.Maps.TilePosition(placed.Tile.X + x, placed.Tile.Y + y);
    }

    /// <summary>
    /// The first match in entity order, so with several objects of a type the result follows entity
    /// order, not distance.
    /// </summary>
    public static RoomObject? FindObject(Simulation simulation, int roomId, string objectType) =>
        simulation.Entities.OfType<RoomObject>()
            .FirstOrDefault(o => o.RoomId == roomId && string.Equals(o.ObjectType, objectType, StringComparison.Ordinal));

    /// <summary>The object the room's rules name for its patients.</summary>
    internal static RoomObject? PatientObject(Simulation simulation, Room room) =>
        Rules.TryGetValue(room.RoomType, out var rule)
            ? FindObject(simulation, room.Id, rule.ObjectType)
            : null;

    /// <summary>
    /// Where <paramref name="placed"/> is used from its secondary position,
    /// falling back to its usual use tile.
    /// </summary>
    internal static BrileRel.Sim.Maps.TilePosition SecondaryUseTile(Simulation simulation, RoomObject placed)
    {
        // The secondary position is used when set, then the plain use position, then (0,0).
        ObjectOrientation? orientation = simulation.Content.FindObject(placed.ObjectType)?.Orientations[placed.Orientation];
        (int x, int y) = orientation?.SecondaryUsePosition ?? orientation?.Use ?? (0, 0);
        return new BrileRel.Sim.Maps.TilePosition(placed.Tile.X + x, placed.Tile.Y + y);
    }

    /// <summary>
    /// Each special room type returns from its own branch, so only the plain rooms in Rules reach
    /// the generic steps at the end.
    /// </summary>
    internal static void Update(Simulation simulation, Room room)
    {
        // Toilets need no staff; only their queue moves.
        if (string.Equals(room.RoomType, ToiletsRoom, StringComparison.Ordinal))
        {
            TryAdvanceToiletsQueue(simulation, room);
            return;
        }

        // Research rooms call researchers first; patients then come in through the generic queue
        // rule, which needs StaffPresent and an empty PatientId.
        if (string.Equals(room.RoomType, ResearchRoom, StringComparison.Ordinal))
        {
            CallResearchers(simulation, room);
            EnsureQueue(simulation, room);
            TryAdvanceQueue(simulation, room);
            return;
        }

        // Training rooms are staffed only through SettleIdleStaff and ReturnAfterRest.
        if (string.Equals(room.RoomType, "training", StringComparison.Ordinal))
        {
            return;
        }

        if (string.Equals(room.RoomType, "staff_room", StringComparison.Ordinal))
        {
            // A staff room only needs its queue.
            EnsureQueue(simulation, room);
            return;
        }

        if (string.Equals(room.RoomType, WardRoom, StringComparison.Ordinal))
        {
            UpdateWard(simulation, room);
            return;
        }

        if (string.Equals(room.RoomType, OperatingTheatreRoom, StringComparison.Ordinal))
        {
            UpdateOperatingTheatre(simulation, room);
            return;
        }

        // Generic room: make the queue, call staff while there is no lead, then let one patient in
        // when possible.
        EnsureQueue(simulation, room);
        if (room.StaffId == 0)
        {
            CallStaff(simulation, room);
        }

        TryAdvanceQueue(simulation, room);
    }

    /// <summary>
    /// Picks the lowest path distance plus UsageScore among the patient's hospital's active rooms
    /// of the type that have a reachable door. Example: 20 tiles to an idle staffed room scores 20
    /// - 50 = -30, while 5 tiles to a room with a full queue of 6 and a patient inside scores 5 +
    /// 60 - 50 + 1000 = 1015.
    /// </summary>
    internal static Room? FindBest(Simulation simulation, Humanoid patient, string roomType)
    {
        Room? best = null;
        int bestScore = 0;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Room candidate || !candidate.IsActive ||
                !string.Equals(candidate.RoomType, roomType, StringComparison.Ordinal))
            {
                continue;
            }

            if (Owner(simulation, candidate) != patient.HospitalPlayer)
            {
                continue;
            }

            if (simulation.FindEntity(candidate.DoorId) is not RoomDoor candidateDoor)
            {
                continue;
            }

            // Measured from the patient's step target to the tile outside the door; unreachable
            // rooms are skipped.
            int? path = simulation.Pathfinder.FindDistance(
                simulation.Map,
                patient.StepTarget,
                OutsideTile(candidate, candidateDoor));

            if (path is not int distance)
            {
                continue;
            }

            int score = distance + UsageScore(simulation, candidate);
            if (best == null || score < bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Toilets, training and the staff room are not in Rules and so count as unsupported.
    /// </summary>
    public static bool IsSupported(string roomType) => Rules.ContainsKey(roomType);

    /// <summary>
    /// Does nothing when PatientId no longer resolves to a patient.
    /// </summary>
    internal static void DealtWithPatient(Simulation simulation, Room room)
    {
        if (simulation.FindEntity(room.PatientId) is Humanoid humanoid && humanoid.Behaviour is PatientBehaviour behaviour)
        {
            behaviour.DealtWith(simulation, room, humanoid);
        }
    }

    internal static void OnRoomActivated(Simulation simulation, Room room)
    {
        if (string.Equals(room.RoomType, ToiletsRoom, StringComparison.Ordinal))
        {
            // A room built while no toilet exists leaves a patient "waiting for
            // one", so let them find it as soon as it is there.
            int player = Owner(simulation, room);
            // Patients of this owner marked as having no toilet are reset so they look for one
            // again.
            foreach (Entity entity in simulation.Entities)
            {
                if (entity is Humanoid human && human.Behaviour is PatientBehaviour patient &&
                    patient.GoingToToilet == ToiletVisit.NoToilets && human.HospitalPlayer == player)
                {
                    patient.GoingToToilet = ToiletVisit.No;
                }
            }

            return;
        }

        // Other room types outside Rules trigger no further work.
        if (!IsSupported(room.RoomType))
        {
            return;
        }

        int owner = Owner(simulation, room);
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid humanoid && humanoid.Behaviour is PatientBehaviour behaviour &&
                humanoid.HospitalPlayer == owner)
            {
                // Every patient of the owner hears of the new room type before any of them is
                // moved.
                behaviour.OnRoomBuilt(room.RoomType);
            }
        }

        // Queued patients may then move here from busier rooms of the same type.
        TryToFindNearbyPatients(simulation, room);
    }

    internal static void TryToFindNearbyPatients(Simulation simulation, Room room)
    {
        // The new room must have a door, so that it gets a queue, before patients can be moved to
        // it.
        if (!IsSupported(room.RoomType) || EnsureQueue(simulation, room) == null)
        {
            return;
        }

        int owner = Owner(simulation, room);
        // The rooms are copied to a list, so the set of rooms is fixed before any patient is sent
        // elsewhere.
        foreach (Room other in simulation.Entities.OfType<Room>().ToList())
        {
            // Only other rooms of the same type and owner with at least two queued are looked at.
            if (other.Id == room.Id || !string.Equals(other.RoomType, room.RoomType, StringComparison.Ordinal) ||
                Owner(simulation, other) != owner || other.DoorQueue is not HumanoidQueue otherQueue ||
                otherQueue.Count < 2)
            {
                continue;
            }

            // Walks the queue from the back down to index 1, so the patient at the front is never
            // moved. It stops at the first patient for whom the new room is not better or cannot
            // be reached.
            for (int i = otherQueue.Count - 1; i >= 1; i--)
            {
                if (simulation.FindEntity(otherQueue.Members[i]) is Humanoid humanoid &&
                    TryMovePatient(simulation, other, room, humanoid))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns true to stop the scan when the new room is unreachable or scores no better. Returns
    /// false both after moving the patient and when the patient cannot be moved, so the scan goes
    /// on.
    /// </summary>
    private static bool TryMovePatient(Simulation simulation, Room oldRoom, Room newRoom, Humanoid humanoid)
    {
        if (humanoid.Behaviour is not PatientBehaviour behaviour || behaviour.IsGoingHomeOrToDie ||
            simulation.FindEntity(newRoom.DoorId) is not RoomDoor newDoor ||
            simulation.FindEntity(oldRoom.DoorId) is not RoomDoor oldDoor)
        {
            return false;
        }

        int? newPath = simulation.Pathfinder.FindDistance(
            simulation.Map,
            humanoid.StepTarget,
            OutsideTile(newRoom, newDoor));

        if (newPath is not int distanceToNewRoom)
        {
            return true;
        }

        int newScore = UsageScore(simulation, newRoom) + distanceToNewRoom;
        int? oldPath = simulation.Pathfinder.FindDistance(
            simulation.Map,
            humanoid.StepTarget,
            OutsideTile(oldRoom, oldDoor));

        // If the old room can no longer be reached, its score is set one above the new one, so the
        // move goes ahead.
        int oldScore = oldPath is int distanceToOldRoom
            ? UsageScore(simulation, oldRoom) + distanceToOldRoom
            : newScore + 1;

        if (newScore >= oldScore)
        {
            return true;
        }

        // Sending the patient raises the new room's walking count, which makes the next comparison
        // in the scan harder to pass.
        behaviour.SendToRoom(simulation, humanoid, newRoom);
        return false;
    }

    /// <summary>
    /// Built on first use, stretching from the tile outside the door to the tile inside. While the
    /// door cannot be found this stays null and is tried again on the next call.
    /// </summary>
    private static HumanoidQueue? EnsureQueue(Simulation simulation, Room room)
    {
        room.DoorQueue ??= simulation.FindEntity(room.DoorId) is RoomDoor door
            ? new HumanoidQueue(OutsideTile(room, door), door.InsideTile(room.Area), MaxQueue)
            : null;

        return room.DoorQueue;
    }

    /// <summary>
    /// True if the player owns any active room of this type.
    /// </summary>
    internal static bool HasRoom(Simulation simulation, int player, string roomType)
    {
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Room room && room.IsActive &&
                string.Equals(room.RoomType, roomType, StringComparison.Ordinal) &&
                Owner(simulation, room) == player)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The nearest device of the given type that is not already in use or about
    /// to be used by someone else.
    /// </summary>
    internal static RoomObject? FindFreeObject(Simulation simulation, Room room, Humanoid humanoid, string objectType)
    {
        // Only ToiletObjectId claims by other patients mark an object as taken, whatever
        // objectType asks for.
        HashSet<int> taken = [];
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid other && other.Behaviour is PatientBehaviour behaviour &&
                behaviour.ToiletObjectId > 0 && other.Id != humanoid.Id)
            {
                taken.Add(behaviour.ToiletObjectId);
            }
        }

        RoomObject? best = null;
        int bestDistance = 0;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not RoomObject placed || placed.RoomId != room.Id ||
                !string.Equals(placed.ObjectType, objectType, StringComparison.Ordinal) ||
                taken.Contains(placed.Id))
            {
                continue;
            }

            // Objects whose use tile cannot be reached from the humanoid's tile are skipped; the
            // shortest path wins and a tie keeps the first.
            if (simulation.Pathfinder.FindDistance(simulation.Map, humanoid.Tile, UseTile(simulation, placed)) is
                    not int distance)
            {
                continue;
            }

            if (best == null || distance < bestDistance)
            {
                best = placed;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// Patients admitted to the toilets; those using the sinks only count when
    /// there is a single toilet.
    /// </summary>
    internal static int ToiletsPatientCount(Simulation simulation, Room room, int toilets)
    {
        // A sink user still holds a place only when the room has a single toilet.
        int admitted = 0;
        int usingSink = 0;

        foreach (Entity entity in simulation.Entities)
        {
            // This is the same phase window as WardPatients, from EnteringRoom up to but not
            // including LeavingRoom, so both depend on the order of PatientPhase.
            if (entity is Humanoid humanoid && humanoid.Behaviour is PatientBehaviour behaviour &&
                behaviour.TargetId == room.Id &&
                behaviour.Phase >= PatientPhase.EnteringRoom && behaviour.Phase < PatientPhase.LeavingRoom)
            {
                admitted++;
                if (behaviour.Phase == PatientPhase.UsingSink)
                {
                    usingSink++;
                }
            }
        }

        // Example: three toilets with four admitted, one at a sink, gives 3, which fills the room;
        // with one toilet the same four count as 4.
        return toilets == 1 ? admitted : admitted - usingSink;
    }

    private static int CountToilets(Simulation simulation, Room room) =>
        simulation.Entities.OfType<RoomObject>()
            .Count(o => o.RoomId == room.Id && string.Equals(o.ObjectType, "loo", StringComparison.Ordinal));

    /// <summary>
    /// Toilets admit patients while the count is below the number of loos, without setting
    /// PatientId; a room with no loo never admits anyone.
    /// </summary>
    private static void TryAdvanceToiletsQueue(Simulation simulation, Room room)
    {
        HumanoidQueue? queue = EnsureQueue(simulation, room);
        if (queue == null || queue.Count == 0 ||
            simulation.FindEntity(room.DoorId) is not RoomDoor door ||
            ToiletsPatientCount(simulation, room, CountToilets(simulation, room)) >= CountToilets(simulation, room))
        {
            return;
        }

        int patientId = queue.Pop(simulation);
        queue.VisitorCount++;

        if (simulation.FindEntity(patientId) is Humanoid patient && patient.Behaviour is PatientBehaviour behaviour)
        {
            behaviour.LetIn(simulation, patient, room, door);
        }
    }

    /// <summary>
    /// Lower means a better room for a patient to head for. It counts queued and walking patients
    /// and those inside against the room's capacity.
    /// </summary>
    private static int UsageScore(Simulation simulation, Room room)
    {
        HumanoidQueue? queue = room.DoorQueue;
        int walking = 0;
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid humanoid && humanoid.Behaviour is PatientBehaviour behaviour &&
                behaviour.Phase == PatientPhase.WalkingToRoom &&
                behaviour.TargetId == room.Id)
            {
                walking++;
            }
        }

        bool isToilet = string.Equals(room.RoomType, ToiletsRoom, StringComparison.Ordinal);
        int capacity = isToilet ? CountToilets(simulation, room) : MaximumPatients;
        int busy = isToilet ? ToiletsPatientCount(simulation, room, capacity) : room.PatientId != 0 ? 1 : 0;
        // Example: a plain room with 2 queued, 1 walking and a patient inside against a capacity
        // of 1 gives (2+1+1-1)*10 = 30, or -20 with staff present.
        int score = ((queue?.Count ?? 0) + walking + busy - capacity) * TileFactor;
        if (room.StaffPresent || isToilet)
        {
            score -= ReadinessBonus;
        }

        // A full queue adds 1000 so that a reachable room with space almost always wins.
        return queue?.IsFull == true ? score + 1000 : score;
    }

    /// <summary>
    /// Sends at most one researcher per update while there are fewer bound researchers than desks:
    /// the owner's nearest unassigned, non-fired researcher, by path from their step target to the
    /// inside door tile.
    /// </summary>
    private static void CallResearchers(Simulation simulation, Room room)
    {
        if (simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            return;
        }

        int desks = 0;
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is RoomObject placed && placed.ObjectType == "desk" && placed.RoomId == room.Id)
            {
                desks++;
            }
        }

        int owner = Owner(simulation, room);
        int researchers = 0;
        Humanoid? closest = null;
        int closestDistance = 0;
        var entrance = door.InsideTile(room.Area);

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid humanoid || humanoid.Behaviour is not DoctorBehaviour behaviour ||
                humanoid.Profile is not { IsResearcher: true } || humanoid.Employer != owner ||
                humanoid.IsFired)
            {
                continue;
            }

            if (behaviour.RoomId == room.Id)
            {
                researchers++;
            }
            else if (behaviour.RoomId == 0 &&
                     simulation.Pathfinder.FindDistance(simulation.Map, humanoid.StepTarget, entrance) is
                         int distance &&
                     (closest == null || distance < closestDistance))
            {
                closest = humanoid;
                closestDistance = distance;
            }
        }

        if (researchers < desks && closest != null)
        {
            // The first researcher sent becomes the room's lead.
            if (room.StaffId == 0)
            {
                room.StaffId = closest.Id;
            }

            ((IRoomStaff)closest.Behaviour).GoToRoom(simulation, closest, room, entrance);
        }
    }

    /// <summary>
    /// The nearest research object in the room, other than the previous one,
    /// that no other researcher is using.
    /// </summary>
    internal static RoomObject? FindFreeResearchObject(Simulation simulation, Room room, Humanoid humanoid, int previous)
    {
        // Objects named in another doctor's ResearchObjectId are taken; the previous object is
        // also excluded, so a researcher moves to a different one.
        HashSet<int> taken = [];
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid other && other.Behaviour is DoctorBehaviour behaviour &&
                behaviour.ResearchObjectId > 0 && other.Id != humanoid.Id)
            {
                taken.Add(behaviour.ResearchObjectId);
            }
        }

        RoomObject? best = null;
        int bestDistance = 0;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not RoomObject placed || placed.RoomId != room.Id || placed.Id == previous ||
                taken.Contains(placed.Id) || !ResearchObjects.Contains(placed.ObjectType))
            {
                continue;
            }

            if (simulation.Pathfinder.FindDistance(simulation.Map, humanoid.Tile, UseTile(simulation, placed)) is
                    not int distance)
            {
                continue;
            }

            if (best == null || distance < bestDistance)
            {
                best = placed;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// Object types a researcher may use in FindFreeResearchObject.
    /// </summary>
    internal static readonly string[] ResearchObjects = ["desk", "cabinet", "computer", "analyser"];

    internal static void UpdateClosing(Simulation simulation, Room room)
    {
        // Each patient whose target is this room is told to leave it.
        foreach (Entity entity in simulation.Entities.ToList())
        {
            if (entity is Humanoid humanoid && humanoid.Behaviour is PatientBehaviour behaviour &&
                behaviour.TargetId == room.Id)
            {
                behaviour.LeaveClosedRoom(simulation, humanoid, room);
            }
        }

        // Staff are released only once no patient remains inside: each is detached and given a new
        // behaviour for their class, and the room's staff state is cleared.
        if (room.PatientId == 0)
        {
            foreach (Entity entity in simulation.Entities)
            {
                if (entity is Humanoid humanoid && humanoid.Behaviour is IRoomStaff roomStaff &&
                    humanoid.Profile is { } profile && roomStaff.RoomId == room.Id)
                {
                    StaffEmployment.Detach(simulation, humanoid);
                    humanoid.Behaviour = StaffHiring.NewBehaviour(profile.Class);
                }
            }

            room.StaffId = 0;
            room.StaffPresent = false;
        }

        // Closing ends only when there is no patient and no humanoid stands in the room or is
        // stepping into it.
        bool stillClosing = room.PatientId != 0;
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid humanoid && (room.Area.Contains(humanoid.Tile) || room.Area.Contains(humanoid.StepTarget)))
            {
                stillClosing = true;
                break;
            }
        }

        if (!stillClosing)
        {
            room.IsClosing = false;
        }
    }

    /// <summary>
    /// Calls the lead for a plain room, but only when a patient wants it. Unassigned staff, and
    /// idle leads of other rooms who may be called away, compete on CallScore; the lowest wins and
    /// the first is kept on a tie.
    /// </summary>
    private static void CallStaff(Simulation simulation, Room room)
    {
        if (!Rules.TryGetValue(room.RoomType, out var rule) ||
            simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            return;
        }

        if (!IsWanted(simulation, room))
        {
            return;
        }

        int owner = Owner(simulation, room);
        var entrance = door.InsideTile(room.Area);
        Humanoid? best = null;
        decimal bestScore = 0;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid candidate || candidate.Behaviour == null)
            {
                continue;
            }

            if (!IsFreeFor(candidate, rule.Kind, owner) &&
                !CanBeCalledAway(simulation, candidate, rule.Kind, owner, room))
            {
                continue;
            }

            if (!IsQualifiedFor(room.RoomType, candidate))
            {
                continue;
            }

            decimal? score = CallScore(simulation, room, entrance, candidate);
            if (score is not decimal value || (best != null && value >= bestScore))
            {
                continue;
            }

            best = candidate;
            bestScore = value;
        }

        // If the chosen one would score better at another unstaffed room a patient wants, nobody is
        // sent this call and this room stays unstaffed.
        if (best == null ||
            PrefersAnotherRoom(simulation, room, rule.Kind, owner, best, bestScore))
        {
            return;
        }

        // A staffer taken from another room is detached and given a new behaviour first, so they
        // do not stay bound to both rooms.
        if (best.Behaviour is IRoomStaff { RoomId: not 0 } && best.Profile is { } profile)
        {
            StaffEmployment.Detach(simulation, best);
            best.Behaviour = StaffHiring.NewBehaviour(profile.Class);
        }

        // The room records its new lead before the staffer starts walking to the inside door tile.
        room.StaffId = best.Id;
        ((IRoomStaff)best.Behaviour).GoToRoom(simulation, best, room, entrance);
    }

    /// <summary>
    /// Wanted if a patient is inside, someone is queued or any patient is heading for it.
    /// </summary>
    private static bool IsWanted(Simulation simulation, Room room) =>
        room.PatientId != 0 || room.DoorQueue is { Count: > 0 } ||
        simulation.Entities.Any(
            e => e is Humanoid h && h.Behaviour is PatientBehaviour p && p.TargetId == room.Id);

    private static bool CanBeCalledAway(
        Simulation simulation,
        Humanoid staff,
        BehaviourKind kind,
        int owner,
        Room calling)
    {
        // Only staff of the right kind and employer, who lead a different room, can be called
        // away; an owner outside the list of hospitals rules it out.
        if (staff.Behaviour is not IRoomStaff where || where.RoomId == 0 ||
            where.RoomId == calling.Id || staff.Behaviour.Kind != kind ||
            staff.Employer != owner || owner < 0 || owner >= simulation.Hospitals.Count)
        {
            return false;
        }

        // The hospital's policy must allow moves, the calling room must have a queue, and the
        // current room must be active and idle, with its staff present and this staffer as its
        // lead.
        if (!simulation.Hospitals[owner].Policies.StaffAllowedToMove ||
            calling.DoorQueue is not { Count: > 0 } ||
            simulation.FindEntity(where.RoomId) is not Room current ||
            !current.IsActive || current.PatientId != 0 || !current.StaffPresent ||
            current.StaffId != staff.Id)
        {
            return false;
        }

        // Staff in research, training or a staff room are not called away.
        if (current.RoomType == ResearchRoom || current.RoomType == "training" ||
            current.RoomType == "staff_room" || !Rules.ContainsKey(current.RoomType))
        {
            return false;
        }

        // The current room must also have no queue and no patient on the way, so leaving it
        // strands nobody.
        return current.DoorQueue is not { Count: > 0 } &&
            !simulation.Entities.Any(e => e is Humanoid h && h.Behaviour is PatientBehaviour p &&
                p.TargetId == current.Id);
    }

    /// <summary>
    /// Free means bound to no room, of the right kind and employer; a nurse marked not free is left
    /// out even without a room.
    /// </summary>
    private static bool IsFreeFor(Humanoid staff, BehaviourKind kind, int owner) =>
        staff.Behaviour is IRoomStaff { RoomId: 0 } where &&
        // A nurse who is not free can't be called.
        where is not NurseBehaviour { IsFree: false } &&
        staff.Behaviour.Kind == kind && staff.Employer == owner;

    internal static decimal? CallScore(Simulation simulation, Room room, BrileRel.Sim.Maps.TilePosition entrance, Humanoid staff)
    {
        // Lower is better. A staffer with no path to the entrance gets null and cannot be chosen.
        if (simulation.Pathfinder.FindDistance(simulation.Map, staff.StepTarget, entrance) is not int distance)
        {
            return null;
        }

        // Example: 30 tiles with 2 queued gives 20; fatigue 0.5 takes 20 more to 0; having no room
        // gives -50.
        decimal score = distance;
        if (room.DoorQueue is { } queue)
        {
            score -= queue.Count * 5;
            if (queue.Members.Any(id => simulation.FindEntity(id) is Humanoid patient &&
                    patient.Behaviour is PatientBehaviour behaviour && behaviour.EmergencyIndex > 0))
            {
                // Within one call every candidate faces the same room, so these queue, emergency
                // and specialist terms shift all scores equally; they decide only in
                // PrefersAnotherRoom, where one staffer is compared across rooms.
                score -= 200_000;
            }
        }

        score -= staff.Fatigue * 40;

        if (staff.Behaviour is IRoomStaff { RoomId: 0 })
        {
            score -= ReadinessBonus;
        }

        // Rooms that need a specialist are served first.
        if (NeedsSpecialist(room.RoomType))
        {
            score -= 100_000;
        }

        return score;
    }

    /// <summary>
    /// Whether the staff member would score better at another active room of
    /// the same owner that has no staff yet, that a patient wants and that they could work.
    /// </summary>
    private static bool PrefersAnotherRoom(
        Simulation simulation, Room room, BehaviourKind kind, int owner, Humanoid staff, decimal score)
    {
        // Only wanted unstaffed rooms of the same kind and owner that the staffer qualifies for
        // are compared. One strictly lower score is enough.
        foreach (Entity entity in simulation.Entities)
        {
            // The other room's score uses its own inside door tile; an unreachable room gives null
            // and never wins.
            if (entity is not Room other || !other.IsActive || other.StaffId != 0 ||
                other.Id == room.Id || !Rules.TryGetValue(other.RoomType, out var rule) ||
                rule.Kind != kind || !IsQualifiedFor(other.RoomType, staff) ||
                Owner(simulation, other) != owner || !IsWanted(simulation, other) ||
                simulation.FindEntity(other.DoorId) is not RoomDoor door)
            {
                continue;
            }

            decimal? otherScore = CallScore(simulation, other, door.InsideTile(other.Area), staff);
            if (otherScore is decimal value && value < score)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Plain rooms admit one patient at a time, and only with staff present, no patient inside and
    /// no repair going on.
    /// </summary>
    private static void TryAdvanceQueue(Simulation simulation, Room room)
    {
        HumanoidQueue? queue = room.DoorQueue;
        if (queue == null || queue.Count == 0 || room.PatientId != 0 ||
            !room.StaffPresent || HandymanBehaviour.IsRepairingIn(simulation, room) ||
            simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            return;
        }

        // The popped patient is counted as a visit before the lookup; PatientId is set only when
        // the id still resolves to a patient.
        int patientId = queue.Pop(simulation);
        queue.VisitorCount++;
        if (simulation.FindEntity(patientId) is Humanoid patient && patient.Behaviour is PatientBehaviour behaviour)
        {
            room.PatientId = patientId;
            behaviour.LetIn(simulation, patient, room, door);
        }
    }

    /// <summary>
    /// For each supported room type, the staff kind that works it and the object PatientObject
    /// finds for its patients; a room type's presence here is what IsSupported tests.
    /// </summary>
    private static readonly Dictionary<string, (BehaviourKind Kind, string ObjectType)> Rules =
        new(StringComparer.Ordinal)
        {
            ["gp"] = (BehaviourKind.Doctor, "chair"),
            [PharmacyRoom] = (BehaviourKind.Nurse, "pharmacy_cabinet"),
            [GeneralDiagnosisRoom] = (BehaviourKind.Doctor, "screen"),
            [CardiogramRoom] = (BehaviourKind.Doctor, "screen"),
            [ScannerRoom] = (BehaviourKind.Doctor, "screen"),
            [UltrascanRoom] = (BehaviourKind.Doctor, "ultrascanner"),
            [XRayRoom] = (BehaviourKind.Doctor, "x_ray"),
            [InflationRoom] = (BehaviourKind.Doctor, "inflator"),
            [SlackTongueRoom] = (BehaviourKind.Doctor, "slicer"),
            [HairRestorationRoom] = (BehaviourKind.Doctor, "hair_restorer"),
            [ElectrolysisRoom] = (BehaviourKind.Doctor, "electrolyser"),
            [FractureClinicRoom] = (BehaviourKind.Nurse, "cast_remover"),
            [BloodMachineRoom] = (BehaviourKind.Doctor, "blood_machine"),
            [DecontaminationRoom] = (BehaviourKind.Doctor, "shower"),
            [JellyVatRoom] = (BehaviourKind.Doctor, "jelly_moulder"),
            [DnaFixerRoom] = (BehaviourKind.Doctor, "dna_fixer"),
            [ResearchRoom] = (BehaviourKind.Doctor, "autopsy"),
            [PsychRoom] = (BehaviourKind.Doctor, "couch"),
            [WardRoom] = (BehaviourKind.Nurse, "bed"),
            [OperatingTheatreRoom] = (BehaviourKind.Doctor, "surgeon_screen"),
        };
}
