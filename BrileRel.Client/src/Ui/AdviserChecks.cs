/*
 * Decides what the adviser tells the player. On each call, Observe samples the player's hospital
 * into a Snapshot and compares it with the sample kept from the previous call. Event advice fires
 * when a sampled count rises or a flag flips, and a second, daily stage runs only on the first
 * call that sees a new game day, choosing advice by the day of the month. The helper methods keep
 * their own flags and AdviceRule back-off counters between calls. A sample whose hours are behind
 * the kept one makes Observe start over from the new sample. The static StaffPlacement and
 * LacksLectureChair checks separately judge whether a doctor or nurse dropped on a tile can work
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.People;
using BrileRel.Sim.Research;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui;

/// <summary>
/// The conditions under which the adviser warns the player about the hospital.
///
/// Each check compares a snapshot of the hospital with the one taken at the previous check,
/// so most advice is given when something changes. The rest is given once a day, on fixed
/// days of the month.
/// </summary>
internal sealed class AdviserChecks(Adviser adviser, Random random)
{
    /// <summary>
    /// The sample from the previous Observe call. It is null until the first call and is replaced
    /// on every call, so each comparison is against the state just before it.
    /// </summary>
    private Snapshot? _last;

    /// <summary>Whether a temperature warning has been given since the last 28th of a month.</summary>
    private bool _temperatureAdvice;

    /// <summary>Whether the one-off reception desk advice has been given.</summary>
    private bool _receptionAdvice;

    /// <summary>
    /// Back-off rules for the plant advice. Each is asked IsReady before speaking and told Spoke
    /// afterwards, and all three are Reset when Observe starts over. With a pause of 20, the second
    /// warning needs more than 2048 ticks after the first, and the third more than 4096.
    /// </summary>
    private readonly AdviceRule _needHandymanForPlants = new(pause: 20);
    /// <summary>
    /// A pause of 15 means the first repeat needs more than 1536 ticks after the first saying: 15
    /// times 1 times 1024, divided by 10.
    /// </summary>
    private readonly AdviceRule _plantCare = new(pause: 15);
    private readonly AdviceRule _tooManyPlants = new(pause: 20);

    /// <summary>
    /// Latches true once any patient of this player exists, so the care and too-many-plants advice
    /// wait for the first patient. It is cleared when Observe starts over.
    /// </summary>
    private bool _seenPatient;

    /// <summary>Whether the adviser has pointed out the first fax.</summary>
    private bool _faxAdvised;

    /// <summary>The month in which a patient leaving without paying was last mentioned.</summary>
    private long _notPayingMonth = -1;
    /// <summary>
    /// The epidemic the one-off epidemic warnings were said of, so a new one starts them over.
    /// </summary>
    private object _epidemicAdvised;
    /// <summary>
    /// Per-epidemic flags, cleared when EpidemicAdvice meets a different epidemic object, so each
    /// warning is said at most once per epidemic.
    /// </summary>
    private bool _saidHurryUp;
    private bool _saidSerious;

    /// <summary>
    /// Whether one of the running cure or death counts has been said this month.
    /// </summary>
    private bool _curedDiedMessage;

    /// <summary>
    /// Whether the one-off pay-rise advice has been given — only the first staff raise
    /// request gets it.
    /// </summary>
    private bool _payRiseAdvised;

    /// <summary>
    /// How many vips this instance has welcomed. Only the first, and only while the hospital's Vips
    /// list is still empty, gets FirstVip instead of VipArrived.
    /// </summary>
    private int _vipsAnnounced;
    /// <summary>The vips already welcomed, by id.</summary>
    private readonly HashSet<int> _announcedVips = new();

    /// <summary>
    /// Sitting ratios are sampled on days divisible by this. A month has about fifteen such days,
    /// so the 15-slot ring holds roughly the last month of samples.
    /// </summary>
    private const int SittingRatioInterval = 2;

    /// <summary>
    /// The share of waiting patients who were sitting, sampled every second game day; null
    /// where too few were waiting to count.
    /// </summary>
    private readonly double?[] _sittingRatios = new double?[15];
    /// <summary>
    /// The next slot of _sittingRatios to overwrite. It wraps to 0 after the last slot, so the
    /// oldest sample is always the one replaced.
    /// </summary>
    private int _sittingIndex;

    /// <summary>
    /// Whether the game started with its tutorial running, which gives some of this advice
    /// itself.
    /// </summary>
    public bool StartedWithTutorial { get; set; }

    /// <summary>
    /// One check. The caller has already checked that the adviser may speak.
    ///
    /// <paramref name="now"/> is the simulation tick the advice is stamped with.
    /// </summary>
    public void Observe(Simulation simulation, int player, OriginalTexts texts, long now)
    {
        // Resolves the advice text against texts with the given placeholder arguments and hands it
        // to the adviser, stamped with the tick of this check.
        void say(Advice advice, params object[] arguments)
            => adviser.Say(advice.Text(texts, arguments), now);

        // Says one of the messages; a fraction below one leaves the rest of the roll silent.
        bool give(Advice[] messages, double fraction = 1)
        {
            // A fraction between 0 and 1 widens the roll so that only that share of rolls lands on
            // a message. Three messages at 1/12 give a range of about 36, so roughly one roll in
            // twelve speaks. Any other fraction, including the default 1, uses the plain message
            // count.
            int range = fraction > 0 && fraction < 1
                ? (int)Math.Floor(messages.Length / fraction)
                : messages.Length;
            // A range of one skips the random call and picks the only message.
            int picked = range == 1 ? 0 : random.Next(range);

            // Picks beyond the end of the list are the silent share of the roll. The result is
            // true only when something was said.
            if (picked < messages.Length)
            {
                say(messages[picked]);

                return true;
            }

            return false;
        }

        // The sample is taken before the start-over test, so it becomes the new baseline in either
        // case.
        Snapshot snapshot = Snapshot.Of(simulation, player);

        // With no earlier sample, or with hours behind the last sample's, there is nothing valid
        // to compare. The check stores the sample, resets the plant back-offs and the patient
        // latch, and says nothing this time.
        if (_last is not { } last || snapshot.Hours < last.Hours)
        {
            // A load jumps time: start again from this sample.
            _last = snapshot;
            _needHandymanForPlants.Reset();
            _plantCare.Reset();
            _tooManyPlants.Reset();
            _seenPatient = false;

            return;
        }

        // Replaced before any advice is chosen; the rest of the method reads the older sample only
        // through the local last.
        _last = snapshot;

        var hospital = simulation.Hospitals[player];

        if (snapshot.Cured > last.Cured)
        {
            // A total of exactly one is the first cure. Later rises are voiced only while no
            // running cure or death count has been said this month.
            if (snapshot.Cured == 1)
            {
                say(FirstCure);
            }
            else if (!_curedDiedMessage)
            {
                // Rolls 0 to 14: 0 says AnotherPatientCured and 1 says PatientsCured, so about two
                // chances in fifteen. A hit sets the monthly flag, which also holds off the death
                // counts until the month turns.
                int rolled = random.Next((int)Math.Floor(15.0));

                _curedDiedMessage = rolled < 2;

                if (_curedDiedMessage)
                {
                    say(rolled == 0 ? AnotherPatientCured : PatientsCured, snapshot.Cured);
                }
            }
        }

        // Any rise is reported once per check, however many discoveries happened between samples.
        if (snapshot.AutopsiesDiscovered > last.AutopsiesDiscovered)
        {
            say(AutopsyDiscovered);
        }

        // These helpers take the same say delegate, so their advice carries this check's tick.
        // PlantAdvice gets a one-argument adapter because its messages have no placeholders.
        HandymanAdvice(snapshot, last, say);
        OneOffAdvice(simulation, player, snapshot, last, say);
        PlantAdvice(simulation, player, a => say(a));

        if (snapshot.Deaths > last.Deaths)
        {
            // The first death is judged by the previous total being zero, whereas the first cure
            // is judged by the new total being one. Several deaths arriving at once from zero
            // still give FirstDeath.
            if (last.Deaths == 0)
            {
                say(FirstDeath);
            }
            else if (!_curedDiedMessage)
            {
                // Math.Floor(10 / 3.0) is 3, so the roll is 0 to 2 and two outcomes in three
                // speak: 0 gives ManyKilled and 1 gives AnotherPatientKilled. As with the cure
                // count, a hit holds off all further counts this month.
                int rolled = random.Next((int)Math.Floor(10 / 3.0));

                _curedDiedMessage = rolled < 2;

                if (_curedDiedMessage)
                {
                    say(rolled == 0 ? ManyKilled : AnotherPatientKilled, snapshot.Deaths);
                }
            }
        }

        // Fires when any staff id is crazy now but was not in the last sample. A doctor who stays
        // crazy is not reported again.
        if (snapshot.Crazy.Except(last.Crazy).Any())
        {
            say(DoctorCrazyOverwork);
        }

        // Only when someone newly asked for a raise, and only the first time.
        if (!_payRiseAdvised && snapshot.RaiseRequests > last.RaiseRequests)
        {
            _payRiseAdvised = true;
            say(PayRise);
        }

        // On the switch to broken, a RadiatorHeat of 10 or more picks BoilerMaximum and anything
        // lower picks BoilerMinimum. The repair is reported on the reverse switch.
        if (snapshot.HeatingBroken && !last.HeatingBroken)
        {
            say(hospital.RadiatorHeat >= 10 ? BoilerMaximum : BoilerMinimum);
        }
        else if (!snapshot.HeatingBroken && last.HeatingBroken)
        {
            say(BoilerResolved);
        }

        if (snapshot.Earthquake && !last.Earthquake)
        {
            say(EarthquakeAlert);
        }
        else if (!snapshot.Earthquake && last.Earthquake)
        {
            // Uses the size from the last sample, which was taken while the quake was still
            // active.
            say(EarthquakeEnded, last.EarthquakeSize);
        }

        // Checked against the last sample's discovered set, so only objects that have newly become
        // discovered produce NewMachineResearched.
        foreach ((string objectType, ObjectResearch research) in hospital.Research.Objects)
        {
            if (research.Discovered && !last.Discovered.Contains(objectType))
            {
                say(NewMachineResearched, UiText.ObjectName(simulation.Content, objectType));
            }
        }

        // Object types missing from the last sample are skipped, so only a rise in an already
        // known improvement level counts.
        foreach ((string objectType, int level) in snapshot.MachineImprovements)
        {
            if (last.MachineImprovements.TryGetValue(objectType, out int before) && level > before)
            {
                say(MachineImproved, UiText.ObjectName(simulation.Content, objectType));
            }
        }

        // A drug counts as improved when its cure effectiveness rose or its cost fell, for a
        // disease present in both samples. If both changed, it is still said only once.
        foreach ((string disease, (int cure, int cost)) in snapshot.Drugs)
        {
            if (last.Drugs.TryGetValue(disease, out (int cure, int cost) before)
                && (cure > before.cure || cost < before.cost))
            {
                // Falls back to the raw disease key when no texts are loaded.
                say(DrugImproved, texts?.DiseaseName(disease) ?? disease);
            }
        }

        if (snapshot.DiagnosisSwitchedOff > last.DiagnosisSwitchedOff)
        {
            // The category name comes from the text tables when they are loaded, otherwise from
            // the enum name. This advice is only ever about Diagnosis.
            ResearchCategory category = ResearchCategory.Diagnosis;

            say(DrugFullyResearched,
                texts?.String(17, (int)category + 1) ?? category.ToString());
        }

        // ── Prices and patients who leave without paying ────────────────────────────
        if (snapshot.PriceAdvices > last.PriceAdvices)
        {
            // The disease and the judgment come from the hospital's latest price advice. If
            // several arrived between samples, only the latest one is voiced.
            string drug = texts?.DiseaseName(hospital.LastPriceAdviceDisease) ?? hospital.LastPriceAdviceDisease;
            Advice judged = hospital.LastPriceJudgment switch
            {
                PriceJudgment.Under => LowPrices,
                PriceJudgment.Over => HighPrices,
                _ => FairPrices,
            };

            say(judged, drug);
        }

        if (snapshot.NotPaying > last.NotPaying)
        {
            // A month key that never repeats: year 2, month 3 gives 27, and year 3, month 3 gives
            // 39.
            long month = simulation.Date.Year * 12L + simulation.Date.Month;

            // Said at most once a month, however many leave.
            if (_notPayingMonth != month)
            {
                _notPayingMonth = month;

                say(PatientNotPaying, texts?.DiseaseName(hospital.LastNotPayingDisease) ?? hospital.LastNotPayingDisease);
            }
        }

        EpidemicAdvice(simulation, hospital, say);

        // ── Promotions ──────────────────────────────────────────────────────────────
        foreach ((int id, Rank rank) in snapshot.Ranks)
        {
            // Only doctors present in both samples count, so a doctor hired since the last check
            // is never reported as promoted.
            if (last.Ranks.TryGetValue(id, out Rank before))
            {
                (bool Gained, int Index, string Name)[] specialisms =
                [
                    (rank.Surgeon && !before.Surgeon, 6, "surgeon"),
                    (rank.Psychiatrist && !before.Psychiatrist, 7, "psychiatrist"),
                    (rank.Researcher && !before.Researcher, 9, "researcher"),
                ];

                // Each specialism gained is reported separately, named from the text tables or,
                // without texts, by the fallback name.
                foreach ((bool gained, int index, string name) in specialisms)
                {
                    if (gained)
                    {
                        say(PromotionToSpecialist, texts?.String(34, index) ?? name);
                    }
                }

                // Leaving junior takes precedence, so a doctor who goes from junior straight to
                // consultant between samples gets only PromotionToDoctor.
                if (before.Junior && !rank.Junior)
                {
                    say(PromotionToDoctor);
                }
                else if (!before.Consultant && rank.Consultant)
                {
                    say(PromotionToConsultant);
                }
            }
        }

        // ── New rooms and the staff they lack ───────────────────────────────────────
        foreach (int roomId in snapshot.ActiveRooms)
        {
            // A room counts as new once it is active and owned by the player. FindEntity must
            // still return a Room for its id.
            if (!last.ActiveRooms.Contains(roomId) && simulation.FindEntity(roomId) is Room room)
            {
                foreach (Advice requirement in RoomRequirements(simulation, player, room.RoomType))
                {
                    // When the game started with the tutorial, the GP's-office doctor requirement
                    // is left out; the other requirements are still said.
                    if (!StartedWithTutorial || requirement != GpsOfficeNeedDoctor)
                    {
                        say(requirement);
                    }
                }
            }
        }

        // ── VIPs ────────────────────────────────────────────────────────────────────
        foreach (Humanoid humanoid in simulation.Entities.OfType<Humanoid>())
        {
            // Each vip is welcomed once, when first seen on one of this player's hospital tiles.
            // Ids stay in _announcedVips for the life of this instance, even across a start-over.
            if (humanoid.Behaviour is VipBehaviour vip
                && !_announcedVips.Contains(humanoid.Id)
                && IsInHospital(simulation.Map, player, humanoid.Tile))
            {
                _announcedVips.Add(humanoid.Id);

                if (_vipsAnnounced++ == 0 && hospital.Vips.Count == 0)
                {
                    say(FirstVip);
                }
                else
                {
                    // The name comes from the vip names in texts when they are loaded, otherwise
                    // from a formatted fallback built from the vip's name.
                    say(VipArrived, texts?.VipName(vip.Name) ?? UiText.Format("brilerel.fax.vip_number", "VIP %1%", vip.Name));
                }
            }
        }

        // ── Once a day ──────────────────────────────────────────────────────────────
        GameDate date = simulation.Date;
        // The previous day is rebuilt from the last sample's hours, so the daily stage runs only
        // on the first check of a new day. If several days pass between checks, only the current
        // day's case runs.
        GameDate previous = GameDate.FromHours(last.Hours);

        if (date.Year == previous.Year && date.Month == previous.Month && date.Day == previous.Day)
        {
            return;
        }

        // A new month or year clears the monthly cure and death flag. Without a staffed desk, it
        // also runs the reception nagging for the month that has just ended. This happens before
        // the opening and early-months test, so it runs even while the hospital is closed.
        if (date.Month != previous.Month || date.Year != previous.Year)
        {
            _curedDiedMessage = false;

            if (!snapshot.HasStaffedDesk)
            {
                CheckReception(simulation, player, previous, say);
            }
        }

        // No daily advice, including the sitting samples, is given while the hospital is closed or
        // during the first four months of year one.
        if (!hospital.IsOpen || (date.Year == 1 && date.Month < 5))
        {
            return;
        }

        // Even days add a sample. Ten or fewer waiting patients store null, so thin samples stay
        // out of the average. For example, 8 sitting and 4 standing store 8/12, about 0.67.
        if (date.Day % SittingRatioInterval == 0)
        {
            (int sitting, int standing) = CountSittingStanding(simulation, player);

            _sittingRatios[_sittingIndex] = sitting + standing <= 10
                ? null
                : (double)sitting / (sitting + standing);
            _sittingIndex = (_sittingIndex + 1) % _sittingRatios.Length;
        }

        switch (date.Day)
        {
            case 1:
                // Money advice is skipped entirely under free build.
                if (!simulation.Rules.FreeBuild)
                {
                    AdviseMoney(hospital, date, give);
                }

                break;
            case 3:
                // Given only if the content defines a staff room at all and the player owns none.
                if (HasRoomType(simulation, "staff_room") && !HasRoom(simulation, player, "staff_room"))
                {
                    give([BuildStaffroom, NeedStaffroom, StaffOverworked, StaffTired]);
                }

                break;
            case 5:
                // Counts radiators on this player's hospital tiles. The advice is said directly,
                // not through give.
                if (Count(simulation, player, "radiator") == 0)
                {
                    say(PlaceRadiators);
                }

                break;
            case 8:
                if (HasRoomType(simulation, "toilets") && !HasRoom(simulation, player, "toilets"))
                {
                    give([NeedToilets, BuildToilets, BuildToiletNow]);
                }

                break;
            case 10:
                // BusyRoom can return null even when long queues exist, and then nothing is said
                // this day.
                if (BusyRoom(simulation, player, random) is { } busy)
                {
                    // When the room needs a staff kind other than a nurse, random.Next(1, 4)
                    // returns 1 to 3, so two rolls in three suggest doctors, split evenly between
                    // the room-specific and the general message. Rooms needing nurses or no one,
                    // and the remaining third, get the general queue warning.
                    if (RoomVisits.RequiredStaff(busy.RoomType) is { } staff
                        && staff != BehaviourKind.Nurse && random.Next(1, 4) > 1)
                    {
                        string what = UiText.RoomName(simulation.Content, busy.RoomType);

                        if (random.Next(2) == 0)
                        {
                            say(QueueTooLongSendDoctor, what);
                        }
                        else
                        {
                            say(NeedDoctors);
                        }
                    }
                    else
                    {
                        say(QueuesTooLong);
                    }
                }

                break;
            case 12:
                // Averages the non-null samples: 0.6 and 0.75 give 0.675, which is below 0.7, so
                // bench advice is given. A ring with no values says nothing.
                if (_sittingRatios.Any(ratio => ratio.HasValue))
                {
                    double average = _sittingRatios.OfType<double>().Average();

                    if (average < 0.7)
                    {
                        give([MoreBenches, PeopleHaveToStand]);
                    }
                    else if (average > 0.9)
                    {
                        // Praise is rare: at 1/12, only about one roll in twelve says anything.
                        give([ManyBenches, PlentyOfBenches, FewHaveToStand], 1.0 / 12);
                    }
                }

                break;
            case 15:
                // Allows one temperature warning per month, from either day 15 or day 20, and the
                // flag is re-armed on day 28. Nothing is said while the boiler is broken.
                if (!_temperatureAdvice && !hospital.IsHeatingBroken)
                {
                    // With no patients, the default of 0.5 sits inside the comfortable band of 0.2
                    // to 0.8, so nothing is said.
                    decimal warmth = Average(Patients(simulation, player), h => h.Warmth, 0.5m);

                    if (warmth < 0.2m)
                    {
                        give([IncreaseHeating, PatientsVeryCold, PeopleFreezing]);
                        _temperatureAdvice = true;
                    }
                    else if (warmth > 0.8m)
                    {
                        give([DecreaseHeating, PatientsTooHot, PatientsGettingHot]);
                        _temperatureAdvice = true;
                    }
                }

                break;
            case 20:
                if (!_temperatureAdvice && !hospital.IsHeatingBroken)
                {
                    // Staff have their own band, from 0.22 up to just under 0.36. The empty
                    // default of 0.3 lies inside it.
                    decimal warmth = Average(Staff(simulation, player), h => h.Warmth, 0.3m);

                    if (warmth < 0.22m)
                    {
                        say(StaffVeryCold);
                        _temperatureAdvice = true;
                    }
                    else if (warmth >= 0.36m)
                    {
                        say(StaffTooHot);
                        _temperatureAdvice = true;
                    }
                }

                break;
            case 24:
            {
                // The cast relies on Patients keeping only humanoids with PatientBehaviour. With
                // no patients the average is 0, and nothing is said.
                decimal thirst = Average(Patients(simulation, player),
                    h => ((PatientBehaviour)h.Behaviour).Thirst, 0m);

                // Year one has a higher very-thirsty bar, 0.9 instead of 0.8. Between 0.6 and that
                // bar, one of the milder messages is given.
                if (thirst > (date.Year == 1 ? 0.9m : 0.8m))
                {
                    say(PatientsVeryThirsty);
                }
                else if (thirst > 0.6m)
                {
                    give([PatientsThirsty, PatientsThirsty2]);
                }

                break;
            }
            case 28:
                // Re-arms the temperature advice for the next month's days 15 and 20.
                _temperatureAdvice = false;

                break;
        }
    }

    /// <summary>
    /// The player's patients who are sitting on a bench, and those standing about waiting
    /// outside any room.
    /// </summary>
    private static (int Sitting, int Standing) CountSittingStanding(Simulation simulation, int player)
    {
        int sitting = 0;
        int standing = 0;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid { Behaviour: PatientBehaviour patient } humanoid
                || humanoid.HospitalPlayer != player)
            {
                continue;
            }

            // A patient with a bench id who is not moving counts as sitting, whatever the
            // patient's phase.
            if (patient.BenchId != 0 && !humanoid.IsMoving)
            {
                sitting++;
            }
            else if (!humanoid.IsMoving && !patient.IsSidetracked
                && simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId == 0
                && patient.Phase is PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue or PatientPhase.Waiting)
            {
                // Standing requires a patient who is still, not sidetracked, on a tile outside any
                // room (RoomId 0), and in a reception-queue, door-queue or waiting phase. Moving
                // patients count as neither.
                standing++;
            }
        }

        return (sitting, standing);
    }

    /// <summary>
    /// Called on the first of the month. A balance from -500 up to 1999 gives one of the low-money
    /// messages. Below -2000 after month 8, bankruptcy is warned. Above 6000 with any loan,
    /// repayment is suggested. Balances from -2000 to -501 say nothing, and neither does any
    /// balance below -2000 in months up to 8.
    /// </summary>
    private static void AdviseMoney(Sim.Economy.Hospital hospital, GameDate date, Func<Advice[], double, bool> give)
    {
        long balance = hospital.Balance;

        if (balance < 2000 && balance >= -500)
        {
            give([MoneyLow, MoneyVeryLowTakeLoan, CashLowConsiderLoan], 1);
        }
        else if (hospital.Balance < -2000 && date.Month > 8)
        {
            give([BankruptcyImminent], 1);
        }
        else if (hospital.Balance > 6000 && hospital.Loan > 0)
        {
            give([PayBackLoan], 1);
        }
    }

    /// <summary>
    /// The first year's nagging about a reception nobody can use, said at the turn of the
    /// month that has just ended.
    /// </summary>
    private void CheckReception(Simulation simulation, int player, GameDate month, Action<Advice, object[]> say)
    {
        // Only year one nags. The month given here is the month that has just ended.
        if (month.Year > 1)
        {
            return;
        }

        int receptionists = Staff(simulation, player).Count(s => s.Profile.Class == StaffClass.Receptionist);
        int desks = Count(simulation, player, "reception_desk");

        // A receptionist with no desk after month 2 is told once, and that flag is shared with
        // NoDesk5. Once the flag is set, this case falls through to the month reminders. A desk
        // with no receptionist after month 2 is told at every month's end. Otherwise, fixed
        // reminders fall at the ends of months 3, 8 and 11.
        if (receptionists != 0 && month.Month > 2 && desks == 0 && !_receptionAdvice)
        {
            say(NoDesk6, []);
            _receptionAdvice = true;
        }
        else if (receptionists == 0 && month.Month > 2 && desks != 0)
        {
            say(NoDesk7, []);
        }
        else if (month.Month == 3)
        {
            say(NoDesk, []);
        }
        else if (month.Month == 8)
        {
            say(NoDesk1, []);
        }
        else if (month.Month == 11)
        {
            // At the end of month 11, NoDesk2 is said if the hospital's Visitors count is zero,
            // otherwise NoDesk3.
            say(simulation.Hospitals[player].Visitors == 0 ? NoDesk2 : NoDesk3, []);
        }
    }

    /// <summary>
    /// True when the loaded content defines the room type, whether or not anyone has built one.
    /// </summary>
    private static bool HasRoomType(Simulation simulation, string roomType)
    {
        return simulation.Content.FindRoom(roomType) is not null;
    }

    /// <summary>The staff a newly built room cannot work without, as advice.</summary>
    private static IEnumerable<Advice> RoomRequirements(Simulation simulation, int player, string roomType)
    {
        // Staff profiles are read once and shared by every case. Room types not listed yield
        // nothing.
        List<StaffProfile> staff = Staff(simulation, player).Select(h => h.Profile).ToList();

        switch (roomType)
        {
            case "gp":
                if (!staff.Any(p => p.Class == StaffClass.Doctor))
                {
                    yield return GpsOfficeNeedDoctor;
                }

                break;
            case "pharmacy":
                if (!staff.Any(p => p.Class == StaffClass.Nurse))
                {
                    yield return PharmacyNeedNurse;
                }

                break;
            case "ward":
                if (!staff.Any(p => p.Class == StaffClass.Nurse))
                {
                    yield return WardNeedNurse;
                }

                break;
            case "psych":
                if (!staff.Any(p => p.Class == StaffClass.Doctor && p.IsPsychiatrist))
                {
                    yield return PsychiatryNeedPsychiatrist;
                }

                break;
            case "training":
                if (!staff.Any(p => p.Class == StaffClass.Doctor && p.IsConsultant))
                {
                    yield return TrainingRoomNeedConsultant;
                }

                break;
            case "research":
                if (!staff.Any(p => p.Class == StaffClass.Doctor && p.IsResearcher))
                {
                    yield return ResearchRoomNeedResearcher;
                }

                break;
            case "operating_theatre":
            {
                // The theatre checks two things and may yield both: an active ward owned by the
                // player, and at least two surgeons. One surgeon gives OpNeedAnotherSurgeon, none
                // gives OpNeedTwoSurgeons.
                if (!simulation.Entities.OfType<Room>().Any(r => r.RoomType == "ward" && r.IsActive
                    && RoomBuilder.IsOwnedBy(simulation.Map, r, player)))
                {
                    yield return OpNeedWard;
                }

                int surgeons = staff.Count(p => p.Class == StaffClass.Doctor && p.IsSurgeon);

                if (surgeons < 2)
                {
                    yield return surgeons == 0 ? OpNeedTwoSurgeons : OpNeedAnotherSurgeon;
                }

                break;
            }
        }
    }

    /// <summary>
    /// A room, picked at random, whose door queue is long both on its own and against the
    /// hospital's average; null if there is none.
    /// </summary>
    internal static Room? BusyRoom(Simulation simulation, int player, Random random)
    {
        // Rooms without a door queue are left out before averaging.
        List<Room> occupied = simulation.Entities
            .OfType<Room>()
            .Where(r => r.IsActive && r.DoorQueue is not null && RoomBuilder.IsOwnedBy(simulation.Map, r, player))
            .ToList();
        List<Room> queued = occupied.Where(r => r.DoorQueue.Count > 7).ToList();

        if (queued.Count == 0)
        {
            return null;
        }

        // Every room in queued is also in occupied, so the count here is at least one. Queues of
        // 9, 2 and 1 give 1.5 times 12 divided by 3, which is 6, so the room with 9 passes. Three
        // rooms at 8 each give 12, so the picked room fails.
        double average = 1.5 * occupied.Sum(r => r.DoorQueue.Count) / occupied.Count;
        // One room is drawn at random from the long queues, and only that room is tested against
        // the average. A failed draw returns null even if another room would have passed.
        Room room = queued[random.Next(queued.Count)];

        // Another doctor only helps when this room, not the hospital as a whole, is the problem.
        return room.DoorQueue.Count >= average ? room : null;
    }

    /// <summary>
    /// Any room of the type on the player's land counts, active or not.
    /// </summary>
    private static bool HasRoom(Simulation simulation, int player, string roomType)
    {
        return simulation.Entities.OfType<Room>().Any(room => room.RoomType == roomType
            && RoomBuilder.IsOwnedBy(simulation.Map, room, player));
    }

    /// <summary>
    /// Counts placed objects of the type on the player's hospital tiles, matching the type string
    /// exactly.
    /// </summary>
    private static int Count(Simulation simulation, int player, string objectType)
    {
        return simulation.Entities.OfType<RoomObject>().Count(o => o.ObjectType == objectType
            && IsInHospital(simulation.Map, player, o.Tile));
    }

    /// <summary>
    /// Staff are humanoids with a profile, employed by this player and not fired. Every staff query
    /// in this class goes through here.
    /// </summary>
    private static IEnumerable<Humanoid> Staff(Simulation simulation, int player)
    {
        return simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Profile is not null && h.Employer == player && !h.IsFired);
    }

    /// <summary>
    /// Only patients standing on this player's hospital tiles count, not those still outside.
    /// </summary>
    private static IEnumerable<Humanoid> Patients(Simulation simulation, int player)
    {
        return simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Behaviour is PatientBehaviour && h.HospitalPlayer == player
                && IsInHospital(simulation.Map, player, h.Tile));
    }

    /// <summary>
    /// The empty value replaces the average when nobody is counted. Each caller passes a value that
    /// sets off no advice.
    /// </summary>
    private static decimal Average(IEnumerable<Humanoid> people, Func<Humanoid, decimal> value, decimal empty)
    {
        List<decimal> values = people.Select(value).ToList();

        return values.Count != 0 ? values.Average() : empty;
    }

    /// <summary>
    /// A tile belongs to the player if it is on the map, flagged as hospital, and its parcel owner
    /// equals player + 1, so player 0 matches owner 1.
    /// </summary>
    private static bool IsInHospital(LevelMap map, int player, TilePosition tile)
    {
        return map.Contains(tile.X, tile.Y)
            && map[tile.X, tile.Y].Has(TileFlags.Hospital)
            && map.GetParcelOwner(map[tile.X, tile.Y].Parcel) == player + 1;
    }

    /// <summary>
    /// Whether a student doctor placed on <paramref name="tile"/> would find no lecture chair
    /// left in the training room there.
    /// </summary>
    public static bool LacksLectureChair(Simulation simulation, StaffProfile profile, TilePosition tile, int movingId)
    {
        // Only non-consultant doctors dropped on a tile of an active training room are checked;
        // anything else returns false.
        if (profile.Class != StaffClass.Doctor || profile.IsConsultant
            || !simulation.Map.Contains(tile.X, tile.Y)
            || simulation.FindEntity(simulation.Map[tile.X, tile.Y].RoomId) is not Room room
            || room.RoomType != "training"
            || !room.IsActive)
        {
            return false;
        }

        // Students are unfired doctors whose behaviour room is this one, leaving out the room's
        // staff member and the doctor being moved. With 3 students and 3 chairs the result is
        // true, because a fourth student would find no chair.
        int students = simulation.Entities.Count(e => e is Humanoid
        {
            Behaviour: DoctorBehaviour { RoomId: var seating }
        } h && !h.IsFired && seating == room.Id && h.Id != room.StaffId && h.Id != movingId);
        int chairs = simulation.Entities.Count(e => e is RoomObject o
            && o.ObjectType == "lecture_chair" && o.RoomId == room.Id);

        return students >= chairs;
    }

    /// <summary>
    /// What a staff member placed on <paramref name="tile"/> is told is wrong with that
    /// placement, or null if nothing is.
    /// </summary>
    public static (Advice Message, string RoomName)? StaffPlacement(
        Simulation simulation, StaffProfile profile, TilePosition tile, int movingId,
        Func<int, int> pick)
    {
        // pick receives the list length and must return an index below it.
        Advice choose(Advice[] messages) => messages[pick(messages.Length)];

        // Only doctors and nurses get placement advice, and only when dropped onto a tile of an
        // active room.
        if (profile.Class is not (StaffClass.Doctor or StaffClass.Nurse)
            || !simulation.Map.Contains(tile.X, tile.Y)
            || simulation.FindEntity(simulation.Map[tile.X, tile.Y].RoomId) is not Room room
            || !room.IsActive)
        {
            return null;
        }

        string where = UiText.RoomName(simulation.Content, room.RoomType);
        bool doctor = profile.Class == StaffClass.Doctor;

        switch (room.RoomType)
        {
            // Anyone may rest in the staff room, while the training room takes doctors only.
            case "staff_room":
                return null;
            case "training":
                return doctor ? null : (NursesCannotWorkInRoom, where);
            // Researchers need a free desk in a research room. With 2 desks and 2 seated
            // researchers besides the one being moved, advice is given. A room with no staff
            // member assigned yet gives none.
            case "research" when doctor && profile.IsResearcher:
            {
                int seated = simulation.Entities.Count(e => e is Humanoid
                {
                    Behaviour: DoctorBehaviour { RoomId: var seating }
                } h && !h.IsFired && seating == room.Id && h.Id != movingId);
                int desks = CountIn(simulation, room, "desk");

                return room.StaffId == 0 || seated < desks
                    ? null
                    : (choose(ResearcherNeedsDesk), null);
            }
            // A nurse may join a ward while the other nurses number fewer than its desks, counting
            // at least one desk. With 2 desks, 1 other nurse passes and 2 others do not. A ward
            // with no staff member, or a nurse who already is its staff member, also passes.
            case "ward" when !doctor:
            {
                int others = simulation.Entities.Count(e => e is Humanoid
                {
                    Behaviour: NurseBehaviour { RoomId: var seating }
                } nurse && !nurse.IsFired && seating == room.Id && nurse.Id != movingId);

                return room.StaffId == 0 || room.StaffId == movingId || others < Math.Max(1, CountIn(simulation, room, "desk"))
                    ? null
                    : (choose(NurseNeedsDesk), null);
            }
            default:
            {
                // Rooms that require no staff turn nurses away, and turn doctors away only from
                // the toilets.
                var required = RoomVisits.RequiredStaff(room.RoomType);

                if (required is null)
                {
                    return doctor
                        ? room.RoomType == "toilets" ? (DoctorsCannotWorkInRoom, where) : null
                        : (NursesCannotWorkInRoom, where);
                }

                if (!doctor)
                {
                    return required == BehaviourKind.Nurse ? null : (NursesCannotWorkInRoom, where);
                }

                // A doctor passes where doctors are required and RoomVisits judges his profile
                // qualified.
                if (required == BehaviourKind.Doctor
                    && RoomVisits.IsQualifiedFor(room.RoomType, profile))
                {
                    return null;
                }

                if (required == BehaviourKind.Nurse)
                {
                    return (OnlyNursesInRoom, where);
                }

                // Any other doctor is refused. In a specialist room the message names the missing
                // qualification without a room name; in other rooms it names the room. An
                // unqualified doctor in a research room lands here, since the case above only
                // matches researchers.
                return ((Advice, string?))(room.RoomType switch
                {
                    "operating_theatre" => (OnlySurgeons, null),
                    "research" or "dna_fixer" => (OnlyResearchers, null),
                    "psych" => (OnlyPsychiatrists, null),
                    _ => (OnlyDoctorsInRoom, where),
                });
            }
        }
    }

    /// <summary>
    /// The litter and machine advice: hiring handymen, and machines that are new, broken or
    /// falling apart.
    /// </summary>
    private static void HandymanAdvice(Snapshot snapshot, Snapshot last, Action<Advice, object[]> say)
    {
        // Said once when the mess appears, not every minute it stays.
        if (snapshot.Littered && !last.Littered && !snapshot.HasHandyman)
        {
            say(NeedHandymanLitter, []);
        }

        // The flags gather over all machines, so each message is said at most once per check.
        bool newMachine = false, wornOutMachine = false, damagedMachine = false;

        foreach ((int id, (bool fault, bool worn, bool repairCalled)) in snapshot.Machines)
        {
            // A machine absent from the last sample is new. Otherwise the first matching change
            // wins, so nearing wear-out is checked before a new fault or repair call.
            if (!last.Machines.TryGetValue(id, out (bool Fault, bool Worn, bool RepairCalled) before))
            {
                newMachine = true;
            }
            else if (worn && !before.Worn)
            {
                wornOutMachine = true;
            }
            else if ((fault && !before.Fault) || (repairCalled && !before.RepairCalled))
            {
                damagedMachine = true;
            }
        }

        // The new-machine and damage advice are given only to players with no handyman. The
        // wear-out warning is said regardless and takes precedence over the damage one.
        if (newMachine && !snapshot.HasHandyman)
        {
            say(NeedHandymanMachines, []);
        }

        if (wornOutMachine)
        {
            say(MachinesFallingApart, []);
        }
        else if (damagedMachine && !snapshot.HasHandyman)
        {
            say(MachineryDamaged2, []);
        }
    }

    /// <summary>
    /// The plant advice: a handyman to water them, how well they are kept, and whether there
    /// are too many of them for the hospital.
    /// </summary>
    private void PlantAdvice(Simulation simulation, int player, Action<Advice> say)
    {
        // Skips the whole check while the adviser is disabled, speaking, or has advice queued. The
        // back-off clocks therefore only advance when something is actually said.
        if (!adviser.IsEnabled || adviser.Current is not null || adviser.Queued > 0)
        {
            return;
        }

        _seenPatient = _seenPatient || simulation.Entities.Any(e => e is Humanoid
            {
                Behaviour: PatientBehaviour,
                HospitalPlayer: var owner
            } && owner == player);

        // Without plants there is nothing to say, and the back-offs stay as they are.
        int plants = PlantCare.Plants(simulation, player);

        if (plants == 0)
        {
            return;
        }

        long tick = simulation.Tick;
        int handymen = Staff(simulation, player).Count(s => s.Profile.Class == StaffClass.Handyman);

        // The handyman request needs no patient and ends the check, so at most one plant message
        // is said per call.
        if (handymen == 0 && _needHandymanForPlants.IsReady(tick))
        {
            _needHandymanForPlants.Spoke(tick);
            say(NeedHandymanPlants);

            return;
        }

        if (!_seenPatient)
        {
            return;
        }

        // Care advice needs at least three plants and a non-null advice from CareAdvice. A null
        // result falls through to the too-many test.
        if (plants >= 3 && _plantCare.IsReady(tick) && CareAdvice(simulation.Hospitals[player].PlantCare, plants, handymen) is { } specific)
        {
            _plantCare.Spoke(tick);
            say(specific);

            return;
        }

        // Too many plants means more than one plant per eight owned tiles: 30 plants on 200 tiles
        // gives 240, which is more than 200.
        if (_tooManyPlants.IsReady(tick) && plants * 8 > OwnedTiles(simulation.Map, player))
        {
            _tooManyPlants.Spoke(tick);
            say(TooManyPlants);
        }
    }

    /// <summary>
    /// The advice for how well the plants are kept, from the share of care they get.
    /// </summary>
    internal static Advice? CareAdvice(int score, int plants, int handymen)
    {
        // Bands of PlantCare.Share: below 0.15 the advice depends on handymen (none gives the
        // desperate plea, one is silent, more suggest changing priorities). Then dying below 0.40,
        // thirsty below 0.70, silent up to 0.95, and thriving above that. A null share says
        // nothing.
        decimal? share = PlantCare.Share(score, plants);

        return share switch
        {
            null => null,
            < 0.15m when handymen == 0 => DesperateNeedForWatering,
            < 0.15m when handymen == 1 => null,
            < 0.15m => ChangePrioritiesToPlants,
            < 0.40m => PlantsDying,
            < 0.70m => PlantsThirsty,
            <= 0.95m => null,
            _ => PlantsThriving,
        };
    }

    /// <summary>
    /// Counts every map tile whose parcel owner is player + 1, whether or not it is flagged as
    /// hospital, by scanning the whole map on each call.
    /// </summary>
    private static int OwnedTiles(LevelMap map, int player)
    {
        int count = 0;

        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                if (map.GetParcelOwner(map[x, y].Parcel) == player + 1)
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Edge-triggered advice for single events. Each compares one sampled value with the last
    /// sample, so the advice is said on the change and not for as long as the state lasts.
    /// </summary>
    private void OneOffAdvice(Simulation simulation, int player, Snapshot snapshot, Snapshot last,
        Action<Advice, object[]> say)
    {
        if (snapshot.DidItOnFloor && !last.DidItOnFloor)
        {
            say(PeopleDidItOnTheFloor, []);
        }

        // Only games with a level number get the fax hint. Otherwise the flag stays clear.
        if (snapshot.Faxes > 0 && last.Faxes == 0 && !_faxAdvised)
        {
            if (simulation.Rules.LevelNumber is not null)
            {
                _faxAdvised = true;
                say(FaxReceived, []);
            }
        }

        // HelicopterPhase is int.MinValue when there is no emergency, so this fires when an
        // emergency's phase has reached 60 since the last check.
        if (snapshot.HelicopterPhase >= 60 && last.HelicopterPhase < 60)
        {
            say(EmergencyArrived, []);
        }

        // Fires when an inspector id appears where the last sample had 0.
        if (snapshot.InspectorId != 0 && last.InspectorId == 0)
        {
            say(EpidemicHealthInspector, []);
        }

        // Said when a patient starts looking for reception.
        if (snapshot.SeekingReception.Any(id => !last.SeekingReception.Contains(id)))
        {
            // Runs when at least one patient id newly appears in the set of patients seeking
            // reception.
            MultiReceptionDesks(simulation, player, snapshot, say);
        }

        // A new desk with no receptionist gives ReceptionNeedReceptionist, outside the tutorial,
        // and ends this method. With receptionists, a single desk after month 3 of the game gives
        // NoDesk5 once, sharing its flag with CheckReception.
        if (snapshot.Desks > last.Desks)
        {
            if (snapshot.Receptionists == 0 && !StartedWithTutorial)
            {
                say(ReceptionNeedReceptionist, []);

                return;
            }

            if (snapshot.Receptionists > 0 && snapshot.Desks == 1 && !_receptionAdvice
                && simulation.Date.MonthOfGame > 3)
            {
                say(NoDesk5, []);
                _receptionAdvice = true;
            }
        }
    }

    /// <summary>
    /// The advice for a reception with several desks or receptionists: too few
    /// receptionists for a long queue, too long a queue, or a receptionist without a desk.
    /// </summary>
    private static void MultiReceptionDesks(Simulation simulation, int player, Snapshot snapshot,
        Action<Advice, object[]> say)
    {
        int desks = snapshot.Desks;
        int receptionists = snapshot.Receptionists;

        // Goes on only with two or more receptionists and at least one desk, or at least one
        // receptionist and two or more desks, so desks is never zero in the division below.
        if (receptionists <= 1 || desks <= 0)
        {
            if (receptionists <= 0 || desks <= 1)
            {
                return;
            }
        }

        // The average queue at a desk.
        int standing = ReceptionDesks.OfHospital(simulation, player, true)
            .Sum(desk => desk.Desk.Queue.Count) / desks;

        // The queue total is divided by desks in integer division, so 13 people at 2 desks give 6.
        // Fewer receptionists than desks with over 5 is a bottleneck. Otherwise over 4 is a long
        // queue, and more receptionists than desks asks for another desk.
        if (receptionists < desks && standing > 5)
        {
            say(ReceptionBottleneck, []);
        }
        else if (standing > 4)
        {
            say(QueueTooLongAtReception, []);
        }
        else if (receptionists > desks)
        {
            say(AnotherDesk, []);
        }
    }

    private void EpidemicAdvice(Simulation simulation, Sim.Economy.Hospital hospital, Action<Advice, object[]> say)
    {
        // Only an epidemic with an active cover-up and a running watch gets advice.
        if (hospital.Epidemics.Current is not { IsCoverUpActive: true, IsWatchRunning: true } epidemic)
        {
            return;
        }

        // Identity, not value, decides whether this is a new epidemic.
        if (!ReferenceEquals(epidemic, _epidemicAdvised))
        {
            // A new epidemic earns the advice again.
            _epidemicAdvised = epidemic;
            _saidHurryUp = false;
            _saidSerious = false;
        }

        // Only the infected who are not yet vaccinated count.
        int symptomatic = epidemic.InfectedIds.Count(id => simulation.FindEntity(id)
            is Humanoid { Behaviour: PatientBehaviour { IsInfected: true, IsVaccinated: false } });

        // Hurry-up needs the watch timer at exactly 3 and at least one infected, unvaccinated
        // patient. The serious warning needs more than 10 such patients with the timer at 9 or
        // less. Each fires once per epidemic, and a check that gives hurry-up skips the serious
        // test.
        if (!_saidHurryUp && symptomatic > 0 && epidemic.WatchTimer == 3)
        {
            _saidHurryUp = true;
            say(EpidemicHurryUp, []);
        }
        else if (epidemic.WatchTimer <= 9 && !_saidSerious && symptomatic > 10)
        {
            _saidSerious = true;
            say(EpidemicSeriousWarning, []);
        }
    }

    /// <summary>
    /// Matches objects by room id rather than by tile, comparing type strings ordinally.
    /// </summary>
    private static int CountIn(Simulation simulation, Room room, string objectType)
    {
        return simulation.Entities.Count(e => e is RoomObject o
            && o.RoomId == room.Id && string.Equals(o.ObjectType, objectType, StringComparison.Ordinal));
    }

    // MONEY.
    public static readonly Advice MoneyLow = new(11, 2, "Money is running low.");
    /// <summary>
    /// One of the three low-money messages that give picks from evenly on the first of the month.
    /// </summary>
    public static readonly Advice MoneyVeryLowTakeLoan = new(11, 73, "Money is very low. Think about a loan.");
    public static readonly Advice CashLowConsiderLoan = new(28, 16, "Cash is low. A loan from the bank could help.");
    /// <summary>
    /// Given only by AdviseMoney, when the balance is below -2000 after month 8.
    /// </summary>
    public static readonly Advice BankruptcyImminent = new(11, 3, "The hospital is about to go bankrupt!");
    public static readonly Advice PayBackLoan = new(28, 57, "You have money to spare: pay back some of the loan.");
    // STAFF.
    public static readonly Advice BuildStaffroom = new(28, 10, "Build a staff room so your staff can rest.");
    /// <summary>
    /// Part of the day-3 set, chosen at random when a staff room is defined but none is owned.
    /// </summary>
    public static readonly Advice NeedStaffroom = new(11, 74, "Your staff need a staff room.");
    public static readonly Advice StaffOverworked = new(11, 17, "Your staff are overworked.");
    public static readonly Advice StaffTired = new(28, 9, "Your staff are getting tired.");
    /// <summary>
    /// Said when a staff id newly enters the crazy set.
    /// </summary>
    public static readonly Advice DoctorCrazyOverwork = new(11, 95, "Oh no! One of your doctors has gone crazy from overwork. He'll get better if you let him rest straight away.");
    // THE HOSPITAL.
    public static readonly Advice PlaceRadiators = new(62, 14, "Place some radiators to keep the hospital warm.");
    // THE PATIENTS.
    public static readonly Advice NeedToilets = new(11, 20, "Patients need toilets.");
    /// <summary>
    /// Part of the day-8 set, for a player who owns no toilets.
    /// </summary>
    public static readonly Advice BuildToilets = new(28, 11, "Build some toilets.");
    public static readonly Advice BuildToiletNow = new(28, 39, "Build a toilet now!");
    // Patients too cold.
    public static readonly Advice IncreaseHeating = new(62, 13, "Patients are cold: turn the heating up.");
    /// <summary>
    /// Part of the day-15 set, used when patient warmth averages below 0.2.
    /// </summary>
    public static readonly Advice PatientsVeryCold = new(28, 54, "Patients are very cold.");
    public static readonly Advice PeopleFreezing = new(28, 14, "People are freezing in the hospital.");
    // Patients too hot.
    public static readonly Advice DecreaseHeating = new(62, 15, "Patients are hot: turn the heating down.");
    /// <summary>
    /// Part of the day-15 set, used when patient warmth averages above 0.8.
    /// </summary>
    public static readonly Advice PatientsTooHot = new(11, 18, "Patients are too hot.");
    public static readonly Advice PatientsGettingHot = new(28, 53, "Patients are getting hot.");
    // Staff too cold or too hot.
    public static readonly Advice StaffVeryCold = new(28, 55, "Your staff are very cold.");
    /// <summary>
    /// Said on day 20 when staff warmth averages 0.36 or more.
    /// </summary>
    public static readonly Advice StaffTooHot = new(11, 19, "Your staff are too hot.");
    // THE BOILER.
    public static readonly Advice BoilerMaximum = new(21, 11, "The boiler has broken: the heating is stuck at full.");
    /// <summary>
    /// Chosen when RadiatorHeat is below 10 as the boiler breaks.
    /// </summary>
    public static readonly Advice BoilerMinimum = new(21, 12, "The boiler has broken: the heating is off.");
    public static readonly Advice BoilerResolved = new(21, 13, "The boiler has been repaired.");
    // PLANTS.
    public static readonly Advice NeedHandymanPlants = new(11, 93, "Hire a handyman to water the plants.");
    /// <summary>
    /// Chosen by CareAdvice for a share below 0.15 when there is no handyman.
    /// </summary>
    public static readonly Advice DesperateNeedForWatering = new(28, 40, "You badly need a handyman to look after your plants.");
    public static readonly Advice ChangePrioritiesToPlants = new(28, 41, "Change your handymen's priorities so that they water the plants more.");
    public static readonly Advice PlantsDying = new(28, 42, "Your plants are dying for want of water. Put more handymen on it.");
    public static readonly Advice PlantsThirsty = new(11, 91, "You need to look after your plants. They are thirsty.");
    public static readonly Advice PlantsThriving = new(28, 44, "Very good: your plants are thriving.");
    public static readonly Advice TooManyPlants = new(11, 92, "You have far too many plants.");
    // QUEUES.
    public static readonly Advice QueueTooLongSendDoctor = new(11, 132, "The queue for your %s is too long. Send another doctor there.");
    public static readonly Advice NeedDoctors = new(11, 8, "You need more doctors.");
    /// <summary>
    /// The fallback of the day-10 queue check.
    /// </summary>
    public static readonly Advice QueuesTooLong = new(11, 12, "Your queues are too long.");
    // PATIENT COMFORT.
    public static readonly Advice MoreBenches = new(28, 25, "Think about placing more benches. Sick people resent being forced to stand up.");
    /// <summary>
    /// One of two messages given when the sitting share averages below 0.7.
    /// </summary>
    public static readonly Advice PeopleHaveToStand = new(28, 28, "Suffering folk are having to stand up. Get some more seating down now.");
    public static readonly Advice ManyBenches = new(11, 76, "Patients have enough seating now. Nice one.");
    public static readonly Advice PlentyOfBenches = new(28, 26, "There's plenty of seating, so that's not a problem.");
    public static readonly Advice FewHaveToStand = new(28, 27, "Hardly anyone has to stand in your hospital. The patients will be pleased about that.");
    /// <summary>
    /// Said when the hospital's DidItOnFloor flag turns on between samples.
    /// </summary>
    public static readonly Advice PeopleDidItOnTheFloor = new(28, 13, "Some of your patients couldn't hold it. Build more toilets.");
    // WHILE THE GAME RUNS.
    public static readonly Advice FaxReceived = new(11, 136, "The icon that just popped up on the bottom panel is a fax: click it to read it.");
    /// <summary>
    /// Said when the helicopter phase crosses 60.
    /// </summary>
    public static readonly Advice EmergencyArrived = new(11, 22, "The emergency patients have arrived. Treat them quickly.");
    public static readonly Advice EpidemicHealthInspector = new(21, 10, "The Health Inspector has heard about your epidemic and is on the way.");
    // RECEPTION.
    public static readonly Advice ReceptionNeedReceptionist = new(11, 106, "You need to hire a receptionist to greet your patients.");
    /// <summary>
    /// Fewer receptionists than desks, with the average queue above 5.
    /// </summary>
    public static readonly Advice ReceptionBottleneck = new(11, 134, "There is a bottleneck at Reception. Hire another Receptionist.");
    public static readonly Advice QueueTooLongAtReception = new(11, 133, "You have too many patients waiting at Reception desks. Place another Reception desk and hire another Receptionist.");
    /// <summary>
    /// Said from MultiReceptionDesks when receptionists outnumber desks and queues are short.
    /// </summary>
    public static readonly Advice AnotherDesk = new(0, 0, "You'll need to build another desk for that new receptionist.", "adviser.warnings.another_desk");
    /// <summary>
    /// Said at most once, through OneOffAdvice, sharing its flag with NoDesk6.
    /// </summary>
    public static readonly Advice NoDesk5 = new(0, 0, "Well it's about time, you should start to see some patients arriving soon!", "adviser.warnings.no_desk_5");

    // HANDYMEN.
    public static readonly Advice HandymanAdjust = new(11, 71, "You can make handymen clean better by setting their priorities.");
    /// <summary>The player has no handyman at all and mess is lying on the floor.</summary>
    public static readonly Advice NeedHandymanLitter = new(11, 70, "Patients have started to make a mess of your hospital: hire a handyman to clean up.");
    /// <summary>A new machine has been placed and there is no handyman to keep it.</summary>
    public static readonly Advice NeedHandymanMachines = new(11, 94, "Hire a handyman to keep your machines in order.");
    /// <summary>A machine is nearly worn out.</summary>
    public static readonly Advice MachinesFallingApart = new(11, 4, "Your machines are falling apart: get your handymen to fix them!");
    /// <summary>A machine has broken or called for repair, and there is no handyman.</summary>
    public static readonly Advice MachineryDamaged2 = new(28, 34, "Your machinery is damaged: hire a handyman to repair it.");

    // DRINKS.
    public static readonly Advice PatientsVeryThirsty = new(28, 6, "Patients are very thirsty.");
    /// <summary>
    /// One of two messages for thirst averaging above 0.6 but below the very-thirsty bar.
    /// </summary>
    public static readonly Advice PatientsThirsty = new(11, 16, "Patients are thirsty: place drinks machines.");
    public static readonly Advice PatientsThirsty2 = new(28, 5, "Patients are getting thirsty.");

    // CURES AND DEATHS.
    public static readonly Advice FirstCure = new(11, 83, "Your first patient has been cured.");
    /// <summary>
    /// Given when the last sample's death total was zero.
    /// </summary>
    public static readonly Advice FirstDeath = new(11, 72, "Your first patient has died.");
    /// <summary>
    /// Filled with the new cure total.
    /// </summary>
    public static readonly Advice AnotherPatientCured = new(28, 37, "Another patient cured: that makes %d.");
    public static readonly Advice PatientsCured = new(11, 82, "%d patients cured so far.");
    public static readonly Advice ManyKilled = new(11, 77, "%d patients have died.");
    /// <summary>
    /// Filled with the new death total.
    /// </summary>
    public static readonly Advice AnotherPatientKilled = new(28, 38, "Another patient has died: that makes %d.");

    // VIPS, PAY AND DISASTERS.
    public static readonly Advice FirstVip = new(62, 9, "Your first VIP has arrived. Make a good impression!");
    /// <summary>
    /// Filled with the vip's name from texts or with the formatted fallback.
    /// </summary>
    public static readonly Advice VipArrived = new(21, 9, "%s has arrived.");
    /// <summary>
    /// Said only for the first rise in raise requests seen by this instance.
    /// </summary>
    public static readonly Advice PayRise = new(11, 29, "A member of staff wants a pay rise. Agree, or they will leave.");
    public static readonly Advice EarthquakeAlert = new(11, 107, "An earthquake is coming!");
    /// <summary>
    /// Filled with the size from the sample taken during the quake.
    /// </summary>
    public static readonly Advice EarthquakeEnded = new(11, 78, "The earthquake is over. It measured %d on the Richter scale.");
    public static readonly Advice AutopsyDiscovered = new(11, 123, "Your Automatic Autopsy Machine has been discovered. Expect an adverse reaction from the public.");

    // PROMOTIONS.
    public static readonly Advice PromotionToDoctor = new(11, 23, "One of your junior doctors has become a doctor.");
    /// <summary>
    /// Filled with the specialism's name; each gained specialism is said on its own.
    /// </summary>
    public static readonly Advice PromotionToSpecialist = new(11, 69, "One of your doctors has become a %s.");
    /// <summary>
    /// Not said when the same doctor also left junior between samples.
    /// </summary>
    public static readonly Advice PromotionToConsultant = new(11, 138, "One of your doctors has become a consultant.");

    // STAFF PLACEMENT.
    public static readonly Advice NotEnoughLectureChairs = new(0, 0, "Each student doctor needs a lecture chair to sit in!", "adviser.staff_place_advice.not_enough_lecture_chairs");
    public static readonly Advice OnlyResearchers = new(11, 124, "Only doctors with a research qualification can work in the research department.");
    public static readonly Advice OnlySurgeons = new(11, 125, "Only doctors with a surgeon qualification can work in the operating theatre.");
    public static readonly Advice OnlyPsychiatrists = new(11, 126, "Only doctors with a psychiatry qualification can work in psychiatry.");
    /// <summary>
    /// A doctor placed in a room that requires nurses.
    /// </summary>
    public static readonly Advice OnlyNursesInRoom = new(11, 127, "Only nurses can work in the %s.");
    public static readonly Advice DoctorsCannotWorkInRoom = new(11, 128, "Doctors cannot work in the %s.");
    public static readonly Advice NursesCannotWorkInRoom = new(11, 129, "Nurses cannot work in the %s.");
    /// <summary>
    /// A nurse or an unqualified doctor in a room that requires doctors and is not a specialist
    /// room.
    /// </summary>
    public static readonly Advice OnlyDoctorsInRoom = new(11, 130, "Only doctors can work in the %s.");
    /// <summary>
    /// A researcher placed in a research department with no desk left for him.
    /// </summary>
    public static readonly Advice[] ResearcherNeedsDesk = [
        new(0, 0, "A Researcher needs to have a desk to work at.", "adviser.warnings.researcher_needs_desk_1"),
        new(0, 0, "Your Researcher is pleased that you have allowed him to have a break. If you were intending to have more staff researching, then you need to provide them each with a desk to work from.", "adviser.warnings.researcher_needs_desk_2"),
        new(0, 0, "Each Researcher needs to have his own desk to work from.", "adviser.warnings.researcher_needs_desk_3")];
    /// <summary>A nurse placed in a ward with no desk left for her.</summary>
    public static readonly Advice[] NurseNeedsDesk = [
        new(0, 0, "Each Nurse needs to have her own desk to work from.", "adviser.warnings.nurse_needs_desk_1"),
        new(0, 0, "Your Nurse is pleased that you have allowed her to have a break. If you were intending to have more than one working in the ward, then you need to provide them each with a desk to work from.", "adviser.warnings.nurse_needs_desk_2")];

    // ROOM REQUIREMENTS.
    public static readonly Advice PsychiatryNeedPsychiatrist = new(11, 79, "You need to employ a psychiatrist for the psychiatric room.");
    /// <summary>
    /// Yielded for a new pharmacy when no staff member is a nurse.
    /// </summary>
    public static readonly Advice PharmacyNeedNurse = new(11, 80, "You need to employ a nurse for the pharmacy.");
    /// <summary>
    /// Yielded when no staff doctor is a consultant.
    /// </summary>
    public static readonly Advice TrainingRoomNeedConsultant = new(11, 81, "You need to employ a consultant to teach in the training room.");
    public static readonly Advice OpNeedTwoSurgeons = new(11, 85, "You need to employ two surgeons for the operating theatre.");
    /// <summary>
    /// Yielded when exactly one surgeon is employed.
    /// </summary>
    public static readonly Advice OpNeedAnotherSurgeon = new(11, 86, "You need to employ another surgeon for the operating theatre.");
    /// <summary>
    /// Can be said together with a surgeon message for the same new theatre.
    /// </summary>
    public static readonly Advice OpNeedWard = new(11, 87, "You need to build a ward for patients to recover in after an operation.");
    public static readonly Advice WardNeedNurse = new(11, 88, "You need to employ a nurse for the ward.");
    /// <summary>
    /// Left out when the game started with the tutorial.
    /// </summary>
    public static readonly Advice GpsOfficeNeedDoctor = new(11, 105, "You need to employ a doctor for the GP's office.");
    /// <summary>
    /// Filled with the object's display name.
    /// </summary>
    public static readonly Advice NewMachineResearched = new(11, 24, "Research has produced a new %s.");

    // RESEARCH RESULTS.
    public static readonly Advice DrugImproved = new(11, 26, "The %s drug has been improved by your Research Department.");
    /// <summary>
    /// Filled with the object's display name when its improvement level rises.
    /// </summary>
    public static readonly Advice MachineImproved = new(11, 27, "The %s has been improved by your Research Department.");
    public static readonly Advice DrugFullyResearched = new(11, 122, "You've researched %s to 100%.");

    // EPIDEMICS.
    public static readonly Advice EpidemicSeriousWarning = new(28, 2, "That contagious disease is getting serious. You need to do something about it!");
    /// <summary>
    /// Said once per epidemic, when the watch timer is exactly 3.
    /// </summary>
    public static readonly Advice EpidemicHurryUp = new(28, 3, "If you don't deal with that epidemic now, you're going to be in big trouble. Hurry!");

    // PRICES.
    public static readonly Advice LowPrices = new(0, 0, "You're charging too little for %s. This will bring people to your hospital, but you won't make a lot of profit from each one.", "adviser.warnings.low_prices");
    /// <summary>
    /// Chosen for PriceJudgment.Over.
    /// </summary>
    public static readonly Advice HighPrices = new(0, 0, "Your charges for %s are high. This will make big profits in the short-term, but ultimately you'll start to drive people away.", "adviser.warnings.high_prices");
    /// <summary>
    /// Chosen for any judgment other than Under or Over.
    /// </summary>
    public static readonly Advice FairPrices = new(0, 0, "Your charges for %s seem fair and balanced.", "adviser.warnings.fair_prices");
    /// <summary>
    /// Said at most once per game month, filled with the latest disease.
    /// </summary>
    public static readonly Advice PatientNotPaying = new(0, 0, "A patient left without paying for %s because it's too expensive!", "adviser.warnings.patient_not_paying");
    /// <summary>
    /// Yielded when no staff doctor has the researcher flag.
    /// </summary>
    public static readonly Advice ResearchRoomNeedResearcher = new(11, 84, "The research department needs a doctor who is a researcher: nobody else can work there.");

    // A FIRST YEAR WITHOUT A STAFFED RECEPTION.
    public static readonly Advice NoDesk = new(0, 0, "You should build a reception desk and hire a receptionist at some point!", "adviser.warnings.no_desk");
    public static readonly Advice NoDesk1 = new(0, 0, "If you want patients to come to your hospital, you will need to hire a receptionist and build a desk to work at!", "adviser.warnings.no_desk_1");
    public static readonly Advice NoDesk2 = new(0, 0, "Well done, that must be a world record: nearly a year and no patients! If you want to continue as Manager of this hospital, you will need to hire a receptionist and build a reception desk to work from!", "adviser.warnings.no_desk_2");
    public static readonly Advice NoDesk3 = new(0, 0, "That's just brilliant, nearly a year and you don't have a staffed reception! How do you expect to get any patients? Now get it sorted out and stop messing around!", "adviser.warnings.no_desk_3");
    public static readonly Advice NoDesk6 = new(0, 0, "You have a receptionist, so how about building a reception desk to work from?", "adviser.warnings.no_desk_6");
    /// <summary>
    /// A desk with no receptionist after month 2 of year one, said at each month's end.
    /// </summary>
    public static readonly Advice NoDesk7 = new(0, 0, "You've built the reception desk, so how about hiring a receptionist? You won't see any patients until you get this sorted out you know!", "adviser.warnings.no_desk_7");

    /// <summary>A doctor's grade and specialisms.</summary>
    private readonly record struct Rank(bool Junior, bool Consultant, bool Surgeon, bool Psychiatrist, bool Researcher);

    /// <summary>
    /// Advice that waits longer before each repeat: after it has been said n times, it waits
    /// n times the pause before it may be said again.
    /// </summary>
    internal sealed class AdviceRule(int pause)
    {
        /// <summary>
        /// How many times the advice has been said since the last Reset.
        /// </summary>
        private int _times;
        /// <summary>
        /// Tick of the last Spoke. Reset leaves it as it is, since _times being 0 makes IsReady
        /// ignore it.
        /// </summary>
        private long _last;

        public bool IsReady(long tick)
        {
            // Elapsed ticks are scaled by 10 and compared with pause times _times times 1024: a
            // pause of 15 after three sayings needs more than 4608 ticks.
            return _times == 0 || (tick - _last) * 10 > (long)pause * _times * 1024;
        }

        public void Spoke(long tick)
        {
            _times++;
            _last = tick;
        }

        public void Reset()
        {
            _times = 0;
        }
    }

    /// <summary>What the checks compare of the hospital from one check to the next.</summary>
    private readonly record struct Snapshot(
        long Hours,
        int Cured,
        int Deaths,
        int AutopsiesDiscovered,
        int RaiseRequests,
        bool HeatingBroken,
        bool Earthquake,
        int EarthquakeSize,
        bool HasStaffedDesk,
        IReadOnlySet<string> Discovered,
        IReadOnlyDictionary<int, Rank> Ranks,
        IReadOnlySet<int> ActiveRooms,
        bool Littered,
        bool HasHandyman,
        IReadOnlyDictionary<int, (bool Fault, bool Worn, bool RepairCalled)> Machines,
        bool DidItOnFloor,
        int Faxes,
        int HelicopterPhase,
        int InspectorId,
        int Desks,
        int Receptionists,
        IReadOnlySet<int> SeekingReception,
        IReadOnlyDictionary<string, int> MachineImprovements,
        IReadOnlyDictionary<string, (int, int)> Drugs,
        int PriceAdvices,
        int NotPaying,
        IReadOnlySet<int> Crazy,
        int DiagnosisSwitchedOff)
    {
        /// <summary>
        /// Builds every field from the current simulation. The staff list is collected once and
        /// reused for the raise, receptionist, handyman, doctor-rank and crazy fields.
        /// </summary>
        public static Snapshot Of(Simulation simulation, int player)
        {
            var hospital = simulation.Hospitals[player];
            List<Humanoid> staff = Staff(simulation, player).ToList();

            // A missing helicopter phase becomes int.MinValue and a missing epidemic's inspector
            // becomes 0, so both read as "none" in OneOffAdvice. HasStaffedDesk needs both a
            // receptionist and a placed desk. Machines leave out destroyed ones and those off the
            // player's hospital tiles.
            return new Snapshot(
                simulation.Hours,
                hospital.Cured,
                hospital.Deaths,
                hospital.AutopsiesDiscovered,
                staff.Count(s => s.HasRaiseRequest),
                hospital.IsHeatingBroken,
                simulation.Earthquakes.IsActive,
                simulation.Earthquakes.Size,
                staff.Any(s => s.Profile.Class == StaffClass.Receptionist)
                    && Count(simulation, player, "reception_desk") > 0,
                hospital.Research.Objects
                    .Where(pair => pair.Value.Discovered)
                    .Select(pair => pair.Key)
                    .ToHashSet(StringComparer.Ordinal),
                staff.Where(s => s.Profile.Class == StaffClass.Doctor)
                    .ToDictionary(s => s.Id, s => new Rank(s.Profile.IsJunior, s.Profile.IsConsultant,
                        s.Profile.IsSurgeon, s.Profile.IsPsychiatrist, s.Profile.IsResearcher)),
                simulation.Entities.OfType<Room>()
                    .Where(room => room.IsActive && RoomBuilder.IsOwnedBy(simulation.Map, room, player))
                    .Select(room => room.Id)
                    .ToHashSet(),
                hospital.Littered,
                staff.Any(s => s.Profile.Class == StaffClass.Handyman),
                simulation.Entities.OfType<RoomObject>()
                    .Where(o => o.Machine is not null && !o.IsDestroyed && IsInHospital(simulation.Map, player, o.Tile))
                    .ToDictionary(o => o.Id, o => (Fault: o.Machine.NeedsRepair, Worn: o.Machine.IsNearlyWornOut,
                        RepairCalled: o.Machine.IsRepairCalled)),
                hospital.DidItOnFloor,
                FaxWindow.Pending(simulation, player, false).Count(),
                hospital.Emergencies.HelicopterPhase ?? int.MinValue,
                hospital.Epidemics.Current?.InspectorId ?? 0,
                Count(simulation, player, "reception_desk"),
                staff.Count(s => s.Profile.Class == StaffClass.Receptionist),
                simulation.Entities.OfType<Humanoid>()
                    .Where(h => h.Behaviour is PatientBehaviour
                        {
                            // Walking to the desk and queueing count as seeking too, so a patient
                            // moving from one phase to another is not new.
                            Phase: PatientPhase.SeekReception or PatientPhase.WalkingToReception or PatientPhase.InReceptionQueue
                        } && h.HospitalPlayer == player)
                    .Select(h => h.Id)
                    .ToHashSet(),
                hospital.Research.Objects
                    .ToDictionary(pair => pair.Key, pair => pair.Value.Improvements, StringComparer.Ordinal),
                hospital.Casebook
                    .ToDictionary(pair => pair.Key, pair => (pair.Value.CureEffectiveness, pair.Value.DrugCost),
                        StringComparer.Ordinal),
                hospital.PriceAdvices,
                hospital.NotPaying,
                staff.Where(s => s.IsCrazy).Select(s => s.Id).ToHashSet(),
                hospital.Research.DiagnosisSwitchedOff);
        }
    }
}
