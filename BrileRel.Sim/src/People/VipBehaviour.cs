using System;
using System.Collections.Generic;
using System.Linq;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Pathfinding;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>
/// A VIP's tour and judgement. The VIP joins a reception queue, then goes from
/// one room to the next across the whole hospital, looking for a while at
/// every one, before scoring the hospital and walking home.
///
/// The queue and the desk waiting are the same machinery the patients use.
/// </summary>
public sealed class VipBehaviour : HumanoidBehaviour, IQueueMember
{
    /// <summary>
    /// The tour stops after this many rooms even when more active rooms remain, because GetNextRoom
    /// looks no further once VisitedRooms reaches it.
    /// </summary>
    public const int RoomsToVisit = 14;

    /// <summary>How long the tour stands at a room before moving on.</summary>
    internal const int LookingHours = 100;

    /// <summary>From this many tiles of litter on, the VIP finds the hospital dirty.</summary>
    internal const int DirtyLitterTiles = 11;

    /// <summary>Fewer staff than this and the VIP finds the hospital understaffed.</summary>
    internal const int FewStaff = 3;

    /// <summary>With no more patients than this the warmth of the patients is not judged.</summary>
    internal const int FewPatients = 10;

    /// <summary>Colder than this and the VIP thinks the hospital is not warm.</summary>
    internal const int ColdestComfortable = 20;

    /// <summary>Warmer than this and the VIP thinks the hospital is too hot.</summary>
    internal const int WarmestComfortable = 80;

    public VipBehaviour(int name)
    {
        Name = name;
    }

    public override BehaviourKind Kind => BehaviourKind.Vip;

    public int Name { get; }

    public VipPhase Phase { get; private set; } = VipPhase.SeekReception;

    /// <summary>The VIP's verdict on the hospital, set when the tour ends.</summary>
    public int Score { get; internal set; }

    public int VisitedRooms { get; private set; }

    /// <summary>The room being visited, or 0.</summary>
    public int RoomId { get; private set; }

    /// <summary>The reception desk the VIP queued at, or 0.</summary>
    public int DeskId { get; private set; }

    /// <summary>
    /// Days left at the desk before the first room is chosen; 0 once it has been.
    /// </summary>
    private int Waiting { get; set; }

    /// <summary>Updates left looking at the current room.</summary>
    private int LookingLeft { get; set; }

    /// <summary>Where the queuing VIP stands.</summary>
    private TilePosition QueueTile { get; set; }

    /// <summary>The tile the queuing VIP faces.</summary>
    private TilePosition QueueFace { get; set; }

    /// <summary>Where the VIP leaves the map.</summary>
    private TilePosition HomeTile { get; set; }

    public bool IsStandingInQueue(Humanoid humanoid)
    {
        // Only a VIP standing still on the queue tile counts as in the queue; one still walking
        // there does not.
        return !humanoid.IsMoving && humanoid.Tile == QueueTile;
    }

    public void TakeQueuePlace(Simulation simulation, Humanoid humanoid, TilePosition tile, TilePosition face)
    {
        QueueFace = face;
        // A new place is a new goal. The walk starts only if the VIP is not already standing still
        // on that tile.
        if (QueueTile != tile)
        {
            QueueTile = tile;
            if (humanoid.Tile != tile || humanoid.IsMoving)
                humanoid.WalkTo(simulation, tile);
        }
        else if (humanoid.Tile != tile && humanoid.Destination != tile)
        {
            // Re-route only when the goal changes - calling WalkTo every
            // update re-searches the path and stops the humanoid walking.
            humanoid.WalkTo(simulation, tile);
        }
    }

    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        switch (Phase)
        {
            case VipPhase.SeekReception:
            case VipPhase.WalkingToReception:
                SeekReception(simulation, humanoid);
                break;

            case VipPhase.InReceptionQueue:
                if (humanoid.Tile == QueueTile)
                    humanoid.FaceTowards(QueueFace);
                break;

            case VipPhase.WalkingToRoom:
            {
                Room? room = simulation.FindEntity(RoomId) as Room;
                if (room is null || simulation.FindEntity(room.DoorId) is not RoomDoor door)
                {
                    // The room was pulled down while the VIP walked to it.
                    StandAbout();
                    break;
                }

                humanoid.FaceTowards(door.InsideTile(room.Area));
                Phase = VipPhase.LookingAtRoom;
                LookingLeft = LookingHours;
                break;
            }

            case VipPhase.LookingAtRoom:
                if (simulation.FindEntity(RoomId) is null)
                {
                    // The room went while the VIP was standing in it.
                    StandAbout();
                    break;
                }

                // The count drops before the test, so with LookingHours = 100 the room counts as
                // seen on the 100th update in this phase.
                if (--LookingLeft <= 0)
                {
                    // This is counted before GetNextRoom, so the fourteenth room sends the VIP
                    // home instead of on.
                    VisitedRooms++;
                    GetNextRoom(simulation, humanoid);
                }

                break;

            case VipPhase.GoingHome:
                // A failed WalkTo also ends the visit, so a VIP with no route home despawns where
                // it stands instead of searching every update.
                if (humanoid.Tile == HomeTile || !humanoid.WalkTo(simulation, HomeTile))
                {
                    humanoid.IsDespawning = true;
                    if (humanoid.HospitalPlayer >= 0 && humanoid.HospitalPlayer < simulation.Hospitals.Count)
                        VipVisits.OnVipLeft(simulation, simulation.Hospitals[humanoid.HospitalPlayer], this);
                }

                break;

            case VipPhase.Waiting:
                // Standing about until OnEndDay chooses the next room.
                break;
        }
    }

    /// <summary>
    /// Counts the wait down at the end of each day and picks the next room
    /// once it runs out.
    /// </summary>
    internal void OnEndDay(Simulation simulation, Humanoid humanoid)
    {
        // Waiting at 0 means no room is pending. Only the step from 1 to 0 picks a room, one end
        // of day after the desk or StandAbout.
        if (Waiting <= 0)
            return;
        if (--Waiting == 0)
            GetNextRoom(simulation, humanoid);
    }

    /// <summary>
    /// A visit carried over from an imported save: the tour resumes with the
    /// rooms that were still left to see.
    /// </summary>
    internal void ResumeImportedVisit(int roomsLeft)
    {
        // A roomsLeft above RoomsToVisit gives 0 visited, and a negative one gives RoomsToVisit;
        // for example, 5 left means 9 visited.
        VisitedRooms = Math.Clamp(RoomsToVisit - roomsLeft, 0, RoomsToVisit);
        Phase = VipPhase.Waiting;
        // With no desk recorded, GoHome will not try to take the VIP out of a queue.
        DeskId = 0;
        Waiting = 1;
    }

    internal void OnSeenAtReception()
    {
        Phase = VipPhase.Waiting;
        DeskId = 0;
        Waiting = 1;
    }

    private void SeekReception(Simulation simulation, Humanoid humanoid)
    {
        switch (ReceptionDesks.Approach(simulation, humanoid, out int deskId))
        {
            case DeskApproach.Joined: Phase = VipPhase.InReceptionQueue; break;
            case DeskApproach.Walking: Phase = VipPhase.WalkingToReception; break;
            default: Phase = VipPhase.SeekReception; break;
        }

        // A result that names no desk keeps the desk already recorded.
        if (deskId != 0)
            DeskId = deskId;
    }

    private void StandAbout()
    {
        // Wait a day, then move on to the next room.
        Phase = VipPhase.Waiting;
        Waiting = 1;
    }

    /// <summary>
    /// The next room of the tour, or home when there is no room that comes
    /// after this one in the hospital. Rooms are handed out in ascending id
    /// order, so "after" means a larger id that is still active.
    /// </summary>
    private void GetNextRoom(Simulation simulation, Humanoid humanoid)
    {
        Room? next = null;
        if (VisitedRooms < RoomsToVisit)
        {
            // RoomId starts at 0, so the first room is the first active one with a larger id.
            // After that, each room is the first active one above the last.
            foreach (Room room in VipVisits.RoomsOf(simulation, humanoid.HospitalPlayer))
            {
                if (room.Id > RoomId && room.IsActive)
                {
                    next = room;
                    break;
                }
            }
        }

        GoToNextRoom(simulation, humanoid, next);
    }

    private void GoToNextRoom(Simulation simulation, Humanoid humanoid, Room? room)
    {
        // A room without a door gives the VIP nowhere to stand, so the tour ends.
        if (room is null || simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            GoHome(simulation, humanoid);
            return;
        }

        RoomId = room.Id;

        // Stand on the side of the door that is outside the room.
        bool outside = door.InsideTile(room.Area) == door.Tile;
        TilePosition target = outside ? door.OtherSide : door.Tile;

        Phase = VipPhase.WalkingToRoom;
        // RoomId has already moved on, so when the door cannot be reached the VIP waits a day and
        // then skips to the room after this one.
        if (humanoid.Tile != target && !humanoid.WalkTo(simulation, target))
            StandAbout();
    }

    private void GoHome(Simulation simulation, Humanoid humanoid)
    {
        // GoHome can be reached more than once, and this keeps the first score and home tile.
        if (Phase == VipPhase.GoingHome)
            return;

        // Out of the desk before the tour ends, whatever got them there -
        // otherwise the desk never empties.
        if (simulation.FindEntity(DeskId) is RoomObject { Desk: { } desk })
            desk.Queue.Remove(simulation, humanoid.Id);
        DeskId = 0;

        // The random offset means two visits to the same hospital need not score alike.
        Score = ScoreHospital(simulation, humanoid.HospitalPlayer) + simulation.Random.NextInclusive(-3, 2);

        Phase = VipPhase.GoingHome;
        IReadOnlyList<TilePosition> spawns = simulation.Arrivals.SpawnPointsOf(simulation.Map);
        // With no spawn points the VIP leaves from where it stands.
        HomeTile = spawns.Count > 0 ? spawns[simulation.Random.Next(spawns.Count)] : humanoid.Tile;
        if (!humanoid.WalkTo(simulation, HomeTile))
            HomeTile = humanoid.Tile;
    }

    /// <summary>
    /// Scores a player's hospital from its litter, staff, patient warmth,
    /// doctors and rooms; each shortcoming raises the score.
    /// </summary>
    internal static int ScoreHospital(Simulation simulation, int player)
    {
        // A player outside the hospital list scores 0.
        if (player < 0 || player >= simulation.Hospitals.Count)
            return 0;

        // Litter moves the score by one either way: 11 or more litter tiles add 1, and fewer take
        // 1 away. Before the random offset the total runs from -5 to 14.
        int remark = LitterTiles(simulation, player) >= DirtyLitterTiles ? 1 : -1;

        var staff = new List<Humanoid>();
        var patients = new List<Humanoid>();
        foreach (Entity entity in simulation.Entities)
        {
            // staff gathers this player's unfired staff with a profile, and patients gathers this
            // hospital's patients that are not despawning.
            if (entity is Humanoid humanoid && humanoid.Profile is not null && !humanoid.IsFired && humanoid.Employer == player)
                staff.Add(humanoid);
            else if (entity is Humanoid { Behaviour: PatientBehaviour, IsDespawning: false } patient && patient.HospitalPlayer == player)
                patients.Add(patient);
        }

        TirednessRules tiredness = simulation.Rules.Tiredness;
        // Only the first rule that holds counts: too few staff +4, anyone very tired +2, tired on
        // average +1, otherwise -1. Fatigue is scaled by 1000 for the thresholds, so 0.9 compares
        // as 900.
        if (staff.Count < FewStaff)
        {
            remark += 4;
        }
        else if (staff.Any(member => member.Fatigue * 1000m > tiredness.VeryTired))
        {
            remark += 2;
        }
        else if (staff.Average(member => member.Fatigue) * 1000m > tiredness.Tired)
        {
            remark++;
        }
        else
        {
            remark--;
        }

        // Warmth counts only with more than FewPatients entries in patients. An average outside 20 to
        // 80 adds 1; otherwise it takes 1 away.
        if (patients.Count > FewPatients)
        {
            decimal warmth = patients.Average(patient => (decimal)PatientNeeds.Warmth(patient));
            remark += warmth < ColdestComfortable || warmth > WarmestComfortable ? 1 : -1;
        }

        // Profile cannot be null here, since staff only holds humanoids that have one.
        int doctors = staff.Count(member => member.Profile!.Class == StaffClass.Doctor);
        if (doctors == 0)
        {
            remark += 4;
        }
        else if (staff.Count(member => member.Profile is { Class: StaffClass.Doctor, IsJunior: true }) * 2 > doctors)
        {
            remark += 2;
        }
        else if (staff.Count(member => member.Profile is { Class: StaffClass.Doctor, IsConsultant: true }) * 2 > doctors)
        {
            remark -= 2;
        }

        // Few active rooms disappoint as well.
        int rooms = VipVisits.RoomsOf(simulation, player).Count(room => room.IsActive);
        // No active rooms add 4, one or two add 1, and more add nothing.
        remark += rooms == 0 ? 4 : rooms <= 2 ? 1 : 0;

        return remark;
    }

    /// <summary>The number of tiles holding the player's litter.</summary>
    internal static int LitterTiles(Simulation simulation, int player)
    {
        // Several pieces of litter on one tile count once.
        var tiles = new HashSet<TilePosition>();
        foreach (Entity entity in simulation.Entities)
            if (entity is Litter litter && !litter.IsRemoved && litter.Player == player)
                tiles.Add(litter.Tile);
        return tiles.Count;
    }

    protected override void WriteState(SimWriter writer)
    {
        // This field order must match the current-format branch of ReadState.
        writer.WriteInt32(Name);
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(Score);
        writer.WriteInt32(VisitedRooms);
        writer.WriteInt32(RoomId);
        writer.WriteInt32(DeskId);
        writer.WriteInt32(Waiting);
        writer.WriteInt32(LookingLeft);
        writer.WriteTile(QueueTile);
        writer.WriteTile(QueueFace);
        writer.WriteTile(HomeTile);
    }

    internal static VipBehaviour ReadState(SimReader reader)
    {
        int name = VipVisits.NameFromSave(reader, reader.ReadInt32());
        byte phase = reader.ReadByte();
        // Waiting is taken as the highest phase, so any larger byte is refused.
        if (phase > (byte)VipPhase.Waiting)
            throw new InvalidDataException($"Unknown VIP phase {phase}.");
        var behaviour = new VipBehaviour(name) { Phase = (VipPhase)phase };
        // Saves with version 0 are read in the current format.
        if (reader.Version >= 110 || reader.Version == 0)
        {
            // Version 110 on, and unversioned saves, hold the fields as WriteState writes them.
            behaviour.Score = reader.ReadInt32();
            behaviour.VisitedRooms = reader.ReadInt32();
            behaviour.RoomId = reader.ReadInt32();
            behaviour.DeskId = reader.ReadInt32();
            behaviour.Waiting = reader.ReadInt32();
            behaviour.LookingLeft = reader.ReadInt32();
            behaviour.QueueTile = reader.ReadTile();
            behaviour.QueueFace = reader.ReadTile();
            behaviour.HomeTile = reader.ReadTile();
            return behaviour;
        }

        // Older saves carry fields that are read and dropped.
        behaviour.Score = VipReport.ScoreOfRemark(reader.ReadInt32());
        reader.ReadInt32();
        reader.ReadInt32();
        reader.ReadInt32();
        reader.ReadInt32();
        reader.ReadInt32();
        reader.ReadInt32();
        reader.ReadInt32();
        behaviour.VisitedRooms = reader.ReadInt32();
        reader.ReadInt32();
        behaviour.RoomId = reader.ReadInt32();
        behaviour.DeskId = reader.ReadInt32();
        behaviour.Waiting = reader.ReadInt32();
        behaviour.LookingLeft = reader.ReadInt32();
        behaviour.QueueTile = reader.ReadTile();
        behaviour.QueueFace = reader.ReadTile();
        behaviour.HomeTile = reader.ReadTile();
        reader.ReadInt32();
        reader.ReadInt32();
        // The length of the trailing list is read with a limit of 65,536 before its entries are
        // skipped.
        int removed = reader.ReadCount(65_536);
        for (int i = 0; i < removed; i++)
            reader.ReadInt32();
        return behaviour;
    }
}
