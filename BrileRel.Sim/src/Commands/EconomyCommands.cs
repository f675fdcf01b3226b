using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;
namespace BrileRel.Sim.Commands;
/// <summary>Requests a loan.</summary>
public sealed record BorrowCommand(bool AsMuchAsAllowed) : Command
{
	public override CommandKind Kind =>
		CommandKind.Borrow;
	public override void Execute(Simulation simulation, int player)
	{
		// A player outside 0..Hospitals.Count-1 is ignored instead of throwing on the index.
		if (player >= 0 && player < simulation.Hospitals.Count)
		{ simulation.Hospitals[player].Borrow(simulation.Hours, AsMuchAsAllowed); }
	}
	protected override void WriteArguments(SimWriter writer) =>
		writer.WriteBool(AsMuchAsAllowed);
}
/// <summary>Repays part of a loan.</summary>
public sealed record RepayCommand(bool AsMuchAsPossible) : Command
{
	public override CommandKind Kind =>
		CommandKind.Repay;
	public override void Execute(Simulation simulation, int player)
	{
		if (player >= 0 && player < simulation.Hospitals.Count)
		{
			simulation.Hospitals[player].Repay(simulation.Hours, AsMuchAsPossible);
		}
	}
	protected override void WriteArguments(SimWriter writer) =>
		writer.WriteBool(AsMuchAsPossible);
}
/// <summary>Buys land.</summary>
public sealed record PurchaseParcelCommand(int Parcel) : Command
{
	public override CommandKind Kind =>
		CommandKind.PurchaseParcel;
	public override void Execute(Simulation simulation, int player) =>
		simulation.PurchaseParcel(Parcel, player);
	protected override void WriteArguments(SimWriter writer) =>
		writer.WriteInt32(Parcel);
}
/// <summary>Tries to hire away a staff member who already has a job and later answers about
/// joining.</summary>
public sealed record PoachStaffCommand(int StaffId) : Command
{
	public override CommandKind Kind =>
		CommandKind.PoachStaff;
	public override void Execute(Simulation simulation, int player)
	{
		// The player must index a hospital, and the target must be a Humanoid with a non-null
		// Profile, before Poach is tried.
		if (player >= 0 && player < simulation.Hospitals.Count &&
			simulation.FindEntity(StaffId) is Humanoid entity &&
			entity.Profile is not null)
		{
			// Each poach overwrites LastPoach, so a hospital keeps only its most recent attempt:
			// the staff id, the Poach result and the tick.
			simulation.Hospitals[player].LastPoach = new(StaffId,
				StaffEmployment.Poach(simulation, entity, player),
				simulation.Tick);
		}
	}
	protected override void WriteArguments(SimWriter writer) =>
		writer.WriteInt32(StaffId);
}
/// <summary>Refers a patient of the issuing player to another hospital.</summary>
public sealed record ReferPatientCommand(int PatientId, int Hospital) : Command
{
	public override CommandKind Kind =>
		CommandKind.ReferPatient;
	public override void Execute(Simulation simulation, int player)
	{
		// Referral requires a patient who belongs to the issuing player's hospital and is not
		// despawning; anything else is ignored.
		if (simulation.FindEntity(PatientId) is Humanoid entity &&
			entity.Behaviour is People.PatientBehaviour patient &&
			!entity.IsDespawning &&
			entity.HospitalPlayer == player)
		{
			patient.Refer(simulation, entity, Hospital);
		}
	}
	protected override void WriteArguments(SimWriter writer)
	{
		writer.WriteInt32(PatientId);
		writer.WriteInt32(Hospital);
	}
}
/// <summary>Sets whether seat <paramref name="Seat" /> is held by a player and whether the computer runs it.</summary>
/// <remarks>Only executed when issued with a negative player.</remarks>
public sealed record SetSeatCommand(
	int Seat,
	bool Occupied,
	bool Computer) : Command
{
	public override CommandKind Kind =>
		CommandKind.SetSeat;
	public override void Execute(Simulation simulation, int player)
	{
		// Only a negative player may set seats; every non-negative player is ignored.
		if (player < 0)
		{ simulation.SetSeat(Seat, Occupied, Computer); }
	}
	protected override void WriteArguments(SimWriter writer)
	{
		writer.WriteInt32(Seat);
		writer.WriteBool(Occupied);
		writer.WriteBool(Computer);
	}
}
/// <summary>Places a bid on a parcel at the land auction.</summary>
public sealed record BidForParcelCommand(int Parcel) : Command
{
	public override CommandKind Kind =>
		CommandKind.BidForParcel;
	public override void Execute(Simulation simulation, int player) =>
		LandAuction.PlaceBid(simulation, Parcel, player);
	protected override void WriteArguments(SimWriter writer) =>
		writer.WriteInt32(Parcel);
}
