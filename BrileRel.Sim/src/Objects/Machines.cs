using System;
using System.Linq;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Research;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Objects;

/// <summary>A machine, counted down from its remaining strength.</summary>
public sealed class MachineState
{
    internal MachineState(int strength) => Strength = strength;

    /// <summary>The strength the machine was built with. A repaired machine loses a bit of this.</summary>
    public int Strength { get; internal set; }

    /// <summary>How often the machine has been used since its last repair or replacement.</summary>
    public int TimesUsed { get; internal set; }

    /// <summary>How often the machine was ever used, even after repairs.</summary>
    public int TotalUsage { get; internal set; }

    /// <summary>The times the machine can still be used before it may break down.</summary>
    public int RemainingUses => Strength - TimesUsed;

    /// <summary>The used part of the strength, from 0% to 100% and more.</summary>
    public int WearPercent => Strength <= 0 ? 100 : (int)(100L * TimesUsed / Strength);

    /// <summary>More than a third of the machine strength has been used since its last repair.</summary>
    public bool NeedsRepair => TimesUsed > Strength / 3;

    /// <summary>At least three quarters of the strength has been used.</summary>
    public bool IsBreaking => (long)4 * TimesUsed >= (long)3 * Strength;

    /// <summary>The strength has been used up for at least 85%.</summary>
    public bool IsNearlyWornOut => 100L * TimesUsed >= 85L * Strength;

    /// <summary>Somebody has called the handyman, but he is not done yet.</summary>
    public bool IsRepairCalled { get; internal set; }

    /// <summary>
    /// The field order here must match Read.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Strength);
        writer.WriteInt32(TimesUsed);
        writer.WriteInt32(TotalUsage);
        writer.WriteBool(IsRepairCalled);
    }

    internal static MachineState Read(SimReader reader)
    {
        var machine = new MachineState(reader.ReadInt32())
        {
            TimesUsed = reader.ReadInt32(),
            TotalUsage = reader.ReadInt32(),
        };
        // The repair flag is only stored from version 73 on, and in version 0. Older saves read it
        // as false without consuming a byte.
        machine.IsRepairCalled = (reader.Version >= 73 || reader.Version == 0) && reader.ReadBool();
        return machine;
    }
}

/// <summary>Machine strength spent, explosions, repairs and replacements.</summary>
internal static class Machines
{
    /// <summary>The reputation points a machine explosion is worth, as a percentage of the current reputation.</summary>
    internal const int ExplosionReputationPercent = -10;

    /// <summary>The most fire extinguishers that count against a machine explosion.</summary>
    internal const int MaxExtinguishers = 4;

    internal static void OnPlaced(Simulation simulation, RoomObject placed, int player)
    {
        // Only the machines themselves get a machine state.
        if (ResearchObjects.Find(placed.ObjectType) is not { IsMachine: true } definition
            || simulation.Content.FindObject(placed.ObjectType)?.Machine is null)
        {
            return;
        }

        // The player's researched start strength is used when it is positive. Otherwise the
        // definition default is used, and an out-of-range player also gets the default.
        int strength = player >= 0
            && player < simulation.Hospitals.Count
            && simulation.Hospitals[player].Research.Objects.TryGetValue(placed.ObjectType, out ObjectResearch research)
            && research.StartStrength > 0
                ? research.StartStrength
                : definition.DefaultStrength;

        placed.Machine = new MachineState(strength);
        RoomRebuild.OnMachinePlaced(simulation, placed, player);
    }

    /// <summary>A member of staff operated the machine.</summary>
    /// <remarks>Use by the handyman does not take remaining strength away.</remarks>
    internal static void Used(Simulation simulation, RoomObject placed, Humanoid user)
    {
        // Use by the handyman, or use in a wrecked or missing room, changes nothing, not even
        // TotalUsage.
        if (placed.Machine is not { } machine
            || user.Profile?.Class == StaffClass.Handyman
            || simulation.FindEntity(placed.RoomId) is not Room { IsCrashed: false } room)
        {
            return;
        }

        // TotalUsage counts even with the invulnerability cheat on, while TimesUsed stays put.
        machine.TotalUsage++;
        if (!IsInvulnerable(simulation, room))
        {
            // Wear is capped at twice the strength: with strength 8, TimesUsed stops at 16.
            machine.TimesUsed = Math.Min(machine.TimesUsed + 1, 2 * machine.Strength);
            CheckExplosion(simulation, room, machine);
        }
    }

    private static bool IsInvulnerable(Simulation simulation, Room room)
    {
        // An owner outside the hospital list, such as a negative one, never has the cheat.
        int owner = RoomVisits.Owner(simulation, room);
        return owner >= 0
            && owner < simulation.Hospitals.Count
            && (simulation.Hospitals[owner].ActiveCheats & ToggleCheats.InvulnerableMachines) != 0;
    }

    /// <summary>Repairs every machine in the player's rooms that are not wrecked.</summary>
    internal static void RepairAll(Simulation simulation, int player)
    {
        foreach (RoomObject placed in simulation.Entities.OfType<RoomObject>())
        {
            if (placed.Machine is null || placed.IsDestroyed
                || simulation.FindEntity(placed.RoomId) is not Room { IsCrashed: false } room
                || RoomVisits.Owner(simulation, room) != player)
            {
                continue;
            }

            // Unlike Repaired, this never lowers the strength.
            placed.Machine.TimesUsed = 0;
            placed.Machine.IsRepairCalled = false;
        }
    }

    /// <summary>Wears every machine by the quake size and returns how many machines were hit.</summary>
    internal static int EarthquakeImpact(Simulation simulation, int size)
    {
        int hit = 0;
        // The machines are copied to a list first, so changes to the entities made by an explosion
        // do not affect the loop.
        foreach (RoomObject placed in simulation.Entities.OfType<RoomObject>().Where(o => o.Machine is not null && !o.IsDestroyed).ToList())
        {
            // A machine whose room exploded earlier in this same loop is skipped, because
            // IsCrashed is checked each time. A size of 0 or less wears nothing and returns 0.
            // Earthquake wear is not capped the way use wear is.
            if (simulation.FindEntity(placed.RoomId) is Room room && !room.IsCrashed && !IsInvulnerable(simulation, room) && size > 0)
            {
                placed.Machine!.TimesUsed += size;
                hit++;
                CheckExplosion(simulation, room, placed.Machine);
            }
        }

        return hit;
    }

    private static void CheckExplosion(Simulation simulation, Room room, MachineState machine)
    {
        if (MustExplode(simulation.Random, machine, Extinguishers(simulation, room)))
        {
            Crash(simulation, room);
        }
    }

    internal static bool MustExplode(SimRandom random, MachineState machine, int extinguishers)
    {
        // Below full strength a machine never explodes.
        if (machine.TimesUsed < machine.Strength)
        {
            return false;
        }

        // With strength 10 and 10 uses, odds is 6, so the draw from 60 must come out under 10, or
        // under 6 with four extinguishers. At 15 uses odds reaches 1 and the explosion is certain.
        // Integer division applies: strength 7 gives 3 * 7 / 2 = 10.
        int odds = 3 * machine.Strength / 2 - machine.TimesUsed + 1;
        // Extinguishers are clamped to 0..4, so the threshold never drops below 6.
        return odds <= 1 || random.Next(odds * 10) < 10 - Math.Clamp(extinguishers, 0, MaxExtinguishers);
    }

    internal static int Extinguishers(Simulation simulation, Room room) =>
        simulation.Entities.Count(e => e is RoomObject { ObjectType: "extinguisher", IsDestroyed: false } placed && placed.RoomId == room.Id);

    /// <summary>The handyman fixed the machine.</summary>
    internal static void Repaired(Simulation simulation, RoomObject placed)
    {
        if (placed.Machine is not { } machine)
        {
            return;
        }

        // Strength never drops below 2 here. It is always lost once the uses reach the strength.
        // Otherwise the chance grows with wear: with strength 10 and 4 uses, it is lost when
        // Next(10) gives under 4.
        if (machine.Strength > 2 && machine.TimesUsed > 0 && (machine.TimesUsed >= machine.Strength || simulation.Random.Next(machine.Strength) < machine.TimesUsed))
        {
            machine.Strength--;
        }

        machine.TimesUsed = 0;
        machine.IsRepairCalled = false;
    }

    internal static void CallHandyman(RoomObject placed)
    {
        // An unused machine is not flagged for repair.
        if (placed.Machine is { TimesUsed: not 0 } machine)
        {
            machine.IsRepairCalled = true;
        }
    }

    /// <summary>Buys the machine back at full cost and starts it again at full strength.</summary>
    internal static bool Replace(Simulation simulation, Hospital hospital, RoomObject placed)
    {
        if (placed.Machine is not { } machine)
        {
            return false;
        }

        int cost = hospital.Research.ObjectCost(simulation.Rules, placed.ObjectType);
        // When the balance is short, nothing is spent or reset.
        if (hospital.Balance < cost)
        {
            return false;
        }

        hospital.Spend(simulation.Hours, cost, TransactionKind.MachineReplacement, placed.ObjectType);
        machine.TotalUsage = 0;
        machine.TimesUsed = 0;
        machine.IsRepairCalled = false;
        // The definition default is the fallback, and the current strength is kept when neither
        // value is known.
        machine.Strength = hospital.Research.Objects.TryGetValue(placed.ObjectType, out ObjectResearch research) && research.StartStrength > 0
            ? research.StartStrength
            : ResearchObjects.Find(placed.ObjectType)?.DefaultStrength ?? machine.Strength;
        return true;
    }

    /// <remarks>
    /// The room stops working, everybody inside dies or leaves, the other objects in the room are destroyed and the
    /// room is covered in soot.
    /// </remarks>
    internal static void Crash(Simulation simulation, Room room)
    {
        // The owner is read before the room's state changes. It is used for the soot and the
        // reputation loss below.
        int owner = RoomVisits.Owner(simulation, room);
        room.IsCrashed = true;
        room.IsActive = false;
        Rats.RemoveRatholesAroundRoom(simulation, room);
        room.StaffId = 0;
        room.StaffPresent = false;
        room.PatientId = 0;

        if (room.DoorQueue is { } queue)
        {
            // A copy of the members is walked, so the queue may change as patients leave.
            foreach (int memberId in queue.Members.ToList())
            {
                if (simulation.FindEntity(memberId) is Humanoid waiter
                    && waiter.Behaviour is PatientBehaviour patient)
                {
                    patient.LeaveClosedRoom(simulation, waiter, room);
                }
            }
        }

        foreach (Humanoid humanoid in simulation.Entities.OfType<Humanoid>().ToList())
        {
            // People stepping through the door into the room count as inside.
            bool inside = room.Area.Contains(humanoid.Tile)
                || (humanoid.IsCrossingDoor && room.Area.Contains(humanoid.StepTarget));
            // Humanoids that are already despawning are left alone.
            if (!inside || humanoid.IsDespawning)
            {
                continue;
            }

            humanoid.ClearActionAnimation();
            // Patients die uncured. Everyone else stops walking and despawns.
            if (humanoid.Behaviour is PatientBehaviour occupant)
            {
                occupant.Die(simulation, humanoid, animated: false);
            }
            else
            {
                humanoid.StopWalking();
                humanoid.IsDespawning = true;
            }
        }

        // Everything in the room except the machines is destroyed.
        foreach (RoomObject placed in simulation.Entities.OfType<RoomObject>().Where(o => o.RoomId == room.Id && o.Machine is null))
        {
            // Machines keep their state and are not marked destroyed.
            placed.IsDestroyed = true;
        }

        // This comes after the destroy flags are set.
        ObjectPlacer.Reoccupy(simulation, room);

        for (int x = room.Area.X; x < room.Area.Right; x++)
        {
            for (int y = room.Area.Y; y < room.Area.Bottom; y++)
            {
                Litter.Drop(simulation, owner, LitterType.SootFloor, new TilePosition(x, y), false);
            }
        }

        // Only the north walls of the top row and the west walls of the left column get wall or
        // window soot.
        for (int x = room.Area.X; x < room.Area.Right; x++)
        {
            TilePosition top = new(x, room.Area.Y);
            Litter.Drop(simulation, owner, simulation.Content.IsWindowWall(simulation.Map[top.X, top.Y].NorthWall) ? LitterType.SootWindow : LitterType.SootWall, top, true);
        }

        for (int y = room.Area.Y; y < room.Area.Bottom; y++)
        {
            TilePosition left = new(room.Area.X, y);
            Litter.Drop(simulation, owner, simulation.Content.IsWindowWall(simulation.Map[left.X, left.Y].WestWall) ? LitterType.SootWindow : LitterType.SootWall, left, false);
        }

        // With no valid owner, soot is still dropped, but no explosion is counted and reputation
        // is unchanged.
        if (owner >= 0 && owner < simulation.Hospitals.Count)
        {
            Hospital hospital = simulation.Hospitals[owner];
            hospital.Explosions++;
            // The constant is -10, so reputation falls by a tenth of its current value.
            hospital.ChangeReputationPercent(ExplosionReputationPercent);
        }

        // This is done last, after the room's objects have been destroyed.
        HospitalValue.Refresh(simulation);
    }
}
