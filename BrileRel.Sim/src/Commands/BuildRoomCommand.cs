/*
 * Runs a room build request for one player. It first notes whether the hospital has a rebuild
 * whose RoomId is 0 and whose room type matches the plan. It then rejects the plan if it fails the
 * map check, has no room definition, or is not buildable. When no such rebuild exists, it also
 * needs the room to be affordable. Finally it completes the player's construction site with the
 * plan.
 */
using System;
using System.Runtime.CompilerServices;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands;

public sealed record BuildRoomCommand(RoomPlan Plan) : Command
{
    public override CommandKind Kind => CommandKind.BuildRoom;

    public override void Execute(Simulation simulation, int player)
    {
        bool rebuilding;
        // An out-of-range player index has no hospital, so it never counts as rebuilding and must
        // pass the cost check.
        if (player >= 0 && player < simulation.Hospitals.Count)
        {
            RoomRebuild rebuild = simulation.Hospitals[player].Rebuild;
            rebuilding = rebuild != null && rebuild.RoomId == 0 && rebuild.RoomType == Plan.RoomType;
        }
        else
        {
            rebuilding = false;
        }

        if (RoomBuilder.Check(simulation.Map, simulation.Content, Plan, player) != RoomPlanProblem.None)
        {
            return;
        }

        Definitions.RoomDefinition definition = simulation.Content.FindRoom(Plan.RoomType);
        if (definition == null || !RoomPurchases.CanBuild(simulation, definition, player) ||
            (!rebuilding && !RoomPurchases.CanAfford(simulation, definition, player)))
        {
            return;
        }

        ConstructionSite site = ConstructionSite.Of(simulation, player);
        // A waiting site blocks the build. A missing site, or one marked over a different area, is
        // re-marked over the plan's area before it is completed.
        if (site != null && site.IsWaiting)
        {
            return;
        }

        if (site == null || site.Area != Plan.Area)
        {
            site = ConstructionSite.Mark(simulation, player, Plan.Area);
        }

        site.Complete(simulation, Plan);
    }

    internal static BuildRoomCommand ReadArguments(SimReader reader)
    {
        return new BuildRoomCommand(RoomPlanSerializer.Read(reader));
    }

    protected override void WriteArguments(SimWriter writer)
    {
        RoomPlanSerializer.Write(writer, Plan);
    }
}
