/*
 * Copies a loaded save into a running simulation in a fixed order and collects a note for
 * everything it could not place or build. Apply first claims parcels and builds rooms with their
 * objects, then loose objects. It then replaces staff, lays out litter, ratholes, policies and
 * prices, and adds patients, case records, research and finances. After that it moves the calendar
 * forward and fills in the date-dependent state: year counters, VIPs, emergencies, earthquakes,
 * hire dates and competitors. Emergency patients and hire dates are held in lists during the early
 * steps and finished only once the later state exists.
 */
using BrileRel.Sim.Commands;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.People;
using BrileRel.Sim.Research;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.Import;

/// <summary>
/// Brings an opened game into a running simulation: the hospital's plot, rooms, objects,
/// staff, patients and records. Whatever cannot be placed or built is reported.
/// </summary>
public static class GameImport
{
    /// <summary>
    /// Fills the first hospital of the simulation from the game and returns the collected notes,
    /// which are empty when everything went in. Every command runs as player 0.
    /// </summary>
    public static ImportReport Apply(Simulation simulation, ImportedGame game)
    {
        ArgumentNullException.ThrowIfNull(simulation);
        ArgumentNullException.ThrowIfNull(game);

        var notes = new List<string>();
        // Only the first hospital receives the imported state, whatever other hospitals the
        // simulation holds.
        var hospital = simulation.Hospitals[0];

        if (!string.IsNullOrEmpty(game.PlayerName))
            hospital.Name = game.PlayerName;
        // This balance is provisional and is overwritten by the game's balance and loan further
        // down, after every build, place and price command has run.
        hospital.ImportFinances(2305843009213693951L, 0);

        // Only parcels whose current owner is 0 are handed over; parcels that already have an
        // owner keep it.
        foreach (var parcel in game.OwnedParcels)
            if (simulation.Map.GetParcelOwner(parcel) == 0)
                simulation.SetParcelOwner(parcel, 1);

        // Rooms first, so objects placed inside them are wired up as they are built.
        var placed = new HashSet<ImportedObject>();
        // Rooms the simulation cannot build produce a note, and their objects are neither placed
        // nor reported, because the loose-object pass below skips every tile inside an imported
        // room's area.
        foreach (var room in game.Rooms)
        {
            // The room type is discovered before the build command, so the command is not refused
            // for an unknown room.
            hospital.DiscoverRoom(room.RoomType);
            // The command returns nothing, so the new room is found afterwards in the entity list.
            // LastOrDefault takes the most recent room with the same area and type.
            new BuildRoomCommand(new Rooms.RoomPlan(room.RoomType, room.Area, room.Door)).Execute(simulation, 0);
            var built = simulation.Entities.OfType<Entities.Room>()
                .LastOrDefault(r => r.Area == room.Area && r.RoomType == room.RoomType);

            if (built is null)
            {
                notes.Add($"room {room.RoomType} at {room.Area} could not be built");
                continue;
            }

            // Essential objects first, so their spaces are not taken by the rest.
            var neededObjects = simulation.Content.FindRoom(room.RoomType)?.NeededObjects;
            // Objects whose type the room's definition lists as needed sort to 0 and all others to
            // 1. Within each group, smaller largest-footprint objects come first.
            foreach (var obj in game.Objects.Where(o => room.Area.Contains(o.Tile))
                .OrderBy(o => neededObjects?.ContainsKey(o.ObjectType) == true ? 0 : 1)
                .ThenBy(o => FootprintSize(simulation, o)))
            {
                // Successes are recorded in placed. A failure is explained by rechecking the saved
                // tile and orientation, not the nudged positions Place also tried.
                if (Place(simulation, obj, 0))
                    placed.Add(obj);
                else
                    notes.Add(
                        $"{obj.ObjectType} at {obj.Tile} facing {obj.Orientation} in room {room.RoomType} could not be placed: {ObjectPlacer.Check(simulation, obj.ObjectType, obj.Tile, obj.Orientation, 0)}");
            }

            // Confirmation runs only after all of the room's objects have been tried. IsActive
            // below tells whether the room ended up usable.
            new ConfirmRoomCommand(built.Id).Execute(simulation, 0);

            // The queue walking back out into the hospital is part of the room's setting,
            // not something the world has to redo after every load.
            if (room.MaxQueue is { } queueLimit && queueLimit is >= 0 and <= 30
                && built.DoorQueue is { } indoorQueue)
                indoorQueue.ChangeMaxSize(queueLimit - indoorQueue.MaxSize);

            if (!built.IsActive)
                notes.Add($"room {room.RoomType} at {room.Area} could not be finished");
        }

        // Loose objects are those not already placed and not inside any imported room's area.
        foreach (var obj in game.Objects.Where(o => !placed.Contains(o)
            && !game.Rooms.Any(r => r.Area.Contains(o.Tile))))
            if (!Place(simulation, obj, 0))
                notes.Add(
                    $"{obj.ObjectType} at {obj.Tile} facing {obj.Orientation} could not be placed: {ObjectPlacer.Check(simulation, obj.ObjectType, obj.Tile, obj.Orientation, 0)}");

        // The player's existing staff make way for the imported ones.
        foreach (var stale in simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Profile is not null && h.Employer == 0).ToList())
        {
            StaffEmployment.Detach(simulation, stale);
            simulation.RemoveEntity(stale.Id);
        }

        // Hire dates cannot be set yet: they count back from the simulation's hours, which change
        // when the calendar is skipped further down.
        var hireDates = new List<(Humanoid Staff, long Hours)>();
        foreach (var imported in game.Staff)
        {
            var staffMember = StaffHiring.Place(simulation, imported.Profile, imported.Tile, 0);
            // Happiness and fatigue are clamped to 0..1. Negative discontent, raise counts and
            // hours are treated as absent and leave the defaults.
            staffMember.Happiness = Math.Clamp(imported.Happiness, 0m, 1m);
            staffMember.Fatigue = Math.Clamp(imported.Fatigue, 0m, 1m);
            if (imported.Discontent is { } grievance && grievance >= 0)
                staffMember.Discontent = grievance;
            if (imported.RaiseRequests is { } asks && asks >= 0)
                staffMember.RaiseRequestCount = Math.Min(asks, 5);
            if (imported.HiredHoursAgo is { } hoursAgo && hoursAgo >= 0)
                hireDates.Add((staffMember, hoursAgo));
            if (imported.RaiseHoursLeft is { } hoursPending && hoursPending >= 0)
                StaffEmployment.ImportRaiseRequest(
                    simulation, staffMember, imported.RaiseRequests ?? 1, hoursPending);
            if (imported.HandymanShares is { } shares
                && staffMember.Behaviour is HandymanBehaviour working)
                working.ImportShares(shares.Item1, shares.Item2, shares.Item3);
        }

        // Litter lands only on tiles inside the map and outside any room (RoomId 0).
        foreach (var (tile, kind) in game.Litter)
            if (simulation.Map.Contains(tile.X, tile.Y) && simulation.Map[tile.X, tile.Y].RoomId == 0)
                Entities.Litter.Drop(simulation, 0, kind, tile, isMirrored: false);

        // Ratholes beyond MaxRatholes are dropped in the game's order, and the rest are kept only
        // on in-map tiles outside rooms. Each one remembers the parcel of its tile.
        foreach (var (tile, direction) in game.Ratholes.Take(Disasters.Rats.MaxRatholes))
            if (simulation.Map.Contains(tile.X, tile.Y) && simulation.Map[tile.X, tile.Y].RoomId == 0)
                hospital.AddRathole(new Entities.Rathole(
                    tile, direction, simulation.Map[tile.X, tile.Y].Parcel));

        foreach (var (kind, value) in game.Policies)
            hospital.Policies.Set(kind, value);
        foreach (var (disease, cost) in game.Prices)
            new SetTreatmentPriceCommand(disease, cost).Execute(simulation, 0);
        if (game.RadiatorHeat is { } heat)
            hospital.SetRadiatorHeat(heat);

        var caringFor = new List<Humanoid>();
        foreach (var imported in game.Patients)
        {
            var disease = DiseaseCatalog.Find(imported.DiseaseId);
            // A patient is skipped with a note when the disease id is unknown or no passable tile
            // lies within two tiles of the saved one.
            var placedAt = disease is null ? null : NearestPassable(simulation.Map, imported.Tile);
            if (disease is null || placedAt is null)
            {
                notes.Add($"patient with {imported.DiseaseId} at {imported.Tile} could not be placed");
                continue;
            }

            var patient = simulation.AddEntity(id => Humanoid.CreatePatient(
                id, placedAt.Value, simulation.Random, disease.Look));
            var behaviour = new PatientBehaviour
            {
                Health = (int)(Math.Clamp(imported.Health, 0.001m, 1m) * 1000m)
            };
            // Insurance company ids 0 to 3 are kept, and any other value, including null, gets a
            // newly chosen company.
            var insuranceCompany = imported.InsuranceCompany is >= 0 and <= 3
                ? imported.InsuranceCompany.Value
                : PatientCare.ChooseInsuranceCompany(simulation);
            behaviour.SetDisease(disease, insuranceCompany, simulation.Rules.Needs);
            // A null or negative wallet compares false, so such patients get freshly generated
            // money.
            behaviour.Wallet = imported.Wallet >= 0
                ? imported.Wallet.Value
                : PatientCare.NewPatientMoney(simulation);
            if (imported.DiagnosisDifficulty is > 0)
                behaviour.DiagnosisDifficulty = imported.DiagnosisDifficulty.Value;
            if (imported.Bowel is >= 0)
                behaviour.Bowel = imported.Bowel.Value;
            if (imported.Nausea is >= 0)
                behaviour.Nausea = imported.Nausea.Value;
            // Contagious strength is taken only strictly between 0 and 255; other values keep what
            // SetDisease gave.
            if (imported.ContagiousStrength is > 0 and < 255)
                behaviour.ContagiousStrength = imported.ContagiousStrength.Value;
            // Stored as a 0..1000 fraction.
            behaviour.DiagnosisProgress = Math.Clamp(imported.DiagnosisProgress, 0, 1000);
            behaviour.IsCountedInReputation = true;
            // Thirst is inverted into a drink stock out of 100: thirst 0.25 gives 75.
            behaviour.DrinkStock = 100 - (int)(Math.Clamp(imported.Thirst, 0m, 1m) * 100);
            patient.Behaviour = behaviour;
            patient.Happiness = Math.Clamp(imported.Happiness, 0m, 1m);
            patient.Warmth = Math.Clamp(imported.Warmth, 0m, 1m);

            // Emergency patients are only resumed when the game also carries an emergency. They
            // are gathered here and handed to ImportEmergencies after the calendar skip instead of
            // resuming a normal route.
            if (imported.IsEmergency && game.Emergency is not null)
            {
                caringFor.Add(patient);
                continue;
            }

            behaviour.ResumeImportedRoute(imported.Diagnosed, imported.SeenByGp);
        }

        // Casebook entries with unknown disease ids are ignored. Discovery is OR-ed in, so a
        // disease already known in the simulation stays known.
        foreach (var imported in game.Casebook)
        {
            var disease = DiseaseCatalog.Find(imported.DiseaseId);
            if (disease is null)
                continue;
            var recorded = hospital.CaseOf(disease, simulation.Rules.Diseases);
            recorded.Discovered |= imported.Discovered;
            // Cure effectiveness and drug cost are imported only for diseases the research
            // department treats as drug diseases, and effectiveness is capped at
            // FullEffectiveness.
            if (ResearchDepartment.IsDrugDisease(disease) && imported.Effectiveness > 0)
            {
                recorded.CureEffectiveness = Math.Min(imported.Effectiveness, DiseaseCase.FullEffectiveness);
                if (imported.DrugCost is > 0)
                    recorded.DrugCost = imported.DrugCost.Value;
            }
            // The tallies overwrite the simulation's values rather than adding to them.
            recorded.Recoveries = imported.Recoveries;
            recorded.Fatalities = imported.Fatalities;
            recorded.TurnedAway = imported.TurnedAway;
            recorded.MoneyEarned = imported.MoneyEarned;
        }

        hospital.Research.Import(simulation, hospital,
            game.ObjectResearch, game.ExpertiseResearch, game.ResearchPool);

        foreach (var (category, share) in game.ResearchShares)
            hospital.Research.Area(category).Share = Math.Clamp(share, 0, 100);

        // The game's balance and loan replace the provisional finances set at the start. A null
        // reputation or value keeps the hospital's current one.
        hospital.ImportFinances(game.Balance, game.Loan);
        hospital.ImportRecords(game.Visitors, game.Cured, game.Deaths,
            game.Reputation ?? hospital.Reputation, game.Value ?? hospital.Value,
            game.Months, game.Statement);
        // The saved score is scaled by 500 and imported only when at least one visit was recorded.
        if (game.ReputationRecord is (var score, var reputationVisits) && reputationVisits > 0)
            hospital.ImportReputation(score * 500L, reputationVisits);
        foreach (var imported in game.Casebook)
        {
            if (imported?.ReputationPoints is not { } points
                || imported.ReputationVisits is not ({ } visits and > 0))
                continue;
            var disease = DiseaseCatalog.Find(imported.DiseaseId);
            if (disease is null)
                continue;
            var record = hospital.CaseOf(disease, simulation.Rules.Diseases);
            record.ReputationVisits = visits;
            // The per-disease score is scaled by 500 and held to 0..1000 per visit: 3 points over
            // 2 visits gives 1500, within the 0..2000 bound.
            record.ReputationScore = Math.Clamp(points * 500L, 0, 1000L * visits);
        }
        hospital.ImportInsuranceOwed(game.InsuranceOwed);
        if (game.PriceLevel is { } level)
            hospital.ImportPriceLevel(level);
        // Missing yearly figures fall back to the all-time totals, not-cured to 0, and the lowest
        // reputation to the current one.
        hospital.ImportYear(game.VisitorsThisYear ?? game.Visitors,
            game.CuredThisYear ?? game.Cured, game.DeathsThisYear ?? game.Deaths,
            game.NotCuredThisYear ?? 0, game.LowestReputationThisYear ?? hospital.Reputation);
        if (game.PlayerSalary is { } paidSalary && paidSalary > 0)
            hospital.BringSalary(paidSalary);

        // The calendar moves on to the game's date, and the arrivals catch up with it.
        if (game.Year > 1 || game.Month > 1 || game.Day > 1)
        {
            simulation.SkipTo(new Calendar.GameDate(
                Math.Max(1, game.Year), game.Month, game.Day, 0));
            simulation.Arrivals.CatchUp(simulation);
        }

        ImportYearCounters(hospital, game);
        // Without a saved value, plant care is estimated from the simulation.
        hospital.PlantCare = game.PlantCare ?? PlantCare.Estimate(simulation, hospital.Player);
        ImportVip(simulation, hospital, game.Vip, notes);
        ImportEmergencies(simulation, hospital, game, caringFor);

        // An earthquake in progress is imported only with strength ticks from 1 to 4. Otherwise a
        // scheduled one is imported when its hours left are not negative. Its date counts from the
        // post-skip hours, so 10 hours left lands 10 hours after the new date.
        if (game.EarthquakeUnderWay is (var strengthTicks, var underWayFor, var size)
            && strengthTicks is >= 1 and <= 4)
            simulation.Earthquakes.ImportUnderWay(simulation.Rules.Earthquakes.Count,
                game.NextEarthquake?.Item1 ?? 0, simulation.Date, strengthTicks,
                underWayFor, size);
        else if (game.NextEarthquake is (var number, long hoursLeft and >= 0, var strength))
            simulation.Earthquakes.Import(simulation.Rules.Earthquakes.Count, number,
                Calendar.GameDate.FromHours(simulation.Hours + hoursLeft), strength);

        // Hire dates count back from the new date, never before the start.
        foreach (var (staffMember, hoursAgo) in hireDates)
            staffMember.HiredAt = Math.Max(0, simulation.Hours - hoursAgo);
        // Competitors come last, after the calendar skip.
        ImportCompetitors(simulation, game.Competitors);

        return new ImportReport(notes);
    }

    /// <summary>
    /// Runs only when a VIP exists and its name index lies within NameCount. States other than the
    /// three handled leave the VIP visits untouched.
    /// </summary>
    private static void ImportVip(Simulation simulation, Economy.Hospital hospital,
        ImportedVip? imported, List<string> problems)
    {
        if (imported is not { Name: >= 0 and < VipVisits.NameCount })
            return;
        var visits = hospital.Vips;
        switch (imported.State)
        {
            case VipState.Invited:
                visits.State = VipState.Invited;
                visits.InvitedName = imported.Name;
                // An invitation expires 1000 ticks after the current one.
                visits.InvitationExpires = simulation.Tick + 1000L;
                break;
            case VipState.Travelling:
                visits.State = VipState.Travelling;
                visits.InvitedName = imported.Name;
                // The arrival offset is kept non-negative, so an overdue VIP is set to arrive on
                // the current tick.
                visits.ArrivalTick = simulation.Tick
                    + Math.Max(0, imported.ArrivalInHours);
                break;
            case VipState.Visiting:
                // A visiting VIP needs a saved tile with a passable tile within two of it.
                // Otherwise a note is added and the visit state is left as it was.
                if (imported.Tile is not { } fallback || NearestPassable(simulation.Map, fallback)
                    is not { } placedAt)
                {
                    problems.Add($"the VIP at {imported.Tile} could not be placed");
                    return;
                }
                var arrival = simulation.AddEntity(id => Humanoid.CreateVip(
                    id, placedAt, hospital.Player));
                var behaviour = new VipBehaviour(imported.Name);
                behaviour.ResumeImportedVisit(imported.RoomsLeft);
                arrival.Behaviour = behaviour;
                visits.State = VipState.Visiting;
                visits.InvitedName = imported.Name;
                visits.ArrivalTick = simulation.Tick
                    + Math.Min(0, imported.ArrivalInHours);
                // Only a VIP who is actually in the building adds to the count of visits.
                visits.Count++;
                break;
            default:
                break;
        }
    }

    private static void ImportEmergencies(Simulation simulation, Economy.Hospital hospital,
        ImportedGame game, List<Humanoid> emergencyPatients)
    {
        var emergencies = hospital.Emergencies;

        // The next emergency's number is kept non-negative, and its index is number minus 1. It is
        // scheduled from the hours left only when they are given, not negative, and the rules
        // define that index. Otherwise the hospital picks its next emergency itself.
        if (game.NextEmergency is (var number, var inHours))
        {
            emergencies.NextNumber = Math.Max(0, number);
            var index = number - 1;
            if (inHours is { } hoursLeft && hoursLeft >= 0 && simulation.Rules.Emergencies.Any(e => e.Index == index))
            {
                // The date is computed from the post-skip hours, so the month and day are those of
                // the new calendar.
                var when = Calendar.GameDate.FromHours(simulation.Hours + hoursLeft);
                emergencies.NextIndex = index;
                emergencies.NextMonth = when.MonthOfGame;
                emergencies.NextDay = when.Day;
            }
            else
                Disasters.Emergencies.NextEmergency(simulation, hospital);
        }

        // Without a current emergency nothing further happens, and any emergency patients gathered
        // by Apply get no route resumed.
        if (game.Emergency is not { } imported)
            return;

        // Victims are at least the saved count, the number of emergency patients carried over, and
        // 1. This keeps every later division and clamp on victims well defined.
        var victims = Math.Max(Math.Max(imported.Victims, emergencyPatients.Count), 1);
        var cured = Math.Clamp(imported.Cured, 0, victims);
        if (imported.Stage == ImportedEmergencyStage.Result)
        {
            // Success compares the cure ratio with the required percentage without division: 8 of
            // 10 cured at 75 gives 800 against 750, so the earned bonus is 8 times the per-victim
            // bonus.
            var success = cured * 100 >= imported.Percentage * victims;
            emergencies.Report = new Disasters.EmergencyReport(
                cured, victims, imported.Bonus * victims,
                success ? imported.Bonus * cured : 0, simulation.Tick + 1250L);
            return;
        }

        // Victims still with the helicopter: all of them before it lands, the clamped count still
        // to let out while under way, and none in any other stage.
        var helicopter = imported.Stage switch
        {
            ImportedEmergencyStage.WaitingForHelicopter or ImportedEmergencyStage.HelicopterOnWay => victims,
            ImportedEmergencyStage.UnderWay =>
                Math.Clamp(imported.ToLetOut, 0, victims - cured),
            _ => 0
        };
        var inHospital = imported.InHospital >= 0 ? imported.InHospital : emergencyPatients.Count;
        // Time up means no hours remain. Every other stage keeps at least one hour.
        var hoursLeftToCure = imported.Stage == ImportedEmergencyStage.TimeUp
            ? 0 : Math.Max(1, imported.HoursLeft);
        var current = new Disasters.Emergency(imported.DiseaseId, victims, imported.Bonus, imported.Percentage)
        {
            IsAccepted = true,
            Cured = cured,
            Killed = Math.Max(0, victims - cured - inHospital - helicopter),
            WatchTimer = hoursLeftToCure == 0
                ? -1 : Math.Min(hoursLeftToCure / Disasters.HospitalEmergencies.WatchTickRate, 12),
            WatchTickTimer = Math.Max(1, hoursLeftToCure % Disasters.HospitalEmergencies.WatchTickRate)
        };
        emergencies.Current = current;
        if (helicopter > 0)
        {
            // A waiting helicopter gets a negative phase from its clamped 1 to 5 days times 50. A
            // helicopter on its way starts at 0, and an emergency under way uses 61.
            emergencies.HelicopterPhase = imported.Stage switch
            {
                ImportedEmergencyStage.WaitingForHelicopter =>
                    -Math.Clamp(imported.HelicopterDaysLeft, 1, 5) * 50,
                ImportedEmergencyStage.HelicopterOnWay => 0,
                _ => 61
            };
            emergencies.HelicopterVictims = victims;
            // Victims already out of the helicopter are the total minus those still inside.
            emergencies.HelicopterSpawned = victims - helicopter;
            emergencies.HelicopterDisease = imported.DiseaseId;
        }

        var carried = 0;
        foreach (var patient in emergencyPatients)
        {
            // Each carried patient joins the emergency and starts it with a 1-based running
            // number.
            current.PatientIds.Add(patient.Id);
            if (patient.Behaviour is PatientBehaviour behaviour)
                behaviour.StartEmergency(simulation, patient, ++carried);
        }
    }

    /// <summary>The counters of the current year.</summary>
    private static void ImportYearCounters(Economy.Hospital hospital, ImportedGame game)
    {
        if (game.VipsThisYear is (var count, var total) && count > 0)
        {
            hospital.Vips.ThisYear = count;
            hospital.Vips.ScoreSumThisYear = total;
            // Either every VIP this year counts as pleased, when the score sum is at most
            // PleasedScore times the count, or none do.
            hospital.Vips.PleasedThisYear = total <= VipVisits.PleasedScore * count ? count : 0;
        }

        if (game.DaysSinceVip is { } waiting and >= 0)
            hospital.Vips.DaysSinceLast = waiting;
        if (game.ResearchDistributedThisYear is { } distributed and > 0)
            hospital.ResearchDistributedThisYear = distributed;
        if (game.RatsThisYear is (var killed, var shots))
        {
            hospital.RatsKilledThisYear = Math.Max(0, killed);
            // Shots can never be fewer than kills, and negative kills become 0.
            hospital.RatShotsThisYear = Math.Max(shots, hospital.RatsKilledThisYear);
        }
    }

    /// <summary>
    /// The rivals' numbers go onto the simulated competitors:
    /// by name where they match, in order where they do not.
    /// </summary>
    private static void ImportCompetitors(Simulation simulation,
        IReadOnlyList<ImportedCompetitor> imported)
    {
        // Each simulated competitor takes at most one rival, whether matched by name or by order.
        var unmatched = simulation.Competitors.ToList();
        var leftOver = new List<ImportedCompetitor>();
        foreach (var rival in imported)
        {
            // Names are compared ignoring case. The first unused competitor with an equal name
            // takes the rival's numbers.
            var existing = unmatched.FirstOrDefault(c => string.Equals(
                c.Name, rival.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
                leftOver.Add(rival);
            else
            {
                existing.Import(rival, simulation);
                unmatched.Remove(existing);
            }
        }

        // Unmatched rivals pair with the remaining competitors by position. Whichever list is
        // longer keeps its extra entries untouched.
        for (var i = 0; i < leftOver.Count && i < unmatched.Count; i++)
            unmatched[i].Import(leftOver[i], simulation);
    }

    /// <summary>
    /// Gives the largest footprint over all orientations of the object's type, and 0 when the type
    /// is unknown or has no orientations.
    /// </summary>
    private static int FootprintSize(Simulation simulation, ImportedObject obj) =>
        simulation.Content.FindObject(obj.ObjectType)?.Orientations.Values
            .Select(o => o.Footprint.Count).DefaultIfEmpty(0).Max() ?? 0;

    /// <summary>The nearest tile within two of the game's own that the simulation may walk on.</summary>
    private static TilePosition? NearestPassable(LevelMap map, TilePosition tile)
    {
        // Searches square rings of radius 0, 1 and 2 in turn. Within a ring it scans rows from top
        // to bottom and left to right, so ties go to the upper-left tile.
        for (var radius = 0; radius <= 2; radius++)
            for (var dy = -radius; dy <= radius; dy++)
                for (var dx = -radius; dx <= radius; dx++)
                {
                    var x = tile.X + dx;
                    var y = tile.Y + dy;
                    // Only cells on the current ring's edge are tested, so the inner tiles are not
                    // checked again.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == radius
                        && map.Contains(x, y) && map[x, y].Has(TileFlags.Passable))
                        return new TilePosition(x, y);
                }

        // Null means none of the 25 tiles around the saved one is in the map and passable.
        return null;
    }

    /// <summary>
    /// Places an object where the save left it or, where it cannot stand there,
    /// turned or moved by at most one tile.
    /// </summary>
    private static bool Place(Simulation simulation, ImportedObject obj, int player)
    {
        var orientation = obj.Orientation;
        var tile = obj.Tile;

        // Orientations are tried in this order: the saved one, the opposite, then the two turns.
        // This assumes directions are numbered 0 to 3 around the compass.
        var candidates = new[]
        {
            obj.Orientation,
            (Direction)(((byte)obj.Orientation + 2) % 4),
            (Direction)(((byte)obj.Orientation + 3) % 4),
            (Direction)(((byte)obj.Orientation + 1) % 4),
        };
        (int, int)[] nudges = { (0, 0), (0, 1), (1, 0), (0, -1), (-1, 0) };
        var moved = false;

        foreach (var (dx, dy) in nudges)
        {
            foreach (var dir in candidates)
            {
                var at = new TilePosition(obj.Tile.X + dx, obj.Tile.Y + dy);
                // The first orientation at the first offset that reports no problem wins. Offsets
                // are the outer loop, so turning in place is preferred over moving.
                if (ObjectPlacer.Check(simulation, obj.ObjectType, at, dir, player) == ObjectPlacementProblem.None)
                {
                    tile = at;
                    orientation = dir;
                    moved = true;
                    break;
                }
            }

            if (moved)
                break;
        }

        // When no candidate passed, the command still runs with the saved tile and orientation.
        // Success is judged by a matching object among the entities added since this count.
        var before = simulation.Entities.Count;
        new PlaceObjectCommand(obj.ObjectType, tile, orientation).Execute(simulation, player);
        var placed = simulation.Entities.Skip(before).OfType<RoomObject>()
            .FirstOrDefault(o => o.Tile == tile && o.ObjectType == obj.ObjectType);
        if (placed is null)
            return false;

        // Plants keep their water, machines their wear.
        if (obj.PlantWater is { } water && placed.Plant is { } plant)
            plant.ImportOriginalWater(water);
        if (placed.Machine is { } machine)
        {
            // Machine strength and use count overwrite whatever the new machine started with.
            machine.Strength = obj.Strength;
            machine.TimesUsed = obj.TimesUsed;
        }

        return true;
    }
}
