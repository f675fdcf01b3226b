/*
 * Player commands change one hospital's prices, heating, policies, research and staff, or answer a
 * VIP visit. Each record holds its arguments, reports a CommandKind, writes the arguments through
 * SimWriter in the order they are declared, and applies itself in Execute. The acting player is
 * passed to Execute and is never among the written arguments. Most commands drop invalid input
 * without error: a player index with no hospital, a disease id missing from the catalog, or staff
 * who are not that player's current workers. The rules for each change live in the Hospital,
 * research and StaffEmployment methods these commands call.
 */
namespace BrileRel.Sim.Commands;

using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Research;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

/// <summary>Treatment-fee change.</summary>
public sealed record SetTreatmentPriceCommand(string DiseaseId, int PricePercent) : Command
{
    public override CommandKind Kind => CommandKind.SetTreatmentPrice;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        // A player index with no matching hospital makes the command do nothing, so the Hospitals
        // indexer below is never reached with it.
        if (player >= simulation.Hospitals.Count)
        {
            return;
        }

        // An id the catalog does not know ends the command with no change; the percent itself is
        // passed on unchecked, so any limits on it are up to SetTreatmentPrice.
        DiseaseDefinition? disease = DiseaseCatalog.Find(this.DiseaseId);
        if (disease != null)
        {
            simulation.Hospitals[player].SetTreatmentPrice(disease, simulation.Rules.Diseases, this.PricePercent);
        }
    }

    /// <summary>
    /// The disease id is written before the percent, so anything reading this command's arguments
    /// must take them in that same order.
    /// </summary>
    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteString(this.DiseaseId);
        writer.WriteInt32(this.PricePercent);
    }
}

/// <summary>Heating level in tenths of a degree C.</summary>
public sealed record SetRadiatorHeatCommand(int Tenths) : Command
{
    public override CommandKind Kind => CommandKind.SetRadiatorHeat;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        if (player < simulation.Hospitals.Count)
        {
            // Tenths is passed as given; for example 215 stands for 21.5 degrees C.
            simulation.Hospitals[player].SetRadiatorHeat(this.Tenths);
        }
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(this.Tenths);
}

/// <summary>A policy level.</summary>
public sealed record SetPolicyCommand(PolicyKind Policy, int Value) : Command
{
    public override CommandKind Kind => CommandKind.SetPolicy;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        if (player < simulation.Hospitals.Count)
        {
            // The value is stored against the chosen policy without any range check here.
            simulation.Hospitals[player].Policies.Set(this.Policy, this.Value);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        // The policy goes out as a single byte, so the cast keeps only the low eight bits of the
        // enum value.
        writer.WriteByte((byte)this.Policy);
        writer.WriteInt32(this.Value);
    }
}

/// <summary>Shift one Research Director category allocation by one step.</summary>
public sealed record AdjustResearchCommand(ResearchCategory Category, int Change) : Command
{
    public override CommandKind Kind => CommandKind.AdjustResearch;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        if (player < simulation.Hospitals.Count)
        {
            // Change is forwarded as given; how far one call moves the share is decided by
            // AdjustShare.
            simulation.Hospitals[player].Research.AdjustShare(this.Category, this.Change);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteByte((byte)this.Category);
        writer.WriteInt32(this.Change);
    }
}

/// <summary>Concentrate the matching diagnosis work on one disease, or stop
/// concentrating when it is already the concentrated one.</summary>
public sealed record ConcentrateResearchCommand(string DiseaseId) : Command
{
    public override CommandKind Kind => CommandKind.ConcentrateResearch;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        if (player >= simulation.Hospitals.Count)
        {
            return;
        }

        // A stop request always goes through; a start re-validates the
        // stored disease and its gates (unknown ids, undiscovered cases and
        // missing pieces drop the order silently).
        DiseaseDefinition? disease = DiseaseCatalog.Find(this.DiseaseId);
        if (disease == null)
        {
            return;
        }

        Hospital hospital = simulation.Hospitals[player];
        // The match uses ordinal comparison, so ids that differ only in letter case count as
        // different diseases.
        bool stop = string.Equals(hospital.Research.Concentrated, this.DiseaseId, System.StringComparison.Ordinal);
        // Starting and stopping both go through Concentrate. When stop is true, the discovery
        // check and CanConcentrate are skipped by short-circuit evaluation.
        if (stop || (hospital.CaseOf(disease, simulation.Rules.Diseases).Discovered
            && hospital.Research.CanConcentrate(simulation, hospital, disease)))
        {
            hospital.Research.Concentrate(simulation, hospital, disease);
        }
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteString(this.DiseaseId);
}

/// <summary>Dismiss a worker.</summary>
public sealed record FireStaffCommand(int StaffId) : Command
{
    public override CommandKind Kind => CommandKind.FireStaff;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        // Only this player's own, working workers — never a rival's, never a
        // visitor or patient, and no one already dismissed.
        if (simulation.FindEntity(this.StaffId) is Humanoid staff
            && staff.Profile != null && !staff.IsFired && staff.Employer == player)
        {
            // The pattern match also rejects ids that resolve to no entity or to an entity that is
            // not a Humanoid.
            StaffEmployment.Fire(simulation, staff);
        }
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(this.StaffId);
}

/// <summary>Pay a worker's bonus.</summary>
public sealed record PayBonusCommand(int StaffId) : Command
{
    public override CommandKind Kind => CommandKind.PayBonus;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        // This is the same four-part eligibility test used for dismissal, so a bonus is never paid
        // to a dismissed worker or to another player's worker.
        if (simulation.FindEntity(this.StaffId) is Humanoid staff
            && staff.Profile != null && !staff.IsFired && staff.Employer == player)
        {
            StaffEmployment.PayBonus(simulation, staff);
        }
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(this.StaffId);
}

/// <summary>Raise a worker's pay.</summary>
public sealed record IncreaseSalaryCommand(int StaffId) : Command
{
    public override CommandKind Kind => CommandKind.IncreaseSalary;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        // This uses the same eligibility test, so a raise goes only to one of the acting player's
        // current workers.
        if (simulation.FindEntity(this.StaffId) is Humanoid staff
            && staff.Profile != null && !staff.IsFired && staff.Employer == player)
        {
            StaffEmployment.IncreaseSalary(simulation, staff);
        }
    }

    protected override void WriteArguments(SimWriter writer) => writer.WriteInt32(this.StaffId);
}

/// <summary>Answer a worker's request for more money.</summary>
public sealed record AnswerRaiseCommand(int StaffId, bool Grant) : Command
{
    public override CommandKind Kind => CommandKind.AnswerRaise;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        if (simulation.FindEntity(this.StaffId) is Humanoid staff
            && staff.Profile != null && !staff.IsFired && staff.Employer == player)
        {
            // Grant is forwarded unchanged; what granting or refusing does is left to AnswerRaise.
            StaffEmployment.AnswerRaise(simulation, staff, this.Grant);
        }
    }

    protected override void WriteArguments(SimWriter writer)
    {
        writer.WriteInt32(this.StaffId);
        // StaffId is written before Grant, which matches the order of the record's parameters.
        writer.WriteBool(this.Grant);
    }
}

/// <summary>Accept or decline the game's VIP arrival.</summary>
public sealed record AnswerVipCommand(bool Accept) : Command
{
    public override CommandKind Kind => CommandKind.AnswerVip;

    /// <inheritdoc />
    public override void Execute(Simulation simulation, int player)
    {
        // Any checks on the player index are left to VipVisits.Answer; this command makes none of
        // its own.
        VipVisits.Answer(simulation, player, this.Accept);
    }

    /// <summary>
    /// Only the accept flag is written; the answering player is supplied separately when the
    /// command is executed.
    /// </summary>
    protected override void WriteArguments(SimWriter writer) => writer.WriteBool(this.Accept);
}
