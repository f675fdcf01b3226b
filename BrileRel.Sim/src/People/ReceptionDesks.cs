/*
 * Runs reception desks, where staff are reserved for desks, patients choose and approach desks,
 * and queues are served. When a reception desk is placed, OnPlaced attaches a ReceptionDeskState
 * whose queue runs between the use tile and the secondary use tile, then tries to reserve a
 * receptionist for it. Each Update keeps looking for staff while the desk is unstaffed and serves
 * the front of the queue on a timer that depends on skill. Patients call Approach, which uses
 * FindBest to choose a desk by path distance plus queue load, and then either joins the queue at
 * once or walks until close enough to join. The parcel owner on the map is stored one higher than
 * the player number, so Owner and CanJoinQueueAt shift it by one.
 */
using System;
using System.Collections.Generic;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>The mutable state of a staffed (or unstaffed) reception desk.</summary>
public sealed class ReceptionDeskState
{
    /// <summary>
    /// The queue is fixed for the life of the state; the ids and the timer start at 0, which means
    /// the desk has no receptionist and no reservation yet.
    /// </summary>
    internal ReceptionDeskState(HumanoidQueue queue)
    {
        Queue = queue;
    }

    /// <summary>The humanoid sitting behind the desk, or 0.</summary>
    public int ReceptionistId { get; internal set; }

    /// <summary>
    /// The humanoid heading for the secondary use tile to relieve the
    /// receptionist, or 0.
    /// </summary>
    public int ReservedForId { get; internal set; }

    /// <summary>The patients queueing at the desk.</summary>
    public HumanoidQueue Queue { get; }

    /// <summary>Counts the ticks since the last advance in the queue.</summary>
    public int AdvanceTimer { get; internal set; }

    /// <summary>Whether somebody should be behind the desk.</summary>
    public bool IsStaffed => ReceptionistId != 0 || ReservedForId != 0;

    /// <summary>
    /// The field order here must match Read: receptionist id, reserved id, advance timer, then the
    /// queue.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(ReceptionistId);
        writer.WriteInt32(ReservedForId);
        writer.WriteInt32(AdvanceTimer);
        Queue.Write(writer);
    }

    /// <summary>
    /// The queue is read after the three ints, matching Write, and only then can the constructor
    /// run.
    /// </summary>
    internal static ReceptionDeskState Read(SimReader reader)
    {
        int receptionistId = reader.ReadInt32();
        int reservedForId = reader.ReadInt32();
        int advanceTimer = reader.ReadInt32();
        return new ReceptionDeskState(HumanoidQueue.Read(reader))
        {
            ReceptionistId = receptionistId,
            ReservedForId = reservedForId,
            AdvanceTimer = advanceTimer,
        };
    }
}

/// <summary>Reception desks: registration queues, receptionists and visits.</summary>
public static class ReceptionDesks
{
    /// <summary>The object id of a reception desk.</summary>
    public const string ObjectId = "reception_desk";

    /// <summary>The number of patients a queue behind a desk can hold.</summary>
    public const int MaxQueue = 20;

    /// <summary>
    /// Scales queue lengths in UsageScore so that each queued or arriving patient weighs as much as
    /// ten tiles of walking.
    /// </summary>
    private const int TileFactor = 10;

    /// <summary>
    /// The largest remaining path length, in steps to the use tile, at which a patient may join a
    /// desk's queue.
    /// </summary>
    internal const int CanJoinQueueDistance = 6;

    internal static void OnPlaced(Simulation simulation, RoomObject desk)
    {
        // Only desks get desk state; every other placed object is ignored.
        if (!string.Equals(desk.ObjectType, ObjectId, StringComparison.Ordinal))
        {
            return;
        }

        desk.Desk = new ReceptionDeskState(
            new HumanoidQueue(UseTile(simulation, desk), SecondaryUseTile(simulation, desk), MaxQueue));
        // Tries to reserve a receptionist at once, so a new desk does not wait for its first
        // Update.
        CheckForNearbyStaff(simulation, desk);
    }

    public static int Owner(Simulation simulation, RoomObject desk)
    {
        // Parcel owners are stored as player + 1, so subtracting one gives the player number.
        return simulation.Map.GetParcelOwner(simulation.Map[desk.Tile.X, desk.Tile.Y].Parcel) - 1;
    }

    /// <summary>The tile in front of the desk, where patients are seen.</summary>
    public static TilePosition UseTile(Simulation simulation, RoomObject desk)
    {
        (int x, int y) = simulation.Content.FindObject(desk.ObjectType)?.Orientations[desk.Orientation].Use
            ?? (0, 0);
        // If the object is not found in the content, the offset falls back to (0, 0), which gives
        // the desk's own tile.
        return new TilePosition(desk.Tile.X + x, desk.Tile.Y + y);
    }

    /// <summary>
    /// The extra tile where the receptionist walks to before stepping in; the
    /// standing position used to fetch queueing patients and to take over.
    /// </summary>
    public static TilePosition SecondaryUseTile(Simulation simulation, RoomObject desk)
    {
        (int x, int y) = simulation.Content.FindObject(desk.ObjectType)?.Orientations[desk.Orientation]
            .SecondaryUsePosition ?? (0, 0);
        return new TilePosition(desk.Tile.X + x, desk.Tile.Y + y);
    }

    /// <summary>The reception desks of a hospital.</summary>
    public static IEnumerable<RoomObject> OfHospital(Simulation simulation, int player, bool staffedOnly)
    {
        // Runs lazily, so callers see the entities as they are while enumerating; only objects
        // with desk state are considered.
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not RoomObject desk || desk.Desk == null)
            {
                continue;
            }

            // With staffedOnly, a desk that only has a receptionist on the way still counts,
            // because IsStaffed is also true while a reservation is held.
            if (Owner(simulation, desk) != player || staffedOnly && !desk.Desk.IsStaffed)
            {
                continue;
            }

            yield return desk;
        }
    }

    // Patients walking to a desk count towards the queue they add themselves to.
    internal static int UsageScore(Simulation simulation, RoomObject desk)
    {
        HumanoidQueue queue = desk.Desk!.Queue;

        int expected = 0;
        foreach (Entity entity in simulation.Entities)
        {
            // Only patients still walking to this desk are counted; those already in the queue are
            // covered by queue.Count.
            if (entity is not Humanoid humanoid
                || humanoid.Behaviour is not PatientBehaviour
                {
                    Phase: PatientPhase.WalkingToReception,
                } patient
                || patient.TargetId != desk.Id)
            {
                continue;
            }

            expected++;
        }

        // Example: 3 queued and 2 on their way give (3 + 2) * 10 = 50, and a full queue of 20
        // gives 200 + 1000 = 1200, so a full desk is heavily avoided.
        int score = (queue.Count + expected) * TileFactor;
        return queue.IsFull ? score + TileFactor * 100 : score;
    }

    internal static void Update(Simulation simulation, RoomObject desk)
    {
        ReceptionDeskState state = desk.Desk!;
        // A reservation also counts as staffed, so this search stops as soon as somebody is on the
        // way.
        if (!state.IsStaffed)
        {
            CheckForNearbyStaff(simulation, desk);
        }

        // The timer is cleared unless a patient is still being served and the time is not up, so
        // it restarts whenever the receptionist or the front patient is missing.
        bool resetAdvanceTimer = true;

        if (simulation.FindEntity(state.ReceptionistId) is Humanoid receptionist
            && receptionist.Profile != null
            && simulation.FindEntity(state.Queue.Front) is Humanoid front
            && front.Behaviour is IQueueMember member)
        {
            // The timer only advances while the front member is actually standing in the queue,
            // but it is not cleared while they are still walking up.
            if (member.IsStandingInQueue(front))
            {
                state.AdvanceTimer++;
            }

            // The receptionist serves at most one patient every few seconds,
            // faster with more skill.
            int advanceTime = 4000 + 50 * (1000 - receptionist.Profile.Skill);
            // Example: skill 1000 gives 4000, so serving needs 4 ticks; skill 0 gives 54000, so it
            // needs 54 ticks.
            if (state.AdvanceTimer * 1000 < advanceTime)
            {
                resetAdvanceTimer = false;
            }
            else
            {
                // Serving pops the front, counts a visitor and notifies the member by kind; the
                // timer then resets because resetAdvanceTimer stays true.
                state.Queue.Pop(simulation);
                state.Queue.VisitorCount++;

                if (member is PatientBehaviour patient)
                {
                    patient.OnSeenAtReception(simulation, front);
                }
                else if (member is VipBehaviour vip)
                {
                    vip.OnSeenAtReception();
                }
                else if (member is InspectorBehaviour inspector)
                {
                    inspector.OnSeenAtReception(simulation, front);
                }
            }
        }

        if (resetAdvanceTimer)
        {
            state.AdvanceTimer = 0;
        }
    }

    internal static void CheckForNearbyStaff(Simulation simulation, RoomObject desk)
    {
        ReceptionDeskState state = desk.Desk!;
        if (state.IsStaffed)
        {
            return;
        }

        // Only idle receptionists with no desk who work for the desk's owner can be reserved.
        int player = Owner(simulation, desk);
        TilePosition tile = SecondaryUseTile(simulation, desk);

        Humanoid? best = null;
        int bestDistance = 0;
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid humanoid
                || humanoid.Behaviour is not ReceptionistBehaviour { DeskId: 0 }
                || humanoid.Employer != player)
            {
                continue;
            }

            // Distance is a path length from where the humanoid is stepping to, and humanoids with
            // no path are skipped; ties keep the first one found.
            if (simulation.Pathfinder.FindDistance(simulation.Map, humanoid.StepTarget, tile)
                is not int distance)
            {
                continue;
            }

            if (best == null || distance < bestDistance)
            {
                best = humanoid;
                bestDistance = distance;
            }
        }

        if (best != null)
        {
            // The reservation is set before GoToDesk, which makes the desk count as staffed so it
            // will not reserve a second receptionist.
            state.ReservedForId = best.Id;
            ((ReceptionistBehaviour)best.Behaviour!).GoToDesk(simulation, best, desk);
        }
    }

    internal static DeskApproach Approach(Simulation simulation, Humanoid humanoid, out int deskId)
    {
        deskId = 0;

        // The distance from FindBest is the path length, not the score, and it is what the joining
        // check uses.
        if (FindBest(simulation, humanoid) is not (RoomObject desk, int distance))
        {
            return DeskApproach.NoDesk;
        }

        deskId = desk.Id;

        // A patient already close enough joins the queue at once without walking.
        if (CanJoinQueueAt(simulation, humanoid, humanoid.Tile, distance))
        {
            desk.Desk!.Queue.Push(simulation, humanoid);
            return DeskApproach.Joined;
        }

        // Walk near enough to join, but only until we can.
        var tiles = new List<TilePosition>();
        if (!simulation.Pathfinder.TryFindPath(
            simulation.Map, humanoid.Tile, UseTile(simulation, desk), tiles))
        {
            return DeskApproach.NoPath;
        }

        // tiles[i] lies total - i steps from the use tile. Working back from the end, each
        // joinable tile drops the tile after it, and the first tile that cannot be joined stops
        // the trimming. Example: with 10 steps, tiles 9 down to 4 are within 6 steps, tiles 10 to
        // 5 are removed, and the walk ends at tiles[4]. The use tile itself is never walked to
        // while the tile before it is joinable.
        int total = tiles.Count - 1;
        for (int i = total - 1; i >= 1; i--)
        {
            if (!CanJoinQueueAt(simulation, humanoid, tiles[i], total - i))
            {
                break;
            }

            tiles.RemoveAt(i + 1);
        }

        humanoid.FollowPath(tiles, true);
        return DeskApproach.Walking;
    }

    internal static (RoomObject Desk, int Distance)? FindBest(Simulation simulation, Humanoid patient)
    {
        (RoomObject Desk, int Distance)? best = null;
        int bestScore = 0;
        // Only staffed desks of the patient's hospital are candidates.
        foreach (RoomObject desk in OfHospital(simulation, patient.HospitalPlayer, staffedOnly: true))
        {
            if (simulation.Pathfinder.FindDistance(
                simulation.Map, patient.StepTarget, UseTile(simulation, desk)) is not int distance)
            {
                continue;
            }

            // Lower is better. Example: a desk 12 steps away with 1 waiting scores 12 + 10 = 22,
            // which beats a desk 4 steps away with 2 waiting at 4 + 20 = 24.
            int score = distance + UsageScore(simulation, desk);
            if (best == null || score < bestScore)
            {
                best = (desk, distance);
                bestScore = score;
            }
        }

        return best;
    }

    internal static bool CanJoinQueueAt(
        Simulation simulation, Humanoid patient, TilePosition tile, int distance)
    {
        LevelMap map = simulation.Map;
        MapTile mapTile = map[tile.X, tile.Y];
        // The tile must be hospital ground outside any room, within the join distance, and on a
        // parcel of the patient's hospital (owner stored as player + 1).
        return mapTile.Has(TileFlags.Hospital)
            && !mapTile.Has(TileFlags.Room)
            && distance <= CanJoinQueueDistance
            && map.GetParcelOwner(mapTile.Parcel) == patient.HospitalPlayer + 1;
    }
}
