using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

/// <summary>
/// Confirms a placed blueprint: charges the room (unless it is already marked as paid),
/// activates it, and discovers its diagnosis machine.
/// </summary>
public sealed record ConfirmRoomCommand(int RoomId) : Command
{
    public override CommandKind Kind => CommandKind.ConfirmRoom;

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(RoomId) is not Room room
            || !RoomBuilder.CanConfirm(simulation, room, player))
            return;
        // The room is activated before it is paid for. Payment is skipped if the room is already
        // paid.
        room.IsActive = true;
        if (!room.IsPaid)
        {
            var definition = simulation.Content.FindRoom(room.RoomType);
            if (definition is not null)
                RoomPurchases.PayForRoom(simulation, definition, player);
        }
        // Marked paid even when no definition is found and nothing was charged, so a repeated
        // confirm never charges.
        room.IsPaid = true;
        // The diagnosis is looked up by the room type with a "diag_" prefix. The player bound
        // guards the Hospitals index.
        var diagnosis = Diseases.DiseaseCatalog.Find("diag_" + room.RoomType);
        if (diagnosis is not null && player < simulation.Hospitals.Count)
            simulation.Hospitals[player].CaseOf(diagnosis, simulation.Rules.Diseases).Discovered = true;
        People.RoomVisits.OnRoomActivated(simulation, room);
        Staff.Tiredness.OnRoomActivated(simulation, room);
        RoomRebuild.OnRoomFinished(simulation, room, player);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(RoomId);
}

/// <summary>Closes an active room for modification: it stops serving and treatment stops.</summary>
public sealed record EditRoomCommand(int RoomId) : Command
{
    public override CommandKind Kind => CommandKind.EditRoom;

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(RoomId) is not Room room
            || !room.IsActive
            || !RoomBuilder.IsOwnedBy(simulation.Map, room, player))
            return;
        room.IsActive = false;
        room.IsClosing = true;
        Disasters.Rats.RemoveRatholesAroundRoom(simulation, room);
        People.RoomVisits.UpdateClosing(simulation, room);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(RoomId);
}

/// <summary>
/// Cancels an inactive room that is neither closing nor wrecked. A paid room is refunded,
/// an unpaid one has its extra and needed objects sold.
/// </summary>
public sealed record CancelRoomCommand(int RoomId) : Command
{
    public override CommandKind Kind => CommandKind.CancelRoom;

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(RoomId) is not Room room
            || room.IsActive || room.IsClosing || room.IsCrashed
            || !RoomBuilder.IsOwnedBy(simulation.Map, room, player))
            return;
        var definition = simulation.Content.FindRoom(room.RoomType);
        if (room.IsPaid)
        {
            // Rebuild tracking is finished before the paid room is removed and refunded.
            RoomRebuild.OnRoomFinished(simulation, room, player);
            RoomBuilder.Remove(simulation, room);
            if (definition is not null)
                RoomPurchases.RefundPaidRoom(simulation, definition, player);
            return;
        }
        // Extra objects are sold while the room still exists, because this sale reads the room.
        // Needed objects are sold after removal, from the definition alone.
        if (definition is not null)
            RoomPurchases.SellExtraObjects(simulation, room, definition, player);
        RoomBuilder.Remove(simulation, room);
        if (definition is not null)
            RoomPurchases.SellNeededObjects(simulation, definition, player);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(RoomId);
}

/// <summary>Sends an active room back to blueprint. Objects stay in place; the room is rebuilt.</summary>
public sealed record ReturnToBlueprintCommand(int RoomId) : Command
{
    public override CommandKind Kind => CommandKind.ReturnToBlueprint;

    public override void Execute(Simulation simulation, int player)
    {
        // Ownership and state are not checked here; RoomRebuild.Start decides whether anything
        // happens.
        if (simulation.FindEntity(RoomId) is Room room)
            RoomRebuild.Start(simulation, room, player);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(RoomId);
}

/// <summary>Cancels the rebuild order: from now, the room will not be reopened.</summary>
public sealed record AbandonRebuildCommand : Command
{
    public override CommandKind Kind => CommandKind.AbandonRebuild;

    public override void Execute(Simulation simulation, int player)
        => RoomRebuild.Abandon(simulation, player);

    protected override void WriteArguments(SimWriter writer) { }
}

/// <summary>
/// Rips down a wrecked room: twice the build cost, less forty per cent of each needed
/// item's research purchase cost.
/// </summary>
public sealed record RemoveDestroyedRoomCommand(int RoomId) : Command
{
    /// <summary>
    /// A decimal factor keeps the floor exact for whole-cent costs.
    /// </summary>
    const decimal CostRecovery = 0.4m;

    public override CommandKind Kind => CommandKind.RemoveDestroyedRoom;

    /// <summary>The removal's cost in cents, or null when the room cannot be removed.</summary>
    public static int? RemovalCost(Simulation simulation, Room room, int player)
    {
        if (!room.IsCrashed || !RoomBuilder.IsOwnedBy(simulation.Map, room, player))
            return null;
        // Returning null here also keeps Execute from indexing Hospitals out of range.
        if (player < 0 || player >= simulation.Hospitals.Count)
            return null;
        var definition = simulation.Content.FindRoom(room.RoomType);
        if (definition is null)
            return null;
        var hospital = simulation.Hospitals[player];
        // The build cost is doubled, then 40% of each needed item's cost is subtracted, each
        // amount floored on its own. For example, 5000 becomes 10000; an item costing 1999 takes
        // off 799, leaving 9201.
        int cost = RoomPurchases.BuildCost(simulation, hospital, definition) * 2;
        foreach (var needed in LevelRules.Needed(definition))
        {
            var cents = hospital.Research.ObjectCost(simulation.Rules, needed.Item1);
            cost -= (int)decimal.Floor((decimal)cents * CostRecovery);
        }
        return cost;
    }

    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(RoomId) is not Room room)
            return;
        // Every check, including the player range that Hospitals[player] below depends on, comes
        // from RemovalCost.
        if (RemovalCost(simulation, room, player) is not { } cost)
            return;
        RoomBuilder.Remove(simulation, room);
        simulation.Hospitals[player].Spend(
            simulation.Hours, cost, TransactionKind.RemoveRoom, room.RoomType);
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(RoomId);
}
