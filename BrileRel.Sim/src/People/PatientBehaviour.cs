/*
 * Runs one patient as a state machine that advances once per update, dispatching on Phase. It
 * takes the patient from finding a reception desk and queueing there, through seeking, queueing at
 * and using diagnosis and treatment rooms, to going home, being autopsied or dying. Three
 * sidetracks take over Update until they end: an on-the-spot action such as vomiting or knocking,
 * a drink, or a bench. CarryOn then resumes the interrupted phase. Other code changes the state
 * through the internal methods, which usually leave any queue, reset Waiting and TargetId and set
 * a new Phase for the next Update to act on. What follows a room visit is held in Next and Seeking
 * and applied when LeavingRoom is handled. WriteState and ReadState save every field in one fixed
 * order, and ReadState gates newer fields on the save version.
 */
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>What a patient does, from arriving at reception to going home or dying.</summary>
public sealed class PatientBehaviour : HumanoidBehaviour, IQueueMember
{
    /// <summary>
    /// Room type of the GP's office. SeekRoom's default branch heads for it, and EnterRoom sets the
    /// room's MaxTimes when a patient enters one.
    /// </summary>
    public const string FirstRoom = "gp";
    private const int WaitingDays = 5;
    /// <summary>The save holds only what is written down, so the list has a cap.</summary>
    private const int MaxDiagnosisRooms = 64;
    /// <summary>
    /// Number of readings RecordHealth keeps, dropping the oldest first; ReadState also caps a
    /// saved history at this count.
    /// </summary>
    public const int HealthHistorySize = 20;
    /// <summary>
    /// Cap passed to ReadCount when loading the treatment history from a save.
    /// </summary>
    private const int MaxTreatmentHistory = 1024;
    /// <summary>
    /// Percentage passed to ChangeReputationPercent when an autopsy is found out in Autopsied.
    /// </summary>
    public const int AutopsyReputationPercent = -20;
    public const int MinWallet = 5000;
    public const int WalletRange = 95000;
    /// <summary>
    /// A patient given this disease by SetDisease starts with half the needs rules' full bowel
    /// value instead of zero.
    /// </summary>
    private const string SquitsDisease = "the_squits";
    /// <summary>
    /// Amount subtracted from layer 0 after a slack tongue cure, and when a slack female patient
    /// starts rising in death. The subtraction only happens when the layer is at least this value,
    /// so the byte cannot wrap below zero.
    /// </summary>
    private const int SlackTongueLayerShift = 8;
    /// <summary>
    /// Amount subtracted from layer 0 after the inflation room, under the same check that the layer
    /// is high enough.
    /// </summary>
    private const int InflatedHeadLayerShift = 10;

    public override BehaviourKind Kind => BehaviourKind.Patient;
    /// <summary>
    /// Drives the switch in Update. The in-room phases must stay contiguous in the enum, from
    /// EnteringRoom to LeavingRoom, because IsInRoom tests them as a range.
    /// </summary>
    public PatientPhase Phase { get; private set; } = PatientPhase.SeekReception;
    /// <summary>Their room, or the desk they are queueing at.</summary>
    public int TargetId { get; private set; }
    /// <summary>Where they are standing in line: reception desk, then room door.</summary>
    public TilePosition QueueTile { get; private set; }
    /// <summary>
    /// Tile the patient turns to face once standing on QueueTile. TakeQueuePlace updates it even
    /// when the place itself is unchanged.
    /// </summary>
    public TilePosition QueueFace { get; private set; }
    /// <summary>
    /// The single-object use in progress: a loo, sink, screen, bed, machine or room object. In
    /// Update's UsingObject case a null use counts as finished and the patient leaves.
    /// </summary>
    public ObjectUse? Use { get; private set; }
    /// <summary>
    /// A shared use of a trolley, table or machine with a member of staff. AbortTrolleyUse cancels
    /// it, and both step methods clear it once it reports Done.
    /// </summary>
    public MultiObjectUse? TrolleyUse { get; private set; }

    /// <summary>The disease's id, or empty when none is set.</summary>
    public string DiseaseId { get; private set; } = string.Empty;
    /// <summary>The patient's disease, or null if the id is unknown.</summary>
    public DiseaseDefinition? Disease => DiseaseId.Length == 0 ? null : DiseaseCatalog.Find(DiseaseId);
    /// <summary>0 to 1000.</summary>
    public int DiagnosisProgress { get; internal set; }
    /// <summary>
    /// GoHome passes a patient not yet counted to CountForReputation with zero, so every patient
    /// sent home goes through that call.
    /// </summary>
    public bool IsCountedInReputation { get; internal set; }
    /// <summary>
    /// Cleared by SetDisease. ResumeImportedRoute sets it directly for a diagnosed import, and
    /// GuessCure and StartKingChange test it.
    /// </summary>
    public bool IsDiagnosed { get; internal set; }
    /// <summary>How hard the disease is to guess, or -1 before it is known.</summary>
    public int DiagnosisDifficulty { get; internal set; } = -1;
    /// <summary>Whether the last guess was wrong.</summary>
    public bool IsWrongGuess { get; internal set; }
    /// <summary>Health change applied when the patient leaves a room.</summary>
    public int PendingHealthChange { get; internal set; }
    /// <summary>Money the patient has.</summary>
    public int Wallet { get; internal set; } = 52500;
    /// <summary>
    /// Backing list for AvailableDiagnosisRooms. SeekDiagnosisRoom removes a type when it is
    /// chosen. A diagnosis visit that ends unexamined, or a closed room with no alternative, adds
    /// the type back so it is tried again.
    /// </summary>
    private readonly List<string> _availableDiagnosisRooms = [];
    /// <summary>Diagnosis rooms still to visit – a room is removed once chosen.</summary>
    public IReadOnlyList<string> AvailableDiagnosisRooms => _availableDiagnosisRooms;
    public int PayAmount { get; internal set; }
    /// <summary>
    /// Set only by SetDisease and by loading a save.
    /// </summary>
    public int InsuranceCompany { get; private set; }
    /// <summary>Which room they are making for now.</summary>
    public RoomSeek Seeking { get; private set; }
    /// <summary>
    /// Countdown used by WaitOrGoHome; -1 means none is running. Each method that gives the patient
    /// a new target or route resets it to -1, so the next failure starts a fresh count.
    /// </summary>
    private int Waiting { get; set; } = -1;
    /// <summary>
    /// Position in the available diagnosis list of the room to try next, or -1 for a random pick.
    /// SetNextDiagnosis sets it, and so does an unexamined diagnosis visit, which re-adds its room
    /// and points here at the last entry.
    /// </summary>
    private int DiagnosisRoomIndex { get; set; } = -1;
    /// <summary>Out of a thousand.</summary>
    public int Health { get; internal set; } = 1000;
    /// <summary>
    /// Spawn point chosen by GoHome. If no walk there can start, it is set to the patient's own
    /// tile, so the GoingHome case despawns them where they stand.
    /// </summary>
    private TilePosition HomeTile { get; set; }
    /// <summary>What to do once the current treatment or machine is finished.</summary>
    private AfterRoom Next { get; set; }
    /// <summary>True when the patient will look for another room after leaving this one.</summary>
    public bool WillSeekRoom => Next == AfterRoom.SeekRoom;
    /// <summary>
    /// Set by DealtWith so treatment happens once per visit, and cleared by LetIn. While the
    /// patient is StandingAtObject, they leave as soon as it becomes true.
    /// </summary>
    private bool IsDealtWith { get; set; }
    /// <summary>
    /// Whether the trolley examination finished during this visit. When Dressing ends, true counts
    /// the room as dealt with; false sends the patient on without the visit counting.
    /// </summary>
    private bool IsExamined { get; set; }
    /// <summary>True when the patient is to die once out of a room.</summary>
    public bool IsSetToDie { get; private set; }
    /// <summary>
    /// Greater than zero for an emergency patient. Such patients cannot be referred and are not
    /// asked a question when a treatment room is missing. When they die, they are reported to
    /// Emergencies.
    /// </summary>
    public int EmergencyIndex { get; private set; }
    /// <summary>
    /// Set only by Cure; SetToDieUnlessCuredOrLeaving spares a cured patient.
    /// </summary>
    public bool IsCured { get; private set; }
    /// <summary>
    /// True only during the using part of an object use, not while walking to the object or
    /// finishing.
    /// </summary>
    public bool IsBeingSeen => Phase == PatientPhase.UsingObject && Use is { IsUsing: true };
    /// <summary>
    /// True while the patient waits at an object, such as at the pharmacy, for staff to deal with
    /// them; DealtWith ends it.
    /// </summary>
    public bool IsReadyForStaff => Phase == PatientPhase.StandingAtObject && !IsDealtWith;
    public int Nausea { get; internal set; }
    /// <summary>
    /// Fall mark: 2 after a fall today, 3 after one the day before, 1 otherwise. Fall sets 2 and
    /// OnEndDayFall ages it; ReadState rejects any value outside 1 to 3.
    /// </summary>
    public byte HasFallen { get; private set; } = 1;
    public int LitterCount { get; internal set; }
    /// <summary>Index of the next treatment room of the disease.</summary>
    public int CureRoomsVisited { get; internal set; }
    /// <summary>
    /// Counter reset to zero by Relieved, by leaving a room and by a Wait answer. ShowImpatience
    /// compares it with thresholds to time the impatient gestures.
    /// </summary>
    public int LeaveCount { get; internal set; }
    /// <summary>
    /// Drink left, from 0 to 100; 100 is full and gives a Thirst of 0. AfterDrink refills it to
    /// 100.
    /// </summary>
    public int DrinkStock { get; internal set; } = 100;
    /// <summary>
    /// Raised by 10 with each drink and zeroed by Relieved.
    /// </summary>
    public int Bowel { get; internal set; }
    /// <summary>
    /// Room type the patient was walking to or queueing at when sent to the toilets, or empty.
    /// AfterToilets sends them back to the best room of that type.
    /// </summary>
    private string _afterToiletsRoom = string.Empty;
    /// <summary>
    /// The drinks machine the patient is walking to or using, or 0. Non-zero makes the patient
    /// sidetracked and routes Update to GetDrink.
    /// </summary>
    public int DrinksMachineId { get; private set; }
    /// <summary>
    /// Use of the drinks machine, started only once the patient stands on its use tile; null while
    /// they walk there.
    /// </summary>
    private ObjectUse? _drinkUse;
    /// <summary>
    /// A short on-the-spot action. Anything but None takes over Update until DoSpotAction or Knock
    /// ends it.
    /// </summary>
    public PatientSpotAction SpotAction { get; private set; }
    /// <summary>
    /// Direction flag for the death animations, picked at random once the patient has stepped
    /// aside.
    /// </summary>
    private bool _dieSouth;
    public DyingStage DyingStage { get; private set; }
    /// <summary>
    /// Ticks spent in the current dying stage, compared with that stage's length in UpdateDying and
    /// UpdateHell.
    /// </summary>
    public int DyingTicks { get; private set; }
    /// <summary>
    /// Entity id of the grim reaper spawned for this patient. UpdateHell despawns the patient if
    /// that entity no longer has reaper behaviour.
    /// </summary>
    public int ReaperId { get; private set; }
    /// <summary>
    /// Chosen at the first fall of death: male patients other than those with bloaty head, 65 times
    /// in 100. Cleared again if no reaper can be spawned.
    /// </summary>
    private bool _toHell;
    /// <summary>
    /// Set by Fall when the mark shows a fall today or yesterday. It appends a ShakingFist stage
    /// after GettingUp.
    /// </summary>
    private bool _shakeFist;
    /// <summary>
    /// Ticks left in the current spot animation. -1 means the animation has not been started yet;
    /// StartSpotAction and each stage change set it.
    /// </summary>
    private int _spotTimer;
    /// <summary>
    /// Direction flag for the spot animation. It is kept between the stages of a fall, so the
    /// patient gets up facing the way they fell.
    /// </summary>
    private bool _spotSouth;
    public bool HasVomited { get; internal set; }
    public bool IsNeedingToilet { get; internal set; }
    /// <summary>
    /// Yes while on a trip to the toilets; Relieved and AfterToilets set it back to No. The loo's
    /// Done step only relieves the patient while it is still Yes, so relief is applied once per
    /// trip.
    /// </summary>
    public ToiletVisit GoingToToilet { get; internal set; }
    /// <summary>
    /// Rounds left on a machine, held as a decimal because some rooms scale them by the doctor's
    /// skill. See MachineStep for how each room counts them down.
    /// </summary>
    private decimal _machineRounds;
    /// <summary>
    /// The loo or sink being walked to or used in the toilets, or 0.
    /// </summary>
    public int ToiletObjectId { get; private set; }
    /// <summary>
    /// Loops of the loo animation before the patient is relieved, drawn from 0 to 2.
    /// </summary>
    private int _looRounds;
    /// <summary>
    /// Updates left in WaitingForSink before the patient tries for a sink again.
    /// </summary>
    private int _sinkWait;
    /// <summary>
    /// Whether the patient was still heading for or queueing at reception when sent to the toilets.
    /// If so, AfterToilets returns them to SeekReception rather than to a room.
    /// </summary>
    private bool _afterToiletsReception;

    /// <summary>A drink, a spot action or a bench, which must be finished before carrying on.</summary>
    public bool IsSidetracked => DrinksMachineId != 0 || SpotAction != PatientSpotAction.None
        || BenchId != 0;
    /// <summary>
    /// The ward bed chosen by EnterWard. ArriveAtObject only starts using it once the patient
    /// stands on its use tile.
    /// </summary>
    public int WardBedId { get; private set; }
    /// <summary>
    /// Healing still needed in the ward. It is drawn from 150 to 600 on reaching the bed and
    /// reduced by the ward's healing amount on each loop of the bed use.
    /// </summary>
    private decimal _wardWork;
    /// <summary>
    /// The doctor's fatigue, copied when electrolysis starts. It sets the chance of stopping each
    /// loop once the rounds run out.
    /// </summary>
    private decimal _electrolysisFatigue;
    /// <summary>An empty seat they have been sent to, or 0.</summary>
    public int BenchId { get; private set; }
    /// <summary>The bench they are sitting on, or null.</summary>
    internal RoomObject? SeatedBench(Simulation simulation) =>
        (_benchUse is { Phase: ObjectUsePhase.InUse })
            ? simulation.FindEntity(BenchId) as RoomObject : null;
    /// <summary>The nearest distance so far, or -1 before one has been measured.</summary>
    internal int BenchDistance { get; private set; } = -1;
    /// <summary>
    /// Use of the bench once the patient is on its use tile; null while they walk to it.
    /// </summary>
    private ObjectUse? _benchUse;
    /// <summary>
    /// Tells SitOnBench to interrupt the sitting use or, before sitting, to give up the bench.
    /// </summary>
    private bool _leaveBench;
    /// <summary>
    /// A nearer bench to move to once off the current one. It is only taken if the patient is still
    /// queueing by then.
    /// </summary>
    private int _nextBench;
    /// <summary>
    /// A drinks machine to walk to once off the bench, set by GoForDrink for a seated queuer.
    /// </summary>
    private int _benchDrink;
    public bool IsThirsty { get; internal set; }
    public bool IsSad { get; internal set; }
    /// <summary>
    /// True while a king complex patient goes back to the screen to change. It reroutes Update to
    /// KingChangeStep and stops LeaveFedUp from interrupting.
    /// </summary>
    private bool _kingChange;
    /// <summary>
    /// Set by GoHome from the reputation reason: SadMoney when over-priced, Exit otherwise.
    /// Evacuate sets Exit itself.
    /// </summary>
    public PatientHomeMood HomeMood { get; private set; }
    /// <summary>
    /// While true, and the patient is not due to die, Update calls LeaveFedUp every tick. The
    /// LeavingRoom step then sends them home unhappy instead of to their next room, and clears it.
    /// </summary>
    public bool IsFedUp { get; private set; }
    /// <summary>Thirst, 0 to 1.</summary>
    public decimal Thirst => (DrinkStock == 100 ? 0 : 100 - DrinkStock) / 100m;
    /// <summary>
    /// The last HealthHistorySize readings from RecordHealth, oldest first.
    /// </summary>
    private readonly List<int> _healthHistory = [];
    public IReadOnlyList<int> HealthHistory => _healthHistory;
    private readonly List<TreatmentHistoryEntry> _treatmentHistory = [];
    /// <summary>Rooms visited and diagnoses made, oldest first.</summary>
    public IReadOnlyList<TreatmentHistoryEntry> TreatmentHistory => _treatmentHistory;
    public bool IsInfected { get; internal set; }
    public bool IsVaccinated { get; internal set; }
    public bool IsUnderInfectionAttempt { get; internal set; }
    public bool HasPassedReception { get; internal set; }
    /// <summary>
    /// The question set when the patient started waiting. Question exposes it only in the Waiting
    /// phase, so a patient who moves on stops asking without this field being cleared.
    /// </summary>
    private PatientQuestion _question;
    public PatientQuestion Question =>
        Phase == PatientPhase.Waiting ? _question : PatientQuestion.None;
    public bool IsMarkedForVaccination { get; internal set; }
    public int ContagiousStrength { get; internal set; }
    public bool IsCoverUpMarked { get; internal set; }
    /// <summary>The nurse marked to vaccinate this patient.</summary>
    public int VaccinatingNurseId { get; internal set; }
    /// <summary>
    /// Animation shown while lying on the ground waiting for the reaper, once the patient's type
    /// has been changed to the standard male.
    /// </summary>
    private static readonly AnimationRef OnGroundMale = new AnimationRef(1258, 1);
    public PatientBehaviour()
    {
    }
    /// <summary>
    /// Whether the patient is holding still. A patient with a bench is still only while seated on
    /// it with no drink or spot action, and any other sidetrack means moving. Otherwise queuers
    /// must be standing on their place, and seekers or waiters must not be walking.
    /// </summary>
    internal bool IsStatic(Humanoid humanoid) =>
        BenchId != 0 ? _benchUse is { Phase: ObjectUsePhase.InUse } && DrinksMachineId == 0
            && SpotAction == PatientSpotAction.None
        : IsSidetracked ? false
        : Phase switch
        {
            PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue => IsStandingInQueue(humanoid),
            PatientPhase.SeekRoom or PatientPhase.Waiting => !humanoid.IsMoving,
            _ => false
        };

    /// <summary>
    /// One tick of the patient. Dying comes first, then a pending death once the patient is outside
    /// any room. Next come the sidetracks, in the order spot action, drink and bench, each ending
    /// the tick. The fed-up check does not end the tick, so the phase switch still runs on whatever
    /// state it left.
    /// </summary>
    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        if (Phase == PatientPhase.Dying)
        {
            UpdateDying(simulation, humanoid);
            return;
        }

        // A patient set to die only dies once out of the room phases and on a tile that belongs to
        // no room; until then they carry on with their phase.
        if (IsSetToDie && !IsInRoom
            && simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId == 0)
        {
            Die(simulation, humanoid);
            return;
        }

        // A spot action or a drink is carried out to the end, whatever else has happened.
        if (SpotAction != PatientSpotAction.None)
        {
            DoSpotAction(simulation, humanoid);
            return;
        }
        if (DrinksMachineId != 0)
        {
            GetDrink(simulation, humanoid);
            return;
        }
        if (BenchId != 0)
        {
            SitOnBench(simulation, humanoid);
            return;
        }
        if (IsFedUp && Next != AfterRoom.Die)
        {
            LeaveFedUp(simulation, humanoid);
        }

        switch (Phase)
        {
            case PatientPhase.SeekReception or PatientPhase.WalkingToReception:
                SeekReception(simulation, humanoid);
                break;
            case PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue:
                // Queuers only turn to face the desk or door while standing on their place.
                // Getting there is handled by TakeQueuePlace and CarryOn.
                if (humanoid.Tile == QueueTile)
                {
                    humanoid.FaceTowards(QueueFace);
                }
                break;
            case PatientPhase.SeekRoom:
                SeekRoom(simulation, humanoid);
                break;
            case PatientPhase.WalkingToRoom:
                ArriveAtRoom(simulation, humanoid);
                break;
            case PatientPhase.EnteringRoom:
                EnterRoom(simulation, humanoid);
                break;
            case PatientPhase.WalkingToObject:
                ArriveAtObject(simulation, humanoid);
                break;
            case PatientPhase.WalkingToLoo:
            case PatientPhase.UsingLoo:
            case PatientPhase.WalkingToSink:
            case PatientPhase.UsingSink:
            case PatientPhase.WaitingForSink:
                ToiletsStep(simulation, humanoid);
                break;
            case PatientPhase.UsingObject:
                // A ward stay runs its own loop in WardStep, which also decides when the patient
                // has healed.
                if ((simulation.FindEntity(TargetId) as Room)?.RoomType == "ward")
                {
                    WardStep(simulation, humanoid, (Room)simulation.FindEntity(TargetId)!);
                    break;
                }
                // A missing use counts as finished. StartKingChange interrupts the use, so its
                // Done goes to KingChangeStep instead of leaving.
                if (Use?.Update(simulation, humanoid) is ObjectUseEvent.Done or null)
                {
                    if (_kingChange)
                    {
                        Use = null;
                        KingChangeStep(simulation, humanoid);
                    }
                    else
                    {
                        LeaveRoom(simulation, humanoid);
                    }
                }
                break;
            case PatientPhase.StandingAtObject:
                if (IsDealtWith)
                {
                    LeaveRoom(simulation, humanoid);
                }
                break;
            case PatientPhase.AtTrolley or PatientPhase.OnTrolley:
                {
                    Room? room = simulation.FindEntity(TargetId) as Room;
                    // Rooms where the patient undresses first go through the screen routine, and
                    // so does a room that has gone. Other rooms go through the machine routine.
                    if (room is null || RoomVisits.UndressesFirst(room.RoomType))
                    {
                        GeneralDiagnosisStep(simulation, humanoid);
                    }
                    else
                    {
                        MachineStep(simulation, humanoid, room);
                    }
                    break;
                }
            // While a king change is under way, these two phases belong to KingChangeStep. This
            // case must stay above the next one, which matches the same phases.
            case PatientPhase.WalkingBackToScreen or PatientPhase.Dressing when _kingChange:
                KingChangeStep(simulation, humanoid);
                break;
            case PatientPhase.Undressing or PatientPhase.WalkingToTrolley
                or PatientPhase.WalkingBackToScreen or PatientPhase.Dressing:
                GeneralDiagnosisStep(simulation, humanoid);
                break;
            case PatientPhase.LeavingRoom:
                {
                    // Leaving the door is what opens the next patient's path, so it counts as arriving.
                    if (simulation.FindEntity(TargetId) is Room left && left.PatientId == humanoid.Id)
                    {
                        // Cleared only while the room still names this patient, so a patient
                        // already let in after them is not dropped.
                        left.PatientId = 0;
                        LeaveCount = 0;
                        // With nobody queueing and the room open and staffed, the room looks for
                        // nearby patients to call in.
                        if (left.DoorQueue is { Count: 0 } && left.IsActive && left.StaffPresent)
                        {
                            RoomVisits.TryToFindNearbyPatients(simulation, left);
                        }
                    }
                    // Health changes held back during the visit are applied before the next
                    // destination is chosen, with the result clamped to 0 to 1000.
                    ApplyPendingHealthChange();
                    // Being fed up overrides Next, except for a patient due to die, who still
                    // dies.
                    if (IsFedUp && Next != AfterRoom.Die)
                    {
                        IsFedUp = false;
                        GoHome(simulation, humanoid, ReputationChange.DidNotLike);
                    }
                    else switch (Next)
                    {
                        case AfterRoom.SeekRoom:
                            Phase = PatientPhase.SeekRoom;
                            TargetId = 0;
                            break;
                        case AfterRoom.AfterToilets:
                            AfterToilets(simulation, humanoid);
                            break;
                        case AfterRoom.ToiletsAgain:
                            if (!GoToToilets(simulation, humanoid))
                            {
                                AfterToilets(simulation, humanoid);
                            }
                            break;
                        case AfterRoom.Die:
                            StartDying(simulation, humanoid);
                            break;
                        // Covers GoHome, which LetIn sets as the default at the start of every
                        // visit.
                        default:
                            GoHome(simulation, humanoid);
                            break;
                    }
                    break;
                }
            case PatientPhase.GoingHome:
                // Whether they can no longer reach home or have arrived, they are removed.
                if (humanoid.Tile == HomeTile || !humanoid.WalkTo(simulation, HomeTile))
                {
                    humanoid.IsDespawning = true;
                }
                break;
            case PatientPhase.Waiting:
                break;
        }
    }

    /// <summary>
    /// Starts a fresh diagnosis for the disease. It resets progress, difficulty and the wrong-guess
    /// flag, makes all of the disease's diagnosis rooms available, and records the insurer. The
    /// needs rules are only read for the squits, falling back to the defaults when none are given.
    /// </summary>
    internal void SetDisease(DiseaseDefinition disease, int insuranceCompany,
        PatientNeedsRules? needs = null)
    {
        DiseaseId = disease.Id;
        IsDiagnosed = false;
        DiagnosisProgress = 0;
        DiagnosisDifficulty = -1;
        IsWrongGuess = false;
        _availableDiagnosisRooms.Clear();
        _availableDiagnosisRooms.AddRange(disease.DiagnosisRooms);
        InsuranceCompany = insuranceCompany;
        Bowel = disease.Id == SquitsDisease ? (needs ?? PatientNeedsRules.Default).BowelFull / 2 : 0;
    }

    /// <summary>
    /// A patient of an emergency: diagnosed at once and sent to the last treatment room,
    /// or home if they will not pay.
    /// </summary>
    internal void StartEmergency(Simulation simulation, Humanoid humanoid, int index)
    {
        EmergencyIndex = index;
        // Progress is set to full and the diagnosis recorded before the price check, which uses
        // the same disease.
        PatientCare.SetDiagnosisProgress(simulation, humanoid, this, PatientCare.FullDiagnosis);
        DiseaseDefinition disease = Disease!;
        PatientCare.SetDiagnosed(simulation, humanoid, this, disease);
        // Jumps straight to the last treatment room: with three rooms the index becomes 2. An
        // empty list stays at 0, and SeekTreatmentRoom then finds nothing and the patient waits
        // without a question.
        CureRoomsVisited = Math.Max(disease.TreatmentRooms.Count - 1, 0);
        if (!PatientCare.AgreesToPay(simulation, humanoid, this, disease))
        {
            GoHome(simulation, humanoid, ReputationChange.OverPriced);
            return;
        }

        Seeking = RoomSeek.Treatment;
        Phase = PatientPhase.SeekRoom;
    }

    /// <summary>
    /// Swaps the disease but keeps diagnosis progress. A room type shared with the old disease but
    /// no longer available counts as already tried and is left out. Example: old rooms A and B with
    /// only B left, new rooms A and C: A is dropped and the list becomes just C.
    /// </summary>
    internal void ChangeDisease(DiseaseDefinition disease)
    {
        DiseaseDefinition? old = Disease;
        // Diagnosis rooms already tried do not get added back.
        List<string> rooms = [];
        foreach (string room in disease.DiagnosisRooms)
        {
            if (old is not null && old.DiagnosisRooms.Contains(room)
                && !_availableDiagnosisRooms.Contains(room))
            {
                continue;
            }
            rooms.Add(room);
        }

        _availableDiagnosisRooms.Clear();
        _availableDiagnosisRooms.AddRange(rooms);
        DiseaseId = disease.Id;
    }

    /// <summary>
    /// Patients leaving, dying or due to die are left alone. Those in a room finish the visit and
    /// go home from it, and anyone else leaves their queue and heads home at once. No reputation
    /// reason is passed, so GoHome does not record them as not cured, and HomeMood is set to Exit
    /// here instead.
    /// </summary>
    internal void Evacuate(Simulation simulation, Humanoid humanoid)
    {
        if (Phase == PatientPhase.GoingHome || IsSetToDie || Next == AfterRoom.Die)
        {
            return;
        }
        if (IsInRoom)
        {
            SetNextGoHome();
            return;
        }

        LeaveQueue(simulation, humanoid);
        Waiting = -1;
        HomeMood = PatientHomeMood.Exit;
        GoHome(simulation, humanoid);
    }

    /// <summary>The player's answer to the patient's question.</summary>
    internal void Answer(Simulation simulation, Humanoid humanoid, PatientAnswer answer)
    {
        // Question is None outside the Waiting phase, so an answer to a patient who has moved on
        // does nothing.
        PatientQuestion asked = Question;
        if (asked == PatientQuestion.None)
        {
            return;
        }
        switch (answer)
        {
            case PatientAnswer.SendHome:
                _question = PatientQuestion.None;
                GoHome(simulation, humanoid, ReputationChange.DidNotLike);
                break;
            case PatientAnswer.Wait:
                _question = PatientQuestion.None;
                // Waiting resets the impatience counter but leaves the patient in the Waiting
                // phase with the question cleared.
                LeaveCount = 0;
                break;
            case PatientAnswer.GuessCure:
                // A guess is only accepted for a missing diagnosis room and a disease the hospital
                // has discovered; otherwise the question stays open.
                if (asked == PatientQuestion.NoDiagnosisRoom
                    && Disease is { } disease && PatientCare.IsDiscovered(simulation, humanoid, disease))
                {
                    _question = PatientQuestion.None;
                    PatientCare.GuessDiagnosis(simulation, humanoid, this, disease);
                    if (PatientCare.AgreesToPay(simulation, humanoid, this, disease))
                    {
                        Seeking = RoomSeek.Treatment;
                        SeekTreatmentRoom(simulation, humanoid);
                    }
                    else
                    {
                        GoHome(simulation, humanoid, ReputationChange.OverPriced);
                    }
                }
                break;
            case PatientAnswer.Research:
                // Research is only accepted for a missing treatment room and when CanGoToResearch
                // holds; otherwise the question stays open.
                if (asked == PatientQuestion.NoTreatmentRoom && CanGoToResearch(simulation, humanoid))
                {
                    _question = PatientQuestion.None;
                    Waiting = -1;
                    Seeking = RoomSeek.Research;
                    SeekRoom(simulation, humanoid);
                }
                break;
        }
    }

    /// <summary>A built room they are allowed to use, with a researcher to staff it.</summary>
    public static bool CanGoToResearch(Simulation simulation, Humanoid humanoid) =>
        simulation.Entities.Any(e => e is Room { IsActive: true } room
            && room.RoomType == "research"
            && RoomVisits.Owner(simulation, room) == humanoid.HospitalPlayer)
        && simulation.Entities.Any(e => e is Humanoid { Profile.IsResearcher: true, IsFired: false } other
            && other.Employer == humanoid.HospitalPlayer);

    /// <summary>
    /// Applies only to patients outside rooms. Those in a room phase, standing on a room tile or
    /// already going home are left alone. Others leave their queue, lose any question and go home
    /// with a did-not-like reputation change.
    /// </summary>
    internal void SendHome(Simulation simulation, Humanoid humanoid)
    {
        if (Phase == PatientPhase.GoingHome || IsInRoom
            || simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId != 0)
        {
            return;
        }
        LeaveQueue(simulation, humanoid);
        _question = PatientQuestion.None;
        Waiting = -1;
        GoHome(simulation, humanoid, ReputationChange.DidNotLike);
    }

    /// <summary>
    /// Needs some diagnosis progress but no diagnosis yet, a patient outside any room who is
    /// neither leaving nor dying, and a disease the hospital has discovered. The guess is recorded
    /// before the price check.
    /// </summary>
    internal void GuessCure(Simulation simulation, Humanoid humanoid)
    {
        if (DiagnosisProgress == 0 || IsDiagnosed || Phase == PatientPhase.GoingHome
            || IsSetToDie || Next == AfterRoom.Die || IsInRoom
            || simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId != 0
            || Disease is not { } disease || !PatientCare.IsDiscovered(simulation, humanoid, disease))
        {
            return;
        }

        PatientCare.GuessDiagnosis(simulation, humanoid, this, disease);
        LeaveQueue(simulation, humanoid);
        _question = PatientQuestion.None;
        if (PatientCare.AgreesToPay(simulation, humanoid, this, disease))
        {
            Seeking = RoomSeek.Treatment;
            SeekTreatmentRoom(simulation, humanoid);
        }
        else
        {
            GoHome(simulation, humanoid, ReputationChange.OverPriced);
        }
    }

    /// <summary>Already on their way out, dying, or due to die.</summary>
    internal bool IsGoingHomeOrToDie =>
        Phase is PatientPhase.GoingHome or PatientPhase.Dying || IsSetToDie
        || Next == AfterRoom.Die;

    /// <summary>
    /// Sends a patient who is walking to or queueing at a room to another active room of the
    /// same kind.
    /// </summary>
    internal void SendToRoom(Simulation simulation, Humanoid humanoid, Room room)
    {
        // Only a walker or queuer whose current room is a different room of the same type, active
        // and with a door entity, is moved; in any other case nothing changes.
        if (Phase is PatientPhase.WalkingToRoom or PatientPhase.InDoorQueue
            && simulation.FindEntity(TargetId) is Room current
            && current.Id != room.Id && current.RoomType == room.RoomType && room.IsActive
            && simulation.FindEntity(room.DoorId) is RoomDoor door)
        {
            LeaveQueue(simulation, humanoid);
            Waiting = -1;
            TargetId = room.Id;
            Phase = PatientPhase.WalkingToRoom;
            humanoid.WalkTo(simulation, RoomVisits.OutsideTile(room, door));
        }
    }

    /// <summary>
    /// Hands the patient over to another hospital, where they start again by looking for
    /// reception.
    /// </summary>
    internal bool Refer(Simulation simulation, Humanoid humanoid, int hospital)
    {
        // Refused for patients not between rooms and for emergency patients. Also refused for an
        // index outside the hospital list, for the patient's own hospital and for a vacant one. On
        // success the patient belongs to the new hospital and restarts at SeekReception.
        if (Phase is not (PatientPhase.SeekRoom or PatientPhase.WalkingToRoom
                or PatientPhase.InDoorQueue)
            || EmergencyIndex > 0
            || hospital < 0 || hospital >= simulation.Hospitals.Count || hospital == humanoid.HospitalPlayer
            || simulation.Hospitals[hospital].IsVacant)
        {
            return false;
        }
        LeaveQueue(simulation, humanoid);
        humanoid.StopWalking();
        Waiting = -1;
        TargetId = 0;
        humanoid.HospitalPlayer = hospital;
        Phase = PatientPhase.SeekReception;
        return true;
    }

    /// <summary>Sends a patient who is walking to or queueing at a room back to reception.</summary>
    internal void SendToReception(Simulation simulation, Humanoid humanoid)
    {
        // Only walkers and queuers at a room are sent back; in any other phase nothing changes.
        if (Phase is not (PatientPhase.WalkingToRoom or PatientPhase.InDoorQueue))
        {
            return;
        }
        LeaveQueue(simulation, humanoid);
        humanoid.StopWalking();
        Waiting = -1;
        TargetId = 0;
        Phase = PatientPhase.SeekReception;
    }

    /// <summary>
    /// The room they are walking to or queueing at has closed: they look for another of its
    /// kind.
    /// </summary>
    internal void LeaveClosedRoom(Simulation simulation, Humanoid humanoid, Room room)
    {
        // Ignored unless this patient was bound for that very room.
        if (TargetId != room.Id || Phase is not (PatientPhase.WalkingToRoom or PatientPhase.InDoorQueue))
        {
            return;
        }
        LeaveQueue(simulation, humanoid);
        humanoid.StopWalking();
        Waiting = -1;
        TargetId = 0;
        // A closed toilet returns the patient to wherever the toilet trip started.
        if (string.Equals(room.RoomType, "toilets", StringComparison.Ordinal))
        {
            AfterToilets(simulation, humanoid);
        }
        else if (!GoToBestRoom(simulation, humanoid, room.RoomType))
        {
            // The room type was removed from the list when chosen, so with no alternative it is
            // put back for a diagnosis seeker. The next SeekRoom then picks from the list again.
            if (Seeking == RoomSeek.Diagnosis && !_availableDiagnosisRooms.Contains(room.RoomType, StringComparer.Ordinal))
            {
                _availableDiagnosisRooms.Add(room.RoomType);
            }
            Phase = PatientPhase.SeekRoom;
        }
    }

    /// <summary>
    /// Marks the patient to die unless they are cured, on their way home, or already due to die on
    /// leaving a room.
    /// </summary>
    internal void SetToDieUnlessCuredOrLeaving()
    {
        if (!IsCured && Phase != PatientPhase.GoingHome && Next != AfterRoom.Die)
        {
            IsSetToDie = true;
        }
    }

    /// <summary>From reception: off to the GP, unless they will not pay for it.</summary>
    internal void OnSeenAtReception(Simulation simulation, Humanoid humanoid)
    {
        // Leaving reception drops the desk as target and points the patient at the GP.
        HasPassedReception = true;
        TargetId = 0;
        Waiting = -1;
        Seeking = RoomSeek.Gp;
        if (Disease is not null)
        {
            // The GP visit is priced from the GP's diagnosis entry; if that entry is missing, the
            // price check is skipped.
            DiseaseDefinition? gp = DiseaseCatalog.Find("diag_gp");
            if (gp is not null && !PatientCare.AgreesToPay(simulation, humanoid, this, gp))
            {
                GoHome(simulation, humanoid, ReputationChange.OverPriced);
                return;
            }
        }
        Phase = PatientPhase.SeekRoom;
    }

    /// <summary>
    /// A patient brought in from elsewhere carries on where they were: at treatment once
    /// diagnosed, otherwise at the GP.
    /// </summary>
    internal void ResumeImportedRoute(bool diagnosed, bool seenByGp)
    {
        // Nothing changes for a patient without a known disease, or one who reached neither a
        // diagnosis nor the GP.
        if (Disease is not { } disease || (!diagnosed && !seenByGp))
        {
            return;
        }

        HasPassedReception = true;
        TargetId = 0;
        Waiting = -1;
        Phase = PatientPhase.SeekRoom;
        if (diagnosed)
        {
            // Progress is raised to full but never lowered.
            DiagnosisProgress = Math.Max(DiagnosisProgress, PatientCare.FullDiagnosis);
            IsDiagnosed = true;
            AddToTreatmentHistory(new TreatmentHistoryEntry(TreatmentHistoryKind.Diagnosis, disease.Id));
            Seeking = RoomSeek.Treatment;
        }
        else
        {
            Seeking = RoomSeek.Gp;
        }
    }

    /// <summary>
    /// The SetNext methods set what follows the current visit, read by the LeavingRoom step. The
    /// three that send the patient looking again also set DiagnosisRoomIndex, so SeekDiagnosisRoom
    /// either picks at random or goes to the given room.
    /// </summary>
    internal void SetNextGoHome()
    {
        Next = AfterRoom.GoHome;
    }

    internal void SetNextDie()
    {
        Next = AfterRoom.Die;
    }

    internal void SetNextGp()
    {
        Next = AfterRoom.SeekRoom;
        Seeking = RoomSeek.Gp;
        DiagnosisRoomIndex = -1;
    }

    internal void SetNextTreatment()
    {
        Next = AfterRoom.SeekRoom;
        Seeking = RoomSeek.Treatment;
        DiagnosisRoomIndex = -1;
    }

    /// <summary>
    /// Index into AvailableDiagnosisRooms of the room to go to next. If it is out of range or
    /// unreachable when used, SeekDiagnosisRoom picks at random instead.
    /// </summary>
    internal void SetNextDiagnosis(int index)
    {
        Next = AfterRoom.SeekRoom;
        Seeking = RoomSeek.Diagnosis;
        DiagnosisRoomIndex = index;
    }

    /// <summary>
    /// A room was built elsewhere in the hospital. Patients waiting for that kind of room
    /// start looking for it again.
    /// </summary>
    internal void OnRoomBuilt(string roomType)
    {
        // Only waiting patients react. A treatment seeker wakes for any of the disease's treatment
        // rooms, a diagnosis seeker for a room still in the list, and a research seeker for a
        // research room. Other seek kinds are not woken.
        if (Phase != PatientPhase.Waiting || Disease is not { } disease)
        {
            return;
        }
        bool wanted = Seeking switch
        {
            RoomSeek.Treatment => disease.TreatmentRooms.Contains(roomType, StringComparer.Ordinal),
            RoomSeek.Diagnosis => _availableDiagnosisRooms.Contains(roomType, StringComparer.Ordinal),
            RoomSeek.Research => string.Equals(roomType, "research", StringComparison.Ordinal),
            _ => false
        };
        if (wanted)
        {
            Phase = PatientPhase.SeekRoom;
            Waiting = -1;
        }
    }

    /// <summary>
    /// QueueFace always takes the new value. Nothing else happens if the place is unchanged and the
    /// patient is on it or heading there. A sidetracked patient only records the tile, which
    /// CarryOn walks to afterwards. A patient on the tile but still moving is sent to it again.
    /// </summary>
    public void TakeQueuePlace(Simulation simulation, Humanoid humanoid, TilePosition tile, TilePosition face)
    {
        QueueFace = face;
        if (QueueTile == tile && (humanoid.Tile == tile || humanoid.Destination == tile))
        {
            return;
        }
        QueueTile = tile;
        // A sidetracked patient takes the new place once the sidetrack is over.
        if (IsSidetracked)
        {
            return;
        }
        if (humanoid.Tile != tile || humanoid.IsMoving)
        {
            humanoid.WalkTo(simulation, tile);
        }
    }

    /// <summary>An empty place that is closer than the one they are heading for.</summary>
    internal void GoToBench(Simulation simulation, Humanoid humanoid, RoomObject bench, int distance)
    {
        // The distance is recorded even when the offer is then ignored. A patient still walking to
        // a bench switches target at once; a seated one queues the move in _nextBench and is asked
        // to stand. A patient busy with a drink or spot action ignores the offer.
        BenchDistance = distance;
        if (BenchId != 0)
        {
            if (_benchUse is null)
            {
                BenchId = bench.Id;
                humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, bench));
            }
            else
            {
                _nextBench = bench.Id;
                _leaveBench = true;
            }
            return;
        }
        if (DrinksMachineId != 0 || SpotAction != PatientSpotAction.None)
        {
            return;
        }
        BenchId = bench.Id;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, bench));
    }

    /// <summary>Up and away from the bench.</summary>
    internal void LeaveBench(Simulation simulation, Humanoid humanoid)
    {
        // A patient not yet seated drops the bench and resumes at once. A seated one is asked to
        // stand, and SitOnBench ends the bench after the use finishes. Any queued move to a nearer
        // bench is dropped either way.
        BenchDistance = -1;
        _nextBench = 0;
        if (BenchId == 0)
        {
            return;
        }
        if (_benchUse is null)
        {
            BenchId = 0;
            ResumeAfterBench(simulation, humanoid);
        }
        else
        {
            _leaveBench = true;
        }
    }

    private void SitOnBench(Simulation simulation, Humanoid humanoid)
    {
        // The bench has gone: a patient part-way through using it is put back on the tile they
        // came from.
        if (simulation.FindEntity(BenchId) is not RoomObject bench)
        {
            if (_benchUse is { } lost && lost.Phase != ObjectUsePhase.Done)
            {
                humanoid.ClearActionAnimation();
                humanoid.PlaceAt(lost.OldTile);
            }
            EndBench(simulation, humanoid);
            return;
        }
        if (_benchUse is null)
        {
            // Sitting starts only on the bench's use tile. A patient who ended up elsewhere, or
            // was asked to leave before sitting, gives the bench up.
            if (_leaveBench || humanoid.Tile != RoomVisits.UseTile(simulation, bench))
            {
                EndBench(simulation, humanoid);
                return;
            }
            _benchUse = ObjectUse.Start(simulation, humanoid, bench, prolonged: true, alwaysProlonged: true);
            return;
        }
        // Interrupting plays the stand-up animation before the use ends.
        if (_leaveBench && _benchUse.Phase == ObjectUsePhase.InUse && !_benchUse.StopRequested)
        {
            _benchUse.Interrupt();
        }
        if (_benchUse.Update(simulation, humanoid) == ObjectUseEvent.Done)
        {
            EndBench(simulation, humanoid);
        }
    }

    /// <summary>
    /// Off the bench: on to a nearer one while still queueing, to a drink if one was wanted,
    /// or back to what they were doing.
    /// </summary>
    private void EndBench(Simulation simulation, Humanoid humanoid)
    {
        // Bench state is cleared before any follow-on, so a new bench or a drink starts clean.
        BenchId = 0;
        _benchUse = null;
        _leaveBench = false;
        // The queued nearer bench is only taken while the patient is still in a reception or door
        // queue, and only if it still exists.
        if (_nextBench != 0
            && simulation.FindEntity(_nextBench) is RoomObject nearer
            && Phase is PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue)
        {
            BenchId = nearer.Id;
            _nextBench = 0;
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, nearer));
            return;
        }
        _nextBench = 0;
        BenchDistance = -1;
        // A drink asked for while seated is taken now. If the machine is gone or cannot be walked
        // to, the patient simply resumes.
        if (_benchDrink != 0)
        {
            int machine = _benchDrink;
            _benchDrink = 0;
            if (simulation.FindEntity(machine) is RoomObject cooler
                && humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, cooler)))
            {
                DrinksMachineId = cooler.Id;
                return;
            }
        }
        ResumeAfterBench(simulation, humanoid);
    }

    /// <summary>
    /// A patient sent home while seated starts the walk home now, or is despawned where they stand
    /// if it cannot start; anyone else carries on with their phase.
    /// </summary>
    private void ResumeAfterBench(Simulation simulation, Humanoid humanoid)
    {
        if (Phase == PatientPhase.GoingHome)
        {
            if (!humanoid.WalkTo(simulation, HomeTile))
            {
                HomeTile = humanoid.Tile;
            }
        }
        else
        {
            CarryOn(simulation, humanoid);
        }
    }

    /// <summary>They are let in through the door of the room.</summary>
    internal void LetIn(Simulation simulation, Humanoid humanoid, Room room, RoomDoor door)
    {
        // Each visit starts untreated and unexamined, with going home as what follows unless the
        // room's treatment sets something else.
        IsDealtWith = false;
        IsExamined = false;
        Next = AfterRoom.GoHome;
        Phase = PatientPhase.EnteringRoom;
        TargetId = room.Id;
        // A seated patient stands up first, and EndBench then resumes through CarryOn, whose
        // EnteringRoom case walks them inside. Any other sidetrack reaches the same case when it
        // ends.
        if (BenchId != 0)
        {
            LeaveBench(simulation, humanoid);
        }
        else if (!IsSidetracked)
        {
            humanoid.WalkTo(simulation, door.InsideTile(room.Area));
        }
    }

    public bool IsStandingInQueue(Humanoid humanoid) =>
        !IsSidetracked && humanoid.IsMoving is false && humanoid.Tile == QueueTile;

    /// <summary>
    /// Returns false only when the walk to the machine cannot start. It returns true when the drink
    /// is deferred, ignored because the patient is busy, or under way.
    /// </summary>
    internal bool GoForDrink(Simulation simulation, Humanoid humanoid, RoomObject machine)
    {
        // Sitting in a queue, they get up first and go for the drink afterwards.
        if (BenchId != 0 && DrinksMachineId == 0 && SpotAction == PatientSpotAction.None
            && Phase is PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue)
        {
            _benchDrink = machine.Id;
            LeaveBench(simulation, humanoid);
            return true;
        }
        // Only patients between rooms, queueing or waiting go for a drink.
        if (IsSidetracked || Phase is not (PatientPhase.SeekReception or PatientPhase.WalkingToReception
            or PatientPhase.InReceptionQueue or PatientPhase.SeekRoom or PatientPhase.WalkingToRoom
            or PatientPhase.InDoorQueue or PatientPhase.Waiting))
        {
            return true;
        }

        if (!humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, machine)))
        {
            return false;
        }
        DrinksMachineId = machine.Id;
        return true;
    }

    /// <summary>
    /// With no use started, the patient must stand on the machine's use tile, or the drink is given
    /// up. When the use finishes, the drink's effects are applied before the sidetrack ends.
    /// </summary>
    private void GetDrink(Simulation simulation, Humanoid humanoid)
    {
        if (simulation.FindEntity(DrinksMachineId) is not RoomObject machine)
        {
            EndDrink(simulation, humanoid);
            return;
        }
        if (_drinkUse is null)
        {
            if (humanoid.Tile != RoomVisits.UseTile(simulation, machine))
            {
                EndDrink(simulation, humanoid);
            }
            else
            {
                _drinkUse = ObjectUse.Start(simulation, humanoid, machine, prolonged: true, alwaysProlonged: false);
            }
            return;
        }
        if (_drinkUse.Update(simulation, humanoid) == ObjectUseEvent.Done)
        {
            AfterDrink(simulation, humanoid);
            EndDrink(simulation, humanoid);
        }
    }

    /// <summary>
    /// Refills the drink, lifts the mood, and adds 10 to litter and to bowel. A patient on the way
    /// home is not charged. Otherwise the owning hospital receives the soda price, shown as a
    /// floating dollar sign, and counts the sale.
    /// </summary>
    private void AfterDrink(Simulation simulation, Humanoid humanoid)
    {
        PatientNeedsRules needs = simulation.Rules.Needs;
        DrinkStock = 100;
        PatientNeeds.ChangeMood(humanoid, needs.DrinkHappy);
        LitterCount += 10;
        Bowel += 10;
        if (PatientNeeds.Warmth(humanoid) > 60)
        {
            humanoid.Warmth = 0.6m;
        }
        IsThirsty = false;
        if (Phase != PatientPhase.GoingHome && humanoid.HospitalPlayer is >= 0 and var owner
            && owner < simulation.Hospitals.Count)
        {
            Hospital hospital = simulation.Hospitals[owner];
            int price = simulation.Rules.SodaPrice;
            simulation.ShowFloatingDollarSign(humanoid, price, insurance: false);
            hospital.Receive(simulation.Hours, price, TransactionKind.Drinks, string.Empty);
            hospital.SodasSold++;
        }
    }

    private void EndDrink(Simulation simulation, Humanoid humanoid)
    {
        // An unfinished use leaves the patient on the machine, so they are put back on the tile
        // they came from. Afterwards, any queue the patient's phase names is rearranged.
        if (_drinkUse is { Phase: not ObjectUsePhase.Done } unfinished)
        {
            humanoid.ClearActionAnimation();
            humanoid.PlaceAt(unfinished.OldTile);
        }
        DrinksMachineId = 0;
        _drinkUse = null;
        CarryOn(simulation, humanoid);
        CurrentQueue(simulation)?.Arrange(simulation);
    }

    /// <summary>
    /// Sends the patient to the best toilets. It returns false if they are sidetracked or due to
    /// die, in a phase that cannot leave for the toilets, or no toilets with a door exist. The
    /// toilets are then approached like any room, through WalkingToRoom and the door queue.
    /// </summary>
    internal bool GoToToilets(Simulation simulation, Humanoid humanoid)
    {
        if (IsSidetracked || IsSetToDie
            || Phase is not (PatientPhase.SeekReception or PatientPhase.WalkingToReception
                or PatientPhase.InReceptionQueue or PatientPhase.SeekRoom
                or PatientPhase.WalkingToRoom or PatientPhase.InDoorQueue
                or PatientPhase.LeavingRoom)
            || RoomVisits.FindBest(simulation, humanoid, "toilets") is not { } toilets
            || simulation.FindEntity(toilets.DoorId) is not RoomDoor door)
        {
            return false;
        }
        // Called from LeavingRoom, for example after finding no free loo, the return point from
        // the first attempt is kept.
        if (Phase != PatientPhase.LeavingRoom)
        {
            _afterToiletsReception = Phase is PatientPhase.SeekReception or PatientPhase.WalkingToReception
                or PatientPhase.InReceptionQueue;
            _afterToiletsRoom = Phase is PatientPhase.WalkingToRoom or PatientPhase.InDoorQueue
                ? (simulation.FindEntity(TargetId) as Room)?.RoomType ?? string.Empty
                : string.Empty;
            LeaveQueue(simulation, humanoid);
        }
        GoingToToilet = ToiletVisit.Yes;
        Waiting = -1;
        TargetId = toilets.Id;
        Phase = PatientPhase.WalkingToRoom;
        humanoid.WalkTo(simulation, RoomVisits.OutsideTile(toilets, door));
        return true;
    }

    /// <summary>
    /// With no free loo the patient leaves. Through ToiletsAgain they look for toilets again from
    /// the doorway, falling back to the remembered return point if none are found.
    /// </summary>
    private void EnterToilets(Simulation simulation, Humanoid humanoid, Room room)
    {
        if (RoomVisits.FindFreeObject(simulation, room, humanoid, "loo") is not { } loo)
        {
            Next = AfterRoom.ToiletsAgain;
            LeaveRoom(simulation, humanoid);
            return;
        }
        ToiletObjectId = loo.Id;
        Phase = PatientPhase.WalkingToLoo;
        // The patient is relieved on the loop that brings this to 0 or below, so 0 and 1 both end
        // on the first loop and 2 on the second.
        _looRounds = simulation.Random.NextInclusive(0, 2);
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, loo));
    }

    /// <summary>
    /// Steps through loo and sink: walk, use, then wash for standard patients. Losing the room, or
    /// arriving without the object or off its use tile, ends the toilet visit.
    /// </summary>
    private void ToiletsStep(Simulation simulation, Humanoid humanoid)
    {
        if (simulation.FindEntity(TargetId) is not Room room)
        {
            LeaveToilets(simulation, humanoid);
            return;
        }
        RoomObject? current = simulation.FindEntity(ToiletObjectId) as RoomObject;
        switch (Phase)
        {
            case PatientPhase.WalkingToLoo or PatientPhase.WalkingToSink:
                if (current is null || humanoid.Tile != RoomVisits.UseTile(simulation, current))
                {
                    LeaveToilets(simulation, humanoid);
                    break;
                }
                bool loo = Phase == PatientPhase.WalkingToLoo;
                // Sitting on a loo is prolonged; a sink is not.
                Use = ObjectUse.Start(simulation, humanoid, current, prolonged: loo, alwaysProlonged: false);
                Phase = loo ? PatientPhase.UsingLoo : PatientPhase.UsingSink;
                break;
            case PatientPhase.UsingLoo:
                switch (Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done)
                {
                    // Interrupting ends the use early. The Done that follows skips Relieved,
                    // because Relieved has already set GoingToToilet to No.
                    case ObjectUseEvent.Loop:
                        if (--_looRounds <= 0)
                        {
                            Relieved(simulation, humanoid);
                            Use!.Interrupt();
                        }
                        break;
                    case ObjectUseEvent.Done:
                        if (GoingToToilet == ToiletVisit.Yes)
                        {
                            Relieved(simulation, humanoid);
                        }
                        Use = null;
                        ToiletObjectId = 0;
                        // Only these two types go on to the sink; any other type leaves straight
                        // from the loo.
                        if (humanoid.Type is HumanoidType.StandardMalePatient or HumanoidType.StandardFemalePatient)
                        {
                            GoToSink(simulation, humanoid, room);
                        }
                        else
                        {
                            LeaveToilets(simulation, humanoid);
                        }
                        break;
                }
                break;
            case PatientPhase.UsingSink:
                if (Use is null || Use.Update(simulation, humanoid) == ObjectUseEvent.Done)
                {
                    LeaveToilets(simulation, humanoid);
                }
                break;
            case PatientPhase.WaitingForSink:
                if (--_sinkWait <= 0)
                {
                    GoToSink(simulation, humanoid, room);
                }
                break;
        }
    }

    /// <summary>
    /// Clears the need, the bowel and the impatience count, and ends the toilet trip flag.
    /// </summary>
    private void Relieved(Simulation simulation, Humanoid humanoid)
    {
        IsNeedingToilet = false;
        PatientNeeds.ChangeMood(humanoid, simulation.Rules.Needs.ToiletHappy);
        Bowel = 0;
        LeaveCount = 0;
        GoingToToilet = ToiletVisit.No;
    }

    /// <summary>
    /// Looks for a free sink. With none free, a roll of 3 or 4 on 1 to 4 waits five updates and
    /// tries again, which can repeat. A roll of 1 or 2 costs 0.08 happiness and leaves the toilets
    /// unwashed.
    /// </summary>
    private void GoToSink(Simulation simulation, Humanoid humanoid, Room room)
    {
        if (RoomVisits.FindFreeObject(simulation, room, humanoid, "sink") is { } sink)
        {
            ToiletObjectId = sink.Id;
            Phase = PatientPhase.WalkingToSink;
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, sink));
        }
        else if (simulation.Random.NextInclusive(1, 4) > 2)
        {
            Phase = PatientPhase.WaitingForSink;
            _sinkWait = 5;
        }
        else
        {
            Feelings.ChangeHappiness(simulation, humanoid, -0.08m);
            LeaveToilets(simulation, humanoid);
        }
    }

    /// <summary>
    /// Leaving with AfterToilets as Next returns the patient to wherever the trip started.
    /// </summary>
    private void LeaveToilets(Simulation simulation, Humanoid humanoid)
    {
        ToiletObjectId = 0;
        Next = AfterRoom.AfterToilets;
        LeaveRoom(simulation, humanoid);
    }

    /// <summary>
    /// Reception takes priority over a remembered room. With neither, or with no open room of the
    /// remembered type, the patient looks for their next room afresh. Both memories are cleared, so
    /// a later trip starts clean.
    /// </summary>
    private void AfterToilets(Simulation simulation, Humanoid humanoid)
    {
        TargetId = 0;
        if (GoingToToilet == ToiletVisit.Yes)
        {
            GoingToToilet = ToiletVisit.No;
        }
        string roomType = _afterToiletsRoom;
        _afterToiletsRoom = string.Empty;
        if (_afterToiletsReception)
        {
            _afterToiletsReception = false;
            Phase = PatientPhase.SeekReception;
        }
        else if (roomType.Length == 0 || !GoToBestRoom(simulation, humanoid, roomType))
        {
            Phase = PatientPhase.SeekRoom;
        }
    }

    /// <summary>
    /// Decides whether Vomit and Pee may happen here. The patient must not be sidetracked or due to
    /// die, must be in a between-rooms phase, and must stand on a buildable hospital tile of a
    /// parcel this hospital owns. Parcel owners are compared one above the hospital index, so
    /// hospital 0 owns parcels marked 1.
    /// </summary>
    internal bool IsAtFullyEmptyTile(Simulation simulation, Humanoid humanoid)
    {
        if (IsSidetracked || IsSetToDie || Phase is not (PatientPhase.SeekReception or PatientPhase.WalkingToReception
            or PatientPhase.InReceptionQueue or PatientPhase.SeekRoom or PatientPhase.WalkingToRoom
            or PatientPhase.InDoorQueue or PatientPhase.Waiting))
        {
            return false;
        }
        LevelMap map = simulation.Map;
        MapTile tile = map[humanoid.Tile.X, humanoid.Tile.Y];
        return tile.Has(TileFlags.Buildable) && tile.Has(TileFlags.Hospital)
            && tile.Parcel != 0 && map.GetParcelOwner(tile.Parcel) == humanoid.HospitalPlayer + 1;
    }

    /// <summary>
    /// Refused on a bench or on a tile IsAtFullyEmptyTile rejects. The puke itself is dropped when
    /// the animation ends in DoSpotAction.
    /// </summary>
    internal bool Vomit(Simulation simulation, Humanoid humanoid)
    {
        if (BenchId != 0 || !IsAtFullyEmptyTile(simulation, humanoid))
        {
            return false;
        }
        StartSpotAction(humanoid, PatientSpotAction.Vomit);
        HasVomited = true;
        return true;
    }

    /// <summary>
    /// The need is cleared at once and the hospital is flagged as having had it done on the floor;
    /// the litter comes at the end of the animation.
    /// </summary>
    internal bool Pee(Simulation simulation, Humanoid humanoid)
    {
        if (BenchId != 0 || !IsAtFullyEmptyTile(simulation, humanoid))
        {
            return false;
        }
        StartSpotAction(humanoid, PatientSpotAction.Pee);
        IsNeedingToilet = false;
        if (humanoid.HospitalPlayer is >= 0 and var owner && owner < simulation.Hospitals.Count)
        {
            simulation.Hospitals[owner].DidItOnFloor = true;
        }
        return true;
    }

    /// <summary>
    /// Tapping a foot, yawning or checking the watch as the wait gets longer – at 75, 62.5 and
    /// 50 per cent of the patient's limit, each firing once as it is passed.
    /// </summary>
    internal void ShowImpatience(Humanoid humanoid, int before, int leaveMax)
    {
        // Only patients queueing or waiting, standing still and not sidetracked show impatience.
        if (!IsWaitingForTurn || humanoid.IsMoving || IsSidetracked)
        {
            return;
        }
        // A threshold is passed when LeaveCount has gone above it from at or below it. Example: a
        // limit of 800 gives 600, 500 and 400, and going from 390 to 410 passes only 400, giving
        // CheckWatch. When several thresholds are crossed at once, the highest wins.
        bool Passed(int threshold) => before <= threshold && LeaveCount > threshold;
        PatientSpotAction action = Passed(leaveMax * 3 / 4) ? PatientSpotAction.TapFoot
            : Passed(leaveMax * 5 / 8) ? PatientSpotAction.Yawn
            : Passed(leaveMax / 2) ? PatientSpotAction.CheckWatch
            : PatientSpotAction.None;
        if (action != PatientSpotAction.None)
        {
            StartSpotAction(humanoid, action);
        }
    }

    /// <summary>At the end of the day a fall mark of 2 becomes 3, and 3 goes back to 1.</summary>
    internal void OnEndDayFall()
    {
        HasFallen = HasFallen switch
        {
            2 => 3,
            3 => 1,
            _ => HasFallen
        };
    }

    /// <summary>
    /// An earthquake's tremor knocks the patient over: falling, on the ground, getting up, and a
    /// shaken fist when the last fall was only a day or two ago. A patient already busy on the spot
    /// or sitting on a bench keeps their footing.
    /// </summary>
    internal void Fall(Simulation simulation, Humanoid humanoid)
    {
        if (SpotAction != PatientSpotAction.None || BenchId != 0)
        {
            return;
        }
        // The mark is 2 after a fall today and 3 after one yesterday; either one means this fall
        // ends with a shaken fist.
        _shakeFist = HasFallen != 1;
        HasFallen = 2;
        StartSpotAction(humanoid, PatientSpotAction.Falling);
    }

    /// <summary>
    /// Now and then a patient with sleeping illness yawns while waiting with nothing to do.
    /// </summary>
    internal void MaybeYawn(Simulation simulation, Humanoid humanoid)
    {
        // One chance in ten per call, and only where the patient's type has a yawn animation.
        if (DiseaseId == "sleeping_illness"
            && simulation.Random.NextInclusive(1, 10) == 5
            && Phase is PatientPhase.SeekRoom or PatientPhase.Waiting
            && !humanoid.IsMoving && !IsSidetracked
            && simulation.Content.FindPatientAnimations(humanoid.Type)?.Yawn is not null)
        {
            StartSpotAction(humanoid, PatientSpotAction.Yawn);
        }
    }

    /// <summary>
    /// Stops the walk. The -1 timer makes the next DoSpotAction start the animation, and CarryOn
    /// restores the route when the action ends.
    /// </summary>
    private void StartSpotAction(Humanoid humanoid, PatientSpotAction action)
    {
        SpotAction = action;
        _spotTimer = -1;
        humanoid.StopWalking();
    }

    private void DoSpotAction(Simulation simulation, Humanoid humanoid)
    {
        if (SpotAction == PatientSpotAction.Knock)
        {
            Knock(simulation, humanoid);
            return;
        }
        PatientAnimations? animations = simulation.Content.FindPatientAnimations(humanoid.Type);
        AnimationRef? animation = SpotAction switch
        {
            PatientSpotAction.Vomit => animations?.Vomit,
            PatientSpotAction.Pee => animations?.Pee,
            PatientSpotAction.Yawn => animations?.Yawn,
            PatientSpotAction.TapFoot => animations?.TapFoot,
            PatientSpotAction.Falling => animations?.Falling,
            PatientSpotAction.OnGround => animations?.OnGround,
            PatientSpotAction.GettingUp => animations?.GetUp,
            PatientSpotAction.ShakingFist => animations?.ShakeFist,
            _ => animations?.CheckWatch
        };
        // Impatient actions leave no litter, and fall stages chain into one another.
        bool impatient = SpotAction is PatientSpotAction.Yawn or PatientSpotAction.TapFoot
            or PatientSpotAction.CheckWatch;
        bool falling = SpotAction is PatientSpotAction.Falling or PatientSpotAction.OnGround
            or PatientSpotAction.GettingUp or PatientSpotAction.ShakingFist;
        if (_spotTimer < 0)
        {
            // Impatient actions set the flag unless the patient faces east. Later fall stages keep
            // the first stage's flag, and the rest pick at random.
            _spotSouth = impatient ? humanoid.Facing != Direction.East
                : falling && SpotAction != PatientSpotAction.Falling ? _spotSouth
                : simulation.Random.NextInclusive(0, 1) != 1;
            if (animation is not { } action)
            {
                // Not everyone has every action, so carry on.
                SpotAction = PatientSpotAction.None;
                CarryOn(simulation, humanoid);
                return;
            }
            humanoid.SetActionAnimation(simulation, action, _spotSouth,
                humanoid.Tile, humanoid.Tile, 0, 1);
            // The timer counts the animation's length down by one per update, so a length of 5
            // ends on the fifth update after this one.
            _spotTimer = action.Length;
            return;
        }
        if (--_spotTimer > 0)
        {
            return;
        }
        humanoid.ClearActionAnimation();
        if (falling)
        {
            // Falling, OnGround and GettingUp follow one another, with ShakingFist after GettingUp
            // when set; each new stage restarts the timer at -1.
            PatientSpotAction next = SpotAction switch
            {
                PatientSpotAction.Falling => PatientSpotAction.OnGround,
                PatientSpotAction.OnGround => PatientSpotAction.GettingUp,
                PatientSpotAction.GettingUp when _shakeFist => PatientSpotAction.ShakingFist,
                _ => PatientSpotAction.None
            };
            if (next != PatientSpotAction.None)
            {
                SpotAction = next;
                _spotTimer = -1;
            }
            else
            {
                SpotAction = PatientSpotAction.None;
                CarryOn(simulation, humanoid);
            }
            return;
        }
        // Only Vomit and Pee get here without being impatient, so vomit drops puke and anything
        // else pee. Patients with no hospital drop nothing.
        if (humanoid.HospitalPlayer >= 0 && !impatient)
        {
            Litter.Drop(simulation, humanoid.HospitalPlayer,
                SpotAction == PatientSpotAction.Vomit ? LitterType.Puke : LitterType.Pee,
                humanoid.Tile, !_spotSouth);
        }
        SpotAction = PatientSpotAction.None;
        CarryOn(simulation, humanoid);
    }

    /// <summary>
    /// The knock: face the room door and play the animation for that direction.
    /// </summary>
    private void Knock(Simulation simulation, Humanoid humanoid)
    {
        // Starts the knock on the first update by facing the door's inside tile. North and West
        // use the north knock and South and East the east one, with the flag set for South and
        // West.
        if (_spotTimer < 0)
        {
            DoorAnimations? animations = simulation.Content.FindDoorAnimations(humanoid.Type);
            if (simulation.FindEntity(TargetId) is not Room room
                || simulation.FindEntity(room.DoorId) is not RoomDoor doorEntity
                || Humanoid.DirectionTo(humanoid.Tile, doorEntity.InsideTile(room.Area)) is not { } direction)
            {
                SpotAction = PatientSpotAction.None;
                CarryOn(simulation, humanoid);
                return;
            }
            AnimationRef? action = direction == Direction.North || direction == Direction.West
                ? animations?.KnockNorth : animations?.KnockEast;
            if (action is not { } animation)
            {
                SpotAction = PatientSpotAction.None;
                CarryOn(simulation, humanoid);
                return;
            }
            humanoid.Face(direction);
            bool south = direction is Direction.South or Direction.West;
            humanoid.SetActionAnimation(simulation, animation, south, humanoid.Tile, humanoid.Tile, 0, 1);
            _spotTimer = animation.Length;
            return;
        }
        if (--_spotTimer > 0)
        {
            return;
        }
        humanoid.ClearActionAnimation();
        SpotAction = PatientSpotAction.None;
        // A knock ends the approach: ArriveAtRoom joins the door queue without knocking again. In
        // any other phase the patient just resumes.
        if (Phase == PatientPhase.WalkingToRoom)
        {
            ArriveAtRoom(simulation, humanoid, knocked: true);
        }
        else
        {
            CarryOn(simulation, humanoid);
        }
    }

    /// <summary>After a sidetrack, pick up where they left off – back to their place if nothing changed.</summary>
    private void CarryOn(Simulation simulation, Humanoid humanoid)
    {
        // Restores movement lost to a sidetrack. Walkers to reception seek a desk afresh, and
        // walkers to a room head for its door again, or seek a new room if it has gone. Entering
        // patients walk inside again, and queuers return to their place. Other phases need nothing
        // here, as their handlers in Update carry on.
        switch (Phase)
        {
            case PatientPhase.WalkingToReception:
                Phase = PatientPhase.SeekReception;
                break;
            case PatientPhase.WalkingToRoom:
                if (simulation.FindEntity(TargetId) is Room room
                    && simulation.FindEntity(room.DoorId) is RoomDoor door)
                {
                    humanoid.WalkTo(simulation, RoomVisits.OutsideTile(room, door));
                }
                else
                {
                    Phase = PatientPhase.SeekRoom;
                }
                break;
            case PatientPhase.EnteringRoom:
                if (simulation.FindEntity(TargetId) is Room destination
                    && simulation.FindEntity(destination.DoorId) is RoomDoor entrance)
                {
                    humanoid.WalkTo(simulation, entrance.InsideTile(destination.Area));
                }
                break;
            case PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue:
                if (humanoid.Tile != QueueTile)
                {
                    humanoid.WalkTo(simulation, QueueTile);
                }
                break;
            case PatientPhase.SeekRoom:
                break;
        }
    }

    internal void DealtWith(Simulation simulation, Room room, Humanoid humanoid)
    {
        // Runs once per visit. The room is recorded first, then PatientCare applies the treatment,
        // and then the use is interrupted, so its Done takes the patient out.
        if (IsDealtWith)
        {
            return;
        }
        IsDealtWith = true;
        AddToTreatmentHistory(new TreatmentHistoryEntry(TreatmentHistoryKind.Room, room.RoomType));
        PatientCare.DealtWith(simulation, room, humanoid, this);
        Use?.Interrupt();
    }

    /// <summary>
    /// A diagnosed king complex patient goes back behind the room's screen to change, when
    /// the room has one.
    /// </summary>
    internal bool StartKingChange(Simulation simulation, Room room)
    {
        // Only a diagnosed king complex patient in a room with a screen changes. Interrupting the
        // use sends its Done to KingChangeStep.
        if (!IsDiagnosed || Disease?.Id != "king_complex"
            || RoomVisits.FindObject(simulation, room.Id, "screen") is null)
        {
            return false;
        }
        _kingChange = true;
        Use?.Interrupt();
        return true;
    }

    /// <summary>
    /// Walks back to the screen, changes there, then counts the room as dealt with and leaves. If
    /// the room is lost, the patient just leaves.
    /// </summary>
    private void KingChangeStep(Simulation simulation, Humanoid humanoid)
    {
        if (simulation.FindEntity(TargetId) is not Room room)
        {
            _kingChange = false;
            LeaveRoom(simulation, humanoid);
            return;
        }
        RoomObject? screen = RoomVisits.FindObject(simulation, room.Id, "screen");
        if (screen is null)
        {
            // Demolished mid-routine: dealt with at once rather than left mid-undress.
            _kingChange = false;
            RoomVisits.DealtWithPatient(simulation, room);
            LeaveRoom(simulation, humanoid);
            return;
        }
        switch (Phase)
        {
            case PatientPhase.UsingObject:
                WalkBackToScreen(simulation, humanoid, screen);
                break;
            case PatientPhase.WalkingBackToScreen:
                Phase = PatientPhase.Dressing;
                UseScreen(simulation, humanoid, screen);
                break;
            default:
                if (Use is not null && Use.Update(simulation, humanoid) != ObjectUseEvent.Done)
                {
                    break;
                }
                EndScreenUse(humanoid, screen);
                _kingChange = false;
                RoomVisits.DealtWithPatient(simulation, room);
                LeaveRoom(simulation, humanoid);
                break;
        }
    }

    /// <summary>
    /// With no desk found, the WaitOrGoHome countdown runs. A patient who can join the queue from
    /// where they stand does so at once; otherwise they walk only part of the way.
    /// </summary>
    private void SeekReception(Simulation simulation, Humanoid humanoid)
    {
        if (ReceptionDesks.FindBest(simulation, humanoid) is not { } found)
        {
            Phase = PatientPhase.SeekReception;
            WaitOrGoHome(simulation, humanoid);
            return;
        }
        (RoomObject desk, int distance) = found;
        Waiting = -1;
        TargetId = desk.Id;
        if (ReceptionDesks.CanJoinQueueAt(simulation, humanoid, humanoid.Tile, distance))
        {
            Phase = PatientPhase.InReceptionQueue;
            desk.Desk.Queue.Push(simulation, humanoid);
        }
        else
        {
            // Walk only as far as the first place where the queue can be joined.
            List<TilePosition> route = [];
            if (!simulation.Pathfinder.TryFindPath(simulation.Map, humanoid.Tile,
                ReceptionDesks.UseTile(simulation, desk), route))
            {
                WaitOrGoHome(simulation, humanoid);
                return;
            }
            int last = route.Count - 1;
            // Working back from the tile before the desk, each tile where the queue could be
            // joined removes the tile after it, so the route ends at the start of that run.
            // Example: path start, a, b, c, desk, with joining allowed at c and b but not a: the
            // route ends at b. The start tile is never checked here.
            for (int i = last - 1; i >= 1; i--)
            {
                if (!ReceptionDesks.CanJoinQueueAt(simulation, humanoid, route[i], last - i))
                {
                    break;
                }
                route.RemoveAt(i + 1);
            }
            Phase = PatientPhase.WalkingToReception;
            // Each update while walking reruns SeekReception, which joins the queue as soon as the
            // current tile allows.
            humanoid.FollowPath(route, true);
        }
    }

    private void SeekRoom(Simulation simulation, Humanoid humanoid)
    {
        // Dispatches on what the patient is looking for. A research seeker with no room waits
        // without a question; a GP seeker runs the WaitOrGoHome countdown.
        switch (Seeking)
        {
            case RoomSeek.Diagnosis:
                SeekDiagnosisRoom(simulation, humanoid);
                break;
            case RoomSeek.Treatment:
                SeekTreatmentRoom(simulation, humanoid);
                break;
            case RoomSeek.Research:
                if (!GoToBestRoom(simulation, humanoid, "research"))
                {
                    StartWaiting(simulation, humanoid, PatientQuestion.None);
                }
                break;
            default:
                if (!GoToBestRoom(simulation, humanoid, FirstRoom))
                {
                    WaitOrGoHome(simulation, humanoid);
                }
                break;
        }
    }

    private void SeekDiagnosisRoom(Simulation simulation, Humanoid humanoid)
    {
        List<string> available = _availableDiagnosisRooms;
        // A preset index is honoured only while it is in range and its room can be found.
        bool reachable = DiagnosisRoomIndex >= 0
            && DiagnosisRoomIndex < available.Count
            && FindRoom(simulation, humanoid, available[DiagnosisRoomIndex]) is not null;
        if (!reachable)
        {
            // A random remaining room, and ones that cannot be reached are not tried again.
            List<int> candidates = [.. Enumerable.Range(0, available.Count)];
            // Each failed pick is dropped from the candidates, so with three rooms at most three
            // tries are made before one is found or all are exhausted.
            while (candidates.Count > 0)
            {
                int pick = simulation.Random.Next(candidates.Count);
                if (FindRoom(simulation, humanoid, available[candidates[pick]]) is not null)
                {
                    DiagnosisRoomIndex = candidates[pick];
                    reachable = true;
                    break;
                }
                candidates.RemoveAt(pick);
            }
        }
        // Removed once chosen rather than once reached, so it is not picked again.
        if (reachable)
        {
            string roomType = available[DiagnosisRoomIndex];
            available.RemoveAt(DiagnosisRoomIndex);
            DiagnosisRoomIndex = -1;
            GoToBestRoom(simulation, humanoid, roomType);
        }
        else
        {
            NoDiagnosisRoomFound(simulation, humanoid);
        }
    }

    /// <summary>The patient's choice when no diagnosis room is reachable.</summary>
    private void NoDiagnosisRoomFound(Simulation simulation, Humanoid humanoid)
    {
        HospitalPolicies policies = PatientCare.Policies(simulation, humanoid);
        // Diagnosis progress as a percentage.
        int percent = DiagnosisProgress * 100 / PatientCare.FullDiagnosis;
        if (Disease is not { } disease)
        {
            GoHome(simulation, humanoid, ReputationChange.DidNotLike);
            return;
        }
        // The percentage is multiplied by 10 to meet the policy scale, so 45 per cent becomes 450.
        // A guess needs that value to reach the guess policy, some progress, and every treatment
        // room present. A value at or under the send-home policy sends the patient home; between
        // the two, they wait and ask.
        if (percent * 10 >= policies.GuessCure && percent > 0 && IsCureAvailable(simulation, humanoid, disease))
        {
            PatientCare.GuessDiagnosis(simulation, humanoid, this, disease);
            if (PatientCare.AgreesToPay(simulation, humanoid, this, disease))
            {
                Seeking = RoomSeek.Treatment;
                SeekTreatmentRoom(simulation, humanoid);
            }
            else
            {
                GoHome(simulation, humanoid, ReputationChange.OverPriced);
            }
            return;
        }
        if (percent * 10 <= policies.SendHome)
        {
            GoHome(simulation, humanoid, ReputationChange.DidNotLike);
            return;
        }
        StartWaiting(simulation, humanoid, PatientQuestion.NoDiagnosisRoom);
    }

    /// <summary>
    /// Treatment rooms are visited in the disease's order; when one is missing the patient
    /// waits for the player to choose.
    /// </summary>
    private void SeekTreatmentRoom(Simulation simulation, Humanoid humanoid)
    {
        DiseaseDefinition? disease = Disease;
        // Checked in order: no disease, and all treatment rooms done. At the first room, any
        // treatment room missing also counts, and so does no open room of the needed type. Any of
        // these makes the patient wait.
        if (disease is null || CureRoomsVisited >= disease.TreatmentRooms.Count
            || CureRoomsVisited == 0 && !IsCureAvailable(simulation, humanoid, disease)
            || !GoToBestRoom(simulation, humanoid, disease.TreatmentRooms[CureRoomsVisited]))
        {
            // An emergency patient is not asked.
            StartWaiting(simulation, humanoid,
                EmergencyIndex > 0 ? PatientQuestion.None : PatientQuestion.NoTreatmentRoom);
        }
    }

    /// <summary>
    /// True when every treatment room type can be found; an empty list counts as available.
    /// </summary>
    private static bool IsCureAvailable(Simulation simulation, Humanoid humanoid, DiseaseDefinition disease) =>
        disease.TreatmentRooms.All(roomType => FindRoom(simulation, humanoid, roomType) is not null);

    /// <summary>
    /// Room types the visit code does not support are never found.
    /// </summary>
    private static Room? FindRoom(Simulation simulation, Humanoid humanoid, string roomType) =>
        RoomVisits.IsSupported(roomType)
            ? RoomVisits.FindBest(simulation, humanoid, roomType)
            : null;

    /// <summary>Heads for the room if one is open, staying where they are when it is not.</summary>
    private bool GoToBestRoom(Simulation simulation, Humanoid humanoid, string roomType)
    {
        if (FindRoom(simulation, humanoid, roomType) is not { } room
            || simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            return false;
        }
        // A new target resets the waiting countdown.
        Waiting = -1;
        TargetId = room.Id;
        Phase = PatientPhase.WalkingToRoom;
        humanoid.WalkTo(simulation, RoomVisits.OutsideTile(room, door));
        return true;
    }

    private void StartWaiting(Simulation simulation, Humanoid humanoid, PatientQuestion question)
    {
        // The question is kept for Question to show while the phase is Waiting. The patient then
        // wanders to an idle tile, found with a random value from 0 to 7, unless that tile is
        // their own.
        _question = question;
        Phase = PatientPhase.Waiting;
        TargetId = 0;
        Waiting = -1;
        if (simulation.Pathfinder.TryFindIdleTile(simulation.Map, humanoid.Tile,
                simulation.Random.Next(8), out TilePosition spot, 0)
            && spot != humanoid.Tile)
        {
            humanoid.WalkTo(simulation, spot);
        }
    }

    private void ArriveAtRoom(Simulation simulation, Humanoid humanoid, bool knocked = false)
    {
        // Arrival is checked against the door's outside tile. A lost room, door or queue, a closed
        // room, or arriving elsewhere sends the patient to seek again.
        if (simulation.FindEntity(TargetId) is not Room room || !room.IsActive
            || room.DoorQueue is not { } doorQueue
            || simulation.FindEntity(room.DoorId) is not RoomDoor door
            || humanoid.Tile != RoomVisits.OutsideTile(room, door))
        {
            Phase = PatientPhase.SeekRoom;
            return;
        }
        if (!knocked && ShouldKnock(simulation, humanoid, room, door, doorQueue))
        {
            // The knock plays first. Knock then calls back here with knocked set, which joins the
            // queue.
            StartSpotAction(humanoid, PatientSpotAction.Knock);
            return;
        }
        Phase = PatientPhase.InDoorQueue;
        doorQueue.Push(simulation, humanoid);
    }

    /// <summary>
    /// Only the first at an empty queue of a room not in use knocks – not at a swing door, not
    /// at the toilets, not without the animations, and not while the door is busy.
    /// </summary>
    private static bool ShouldKnock(Simulation simulation, Humanoid humanoid, Room room, RoomDoor door,
        HumanoidQueue queue) =>
        queue.Count == 0 && room.PatientId == 0 && !door.IsSwing
        && !string.Equals(room.RoomType, "toilets", StringComparison.Ordinal)
        && simulation.Content.FindDoorAnimations(humanoid.Type) is { KnockNorth: not null, KnockEast: not null }
        && !Humanoid.IsDoorBusy(simulation, door, humanoid.Id);

    /// <summary>The door being knocked on, or 0.</summary>
    internal int KnockingOn(Simulation simulation) =>
        SpotAction == PatientSpotAction.Knock && simulation.FindEntity(TargetId) is Room room
            ? room.DoorId : 0;

    private void EnterRoom(Simulation simulation, Humanoid humanoid)
    {
        // Toilets and wards have their own entry steps; they are checked before the general path,
        // which needs a patient object.
        if ((simulation.FindEntity(TargetId) as Room)?.RoomType == "toilets")
        {
            EnterToilets(simulation, humanoid, (Room)simulation.FindEntity(TargetId)!);
            return;
        }
        if ((simulation.FindEntity(TargetId) as Room)?.RoomType == "ward")
        {
            EnterWard(simulation, humanoid, (Room)simulation.FindEntity(TargetId)!);
            return;
        }
        // Without the object a patient uses in this room, the visit is abandoned.
        if (simulation.FindEntity(TargetId) is not Room room
            || RoomVisits.PatientObject(simulation, room) is not { } examining)
        {
            LeaveRoom(simulation, humanoid);
            return;
        }
        Phase = PatientPhase.WalkingToObject;
        // At the pharmacy the patient heads for the object's secondary use tile, and the nurse on
        // duty is told they have entered.
        if (string.Equals(room.RoomType, "pharmacy", StringComparison.Ordinal))
        {
            humanoid.WalkTo(simulation, RoomVisits.SecondaryUseTile(simulation, examining));
            if (simulation.FindEntity(room.StaffId) is Humanoid pharmacist
                && pharmacist.Behaviour is NurseBehaviour nurse)
            {
                nurse.OnPatientEntered(simulation, pharmacist, room);
            }
            return;
        }
        if (string.Equals(room.RoomType, FirstRoom, StringComparison.Ordinal))
        {
            room.MaxTimes = RoomVisits.GpMaxTimes;
        }
        // Every surgeon in the room starts washing as the patient enters.
        if (string.Equals(room.RoomType, "operating_theatre", StringComparison.Ordinal))
        {
            foreach (Humanoid other in RoomVisits.Surgeons(simulation, room))
            {
                ((DoctorBehaviour)other.Behaviour).StartWashing(simulation, other, room);
            }
        }
        // Where the doctor works the machine, the patient goes to the secondary use tile instead
        // of the main one.
        humanoid.WalkTo(simulation, RoomVisits.DoctorUsesMachine(room.RoomType)
            ? RoomVisits.SecondaryUseTile(simulation, examining)
            : RoomVisits.UseTile(simulation, examining));
        if (string.Equals(room.RoomType, "psych", StringComparison.Ordinal)
            && simulation.FindEntity(room.StaffId) is Humanoid doctor
            && doctor.Behaviour is DoctorBehaviour psychiatrist)
        {
            psychiatrist.StartSession(simulation, doctor, room);
        }
    }

    private void ArriveAtObject(Simulation simulation, Humanoid humanoid)
    {
        // In a ward, use of the bed starts only on its use tile, with a fresh amount of healing
        // work from 150 to 600.
        if ((simulation.FindEntity(TargetId) as Room)?.RoomType == "ward"
            && simulation.FindEntity(WardBedId) is RoomObject wanted
            && humanoid.Tile == RoomVisits.UseTile(simulation, wanted))
        {
            Phase = PatientPhase.UsingObject;
            _wardWork = simulation.Random.NextInclusive(150, 600);
            Use = ObjectUse.Start(simulation, humanoid, wanted, prolonged: true, alwaysProlonged: false);
            return;
        }
        if (simulation.FindEntity(TargetId) is not Room room
            || RoomVisits.PatientObject(simulation, room) is not { } examining)
        {
            LeaveRoom(simulation, humanoid);
            return;
        }
        if (string.Equals(room.RoomType, "pharmacy", StringComparison.Ordinal))
        {
            Phase = PatientPhase.StandingAtObject;
            // The patient faces east at an object oriented north or south, and south otherwise,
            // then waits to be dealt with.
            humanoid.Face(examining.Orientation is Direction.North or Direction.South
                ? Direction.East : Direction.South);
            return;
        }
        // At the scanner, only patients other than the standard ones go straight to the machine.
        if (string.Equals(room.RoomType, "scanner", StringComparison.Ordinal)
            && humanoid.Type is not (HumanoidType.StandardMalePatient or HumanoidType.StandardFemalePatient)
            && RoomVisits.ExaminingObject(simulation, room) is { } trolley)
        {
            Phase = PatientPhase.WalkingToTrolley;
            humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, trolley));
            if (simulation.FindEntity(room.StaffId) is Humanoid doctor
                && doctor.Behaviour is DoctorBehaviour diagnostician)
            {
                diagnostician.OnPatientUndressed(simulation, doctor, room);
            }
            return;
        }
        // Rooms that undress first start at the screen. Rooms with an examining object put the
        // patient at the trolley and tell the doctor, or else a nurse operator. Anything else is a
        // plain prolonged use of the object.
        if (RoomVisits.UndressesFirst(room.RoomType))
        {
            Phase = PatientPhase.Undressing;
            UseScreen(simulation, humanoid, examining);
        }
        else if (RoomVisits.HasExaminingObject(room.RoomType))
        {
            Phase = PatientPhase.AtTrolley;
            if (string.Equals(room.RoomType, "jelly_vat", StringComparison.Ordinal))
            {
                humanoid.Face(examining.Orientation is Direction.North or Direction.South
                    ? Direction.West : Direction.North);
            }
            if (simulation.FindEntity(room.StaffId) is Humanoid doctor
                && doctor.Behaviour is DoctorBehaviour examiner)
            {
                examiner.OnPatientUndressed(simulation, doctor, room);
            }
            else if (simulation.FindEntity(room.StaffId) is Humanoid nurse
                && nurse.Behaviour is NurseBehaviour machineOperator)
            {
                machineOperator.OnPatientAtMachine(simulation, nurse, room);
            }
        }
        else
        {
            Phase = PatientPhase.UsingObject;
            // Toilets were handled in EnterRoom, where there is a room rather than just an object.
            Use = ObjectUse.Start(simulation, humanoid, examining, prolonged: true, alwaysProlonged: false);
        }
    }

    private void EnterWard(Simulation simulation, Humanoid humanoid, Room ward)
    {
        // A full ward sends the patient out to seek a room again rather than home.
        if (RoomVisits.FindFreeBed(simulation, ward) is not { } bed)
        {
            Next = AfterRoom.SeekRoom;
            LeaveRoom(simulation, humanoid);
            return;
        }
        WardBedId = bed.Id;
        Phase = PatientPhase.WalkingToObject;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, bed));
    }

    private void WardStep(Simulation simulation, Humanoid humanoid, Room ward)
    {
        // Each loop of the bed use subtracts the ward's healing amount from the work, and reaching
        // zero interrupts the use. Done then treats and discharges the patient. Example: work of
        // 300 with healing of 50 stops on the sixth loop.
        switch (Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done)
        {
            case ObjectUseEvent.Loop:
                if ((_wardWork -= RoomVisits.WardHealingAmount(simulation, ward)) <= 0)
                {
                    Use!.Interrupt();
                }
                break;
            case ObjectUseEvent.Done:
                Use = null;
                DealtWith(simulation, ward, humanoid);
                LeaveRoom(simulation, humanoid);
                break;
        }
    }

    private void GeneralDiagnosisStep(Simulation simulation, Humanoid humanoid)
    {
        // Screen routine: undress, walk to the trolley, be examined, walk back, dress. The room's
        // patient object here is the screen. Losing it or the room redresses the patient and
        // leaves.
        if (simulation.FindEntity(TargetId) is not Room room
            || RoomVisits.PatientObject(simulation, room) is not { } screen)
        {
            EndScreenUse(humanoid, null);
            LeaveRoom(simulation, humanoid);
            return;
        }
        RoomObject? examiner = RoomVisits.ExaminingObject(simulation, room);
        switch (Phase)
        {
            case PatientPhase.Undressing:
                if (Use is not null && Use.Update(simulation, humanoid) != ObjectUseEvent.Done)
                {
                    break;
                }
                Use = null;
                // The clothes shown on the screen are the humanoid's layer 1; EndScreenUse clears
                // them again.
                screen.HangingClothes = humanoid.Layers[1];
                // In the operating theatre the patient goes to the table's secondary tile;
                // elsewhere to the main tile, and the doctor is told. With no staff present or no
                // examining object, the patient dresses again without being examined.
                if (room.StaffPresent && examiner is not null
                    && string.Equals(room.RoomType, "operating_theatre", StringComparison.Ordinal))
                {
                    Phase = PatientPhase.WalkingToTrolley;
                    humanoid.WalkTo(simulation, RoomVisits.SecondaryUseTile(simulation, examiner));
                }
                else if (room.StaffPresent && examiner is not null)
                {
                    Phase = PatientPhase.WalkingToTrolley;
                    humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, examiner));
                    if (simulation.FindEntity(room.StaffId) is Humanoid doctor
                        && doctor.Behaviour is DoctorBehaviour diagnostician)
                    {
                        diagnostician.OnPatientUndressed(simulation, doctor, room);
                    }
                }
                else
                {
                    WalkBackToScreen(simulation, humanoid, screen);
                }
                break;
            case PatientPhase.WalkingToTrolley:
                Phase = PatientPhase.AtTrolley;
                break;
            case PatientPhase.AtTrolley:
                // The examination starts only once the doctor is at the trolley and standing
                // still; until then the patient waits here on each update.
                if (examiner is null || !room.StaffPresent)
                {
                    WalkBackToScreen(simulation, humanoid, screen);
                }
                else if (string.Equals(room.RoomType, "operating_theatre", StringComparison.Ordinal))
                {
                    StartOperation(simulation, humanoid, room, examiner);
                }
                else if (simulation.FindEntity(room.StaffId) is Humanoid doctor
                    && doctor.Behaviour is DoctorBehaviour diagnostician
                    && diagnostician.Phase == DoctorPhase.AtTrolley && !doctor.IsMoving)
                {
                    if (string.Equals(room.RoomType, "scanner", StringComparison.Ordinal))
                    {
                        Use = ObjectUse.Start(simulation, humanoid, examiner, prolonged: true, alwaysProlonged: false);
                        Phase = PatientPhase.OnTrolley;
                        diagnostician.StartShield(simulation, doctor, room);
                    }
                    else
                    {
                        bool isCardiogram = string.Equals(room.RoomType, "cardiogram", StringComparison.Ordinal);
                        TrolleyUse = MultiObjectUse.Start(simulation, humanoid, examiner, doctor,
                            layer3: -1, inUseRounds: 0, invisiblePhases: null,
                            cardiogram: isCardiogram);
                        Phase = PatientPhase.OnTrolley;
                        // If MultiObjectUse.Start returns null, the patient counts as examined at
                        // once, and the OnTrolley step finishes on the next update.
                        IsExamined = TrolleyUse is null;
                    }
                }
                break;
            case PatientPhase.OnTrolley:
                if (Use is not null)
                {
                    if (Use.Update(simulation, humanoid) != ObjectUseEvent.Done)
                    {
                        break;
                    }
                    Use = null;
                }
                else if (TrolleyUse is not null)
                {
                    // In the operating theatre the surgeon drives the use, and it is held while
                    // the other surgeon is still operating.
                    bool onTheTable = string.Equals(room.RoomType, "operating_theatre", StringComparison.Ordinal);
                    Humanoid userWith = onTheTable
                        && simulation.FindEntity(room.StaffId) is Humanoid surgeon
                        ? surgeon : humanoid;
                    TrolleyUse.HoldInUse = onTheTable
                        && RoomVisits.Surgeons(simulation, room).Any(s => s.Id != userWith.Id
                            && s.Behaviour is DoctorBehaviour { Phase: DoctorPhase.OtOperating });
                    if (TrolleyUse.Update(simulation, userWith) != ObjectUseEvent.Done)
                    {
                        break;
                    }
                }
                TrolleyUse = null;
                IsExamined = true;
                // Each surgeon is told of the operation first, and only then are pending staff
                // moves applied to them.
                if (string.Equals(room.RoomType, "operating_theatre", StringComparison.Ordinal))
                {
                    foreach (Humanoid doctor in RoomVisits.Surgeons(simulation, room))
                    {
                        ((DoctorBehaviour)doctor.Behaviour).OnOperated();
                    }
                    foreach (Humanoid doctor in RoomVisits.Surgeons(simulation, room))
                    {
                        StaffMoving.MovePending(simulation, doctor);
                    }
                }
                if (simulation.FindEntity(room.StaffId) is Humanoid doctor2
                    && doctor2.Behaviour is DoctorBehaviour diagnostician2)
                {
                    diagnostician2.OnExamined(room);
                }
                WalkBackToScreen(simulation, humanoid, screen);
                break;
            case PatientPhase.WalkingBackToScreen:
                Phase = PatientPhase.Dressing;
                UseScreen(simulation, humanoid, screen);
                break;
            case PatientPhase.Dressing:
                if (Use is not null && Use.Update(simulation, humanoid) != ObjectUseEvent.Done)
                {
                    break;
                }
                EndScreenUse(humanoid, screen);
                // Examined: the room counts as visited. Not examined: a treatment or research visit
                // just looks for a room again; a diagnosis room goes back at the end of the list and
                // is the next one chosen.
                if (IsExamined)
                {
                    RoomVisits.DealtWithPatient(simulation, room);
                }
                else if (Seeking is RoomSeek.Treatment or RoomSeek.Research)
                {
                    Next = AfterRoom.SeekRoom;
                }
                else
                {
                    _availableDiagnosisRooms.Add(room.RoomType);
                    Next = AfterRoom.SeekRoom;
                    Seeking = RoomSeek.Diagnosis;
                    DiagnosisRoomIndex = _availableDiagnosisRooms.Count - 1;
                }
                LeaveRoom(simulation, humanoid);
                break;
        }
    }

    private void MachineStep(Simulation simulation, Humanoid humanoid, Room room)
    {
        // Machine routine for rooms without a screen. The patient waits at the machine until its
        // operator is ready, then runs it with room-specific rounds or a shared use. Finally the
        // cure's look changes are applied and the patient leaves. The first two AtTrolley cases
        // must stay in this order, since the second matches any seek and the first singles out
        // treatment and research.
        RoomObject? machine = RoomVisits.ExaminingObject(simulation, room);
        switch (Phase)
        {
            case PatientPhase.AtTrolley
                when (machine is null || !room.StaffPresent)
                    && Seeking is RoomSeek.Treatment or RoomSeek.Research:
                Next = AfterRoom.SeekRoom;
                LeaveRoom(simulation, humanoid);
                break;
            case PatientPhase.AtTrolley when machine is null || !room.StaffPresent:
                // Lost the machine or its operator: the room is tried again later.
                _availableDiagnosisRooms.Add(room.RoomType);
                Next = AfterRoom.SeekRoom;
                Seeking = RoomSeek.Diagnosis;
                DiagnosisRoomIndex = _availableDiagnosisRooms.Count - 1;
                LeaveRoom(simulation, humanoid);
                break;
            case PatientPhase.AtTrolley:
                // The fracture clinic is run by a nurse.
                if (string.Equals(room.RoomType, "fracture_clinic", StringComparison.Ordinal))
                {
                    // The fracture clinic starts only with its nurse at the station and standing
                    // still.
                    if (simulation.FindEntity(room.StaffId) is Humanoid nurse
                        && nurse.Behaviour is NurseBehaviour machineOperator && machineOperator.IsAtStation
                        && !nurse.IsMoving)
                    {
                        TrolleyUse = MultiObjectUse.Start(simulation, humanoid, machine!, nurse,
                            layer3: -1, inUseRounds: 0, invisiblePhases: null, cardiogram: false);
                        Phase = PatientPhase.OnTrolley;
                    }
                    break;
                }
                if (simulation.FindEntity(room.StaffId) is Humanoid doctor
                    && doctor.Behaviour is DoctorBehaviour diagnostician
                    && diagnostician.Phase == DoctorPhase.AtTrolley && !doctor.IsMoving)
                {
                    if (string.Equals(room.RoomType, "electrolysis", StringComparison.Ordinal))
                    {
                        // Example: skill 500 gives 0.5, and a roll of 2 gives 3 rounds before
                        // stopping can be tried.
                        decimal skill = (decimal)(doctor.Profile?.Skill ?? 0) / 1000;
                        decimal speed = (2 - skill) * simulation.Random.NextInclusive(1, 5);
                        _machineRounds = speed;
                        _electrolysisFatigue = doctor.Fatigue;
                        // Before the machine runs, the patient becomes a standard male, or a
                        // standard female with new random layers.
                        if (simulation.Random.NextInclusive(0, 1) == 1)
                        {
                            humanoid.Type = HumanoidType.StandardMalePatient;
                        }
                        else
                        {
                            humanoid.Type = HumanoidType.StandardFemalePatient;
                            humanoid.SetLayer(0, (byte)(simulation.Random.NextInclusive(1, 4) * 2));
                            humanoid.SetLayer(1, (byte)(simulation.Random.NextInclusive(0, 3) * 2));
                            humanoid.SetLayer(2, 0);
                        }
                        Use = ObjectUse.Start(simulation, humanoid, machine!, prolonged: true, alwaysProlonged: false);
                        diagnostician.StartShield(simulation, doctor, room);
                    }
                    else if (string.Equals(room.RoomType, "dna_fixer", StringComparison.Ordinal))
                    {
                        // A patient switched back to whichever of the two sexes is human-looking.
                        humanoid.Type = humanoid.Type == HumanoidType.AlienFemalePatient
                            ? HumanoidType.StandardFemalePatient : HumanoidType.StandardMalePatient;
                        Use = ObjectUse.Start(simulation, humanoid, machine!, prolonged: false, alwaysProlonged: false);
                        diagnostician.StartShield(simulation, doctor, room);
                    }
                    else if (string.Equals(room.RoomType, "hair_restoration", StringComparison.Ordinal))
                    {
                        // With zero rounds, the first loop interrupts the use.
                        _machineRounds = 0;
                        Use = ObjectUse.Start(simulation, humanoid, machine!, prolonged: true, alwaysProlonged: false);
                        diagnostician.StartShield(simulation, doctor, room);
                    }
                    else if (string.Equals(room.RoomType, "x_ray", StringComparison.Ordinal))
                    {
                        decimal skill = (decimal)(doctor.Profile?.Skill ?? 0) / 1000;
                        // Example: skill 0.5 and a roll of 3 give 4.5 rounds, and the generic
                        // count below interrupts on the sixth loop.
                        _machineRounds = simulation.Random.NextInclusive(2, 4) * (2 - skill);
                        Use = ObjectUse.Start(simulation, humanoid, machine!, prolonged: true, alwaysProlonged: false);
                        diagnostician.StartShield(simulation, doctor, room);
                    }
                    else if (string.Equals(room.RoomType, "decontamination", StringComparison.Ordinal))
                    {
                        decimal skill = (decimal)(doctor.Profile?.Skill ?? 0) / 1000;
                        // Example: a roll of 0.8 with skill 0.4 gives 2.0, so rounds become 0 and
                        // the use is prolonged. Any chance below 2 makes rounds negative, and
                        // the first loop stops the machine.
                        decimal chance = (decimal)simulation.Random.Next(1000000) / 1000000 * 3 - skill;
                        _machineRounds = chance - 2;
                        Use = ObjectUse.Start(simulation, humanoid, machine!, prolonged: chance >= 1, alwaysProlonged: false);
                        diagnostician.StartShield(simulation, doctor, room);
                    }
                    else if (string.Equals(room.RoomType, "research", StringComparison.Ordinal))
                    {
                        // In the research room the doctor is the primary user of the machine, with
                        // the patient as the other party, the reverse of the default below.
                        TrolleyUse = MultiObjectUse.Start(simulation, doctor, machine!, humanoid,
                            layer3: -1, inUseRounds: 0, invisiblePhases: (-4, 5), cardiogram: false);
                    }
                    else if (string.Equals(room.RoomType, "jelly_vat", StringComparison.Ordinal))
                    {
                        TrolleyUse = MultiObjectUse.Start(simulation, doctor, machine!, humanoid,
                            layer3: -1, inUseRounds: 0, invisiblePhases: (-3, 4), cardiogram: false);
                    }
                    else if (string.Equals(room.RoomType, "blood_machine", StringComparison.Ordinal))
                    {
                        // Two to four in-use rounds are passed for the blood machine.
                        TrolleyUse = MultiObjectUse.Start(simulation, doctor, machine!, humanoid,
                            layer3: -1, inUseRounds: simulation.Random.NextInclusive(2, 4),
                            invisiblePhases: null, cardiogram: false);
                    }
                    else
                    {
                        TrolleyUse = MultiObjectUse.Start(simulation, humanoid, machine!, doctor,
                            layer3: -1, inUseRounds: 0, invisiblePhases: null, cardiogram: false);
                    }
                    Phase = PatientPhase.OnTrolley;
                }
                break;
            case PatientPhase.OnTrolley:
                if (Use is not null)
                {
                    ObjectUseEvent each = Use.Update(simulation, humanoid);
                    if (each == ObjectUseEvent.Loop
                        && string.Equals(room.RoomType, "electrolysis", StringComparison.Ordinal))
                    {
                        _machineRounds--;
                        // Once the rounds run out, each loop stops the machine with a chance of
                        // 0.1 plus twice one minus the copied fatigue. Example: fatigue 0.7 gives
                        // 0.7, and fatigue 0.55 or less makes the chance 1 or more.
                        if (_machineRounds <= 0
                            && (decimal)simulation.Random.Next(1000000) / 1000000
                                <= 0.1m + 2 * (1 - _electrolysisFatigue))
                        {
                            Use.Interrupt();
                        }
                    }
                    else if (each == ObjectUseEvent.Loop)
                    {
                        // Checked before the decrement, so the use is interrupted on the first
                        // loop that starts at 0 or less.
                        if (_machineRounds <= 0)
                        {
                            Use.Interrupt();
                        }
                        _machineRounds--;
                    }
                    if (each != ObjectUseEvent.Done)
                    {
                        break;
                    }
                    Use = null;
                }
                else if (TrolleyUse is not null)
                {
                    // Where the doctor runs the machine, the staff member drives the shared use;
                    // otherwise the patient does.
                    Humanoid onMachine = RoomVisits.DoctorUsesMachine(room.RoomType)
                        && simulation.FindEntity(room.StaffId) is Humanoid staff ? staff : humanoid;
                    if (TrolleyUse.Update(simulation, onMachine) != ObjectUseEvent.Done)
                    {
                        break;
                    }
                }
                TrolleyUse = null;
                // A research visit ends in autopsy rather than leaving.
                if (string.Equals(room.RoomType, "research", StringComparison.Ordinal))
                {
                    Autopsied(simulation, humanoid, room);
                    break;
                }
                if (string.Equals(room.RoomType, "fracture_clinic", StringComparison.Ordinal))
                {
                    // Layers 2 to 4 are cleared after the fracture clinic.
                    humanoid.SetLayer(2, 0);
                    humanoid.SetLayer(3, 0);
                    humanoid.SetLayer(4, 0);
                    if (simulation.FindEntity(room.StaffId) is Humanoid staff
                        && staff.Behaviour is NurseBehaviour machineOperator)
                    {
                        machineOperator.OnExamined(room);
                    }
                }
                if (string.Equals(room.RoomType, "hair_restoration", StringComparison.Ordinal))
                {
                    // Hair restoration adds 2 to layer 0.
                    humanoid.SetLayer(0, (byte)(humanoid.Layers[0] + 2));
                }
                if (string.Equals(room.RoomType, "slack_tongue", StringComparison.Ordinal))
                {
                    // A slack male patient becomes standard; other patients have layer 0 shifted
                    // down when it is high enough.
                    if (humanoid.Type == HumanoidType.SlackMalePatient)
                    {
                        humanoid.Type = HumanoidType.StandardMalePatient;
                    }
                    else if (humanoid.Layers[0] >= SlackTongueLayerShift)
                    {
                        humanoid.SetLayer(0, (byte)(humanoid.Layers[0] - SlackTongueLayerShift));
                    }
                }
                if (string.Equals(room.RoomType, "inflation", StringComparison.Ordinal)
                    && humanoid.Layers[0] >= InflatedHeadLayerShift)
                {
                    humanoid.SetLayer(0, (byte)(humanoid.Layers[0] - InflatedHeadLayerShift));
                }
                if (simulation.FindEntity(room.StaffId) is Humanoid doctor2
                    && doctor2.Behaviour is DoctorBehaviour diagnostician2)
                {
                    diagnostician2.OnExamined(room);
                }
                RoomVisits.DealtWithPatient(simulation, room);
                LeaveRoom(simulation, humanoid);
                break;
        }
    }

    /// <summary>
    /// The patient is autopsied: research points are gained, the hospital may be found out,
    /// and the patient is removed.
    /// </summary>
    private void Autopsied(Simulation simulation, Humanoid humanoid, Room room)
    {
        // Research points are added for a known disease. Discovery: with average happiness under
        // 0.25, a roll of 2 or 3 on 1 to 3 finds out, two chances in three; otherwise only a 1
        // does, one in three.
        if (simulation.FindEntity(room.StaffId) is Humanoid researcher
            && researcher.Behaviour is DoctorBehaviour diagnostician)
        {
            diagnostician.OnExamined(room);
        }
        // The room is freed here because an autopsied patient never goes through LeavingRoom.
        room.PatientId = 0;

        // HospitalPlayer is used directly as an index into the hospital list.
        Hospital owner = simulation.Hospitals[humanoid.HospitalPlayer];
        if (Disease is { } disease)
        {
            owner.Research.AddPointsForAutopsy(simulation, owner, disease);
        }
        // Unhappy patients are more likely to find out.
        bool unhappy = EndConditions.AverageHappiness(simulation, owner, true, 0) < 0.25m;
        bool findsOut = unhappy
            ? simulation.Random.NextInclusive(1, 3) != 1
            : simulation.Random.NextInclusive(1, 3) == 1;
        if (findsOut)
        {
            owner.ChangeReputationPercent(AutopsyReputationPercent);
            owner.AutopsiesDiscovered++;
        }
        TargetId = 0;
        humanoid.ClearActionAnimation();
        humanoid.StopWalking();
        humanoid.IsDespawning = true;
    }

    private void StartOperation(Simulation simulation, Humanoid humanoid, Room room, RoomObject table)
    {
        // Two surgeons are needed, both standing at their tables; otherwise the patient waits.
        List<Humanoid> surgeons = RoomVisits.Surgeons(simulation, room);
        if (surgeons.Count < 2
            || !surgeons.All(s => !s.IsMoving && s.Behaviour is DoctorBehaviour
                { IsAtTable: true }))
        {
            return;
        }
        // The room's staff member leads the shared use, and the first other surgeon starts
        // operating at the table.
        if (simulation.FindEntity(room.StaffId) is not Humanoid primary)
        {
            return;
        }
        Humanoid other = surgeons.First(s => s.Id != primary.Id);
        ((DoctorBehaviour)other.Behaviour).StartOperating(simulation, other, table);
        TrolleyUse = MultiObjectUse.Start(simulation, primary, table, humanoid,
            layer3: -1, inUseRounds: 0, invisiblePhases: null, cardiogram: false);
        Phase = PatientPhase.OnTrolley;
        // If the use could not start, the patient counts as examined and the OnTrolley step
        // finishes at once.
        IsExamined = TrolleyUse is null;
    }

    private void WalkBackToScreen(Simulation simulation, Humanoid humanoid, RoomObject screen)
    {
        Phase = PatientPhase.WalkingBackToScreen;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, screen));
    }

    private void UseScreen(Simulation simulation, Humanoid humanoid, RoomObject screen)
    {
        // The type changes when the screen use starts, so undressing and dressing both pass
        // through here. Going in, a dressed patient is stripped or gowned; coming out, the default
        // branch uses Dressed to turn the type back.
        Use = ObjectUse.Start(simulation, humanoid, screen, prolonged: true, alwaysProlonged: false);
        // An Elvis patient comes out as a standard male patient.
        if (humanoid.Type == HumanoidType.ElvisPatient)
        {
            humanoid.Type = HumanoidType.StandardMalePatient;
            humanoid.SetLayer(0, 2);
            humanoid.SetLayer(1, (byte)(simulation.Random.NextInclusive(0, 3) * 2));
            humanoid.SetLayer(2, 2);
            return;
        }
        // The surgeon's screen gives a gown rather than stripping.
        HumanoidType stripped = humanoid.Type switch
        {
            HumanoidType.StandardMalePatient when screen.ObjectType == "surgeon_screen"
                => HumanoidType.GownedMalePatient,
            HumanoidType.StandardMalePatient => simulation.Random.NextInclusive(1, 3) switch
            {
                1 => HumanoidType.StrippedMalePatient,
                2 => HumanoidType.StrippedMalePatient2,
                _ => HumanoidType.StrippedMalePatient3
            },
            HumanoidType.StandardFemalePatient when screen.ObjectType == "surgeon_screen"
                => HumanoidType.GownedFemalePatient,
            HumanoidType.StandardFemalePatient => simulation.Random.NextInclusive(1, 3) switch
            {
                1 => HumanoidType.StrippedFemalePatient,
                2 => HumanoidType.StrippedFemalePatient2,
                _ => HumanoidType.StrippedFemalePatient3
            },
            _ => Dressed(humanoid.Type)
        };
        humanoid.Type = stripped;
    }

    /// <summary>
    /// Ends both uses, clears the screen's clothes if there is a screen, and makes sure the patient
    /// is dressed even when the routine was cut short.
    /// </summary>
    private void EndScreenUse(Humanoid humanoid, RoomObject? screen)
    {
        Use = null;
        TrolleyUse = null;
        if (screen is not null)
        {
            screen.HangingClothes = null;
        }
        humanoid.Type = Dressed(humanoid.Type);
        humanoid.ClearActionAnimation();
    }

    /// <summary>
    /// Maps every stripped and gowned type to the standard type of the same sex; any other type is
    /// returned unchanged.
    /// </summary>
    internal static HumanoidType Dressed(HumanoidType type) => type switch
    {
        HumanoidType.StrippedMalePatient or HumanoidType.StrippedMalePatient2
            or HumanoidType.StrippedMalePatient3 or HumanoidType.GownedMalePatient
            => HumanoidType.StandardMalePatient,
        HumanoidType.StrippedFemalePatient or HumanoidType.StrippedFemalePatient2
            or HumanoidType.StrippedFemalePatient3 or HumanoidType.GownedFemalePatient
            => HumanoidType.StandardFemalePatient,
        _ => type
    };

    /// <summary>
    /// Drops the single use and sets LeavingRoom, so the next Update applies Next. If the room or
    /// its door has gone, no walk is started.
    /// </summary>
    private void LeaveRoom(Simulation simulation, Humanoid humanoid)
    {
        Use = null;
        Phase = PatientPhase.LeavingRoom;
        if (simulation.FindEntity(TargetId) is Room room
            && simulation.FindEntity(room.DoorId) is RoomDoor door)
        {
            humanoid.WalkTo(simulation, RoomVisits.OutsideTile(room, door));
        }
    }

    /// <summary>
    /// Waits up to 250 updates for a room to become available, then goes home.
    /// </summary>
    private void WaitOrGoHome(Simulation simulation, Humanoid humanoid)
    {
        // Counts calls. The first sets 250 and takes one off, and the call that finds 0 sends the
        // patient home, the 251st in a row with no success in between. Any success resets Waiting
        // to -1.
        if (Waiting < 0)
        {
            Waiting = 250;
        }
        if (Waiting == 0)
        {
            GoHome(simulation, humanoid, ReputationChange.DidNotLike);
        }
        else
        {
            Waiting--;
        }
    }

    /// <summary>A fed-up patient leaves the queue and goes home.</summary>
    internal void LeaveFedUpWaiting(Simulation simulation, Humanoid humanoid)
    {
        // For a fed-up patient still in line: leaves the queue and goes home with a did-not-like
        // change.
        LeaveQueue(simulation, humanoid);
        Waiting = -1;
        GoHome(simulation, humanoid, ReputationChange.DidNotLike);
    }

    /// <summary>
    /// A fed-up patient in a room stops what they are doing and leaves, except in a ward or
    /// while changing behind a screen.
    /// </summary>
    private void LeaveFedUp(Simulation simulation, Humanoid humanoid)
    {
        switch (Phase)
        {
            // Walking to an object or standing at it untreated: the patient walks out at once,
            // unless changing or in a ward.
            case PatientPhase.WalkingToObject:
            case PatientPhase.StandingAtObject when !IsDealtWith:
                if (!_kingChange
                    && simulation.FindEntity(TargetId) is Room occupied
                    && occupied.RoomType != "ward")
                {
                    LeaveRoom(simulation, humanoid);
                }
                break;
            case PatientPhase.UsingObject:
                // Mid-use, only an object with no machine is interrupted, and only once; the use's
                // Done then takes the patient out. Machine uses are not interrupted here.
                if (!_kingChange
                    && Use is { } current && !current.StopRequested
                    && simulation.FindEntity(current.ObjectId) is RoomObject machine
                    && machine.Machine is null
                    && simulation.FindEntity(TargetId) is Room treatingIn
                    && treatingIn.RoomType != "ward")
                {
                    current.Interrupt();
                }
                break;
        }
    }

    private bool IsCureRoom(Simulation simulation) =>
        IsInRoom && Disease is { } disease
        && simulation.FindEntity(TargetId) is Room room
        && disease.TreatmentRooms.Contains(room.RoomType, StringComparer.Ordinal);

    /// <summary>True while in a room, from entering it to leaving it.</summary>
    private bool IsInRoom => Phase is >= PatientPhase.EnteringRoom and <= PatientPhase.LeavingRoom;
    /// <summary>
    /// Restores full health and clears infection and any pending death.
    /// </summary>
    internal void Cure()
    {
        Health = 1000;
        IsCured = true;
        IsInfected = false;
        IsSetToDie = false;
    }

    internal void AddToTreatmentHistory(TreatmentHistoryEntry entry) => _treatmentHistory.Add(entry);

    /// <summary>Applies the health change held back until the patient leaves the room.</summary>
    private void ApplyPendingHealthChange()
    {
        if (PendingHealthChange == 0)
        {
            return;
        }
        Health = Math.Clamp(Health + PendingHealthChange, 0, 1000);
        PendingHealthChange = 0;
    }

    internal void RecordHealth()
    {
        // Keeps the last 20: at 20 readings the oldest is dropped before the new one is added.
        if (_healthHistory.Count == HealthHistorySize)
        {
            _healthHistory.RemoveAt(0);
        }
        _healthHistory.Add(Health);
    }

    internal void SetToDie() => IsSetToDie = true;
    internal bool IsWaitingForTurn => Phase is PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue
        or PatientPhase.Waiting;

    /// <summary>
    /// Clears every sidetrack before the death is recorded, so no drink, spot animation or bench
    /// carries into dying. An emergency patient is reported to Emergencies as done with false.
    /// Without animation, the patient is removed at once.
    /// </summary>
    internal void Die(Simulation simulation, Humanoid humanoid, bool animated = true)
    {
        IsSetToDie = false;
        DrinksMachineId = 0;
        _drinkUse = null;
        if (SpotAction != PatientSpotAction.None)
        {
            SpotAction = PatientSpotAction.None;
            humanoid.ClearActionAnimation();
        }
        if (BenchId != 0)
        {
            BenchId = 0;
            _benchUse = null;
            _leaveBench = false;
            _nextBench = 0;
            BenchDistance = -1;
            humanoid.ClearActionAnimation();
        }
        Hospital hospital = simulation.Hospitals[humanoid.HospitalPlayer];
        PatientCare.RecordDeath(simulation, humanoid, this);
        if (EmergencyIndex > 0)
        {
            Emergencies.PatientDone(simulation, hospital, false);
        }
        LeaveQueue(simulation, humanoid);
        if (animated)
        {
            StartDying(simulation, humanoid);
            return;
        }
        TargetId = 0;
        humanoid.StopWalking();
        humanoid.IsDespawning = true;
    }

    /// <summary>
    /// The patient steps aside to an idle tile found with a random value from 1 to 24; UpdateDying
    /// waits for that walk to end before the fall.
    /// </summary>
    private void StartDying(Simulation simulation, Humanoid humanoid)
    {
        Phase = PatientPhase.Dying;
        TargetId = 0;
        IsSetToDie = false;
        DyingTicks = 0;
        humanoid.StopWalking();
        humanoid.ClearActionAnimation();
        DyingStage = DyingStage.SteppingAside;
        if (simulation.Pathfinder.TryFindIdleTile(simulation.Map, humanoid.Tile,
                simulation.Random.NextInclusive(1, 24), out TilePosition spot, 0)
            && spot != humanoid.Tile)
        {
            humanoid.WalkTo(simulation, spot);
        }
    }

    /// <summary>
    /// Dying runs in stages with fixed tick counts: Falling for the fall's length, then an optional
    /// Extra. Heaven follows as Rising 11, Wings 11, Hands 15 and Flying 30 ticks before
    /// despawning; hell is handled by UpdateHell. A type with no death animations despawns at once.
    /// </summary>
    private void UpdateDying(Simulation simulation, Humanoid humanoid)
    {
        void Enter(DyingStage stage, AnimationRef animation)
        {
            DyingStage = stage;
            DyingTicks = 0;
            humanoid.SetActionAnimation(simulation, animation, _dieSouth, humanoid.Tile, humanoid.Tile, 0, 1);
        }

        DeathAnimations? animations = simulation.Content.FindDeathAnimations(humanoid.Type);
        if (animations is null)
        {
            humanoid.ClearActionAnimation();
            humanoid.IsDespawning = true;
            return;
        }
        if (DyingStage == DyingStage.SteppingAside)
        {
            if (humanoid.IsMoving)
            {
                return;
            }
            _dieSouth = simulation.Random.NextInclusive(0, 1) != 1;
            // A patient with baldness has layer 0 set to 2 before falling.
            if (DiseaseId == "baldness")
            {
                humanoid.SetLayer(0, 2);
            }
            _toHell = IsMalePatient(humanoid.Type) && DiseaseId != "bloaty_head"
                && simulation.Random.NextInclusive(1, 100) <= 65;
            Enter(DyingStage.Falling, animations.Fall);
            return;
        }
        if (UpdateHell(simulation, humanoid))
        {
            return;
        }
        DyingTicks++;
        int length = DyingStage switch
        {
            DyingStage.Falling => animations.FallLength ?? animations.Fall.Length,
            DyingStage.Extra => animations.Extra?.Length ?? 0,
            DyingStage.Rising or DyingStage.Wings => 11,
            DyingStage.Hands => 15,
            _ => 30
        };
        if (DyingTicks < length)
        {
            return;
        }
        switch (DyingStage)
        {
            // The route only splits after the fall and any extra; an ended Extra reaches the same
            // choice.
            case DyingStage.Falling when animations.Extra is { } extra:
                Enter(DyingStage.Extra, extra);
                return;
            case DyingStage.Falling or DyingStage.Extra:
                break;
            case DyingStage.Rising:
                if (humanoid.Type == HumanoidType.SlackFemalePatient && humanoid.Layers[0] >= SlackTongueLayerShift)
                {
                    humanoid.SetLayer(0, (byte)(humanoid.Layers[0] - SlackTongueLayerShift));
                }
                Enter(DyingStage.Wings, animations.Wings);
                return;
            case DyingStage.Wings:
                Enter(DyingStage.Hands, animations.Hands);
                return;
            case DyingStage.Hands:
                Enter(DyingStage.Flying, animations.Fly);
                return;
            default:
                humanoid.ClearActionAnimation();
                humanoid.IsDespawning = true;
                return;
        }
        // The hell stages use the standard male animations, so the type is changed first.
        if (_toHell)
        {
            humanoid.Type = HumanoidType.StandardMalePatient;
            Humanoid? reaper = GrimReaperBehaviour.TrySpawn(simulation, humanoid);
            if (reaper is not null)
            {
                ReaperId = reaper.Id;
                Enter(DyingStage.OnGround, OnGroundMale);
                return;
            }
            // No room for the reaper: they rise to heaven instead.
            _toHell = false;
            Enter(DyingStage.Wings,
                simulation.Content.FindDeathAnimations(HumanoidType.StandardMalePatient)?.Wings ?? animations.Wings);
            return;
        }
        Enter(DyingStage.Rising, animations.Rise);
    }

    private static bool IsMalePatient(HumanoidType type) => type is HumanoidType.StandardMalePatient
        or HumanoidType.StrippedMalePatient or HumanoidType.StrippedMalePatient2
        or HumanoidType.StrippedMalePatient3 or HumanoidType.GownedMalePatient
        or HumanoidType.SlackMalePatient or HumanoidType.ChewbaccaPatient
        or HumanoidType.AlternateMalePatient or HumanoidType.AlienMalePatient
        or HumanoidType.TransparentMalePatient or HumanoidType.InvisiblePatient
        or HumanoidType.ElvisPatient;

    /// <summary>
    /// Moves an on-ground patient to AwaitingRise, which UpdateHell counts through for 20 ticks
    /// before the rise.
    /// </summary>
    internal void ReaperReady(Humanoid humanoid)
    {
        if (DyingStage == DyingStage.OnGround)
        {
            DyingStage = DyingStage.AwaitingRise;
            DyingTicks = 0;
        }
    }

    /// <summary>The way down with the grim reaper; false when not on it.</summary>
    private bool UpdateHell(Simulation simulation, Humanoid humanoid)
    {
        // Returns true for every hell stage, so UpdateDying skips its own timing for them. On the
        // ground the patient waits for ReaperReady, and despawns if the reaper has gone.
        Humanoid? reaper = simulation.FindEntity(ReaperId) as Humanoid;
        switch (DyingStage)
        {
            case DyingStage.OnGround:
                if (reaper?.Behaviour is not GrimReaperBehaviour)
                {
                    humanoid.ClearActionAnimation();
                    humanoid.IsDespawning = true;
                }
                return true;
            case DyingStage.AwaitingRise:
                if (++DyingTicks >= 20)
                {
                    AnimationRef rise = simulation.Content.FindDeathAnimations(HumanoidType.StandardMalePatient)!.RiseHell;
                    DyingStage = DyingStage.RisingToHell;
                    DyingTicks = 0;
                    humanoid.SetActionAnimation(simulation, rise, _dieSouth, humanoid.Tile, humanoid.Tile, 0, 1);
                }
                return true;
            case DyingStage.RisingToHell:
                if (++DyingTicks >= simulation.Content.FindDeathAnimations(HumanoidType.StandardMalePatient)!.RiseHell.Length)
                {
                    humanoid.ClearActionAnimation();
                    DyingStage = DyingStage.WalkingToHole;
                    DyingTicks = 0;
                }
                return true;
            case DyingStage.WalkingToHole:
                if (humanoid.IsMoving)
                {
                    return true;
                }
                if (reaper?.Behaviour is not GrimReaperBehaviour grim)
                {
                    humanoid.IsDespawning = true;
                    return true;
                }
                // The patient steps to the reaper's use tile, then onto the hole. Reaching the
                // hole starts the fall and calls PatientFell; if no walk can start, a raw step
                // moves them.
                TilePosition next = humanoid.Tile == grim.PatientUseTile || humanoid.Tile == grim.HoleTile
                    ? grim.HoleTile : grim.PatientUseTile;
                if (humanoid.Tile == grim.HoleTile)
                {
                    DyingStage = DyingStage.FallingIn;
                    DyingTicks = 0;
                    humanoid.SetActionAnimation(simulation, GrimReaperBehaviour.FallingIn, false,
                        grim.HoleTile, grim.HoleTile, 0, 1);
                    grim.PatientFell(simulation, reaper!);
                }
                else if (!humanoid.WalkTo(simulation, next))
                {
                    humanoid.RawStepTo(next);
                }
                return true;
            case DyingStage.FallingIn:
                if (++DyingTicks >= GrimReaperBehaviour.FallingIn.Length)
                {
                    humanoid.ClearActionAnimation();
                    humanoid.IsDespawning = true;
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Removes the patient from whichever queue their phase names; outside the queue phases nothing
    /// happens.
    /// </summary>
    private void LeaveQueue(Simulation simulation, Humanoid humanoid)
    {
        CurrentQueue(simulation)?.Remove(simulation, humanoid.Id);
    }

    /// <summary>
    /// Aborts the shared use through its primary user: the staff member when the patient is the
    /// other party, the patient otherwise. The examination is cleared and an OnTrolley patient
    /// drops back to AtTrolley, so the step methods wait for staff again.
    /// </summary>
    internal void AbortTrolleyUse(Simulation simulation, Humanoid humanoid, Humanoid staff)
    {
        if (TrolleyUse is not { } use)
        {
            return;
        }
        use.Abort(simulation, use.UseWithId == humanoid.Id ? staff : humanoid);
        TrolleyUse = null;
        IsExamined = false;
        if (Phase == PatientPhase.OnTrolley)
        {
            Phase = PatientPhase.AtTrolley;
        }
    }

    /// <summary>
    /// A reception desk was removed: patients walking to it or queueing at it look for
    /// another.
    /// </summary>
    internal void LeaveRemovedDesk(int deskId)
    {
        if (TargetId == deskId && Phase is PatientPhase.WalkingToReception
            or PatientPhase.InReceptionQueue)
        {
            Phase = PatientPhase.SeekReception;
            TargetId = 0;
            Waiting = -1;
        }
    }

    /// <summary>
    /// The queue follows from phase and target: the desk's queue for reception and the room's door
    /// queue otherwise. It is null when the patient is not queueing or the target has gone.
    /// </summary>
    internal HumanoidQueue? CurrentQueue(Simulation simulation) => Phase switch
    {
        PatientPhase.InReceptionQueue => (simulation.FindEntity(TargetId) as RoomObject)?.Desk?.Queue,
        PatientPhase.InDoorQueue => (simulation.FindEntity(TargetId) as Room)?.DoorQueue,
        _ => null
    };

    /// <summary>
    /// With a reason, the patient is recorded as not cured and given a mood. The home tile is a
    /// random spawn point, or the current tile if there are none. A patient mid-drink or mid-spot
    /// action starts no walk; the GoingHome case in Update walks them once the sidetrack ends. A
    /// patient only walking to a drink gives it up.
    /// </summary>
    private void GoHome(Simulation simulation, Humanoid humanoid, ReputationChange? reason = null)
    {
        if (reason is { } reputation)
        {
            PatientCare.NotCured(simulation, humanoid, this, reputation);
            HomeMood = reputation == ReputationChange.OverPriced
                ? PatientHomeMood.SadMoney : PatientHomeMood.Exit;
        }
        if (!IsCountedInReputation)
        {
            PatientCare.CountForReputation(simulation, humanoid, this, 0);
        }
        Phase = PatientPhase.GoingHome;
        TargetId = 0;
        IReadOnlyList<TilePosition> spawns = simulation.Arrivals.SpawnPointsOf(simulation.Map);
        HomeTile = spawns.Count > 0 ? spawns[simulation.Random.Next(spawns.Count)] : humanoid.Tile;
        if (DrinksMachineId != 0 && _drinkUse is not null || SpotAction != PatientSpotAction.None)
        {
            return;
        }
        // Off a bench first; the walk home starts once they are up.
        if (BenchId != 0)
        {
            LeaveBench(simulation, humanoid);
            return;
        }
        DrinksMachineId = 0;
        if (!humanoid.WalkTo(simulation, HomeTile))
        {
            HomeTile = humanoid.Tile;
        }
    }

    /// <summary>
    /// Writes every field in a fixed order that ReadState mirrors. A new field must be appended and
    /// read behind a version check in ReadState, or older saves would be read out of step.
    /// </summary>
    protected override void WriteState(SimWriter writer)
    {
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(TargetId);
        writer.WriteTile(QueueTile);
        writer.WriteTile(QueueFace);
        writer.WriteInt32(Waiting);
        writer.WriteTile(HomeTile);
        ObjectUse.WriteOptional(writer, Use);
        writer.WriteString(DiseaseId);
        writer.WriteInt32(DiagnosisProgress);
        writer.WriteBool(IsDiagnosed);
        // Lists are written as a count followed by the items.
        writer.WriteInt32(_availableDiagnosisRooms.Count);
        foreach (string room in _availableDiagnosisRooms)
        {
            writer.WriteString(room);
        }
        writer.WriteInt32(PayAmount);
        writer.WriteInt32(InsuranceCompany);
        writer.WriteByte((byte)Seeking);
        writer.WriteInt32(DiagnosisRoomIndex);
        writer.WriteByte((byte)Next);
        writer.WriteBool(IsDealtWith);
        writer.WriteInt32(CureRoomsVisited);
        writer.WriteBool(IsExamined);
        MultiObjectUse.WriteOptional(writer, TrolleyUse);
        writer.WriteInt32(Health);
        writer.WriteBool(IsSetToDie);
        writer.WriteInt32(EmergencyIndex);
        writer.WriteBool(IsCured);
        writer.WriteBool(IsInfected);
        writer.WriteBool(IsVaccinated);
        writer.WriteBool(IsUnderInfectionAttempt);
        writer.WriteBool(HasPassedReception);
        writer.WriteBool(IsMarkedForVaccination);
        writer.WriteInt32(VaccinatingNurseId);
        writer.WriteInt32(ContagiousStrength);
        writer.WriteBool(IsCoverUpMarked);
        writer.WriteByte((byte)_question);
        writer.WriteInt32(LitterCount);
        writer.WriteInt32(DrinkStock);
        writer.WriteInt32(Bowel);
        writer.WriteInt32(Nausea);
        writer.WriteInt32(DrinksMachineId);
        ObjectUse.WriteOptional(writer, _drinkUse);
        writer.WriteByte((byte)SpotAction);
        writer.WriteInt32(_spotTimer);
        writer.WriteBool(_spotSouth);
        writer.WriteByte((byte)DyingStage);
        writer.WriteInt32(DyingTicks);
        writer.WriteBool(_dieSouth);
        writer.WriteBool(_toHell);
        writer.WriteInt32(ReaperId);
        writer.WriteByte(HasFallen);
        writer.WriteBool(_shakeFist);
        writer.WriteBool(HasVomited);
        writer.WriteBool(IsNeedingToilet);
        writer.WriteByte((byte)GoingToToilet);
        writer.WriteDecimal(_machineRounds);
        writer.WriteInt32(ToiletObjectId);
        writer.WriteInt32(_looRounds);
        writer.WriteInt32(_sinkWait);
        writer.WriteInt32(WardBedId);
        writer.WriteDecimal(_wardWork);
        writer.WriteDecimal(_electrolysisFatigue);
        writer.WriteString(_afterToiletsRoom);
        writer.WriteBool(_afterToiletsReception);
        writer.WriteBool(IsThirsty);
        writer.WriteBool(IsSad);
        writer.WriteInt32(_healthHistory.Count);
        foreach (int share in _healthHistory)
        {
            writer.WriteInt32(share);
        }
        writer.WriteInt32(_treatmentHistory.Count);
        foreach (TreatmentHistoryEntry entry in _treatmentHistory)
        {
            writer.WriteByte((byte)entry.Kind);
            writer.WriteString(entry.Id);
        }
        writer.WriteInt32(BenchId);
        ObjectUse.WriteOptional(writer, _benchUse);
        writer.WriteInt32(BenchDistance);
        writer.WriteBool(_leaveBench);
        writer.WriteInt32(_nextBench);
        writer.WriteInt32(_benchDrink);
        writer.WriteBool(_kingChange);
        writer.WriteByte((byte)HomeMood);
        writer.WriteBool(IsFedUp);
        writer.WriteBool(IsCountedInReputation);
        writer.WriteInt32(Wallet);
        writer.WriteInt32(DiagnosisDifficulty);
        writer.WriteBool(IsWrongGuess);
        writer.WriteInt32(PendingHealthChange);
        writer.WriteInt32(LeaveCount);
    }

    /// <summary>
    /// Reads the fields in WriteState's order, checking enum bytes and ranges and throwing
    /// InvalidDataException on a bad value. Version 0 is treated as the newest format. Older
    /// versions skip the fields they lack, which keep their defaults, and old 0-to-1 shares are
    /// converted.
    /// </summary>
    internal static PatientBehaviour ReadState(SimReader reader)
    {
        PatientBehaviour behaviour = new()
        {
            Phase = (PatientPhase)reader.ReadByte(), TargetId = reader.ReadInt32(),
            QueueTile = reader.ReadTile(), QueueFace = reader.ReadTile(), Waiting = reader.ReadInt32(),
            HomeTile = reader.ReadTile(), Use = ObjectUse.ReadOptional(reader),
            DiseaseId = reader.ReadString(256), DiagnosisProgress = reader.ReadInt32(),
            IsDiagnosed = reader.ReadBool()
        };
        // The save must name a known disease.
        if (behaviour.DiseaseId.Length != 0 && behaviour.Disease is null)
        {
            throw new System.IO.InvalidDataException($"Unknown disease '{behaviour.DiseaseId}'.");
        }
        int rooms = reader.ReadCount(MaxDiagnosisRooms);
        for (int i = 0; i < rooms; i++)
        {
            behaviour._availableDiagnosisRooms.Add(reader.ReadString(256));
        }
        behaviour.PayAmount = reader.ReadInt32();
        behaviour.InsuranceCompany = reader.ReadInt32();
        behaviour.Seeking = (RoomSeek)reader.ReadByte();
        behaviour.DiagnosisRoomIndex = reader.ReadInt32();
        behaviour.Next = (AfterRoom)reader.ReadByte();
        behaviour.IsDealtWith = reader.ReadBool();
        behaviour.CureRoomsVisited = reader.ReadInt32();
        behaviour.IsExamined = reader.ReadBool();
        behaviour.TrolleyUse = MultiObjectUse.ReadOptional(reader);
        // Saves from version 108, or version 0, store whole numbers. Earlier saves store shares
        // from 0 to 1 for health, drink, bowel and the health history.
        bool current = reader.Version >= 108 || reader.Version == 0;
        behaviour.Health = current ? reader.ReadInt32() : ReadOldShare(reader, 1000);
        if (behaviour.Health is < 0 or > 1000)
        {
            throw new System.IO.InvalidDataException($"Patient health {behaviour.Health} is not between 0 and 1000.");
        }
        behaviour.IsSetToDie = reader.ReadBool();
        behaviour.EmergencyIndex = reader.ReadInt32();
        behaviour.IsCured = reader.ReadBool();
        behaviour.IsInfected = reader.ReadBool();
        behaviour.IsVaccinated = reader.ReadBool();
        behaviour.IsUnderInfectionAttempt = reader.ReadBool();
        behaviour.HasPassedReception = reader.ReadBool();
        behaviour.IsMarkedForVaccination = reader.ReadBool();
        behaviour.VaccinatingNurseId = reader.ReadInt32();
        if (reader.Version >= 111 || reader.Version == 0)
        {
            // Saves before version 111 lack contagion strength, so an infected patient loaded from
            // one gets 2.
            behaviour.ContagiousStrength = Math.Max(0, reader.ReadInt32());
            behaviour.IsCoverUpMarked = reader.ReadBool();
        }
        else if (behaviour.IsInfected)
        {
            behaviour.ContagiousStrength = 2;
        }
        // Bytes above 2 are not valid questions.
        byte stored = reader.ReadByte();
        if (stored > 2)
        {
            throw new System.IO.InvalidDataException($"Unknown patient question {stored}.");
        }
        behaviour._question = (PatientQuestion)stored;
        if (current)
        {
            behaviour.LitterCount = Math.Max(0, reader.ReadInt32());
            behaviour.DrinkStock = Math.Clamp(reader.ReadInt32(), 0, 100);
            behaviour.Bowel = Math.Max(0, reader.ReadInt32());
            behaviour.Nausea = Math.Max(0, reader.ReadInt32());
        }
        else
        {
            // Old format: two integers are read and discarded, and drink is stored as a share of
            // thirst, so 0.3 gives a drink stock of 70. Bowel is scaled to 80.
            reader.ReadInt32();
            behaviour.DrinkStock = 100 - ReadOldShare(reader, 100);
            behaviour.Bowel = ReadOldShare(reader, 80);
            reader.ReadInt32();
        }
        behaviour.DrinksMachineId = reader.ReadInt32();
        behaviour._drinkUse = ObjectUse.ReadOptional(reader);
        byte action = reader.ReadByte();
        if (action > 10)
        {
            throw new System.IO.InvalidDataException($"Unknown spot action {action}.");
        }
        behaviour.SpotAction = (PatientSpotAction)action;
        behaviour._spotTimer = reader.ReadInt32();
        behaviour._spotSouth = reader.ReadBool();
        // The dying, reaper and fall fields are read from version 81 on; older saves keep their
        // defaults, including a fall mark of 1.
        if (reader.Version >= 81 || reader.Version == 0)
        {
            byte dying = reader.ReadByte();
            if (dying > 12)
            {
                throw new System.IO.InvalidDataException($"Unknown dying stage {dying}.");
            }
            behaviour.DyingStage = (DyingStage)dying;
            behaviour.DyingTicks = reader.ReadInt32();
            behaviour._dieSouth = reader.ReadBool();
        }
        if (reader.Version >= 81 || reader.Version == 0)
        {
            behaviour._toHell = reader.ReadBool();
            behaviour.ReaperId = reader.ReadInt32();
        }
        if (reader.Version >= 81 || reader.Version == 0)
        {
            byte fallen = reader.ReadByte();
            if (fallen is < 1 or > 3)
            {
                throw new System.IO.InvalidDataException("Bad has_fallen.");
            }
            behaviour.HasFallen = fallen;
            behaviour._shakeFist = reader.ReadBool();
        }
        behaviour.HasVomited = reader.ReadBool();
        behaviour.IsNeedingToilet = reader.ReadBool();
        byte visit = reader.ReadByte();
        if (visit > 2)
        {
            throw new System.IO.InvalidDataException($"Unknown toilet visit {visit}.");
        }
        behaviour.GoingToToilet = (ToiletVisit)visit;
        behaviour._machineRounds = reader.ReadDecimal();
        behaviour.ToiletObjectId = reader.ReadInt32();
        behaviour._looRounds = reader.ReadInt32();
        behaviour._sinkWait = reader.ReadInt32();
        if (reader.Version >= 61 || reader.Version == 0)
        {
            behaviour.WardBedId = reader.ReadInt32();
            behaviour._wardWork = reader.ReadDecimal();
        }
        if (reader.Version >= 67 || reader.Version == 0)
        {
            behaviour._electrolysisFatigue = reader.ReadDecimal();
        }
        behaviour._afterToiletsRoom = reader.ReadString(256);
        behaviour._afterToiletsReception = reader.ReadBool();
        behaviour.IsThirsty = reader.ReadBool();
        behaviour.IsSad = reader.ReadBool();
        int history = reader.ReadCount(HealthHistorySize);
        for (int i = 0; i < history; i++)
        {
            behaviour._healthHistory.Add(current ? Math.Clamp(reader.ReadInt32(), 0, 1000)
                : ReadOldShare(reader, 1000));
        }
        int visited = reader.ReadCount(MaxTreatmentHistory);
        for (int i = 0; i < visited; i++)
        {
            byte kind = reader.ReadByte();
            behaviour._treatmentHistory.Add(new TreatmentHistoryEntry(kind > 2
                ? throw new System.IO.InvalidDataException($"Unknown treatment history line {kind}.")
                : (TreatmentHistoryKind)kind, reader.ReadString(256)));
        }
        if (reader.Version >= 83 || reader.Version == 0)
        {
            behaviour.BenchId = reader.ReadInt32();
            behaviour._benchUse = ObjectUse.ReadOptional(reader);
            behaviour.BenchDistance = reader.ReadInt32();
            behaviour._leaveBench = reader.ReadBool();
            behaviour._nextBench = reader.ReadInt32();
        }
        if (reader.Version >= 84 || reader.Version == 0)
        {
            behaviour._benchDrink = reader.ReadInt32();
        }
        if (reader.Version >= 87 || reader.Version == 0)
        {
            behaviour._kingChange = reader.ReadBool();
        }
        if (reader.Version >= 88 || reader.Version == 0)
        {
            byte mood = reader.ReadByte();
            if (mood > 2) { throw new System.IO.InvalidDataException($"Unknown home mood {mood}."); }
            behaviour.HomeMood = (PatientHomeMood)mood;
        }
        if (reader.Version >= 92 || reader.Version == 0)
        {
            behaviour.IsFedUp = reader.ReadBool();
        }
        // For older saves the && skips the read entirely, so no byte is consumed and the flag is
        // false.
        behaviour.IsCountedInReputation = (reader.Version >= 105 || reader.Version == 0)
            && reader.ReadBool();
        if (reader.Version >= 106 || reader.Version == 0)
        {
            // The wallet is floored at zero; saves before version 106 keep the starting amount.
            behaviour.Wallet = Math.Max(0, reader.ReadInt32());
        }
        if (reader.Version >= 107 || reader.Version == 0)
        {
            behaviour.DiagnosisDifficulty = reader.ReadInt32();
            behaviour.IsWrongGuess = reader.ReadBool();
            behaviour.PendingHealthChange = reader.ReadInt32();
        }
        if (current)
        {
            // LeaveCount is read only from current-format saves; older ones start at 0.
            behaviour.LeaveCount = Math.Max(0, reader.ReadInt32());
        }
        return behaviour;
    }

    /// <summary>Older saves hold a share from 0 to 1; it is scaled to the whole number.</summary>
    private static int ReadOldShare(SimReader reader, int scale) =>
        (int)(Math.Clamp(reader.ReadDecimal(), 0m, 1m) * scale);
}
