/*
 * Defines the base record for player commands and their binary encoding. Write emits the command's
 * kind as a 16-bit tag, then lets the subclass write its own arguments. Read reads that tag and
 * uses a switch to build the matching subclass, reading the arguments in the same order that
 * subclass writes them. The player is not part of the encoding, so whoever replays a command must
 * keep the player alongside it and pass it to Execute. Adding a command kind needs three matching
 * pieces: a CommandKind value, a switch arm here, and a WriteArguments override.
 */
using BrileRel.Sim.People;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Research;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Commands;

/// <summary>
/// A player intention, validated and executed by the simulation itself.
/// </summary>
public abstract record Command
{
    /// <summary>
    /// Each subclass returns one fixed CommandKind. Write sends it first, and Read switches on it
    /// to choose which record to build.
    /// </summary>
    public abstract CommandKind Kind { get; }

    /// <summary>
    /// The player argument comes from the caller, since neither Write nor Read carries it.
    /// </summary>
    public abstract void Execute(Simulation simulation, int player);

    /// <summary>Writes this command's arguments, not its kind or player.</summary>
    protected abstract void WriteArguments(SimWriter writer);

    /// <summary>
    /// The tag has to come before the arguments, because Read must decode the kind before it knows
    /// which arguments follow. If a subclass wrote its fields in a different order from its Read
    /// arm, that command would decode wrongly, and so would every later command in the same stream.
    /// </summary>
    public void Write(SimWriter writer)
    {
        writer.WriteUInt16((ushort)this.Kind);
        this.WriteArguments(writer);
    }

    /// <summary>
    /// C# evaluates constructor arguments from left to right, so each arm reads its fields in
    /// parameter order. For example, WalkTo reads an Int32 humanoid id first and then a tile, which
    /// is the same order WalkToCommand.WriteArguments writes them.
    /// </summary>
    public static Command Read(SimReader reader)
    {
        // The ushort is cast to CommandKind without any check. Unknown values are still caught,
        // because they reach the default arm and throw InvalidDataException.
        var kind = (CommandKind)reader.ReadUInt16();
        // Some enum arguments are cast straight from a byte without range checks, for example
        // Direction, HandymanTaskType and FaxReport. Cheat, policy, patient answer, research
        // category and staff class values go through the checking helpers below.
        return kind switch
        {
            CommandKind.SpawnHumanoid => new SpawnHumanoidCommand(reader.ReadTile()),
            CommandKind.WalkTo => new WalkToCommand(reader.ReadInt32(), reader.ReadTile()),
            CommandKind.BuildRoom => BuildRoomCommand.ReadArguments(reader),
            CommandKind.PlaceObject => new PlaceObjectCommand(reader.ReadString(256), reader.ReadTile(), (Direction)reader.ReadByte()),
            CommandKind.PickUpObject => new PickUpObjectCommand(reader.ReadInt32()),
            CommandKind.ConfirmRoom => new ConfirmRoomCommand(reader.ReadInt32()),
            CommandKind.CancelRoom => new CancelRoomCommand(reader.ReadInt32()),
            CommandKind.EditRoom => new EditRoomCommand(reader.ReadInt32()),
            CommandKind.HireStaff => new HireStaffCommand(ReadStaffClass(reader), reader.ReadInt32(), reader.ReadTile()),
            CommandKind.Meander => new MeanderCommand(reader.ReadInt32()),
            CommandKind.MarkBlueprint => new MarkBlueprintCommand(reader.ReadString(256), new TileRect(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32())),
            CommandKind.UnmarkBlueprint => new UnmarkBlueprintCommand(),
            CommandKind.OpenHospital => new OpenHospitalCommand(),
            CommandKind.Borrow => new BorrowCommand(reader.ReadBool()),
            CommandKind.Repay => new RepayCommand(reader.ReadBool()),
            CommandKind.PurchaseParcel => new PurchaseParcelCommand(reader.ReadInt32()),
            CommandKind.Cheat => new CheatCommand(ReadCheat(reader)),
            CommandKind.SetRadiatorHeat => new SetRadiatorHeatCommand(reader.ReadInt32()),
            CommandKind.SetPolicy => new SetPolicyCommand(ReadPolicy(reader), reader.ReadInt32()),
            CommandKind.FireStaff => new FireStaffCommand(reader.ReadInt32()),
            CommandKind.AnswerRaise => new AnswerRaiseCommand(reader.ReadInt32(), reader.ReadBool()),
            CommandKind.AnswerVip => new AnswerVipCommand(reader.ReadBool()),
            CommandKind.AnswerEmergency => new AnswerEmergencyCommand(reader.ReadBool()),
            CommandKind.AnswerEpidemic => new AnswerEpidemicCommand(reader.ReadBool()),
            CommandKind.Vaccinate => new VaccinateCommand(reader.ReadInt32()),
            CommandKind.AnswerPatient => new AnswerPatientCommand(reader.ReadInt32(), ReadPatientAnswer(reader)),
            CommandKind.ShootRat => new ShootRatCommand(reader.ReadInt32()),
            CommandKind.SendPatientHome => new SendPatientHomeCommand(reader.ReadInt32()),
            CommandKind.GuessPatientCure => new GuessPatientCureCommand(reader.ReadInt32()),
            CommandKind.ChangeQueueSize => new ChangeQueueSizeCommand(reader.ReadInt32(), reader.ReadInt32()),
            CommandKind.MoveInQueue => new MoveInQueueCommand(reader.ReadInt32(), reader.ReadInt32()),
            CommandKind.SendPatientToRoom => new SendPatientToRoomCommand(reader.ReadInt32(), reader.ReadInt32()),
            CommandKind.SetHandymanParcel => new SetHandymanParcelCommand(reader.ReadInt32(), reader.ReadInt32()),
            CommandKind.MoveStaff => new MoveStaffCommand(reader.ReadInt32(), reader.ReadTile()),
            CommandKind.SetTreatmentPrice => new SetTreatmentPriceCommand(reader.ReadString(256), reader.ReadInt32()),
            CommandKind.AdjustResearch => new AdjustResearchCommand(ReadResearchCategory(reader), reader.ReadInt32()),
            CommandKind.ConcentrateResearch => new ConcentrateResearchCommand(reader.ReadString(256)),
            CommandKind.PayBonus => new PayBonusCommand(reader.ReadInt32()),
            CommandKind.IncreaseSalary => new IncreaseSalaryCommand(reader.ReadInt32()),
            CommandKind.CallHandyman => new CallHandymanCommand(reader.ReadInt32()),
            CommandKind.ReplaceMachine => new ReplaceMachineCommand(reader.ReadInt32()),
            CommandKind.RemoveDestroyedRoom => new RemoveDestroyedRoomCommand(reader.ReadInt32()),
            CommandKind.ReturnToBlueprint => new ReturnToBlueprintCommand(reader.ReadInt32()),
            CommandKind.AbandonRebuild => new AbandonRebuildCommand(),
            CommandKind.IncreaseHandymanPriority => new IncreaseHandymanPriorityCommand(reader.ReadInt32(), (HandymanTaskType)reader.ReadByte()),
            CommandKind.HoldOpeningWatch => new HoldOpeningWatchCommand(reader.ReadBool()),
            CommandKind.CloseReport => new CloseReportCommand((FaxReport)reader.ReadByte()),
            CommandKind.SendPatientToReception => new SendPatientToReceptionCommand(reader.ReadInt32()),
            CommandKind.MakeDebugRat => new MakeDebugRatCommand(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()),
            CommandKind.BidForParcel => new BidForParcelCommand(reader.ReadInt32()),
            CommandKind.PoachStaff => new PoachStaffCommand(reader.ReadInt32()),
            CommandKind.ReferPatient => new ReferPatientCommand(reader.ReadInt32(), reader.ReadInt32()),
            CommandKind.MoveCorridorObject => new MoveCorridorObjectCommand(reader.ReadInt32(), reader.ReadTile(), (Direction)reader.ReadByte()),
            CommandKind.SellCorridorObject => new SellCorridorObjectCommand(reader.ReadInt32()),
            CommandKind.PickUpCorridorObject => new PickUpCorridorObjectCommand(reader.ReadInt32()),
            CommandKind.PutDownCarriedObject => new PutDownCarriedObjectCommand(reader.ReadTile(), (Direction)reader.ReadByte()),
            CommandKind.PutBackCarriedObject => new PutBackCarriedObjectCommand(),
            CommandKind.SellCarriedObject => new SellCarriedObjectCommand(),
            CommandKind.MakeDebugPatient => new MakeDebugPatientCommand(reader.ReadString(256), reader.ReadTile()),
            CommandKind.DeclineSalaryOffer => new DeclineSalaryOfferCommand(),
            CommandKind.SetSeat => new SetSeatCommand(reader.ReadInt32(), reader.ReadBool(), reader.ReadBool()),
            _ => throw new System.IO.InvalidDataException($"Unknown command kind {(ushort)kind}."),
        };
    }

    /// <summary>
    /// C# does not check an integer cast to an enum, so this helper checks the range first. It
    /// accepts bytes 1 through 25 inclusive. A byte of 0 or 26 throws InvalidDataException.
    /// </summary>
    private static CheatKind ReadCheat(SimReader reader)
    {
        byte value = reader.ReadByte();
        if (value < 1 || value > 25)
            throw new System.IO.InvalidDataException($"Unknown cheat {value}.");
        return (CheatKind)value;
    }

    /// <summary>
    /// A byte cannot be negative, so only the upper bound is checked. Values 0 through 4 pass, and
    /// 5 throws.
    /// </summary>
    private static ResearchCategory ReadResearchCategory(SimReader reader)
    {
        byte value = reader.ReadByte();
        if (value > 4)
            throw new System.IO.InvalidDataException($"Unknown research category {value}.");
        return (ResearchCategory)value;
    }

    /// <summary>
    /// This accepts 1 through 4 inclusive, so 0 throws, as does 5.
    /// </summary>
    private static PatientAnswer ReadPatientAnswer(SimReader reader)
    {
        byte value = reader.ReadByte();
        if (value < 1 || value > 4)
            throw new System.IO.InvalidDataException($"Unknown patient answer {value}.");
        return (PatientAnswer)value;
    }

    /// <summary>
    /// This accepts 1 through 6 inclusive, so 0 throws, as does 7.
    /// </summary>
    private static PolicyKind ReadPolicy(SimReader reader)
    {
        byte value = reader.ReadByte();
        if (value < 1 || value > 6)
            throw new System.IO.InvalidDataException($"Unknown policy {value}.");
        return (PolicyKind)value;
    }

    /// <summary>
    /// The bound comes from StaffClasses.Count, so valid values run from 0 to Count minus 1. If
    /// Count were 4, a byte of 4 would throw.
    /// </summary>
    private static StaffClass ReadStaffClass(SimReader reader)
    {
        byte value = reader.ReadByte();
        if (value >= StaffClasses.Count)
            throw new System.IO.InvalidDataException($"Unknown staff class {value}.");
        return (StaffClass)value;
    }
}
