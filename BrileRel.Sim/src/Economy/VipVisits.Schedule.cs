/*
 * Runs the VIP visit cycle for each hospital. An end-of-day check issues an invitation once enough
 * days have passed, and a per-tick check accepts expired invitations and spawns the VIP after the
 * travel delay. When the VIP leaves, the hospital gets a grant, a reputation change and a timed
 * report. The state moves from None or Over to Invited, Travelling, Visiting and Over, and a
 * refusal returns it to None. With shared emergencies, only player 0's hospital schedules, and
 * every eligible hospital receives the same invitation, so accepting one withdraws the others.
 */
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Economy;

public sealed partial class VipVisits
{
    /// <summary>
    /// Awards indexed by score minus BestScore, so score -5 gets 4000 and score 1 gets 200.
    /// </summary>
    static readonly int[] Grants =
    [
        4000, 2000, 1500, 1200, 800, 400, 200,
    ];

    /// <summary>
    /// Samples a triangular distribution with minimum a, mode c and maximum b by inverting its
    /// cumulative distribution; b must exceed a, or dividing by range throws.
    /// </summary>
    internal static decimal TriangularRandom(
        SimRandom random,
        decimal a,
        decimal c,
        decimal b)
    {
        decimal range = b - a;
        decimal point = (c - a) / range;
        decimal draw =
            (decimal)random.Next(1000000) / 1000000m;

        // For a=0, c=5, b=10, point is 0.5, and a draw of 0.5 gives 0 + sqrt(0.25)*10 = 5, the
        // mode.
        if (draw <= point)
            return a
                + DecimalMath.Sqrt(point * draw) * range;

        // With the same numbers, a draw of 0.875 gives 10*(1 - sqrt(0.5*0.125)) = 10*(1 - 0.25) =
        // 7.5.
        return a
            + (1m - DecimalMath.Sqrt(
                (1m - point) * (1m - draw))) * range;
    }

    internal static void OnEndDay(
        Simulation simulation,
        Hospital hospital)
    {
        VipVisits vips = hospital.Vips;
        // The day counter advances for every hospital, including those that return early below.
        vips.DaysSinceLast++;

        // Closes a visit whose VIP is gone or despawning while the state still says Visiting, so
        // the invitation check below is not blocked.
        if (
            vips.State == VipState.Visiting
            && !IsVipOnMap(
                simulation,
                hospital.Player))
        {

            vips.State = VipState.Over;
            vips.InvitedName = NoName;
        }

        bool shared =
            Emergencies.IsShared(simulation);

        // In shared mode only player 0's call schedules, so the loop below runs once per day
        // rather than once per hospital.
        if (shared && hospital.Player != 0)
            return;

        // Invite and the shared branch are the only places that reset the counter, so the gap is
        // counted from the last invitation. MayorLaunch is floored at 1.
        if (
            (
                vips.State == VipState.None
                || vips.State == VipState.Over)
            && vips.DaysSinceLast
                >= System.Math.Max(
                    simulation.Rules.MayorLaunch,
                    1))
        {

            if (!shared)
            {
                // Without a reception desk nothing is sent and the counter keeps growing, so an
                // invitation goes out on the first end of day that finds a desk.
                if (HasDesk(
                        simulation,
                        hospital.Player))

                    Invite(simulation, hospital);
            }
            else
            {
                int? picked = null;
                long pickedExpires = 0;

                foreach (
                    Hospital owner
                    in simulation.Hospitals)
                {

                    // A hospital qualifies when it is occupied, has no invitation, journey or
                    // visit running, and owns a reception desk.
                    if (
                        !owner.IsVacant
                        && (
                            owner.Vips.State
                                == VipState.None
                            || owner.Vips.State
                                == VipState.Over)
                        && HasDesk(
                            simulation,
                            owner.Player))
                    {

                        // The first eligible hospital draws the invitation, and later ones copy
                        // its name and expiry so Answer can match the copies.
                        if (picked == null)
                        {
                            Invite(
                                simulation,
                                owner);

                            picked =
                                owner.Vips.InvitedName;

                            pickedExpires =
                                owner.Vips.InvitationExpires;
                        }
                        else
                        {
                            // Copies bypass Invite, so these hospitals keep their own
                            // DaysSinceLast.
                            owner.Vips.State =
                                VipState.Invited;

                            owner.Vips.InvitedName =
                                picked.Value;

                            owner.Vips
                                    .InvitationExpires =
                                pickedExpires;
                        }
                    }
                }

                // Resets the driving hospital's counter even if it was not eligible itself; if no
                // hospital qualified, it keeps counting and retries the next day.
                if (picked != null)
                    vips.DaysSinceLast = 0;
            }
        }
    }

    internal static void Invite(
        Simulation simulation,
        Hospital hospital)
    {
        VipVisits vips = hospital.Vips;
        vips.State = VipState.Invited;
        vips.DaysSinceLast = 0;
        vips.InvitedName = simulation.Random.Next(
            NameCount);

        // The hospital has 1000 ticks to answer before TickInvitation accepts for it.
        vips.InvitationExpires =
            simulation.Tick + 1000;
    }

    internal static void TickInvitation(
        Simulation simulation,
        Hospital hospital)
    {
        VipVisits vips = hospital.Vips;

        // An unanswered invitation is accepted, not dropped, once its expiry tick is reached.
        if (
            vips.IsInvitationPending
            && simulation.Tick
                >= vips.InvitationExpires)
        {

            Answer(
                simulation,
                hospital.Player,
                true);
        }
        else if (
            vips.State == VipState.Travelling
            && simulation.Tick >= vips.ArrivalTick)
        {

            // Count rises on arrival even if Spawn then fails.
            vips.Count++;

            // With no spawn point the visit goes straight to Over, so the next end-of-day check
            // can invite again.
            vips.State =
                Spawn(
                    simulation,
                    hospital,
                    vips.InvitedName) == null
                    ? VipState.Over
                    : VipState.Visiting;
        }
    }

    internal static void Answer(
        Simulation simulation,
        int player,
        bool accept)
    {
        // Bad player indexes and hospitals with nothing pending are ignored, so a second answer to
        // one invitation does nothing.
        if (
            player < 0
            || player
                >= simulation.Hospitals.Count
            || !simulation.Hospitals[player]
                .Vips.IsInvitationPending)
        {

            return;
        }

        VipVisits vips =
            simulation.Hospitals[player].Vips;

        if (
            Emergencies.IsShared(simulation)
            && accept)
        {

            // Accepting clears the matching copies held by other hospitals, so only this one gets
            // the VIP; declining leaves the copies open.
            foreach (Hospital owner
                in simulation.Hospitals)
            {

                if (
                    owner.Player != player
                    && owner.Vips
                        .IsInvitationPending
                    && owner.Vips.InvitedName
                        == vips.InvitedName
                    && owner.Vips
                            .InvitationExpires
                        == vips.InvitationExpires)
                {

                    owner.Vips.State =
                        VipState.None;

                    owner.Vips.InvitedName =
                        NoName;
                }
            }
        }

        if (accept)
        {
            vips.State = VipState.Travelling;

            // TickInvitation spawns the VIP once this tick, TravelTicks (1500) after acceptance,
            // is reached.
            vips.ArrivalTick =
                simulation.Tick
                + TravelTicks;
        }
        else
        {
            vips.State = VipState.None;
            vips.InvitedName = NoName;
        }
    }

    internal static Humanoid? Spawn(
        Simulation simulation,
        Hospital hospital,
        int name)
    {
        IReadOnlyList<TilePosition> points =
            simulation.Arrivals.SpawnPointsOf(
                simulation.Map);

        if (points.Count == 0)
            return null;

        TilePosition spawn = points[
            simulation.Random.Next(points.Count)];

        // The VIP is tied to the hospital's player, which is how IsVipOnMap finds it.
        Humanoid humanoid =
            simulation.AddEntity(id =>
                Humanoid.CreateVip(
                    id,
                    spawn,
                    hospital.Player));

        humanoid.Behaviour =
            new VipBehaviour(name);

        return humanoid;
    }

    internal static void OnVipLeft(
        Simulation simulation,
        Hospital hospital,
        VipBehaviour vip)
    {
        VipVisits vips = hospital.Vips;

        int grant = 0;
        int reputation = 0;

        // Free build applies a flat reputation reward and skips the grant and the yearly totals,
        // so the report shows 0 grant and 0 percent.
        if (simulation.Rules.FreeBuild)
        {
            hospital.ShiftReputation(
                FreeBuildReputationReward);
        }
        else
        {
            // Lower scores are better: score -5 pays 4000 and adds 4 percent reputation, while
            // score 5 pays nothing and costs 4 percent.
            grant = Grant(vip.Score);
            reputation = ReputationPercent(
                vip.Score);

            if (grant > 0)
            {

                hospital.Receive(
                    simulation.Hours,
                    grant,
                    TransactionKind.VipAward,
                    string.Empty);
            }

            hospital.ChangeReputationPercent(
                reputation);

            vips.ScoreSumThisYear += vip.Score;

            if (vip.Score <= PleasedScore)
                vips.PleasedThisYear++;
        }

        // The net mission hears of every pleased VIP, in free build or not.
        if (vip.Score <= PleasedScore)
        {
            hospital.NetMission.Happened(
                NetCriterion.Vip);
        }

        // ThisYear counts every departure, but PleasedThisYear counts them only outside free
        // build.
        vips.ThisYear++;

        // Shown for 1000 ticks until TickReport clears it; a later departure overwrites a report
        // still showing.
        vips.Report = new VipReport(
            vip.Name,
            vip.Score,
            grant,
            reputation,
            simulation.Tick + 1000);

        if (
            vips.State == VipState.Visiting)
        {

            vips.State = VipState.Over;
            vips.InvitedName = NoName;
        }
    }

    internal static void TickReport(
        Simulation simulation,
        Hospital hospital)
    {
        if (
            hospital.Vips.Report
                is VipReport report
            && simulation.Tick >= report.Expires)
        {

            hospital.Vips.Report = null;
        }
    }

    /// <summary>
    /// Lazy: the entity scan runs only as the caller enumerates.
    /// </summary>
    internal static IEnumerable<Room> RoomsOf(
        Simulation simulation,
        int player)
    {
        foreach (Entity entity
            in simulation.Entities)
        {
            if (
                entity is Room room
                && RoomVisits.Owner(
                    simulation,
                    room) == player)
            {

                yield return room;
            }
        }
    }

    /// <summary>
    /// Writes the current layout, in the order ReadCurrent takes it.
    /// </summary>
    internal void Write(
        SimWriter writer)
    {
        // This field order is the save format, and the report payload follows only when the flag
        // is true.
        writer.WriteByte((byte)State);
        writer.WriteInt32(DaysSinceLast);
        writer.WriteInt32(InvitedName);
        writer.WriteInt64(InvitationExpires);
        writer.WriteInt64(ArrivalTick);
        writer.WriteInt32(Count);
        writer.WriteInt32(ThisYear);
        writer.WriteInt32(PleasedThisYear);
        writer.WriteInt32(ScoreSumThisYear);
        writer.WriteBool(Report is not null);
        if (Report is { } report)
        {
            writer.WriteInt32(report.Name);
            writer.WriteInt32(report.Score);
            writer.WriteInt32(report.Grant);
            writer.WriteInt32(report.ReputationPercent);
            writer.WriteInt64(report.Expires);
        }
    }

    internal static VipVisits Read(
        SimReader reader)
    {
        // Version 0 and versions from SaveVersion (110) on use the current layout, and older saves
        // take the legacy path.
        VipVisits vips = reader.Version
            >= SaveVersion || reader.Version == 0
                ? ReadCurrent(reader)
                : ReadBeforeTimer(reader);

        // Checked after any legacy remapping: names must lie from NoName to NameCount - 1, the
        // state value must be at most 4, and report names must lie from 0 to NameCount - 1.
        if (
            vips.InvitedName < NoName
            || vips.InvitedName >= NameCount
            || (int)vips.State > 4
            || (
                    vips.Report is {} invalidReport
                    && (
                        invalidReport.Name < 0
                        || invalidReport.Name
                            >= NameCount)))
        {

            throw new InvalidDataException(
                $"Unknown VIP name "
                + $"{vips.InvitedName} or "
                + $"state {vips.State}.");
        }

        return vips;
    }

    internal static int NameFromSave(
        SimReader reader,
        int name)
    {
        // Saves older than NamesFromZeroVersion (116), other than version 0, shift names: a stored
        // 0 becomes NoName, a stored 11 becomes 0, and a stored 5 stays 5.
        return reader.Version
            >= NamesFromZeroVersion
                || reader.Version == 0
            ? name
            : name switch
            {
                0 => NoName,
                NameCount => 0,
                _ => name,
            };
    }

    static VipVisits ReadCurrent(
        SimReader reader)
    {
        VipVisits vips = new()
        {
            State = (VipState)reader.ReadByte(),
            DaysSinceLast = reader.ReadInt32(),
            InvitedName = NameFromSave(
                reader,
                reader.ReadInt32()),

            InvitationExpires =
                reader.ReadInt64(),

            ArrivalTick =
                reader.ReadInt64(),

            Count = reader.ReadInt32(),
            ThisYear = reader.ReadInt32(),
            PleasedThisYear = reader.ReadInt32(),
            ScoreSumThisYear = reader.ReadInt32(),
        };

        if (reader.ReadBool())
        {
            vips.Report = new VipReport(
                NameFromSave(
                    reader,
                    reader.ReadInt32()),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt64());
        }

        return vips;
    }

    static VipVisits ReadBeforeTimer(
        SimReader reader)
    {
        // In the legacy layout, a skipped long, a state that doubles as the name, the expiry and a
        // skipped int come before the counters.
        reader.ReadInt64();
        int state = reader.ReadInt32();
        long invitationExpires = reader.ReadInt64();
        reader.ReadInt32();

        // Any nonzero state becomes Invited with that value as its name. DaysSinceLast,
        // ArrivalTick and ScoreSumThisYear stay 0.
        VipVisits vips = new()
        {
            State = state == 0
                ? VipState.None
                : VipState.Invited,

            InvitedName = NameFromSave(
                reader,
                state),

            InvitationExpires =
                invitationExpires,

            Count = reader.ReadInt32(),
            ThisYear = reader.ReadInt32(),
            PleasedThisYear = reader.ReadInt32(),
        };

        // Saves before version 80 hold no report. Later ones store a remark, which is turned back
        // into a score, and reputation is recomputed from that score because it was not saved.
        if (
            reader.Version >= 80
            && reader.ReadBool())
        {

            int name = NameFromSave(
                reader,
                reader.ReadInt32());

            int remark = reader.ReadInt32();
            int grant = reader.ReadInt32();

            vips.Report = new VipReport(
                name,
                VipReport.ScoreOfRemark(remark),
                grant,
                ReputationPercent(
                    VipReport.ScoreOfRemark(
                        remark)),
                reader.ReadInt64());
        }

        return vips;
    }

    static bool HasDesk(
        Simulation simulation,
        int player)
    {
        return ReceptionDesks.OfHospital(
                simulation,
                player,
                false)
            .Any();
    }

    static bool IsVipOnMap(
        Simulation simulation,
        int player)
    {
        foreach (Entity entity
            in simulation.Entities)
        {
            // Despawning VIPs are skipped, so a VIP on its way out already lets OnEndDay end the
            // visit.
            if (
                entity is Humanoid humanoid
                && humanoid.Behaviour
                    is VipBehaviour
                && !humanoid.IsDespawning
                && humanoid.HospitalPlayer
                    == player)
            {

                return true;
            }
        }

        return false;
    }
}
