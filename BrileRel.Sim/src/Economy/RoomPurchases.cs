/*
 * Works out what rooms and objects cost and books the money for buying and selling them. Each
 * charge or payment goes through the hospital's Spend or Receive, stamped with the simulation's
 * current hours. A room's cost is its own price from the rules plus each needed object at the
 * hospital's researched object price, as computed by BuildCost. Every entry point first turns the
 * player number into a hospital and does nothing, or answers false, when that number has no
 * hospital. Extra objects are found by counting the placed objects of each type against the
 * numbers the room definition needs.
 */
namespace BrileRel.Sim.Economy;

using Definitions;
using Entities;

/// <summary>
///     What it costs to buy a room and the objects it needs, and what selling
///     them returns.
/// </summary>
public static class RoomPurchases
{
    /// <summary>Whether the hospital can pay for the room with its needed objects.</summary>
    public static bool CanAfford(Simulation simulation, RoomDefinition room, int player)
    {
        var hospital = HospitalOf(simulation, player);
        // The check uses the full BuildCost, objects included: a room priced 500 that needs two
        // objects at 100 each needs a balance of at least 700.
        return hospital is not null && hospital.Balance >= BuildCost(simulation, hospital, room);
    }

    /// <summary>Whether the hospital has discovered the room.</summary>
    public static bool CanBuild(Simulation simulation, RoomDefinition room, int player)
    {
        var hospital = HospitalOf(simulation, player);
        return hospital is not null && hospital.IsRoomDiscovered(room.Id);
    }

    /// <summary>Charges the objects the room needs, at the hospital's object prices.</summary>
    internal static void BuyNeededObjects(Simulation simulation, RoomDefinition room, int player)
    {
        var hospital = HospitalOf(simulation, player);
        if (hospital is null)
        {
            return;
        }

        // Each kind of object is charged as a single transaction of count times price, while
        // SellNeededObjects pays back one transaction per object.
        foreach (var (objectId, numberNeeded) in LevelRules.Needed(room))
        {
            hospital.Spend(simulation.Hours,
                numberNeeded * hospital.Research.ObjectCost(simulation.Rules, objectId),
                TransactionKind.BuyObject, objectId);
        }
    }

    /// <summary>Whether the hospital can pay for one object.</summary>
    public static bool CanAffordObject(Simulation simulation, string objectId, int player)
    {
        var hospital = HospitalOf(simulation, player);
        return hospital is not null
            && hospital.Balance >= hospital.Research.ObjectCost(simulation.Rules, objectId);
    }

    /// <summary>Charges one object at the hospital's object price.</summary>
    internal static void BuyObject(Simulation simulation, string objectId, int player)
    {
        var hospital = HospitalOf(simulation, player);
        if (hospital is null)
        {
            return;
        }

        hospital.Spend(simulation.Hours,
            hospital.Research.ObjectCost(simulation.Rules, objectId),
            TransactionKind.BuyObject, objectId);
    }

    /// <summary>Charges the room's own price, apart from its objects.</summary>
    internal static void PayForRoom(Simulation simulation, RoomDefinition room, int player)
    {
        HospitalOf(simulation, player)?.Spend(simulation.Hours,
            simulation.Rules.RoomCost(room.Id), TransactionKind.BuildRoom, room.Id);
    }

    /// <summary>Returns the full price of every object the room needs.</summary>
    internal static void SellNeededObjects(Simulation simulation, RoomDefinition room, int player)
    {
        var hospital = HospitalOf(simulation, player);
        if (hospital is null)
        {
            return;
        }

        foreach (var (objectId, numberNeeded) in LevelRules.Needed(room))
        {
            for (var sold = 0; sold < numberNeeded; sold++)
            {
                hospital.Receive(simulation.Hours,
                    hospital.Research.ObjectCost(simulation.Rules, objectId),
                    TransactionKind.SellObject, objectId);
            }
        }
    }

    /// <summary>
    ///     Returns half of what the room cost, less half the price of each kind
    ///     of needed object.
    /// </summary>
    internal static void RefundPaidRoom(Simulation simulation, RoomDefinition room, int player)
    {
        var hospital = HospitalOf(simulation, player);
        if (hospital is null)
        {
            return;
        }

        var price = BuildCost(simulation, hospital, room);

        // price / 2 is integer division before the conversion to decimal, so an odd price loses
        // its half: 701 gives 350.
        var fetched = (decimal)(price / 2);

        // Half of one object's price is taken off for each kind, whatever its number: a price of
        // 700 with one kind needed twice at 100 gives 350 - 50 = 300.
        foreach (var (objectId, numberNeeded) in LevelRules.Needed(room))
        {
            fetched -= (decimal)hospital.Research.ObjectCost(simulation.Rules, objectId) / 2;
        }

        // Nothing is paid when the deductions reach half the price; any half unit left by odd
        // object prices is floored away.
        if (fetched > 0)
        {
            hospital.Receive(simulation.Hours, (int)decimal.Floor(fetched),
                TransactionKind.SellObject, room.Id);
        }
    }

    internal static bool IsExtra(Simulation simulation, int roomId, string objectId)
    {
        // An object whose room id is 0 always counts as extra.
        if (roomId == 0)
        {
            return true;
        }

        // needed falls to 0 when the entity is not a Room, or when its definition or needed table
        // lacks the object, so any count then counts as extra.
        var needed = simulation.FindEntity(roomId) is Room room
            ? simulation.Content.FindRoom(room.RoomType)?.NeededObjects?.GetValueOrDefault(objectId) ?? 0
            : 0;
        // With 2 needed and 2 already placed this answers true; with 1 placed it answers false.
        return CountIn(simulation, roomId, objectId) >= needed;
    }

    /// <summary>Returns the price of one object.</summary>
    internal static void SellObject(Simulation simulation, string objectId, int player)
    {
        var hospital = HospitalOf(simulation, player);
        if (hospital is null)
        {
            return;
        }

        hospital.Receive(simulation.Hours,
            hospital.Research.ObjectCost(simulation.Rules, objectId),
            TransactionKind.SellObject, objectId);
    }

    /// <summary>Sells every object in the room beyond the number the room needs.</summary>
    internal static void SellExtraObjects(Simulation simulation, Room room, RoomDefinition definition, int player)
    {
        // An ordinal SortedDictionary makes the sales happen in ordinal order of object type.
        var placed = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var o in simulation.Entities.OfType<RoomObject>())
        {
            if (o.RoomId == room.Id)
            {
                placed[o.ObjectType] = placed.GetValueOrDefault(o.ObjectType) + 1;
            }
        }

        foreach (var (objectId, count) in placed)
        {
            var needed = definition.NeededObjects?.GetValueOrDefault(objectId) ?? 0;
            // Sells count minus needed objects: 3 placed with 1 needed gives 2 sales, and none
            // when count does not exceed needed.
            for (var extra = needed; extra < count; extra++)
            {
                SellObject(simulation, objectId, player);
            }
        }
    }

    private static int CountIn(Simulation simulation, int roomId, string objectId)
        => simulation.Entities.OfType<RoomObject>().Count(o => o.RoomId == roomId
            && string.Equals(o.ObjectType, objectId, StringComparison.Ordinal));

    public static int BuildCost(Simulation simulation, Hospital hospital, RoomDefinition room)
    {
        // Starts from the room's own price and adds number times price for every needed object,
        // the same sum CanAfford and RefundPaidRoom use.
        var cost = simulation.Rules.RoomCost(room.Id);
        foreach (var (objectId, numberNeeded) in LevelRules.Needed(room))
        {
            cost += numberNeeded * hospital.Research.ObjectCost(simulation.Rules, objectId);
        }

        return cost;
    }

    /// <summary>
    /// Out-of-range and negative player numbers yield null, which each caller treats as "no
    /// hospital".
    /// </summary>
    private static Hospital? HospitalOf(Simulation simulation, int player)
        => player >= 0 && player < simulation.Hospitals.Count
            ? simulation.Hospitals[player]
            : null;
}
