/*
 * Plans how many standard patients arrive on each day of the coming month and in which hour slot
 * of the next day, then creates them at spawn tiles on the map edge and assigns each one to a
 * hospital or a competitor. Start and CatchUp set the monthly rate from the population rules.
 * OnEndMonth advances the rate and redraws the day counts using Poisson gaps. OnEndDay spreads the
 * next day's count over hour slots, and SpawnPatients reads the slot for the coming hour. Spawn
 * tiles are computed once, on first use, from the tiles that are reachable toward the hospital.
 */
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>標準患者の出現日と出現時刻を持ち、日・月末処理で病院へ入る。</summary>
public sealed class PatientArrivals
{
    /// <summary>
    /// Day numbers are used directly as indices, so index 0 is never filled and a 31-day month
    /// still fits.
    /// </summary>
    private const int MaxDays = 32;
    /// <summary>
    /// Added to the monthly rate while the first hospital has the SpawnRate cheat active.
    /// </summary>
    private const int RoujinBonus = 40;
    private readonly int[] _spawnDates = new int[MaxDays];
    /// <summary>
    /// Holds patient counts per hour slot, filled at random slots from 1 to 49.
    /// </summary>
    private readonly int[] _spawnHours = new int[50];
    /// <summary>
    /// Stays null until SpawnPointsOf first runs, then keeps that list; it is not saved, so it is
    /// rebuilt after loading.
    /// </summary>
    private List<TilePosition>? _spawnPoints;
    /// <summary>
    /// Bounds, in percent, for the price factor that scales a hospital's appeal.
    /// </summary>
    private const long MinPriceFactor = 50;
    private const long MaxPriceFactor = 150;

    private PatientArrivals()
    {
    }

    /// <summary>毎月の出現人数。</summary>
    public int SpawnRate { get; private set; }

    /// <summary>直前の月末に増減した患者数。</summary>
    public int MonthlyIncrease { get; private set; }

    /// <summary>患者が現れる端点。</summary>
    public IReadOnlyList<TilePosition> SpawnPoints => _spawnPoints ?? [];

    /// <summary>記録時と同じ順番の出現人数。</summary>
    public IReadOnlyList<int> SpawnDates => _spawnDates;

    /// <summary>記録時と同じ順番の出現時刻。</summary>
    public IReadOnlyList<int> SpawnHours => _spawnHours;

    /// <summary>
    /// Takes both the rate and the monthly increase from the Change of the first population rule,
    /// or 0 if there are no rules, then fills the day counts for the current month.
    /// </summary>
    internal static PatientArrivals Start(Simulation simulation)
    {
        var rules = simulation.Rules.Population;
        var arrivals = new PatientArrivals { SpawnRate = rules.Count > 0 ? rules[0].Change : 0 };
        arrivals.MonthlyIncrease = arrivals.SpawnRate;
        arrivals.PrepareSpawnDates(simulation, true);
        return arrivals;
    }

    internal IReadOnlyList<TilePosition> SpawnPointsOf(LevelMap map) => _spawnPoints ??= CalculateSpawnTiles(map);

    internal void OnEndDay(Simulation simulation) => PrepareSpawnHours(simulation);

    /// <summary>
    /// Uses the first held hospital, or hospital 0, as the player; if it is closed, no one spawns
    /// at all.
    /// </summary>
    internal void SpawnPatients(Simulation simulation)
    {
        if (simulation.Hospitals.Count == 0)
            return;
        var player = simulation.HeldHospitals.FirstOrDefault() ?? simulation.Hospitals[0];
        if (!player.IsOpen)
            return;

        // Reads the slot for the hour after the current one; that slot's count is how many
        // patients are created now.
        var hour = GameDate.FromHours(simulation.Hours + 1).Hour;
        var spawned = _spawnHours[hour];
        for (var i = 0; i < spawned; i++)
        {
            // In turn-in months the disease is drawn later for the chosen hospital. Otherwise it
            // is drawn against hospital 0 first, so that ChooseHospital can weigh per-disease
            // reputation and price.
            if (simulation.Rules.Allocation.InTurnIn(simulation.Date.MonthOfGame))
            {
                SpawnPatient(simulation, ChooseHospital(simulation));
            }
            else
            {
                var disease = PatientCare.NewPatientDisease(simulation, simulation.Hospitals[0]);
                SpawnPatient(simulation, ChooseHospital(simulation, disease), disease);
            }
        }
    }

    /// <summary>
    /// Candidates are the non-vacant own hospitals at their own indices, and competitor i at
    /// Hospitals.Count + i. With no candidates it returns Hospitals.Count + Competitors.Count, an
    /// index SpawnPatient rejects.
    /// </summary>
    internal static int ChooseHospital(Simulation simulation, DiseaseDefinition? disease = null)
    {
        var candidates = new List<int>(simulation.Hospitals.Count + simulation.Competitors.Count);
        for (var i = 0; i < simulation.Hospitals.Count; i++)
        {
            if (!simulation.Hospitals[i].IsVacant)
                candidates.Add(i);
        }

        for (var i = 0; i < simulation.Competitors.Count; i++)
            candidates.Add(simulation.Hospitals.Count + i);
        if (candidates.Count == 0)
            return simulation.Hospitals.Count + simulation.Competitors.Count;

        var count = candidates.Count;
        var rules = simulation.Rules.Allocation;
        if (rules.InTurnIn(simulation.Date.MonthOfGame))
        {
            long attempts = 0;
            foreach (var hospital in simulation.Hospitals)
                attempts += hospital.SpawnAttempts;
            foreach (var competitor in simulation.Competitors)
                attempts += competitor.SpawnAttempts;

            // Round robin: the sum of all SpawnAttempts modulo the candidate count. For example, 7
            // attempts over 3 candidates picks candidates[1].
            return candidates[(int)(attempts % count)];
        }

        // With probability 1 in RandomChance, a uniform pick ignores appeal.
        if (rules.RandomChance > 0 && simulation.Random.Next(rules.RandomChance) == 0)
            return candidates[simulation.Random.Next(count)];

        var weights = new long[count];
        long total = 0;
        for (var i = 0; i < count; i++)
        {
            weights[i] = Appeal(simulation, candidates[i], disease);
            total += weights[i];
        }

        // If every weight is zero, the pick falls back to uniform.
        if (total <= 0)
            return candidates[simulation.Random.Next(count)];

        // Roulette wheel: for weights 30, 0 and 70 and a draw of 45, the running value goes 15,
        // then 15, then -55, so candidate 2 is chosen.
        var remaining = NextLong(simulation.Random, total);
        for (var i = 0; i < count; i++)
        {
            remaining -= weights[i];
            if (remaining < 0)
                return candidates[i];
        }

        return candidates[count - 1];
    }

    /// <summary>評判と、病気による料金補正を掛け合わせる。</summary>
    public static long Appeal(Simulation simulation, int index, DiseaseDefinition? disease)
    {
        // Weight = DiseaseReputation × reputation × price factor / 100, floored at 0. Own
        // hospitals may swap in the case reputation from PeekCase and a price factor; competitors
        // keep factor 100. For example, 2 × 500 × 150 / 100 = 1500.
        int reputation;
        long priceFactor = 100;
        if (index < simulation.Hospitals.Count)
        {
            var hospital = simulation.Hospitals[index];
            reputation = hospital.Reputation;
            if (disease is not null)
            {
                var rules = simulation.Rules.Diseases;
                reputation = hospital.PeekCase(disease, rules).Reputation ?? reputation;
                priceFactor = PriceFactor(hospital.ExpectedPrice(disease, rules), hospital.TreatmentPrice(disease, rules));
            }
        }
        else
        {
            reputation = simulation.Competitors[index - simulation.Hospitals.Count].Reputation;
        }

        return Math.Max(0, (long)simulation.Rules.Allocation.DiseaseReputation * reputation * priceFactor / 100);
    }

    /// <summary>予想料金を実料金で割って50%から150%へ収める。</summary>
    public static long PriceFactor(int expected, int price)
    {
        // Expected 80 at price 100 gives 80. Expected 300 gives 300, clamped to 150. A price of 0
        // or less gives 150.
        return price > 0 ? Math.Clamp(expected * 100L / price, MinPriceFactor, MaxPriceFactor)
                                      : MaxPriceFactor;
    }

    /// <summary>
    /// Above the int range, two 31-bit draws are joined into a 62-bit value and reduced modulo
    /// maxExclusive.
    /// </summary>
    private static long NextLong(SimRandom random, long maxExclusive) =>
        maxExclusive <= int.MaxValue
            ? random.Next((int)maxExclusive)
            : ((long)random.Next(int.MaxValue) << 31 | (uint)random.Next(int.MaxValue)) % maxExclusive;

    internal Humanoid? SpawnPatient(Simulation simulation, int player) => SpawnPatient(simulation, player, false, null);

    internal Humanoid? SpawnPatient(Simulation simulation, int player, DiseaseDefinition disease) => SpawnPatient(simulation, player, true, disease);

    /// <summary>
    /// The chosen flag marks a disease supplied by the caller; otherwise one is drawn here.
    /// Competitors admit the patient directly and get no entity.
    /// </summary>
    private Humanoid? SpawnPatient(Simulation simulation, int player, bool chosen, DiseaseDefinition? disease)
    {
        SpawnPointsOf(simulation.Map);
        if (player >= simulation.Hospitals.Count + simulation.Competitors.Count || _spawnPoints!.Count == 0)
            return null;
        if (player >= simulation.Hospitals.Count)
        {
            if (!chosen)
                disease = PatientCare.NewPatientDisease(simulation, simulation.Hospitals[0]);
            simulation.Competitors[player - simulation.Hospitals.Count].Admit(simulation, disease!);
            return null;
        }

        var hospital = simulation.Hospitals[player];
        if (!chosen)
            disease = PatientCare.NewPatientDisease(simulation, hospital);
        // The attempt count grows before the desk and open checks, so the round robin advances
        // even when no patient appears.
        hospital.SpawnAttempts++;
        var desks = ReceptionDesks.OfHospital(simulation, player, true).ToList();
        if (desks.Count == 0 || !hospital.IsOpen)
            return null;

        // While the hospital has no visitors, the spawn tile nearest a reception desk is used;
        // otherwise the tile is random, and also random if no tile reaches a desk.
        var spawn = (hospital.Visitors == 0 ? ClosestSpawnToDesk(simulation, desks) : null)
            ?? _spawnPoints[simulation.Random.Next(_spawnPoints.Count)];
        var look = disease?.Look ?? PatientLook.Standard;
        // Health is triangular between 200 and 1000; a disease, insurer and wallet are set only
        // when a disease exists.
        var health = simulation.Random.Triangular(200, 1_000);
        var patient = simulation.AddEntity(id => Humanoid.CreatePatient(id, spawn, simulation.Random, look, player));
        var behaviour = new PatientBehaviour { Health = health };
        if (disease is not null)
        {
            behaviour.SetDisease(disease, PatientCare.ChooseInsuranceCompany(simulation), simulation.Rules.Needs);
            behaviour.Wallet = PatientCare.NewPatientMoney(simulation);
        }

        patient.Behaviour = behaviour;
        hospital.Visitors++;
        hospital.VisitorsThisYear++;
        Epidemics.DetermineIfContagious(simulation, hospital, patient, behaviour);
        return patient;
    }

    /// <summary>
    /// Finds the spawn tile with the shortest path distance to any desk, skipping pairs with no
    /// path; returns null if none are reachable.
    /// </summary>
    private TilePosition? ClosestSpawnToDesk(Simulation simulation, List<RoomObject> desks)
    {
        TilePosition? best = null;
        var bestDistance = 0;
        foreach (var spawn in SpawnPoints)
        {
            foreach (var desk in desks)
            {
                if (simulation.Pathfinder.FindDistance(simulation.Map, desk.Tile, spawn) is not { } distance)
                    continue;
                if (best is null || distance < bestDistance)
                {
                    best = spawn;
                    bestDistance = distance;
                }
            }
        }

        return best;
    }

    internal void OnEndMonth(Simulation simulation)
    {
        // Updates the rate first, then draws day counts for the following month, wrapping 12 to 1.
        ChangeSpawnRate(simulation, simulation.Date.MonthOfGame);
        PrepareSpawnDates(simulation, false);
    }

    internal void CatchUp(Simulation simulation)
    {
        // Rebuilds the rate from the rules by replaying months 1 to MonthOfGame - 1, then refills
        // the current month's day counts.
        var rules = simulation.Rules.Population;
        SpawnRate = rules.Count > 0 ? rules[0].Change : 0;
        MonthlyIncrease = SpawnRate;
        for (var month = 1; month < simulation.Date.MonthOfGame; month++)
            ChangeSpawnRate(simulation, month);
        PrepareSpawnDates(simulation, true);
    }

    private void ChangeSpawnRate(Simulation simulation, int month)
    {
        // The first rule whose Month equals month - 1 replaces the increase; otherwise the last
        // increase repeats. With rules (0,4) and (2,-1), the rate goes 4, 8, 12, 11.
        foreach (var change in simulation.Rules.Population)
        {
            if (change.Month == month - 1)
            {
                MonthlyIncrease = change.Change;
                break;
            }
        }

        SpawnRate += MonthlyIncrease;
    }

    internal void ClearSpawnDates() => Array.Clear(_spawnDates);

    private void PrepareSpawnDates(Simulation simulation, bool firstMonth)
    {
        Array.Clear(_spawnDates);
        var rate = SpawnRate;
        if (simulation.Hospitals.Count > 0 && (simulation.Hospitals[0].ActiveCheats & ToggleCheats.SpawnRate) != 0)
            rate += RoujinBonus;
        if (rate <= 0)
            return;

        var month = simulation.Date.Month;
        if (!firstMonth)
            month = month % 12 + 1;
        var days = GameDate.DaysIn(month);
        // Mean gap in days between patients; 30 days at rate 10 gives a mean of 3.
        var mean = (decimal)days / rate;
        var noPatients = true;
        for (var day = 1; day <= days;)
        {
            // A gap of 0 keeps the same day, so one day can collect several patients; day 1 is
            // reached only through a zero first gap.
            day += PoissonRandom(simulation.Random, mean);
            if (day <= days)
            {
                _spawnDates[day]++;
                noPatients = false;
            }
        }

        // Guarantees at least one patient in the month, on a random day.
        if (noPatients)
            _spawnDates[simulation.Random.NextInclusive(1, days)] = 1;

        PrepareSpawnHours(simulation);
    }

    private void PrepareSpawnHours(Simulation simulation)
    {
        Array.Clear(_spawnHours);
        var date = simulation.Date;
        // Uses the count for the next day, wrapping to day 1 after the month's last day.
        var day = date.IsLastDayOfMonth ? 1 : date.Day + 1;
        for (var patient = 0; patient < _spawnDates[day]; patient++)
            _spawnHours[simulation.Random.NextInclusive(1, 49)]++;
    }

    /// <summary>
    /// Multiplication method: multiplies uniform values in (0,1] until the product is at most
    /// e^-mean, and returns the count of factors minus one.
    /// </summary>
    public static int PoissonRandom(SimRandom random, decimal mean)
    {
        var stop = decimal.One / Exp(mean);
        var days = 0;
        var product = decimal.One;
        do
        {
            days++;
            product *= ((decimal)random.Next(int.MaxValue) + decimal.One) / int.MaxValue;
        } while (product > stop);

        return days - 1;
    }

    /// <summary>
    /// Taylor series for e^x, stopping after 199 terms or once a term falls below 1e-19.
    /// </summary>
    internal static decimal Exp(decimal x)
    {
        decimal sum = decimal.One;
        decimal term = decimal.One;
        for (var i = 1; i < 200; i++)
        {
            term = term * x / i;
            if (term < 0.0000000000000000001m)
                break;
            sum += term;
        }

        return sum;
    }

    internal static List<TilePosition> CalculateSpawnTiles(LevelMap map)
    {
        var reachable = ReachableFromHospital(map);
        var width = map.Width;
        var height = map.Height;
        var spawnPoints = new List<TilePosition>();
        // Walks the four borders clockwise from the top-left corner; corners lie on two edges, so
        // they can be picked twice.
        var edges = new (int X, int Y, int DX, int DY)[]
        {
            (0, 0, 1, 0),
            (width - 1, 0, 0, 1),
            (width - 1, height - 1, -1, 0),
            (0, height - 1, 0, -1)
        };

        foreach (var (startX, startY, dx, dy) in edges)
        {
            var edgeTiles = new List<TilePosition>();
            for (int x = startX, y = startY; map.Contains(x, y); x += dx, y += dy)
            {
                if (reachable[y * width + x])
                    edgeTiles.Add(new(x, y));
            }

            // Up to 8 evenly spaced reachable tiles per edge; 20 tiles give indices 1, 3, 6, 8,
            // 11, 13, 16 and 18.
            var count = Math.Min(8, edgeTiles.Count);
            for (var i = 1; i <= count; i++)
                spawnPoints.Add(edgeTiles[(2 * i - 1) * edgeTiles.Count / (2 * count)]);
        }

        return spawnPoints;
    }

    /// <summary>
    /// Breadth-first fill from every tile that Has Passable and Hospital. A step into a neighbour
    /// requires that neighbour to allow travel back toward the current tile, so the marked tiles
    /// are those from which a walker can head toward the hospital.
    /// </summary>
    private static bool[] ReachableFromHospital(LevelMap map)
    {
        var width = map.Width;
        var reachable = new bool[width * map.Height];
        var queue = new Queue<TilePosition>();
        for (var y = 0; y < map.Height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (!map[x, y].Has(TileFlags.Passable | TileFlags.Hospital))
                    continue;

                reachable[y * width + x] = true;
                queue.Enqueue(new(x, y));
            }
        }

        while (queue.Count > 0)
        {
            var tile = queue.Dequeue();
            foreach (var (dx, dy, direction) in new (int DX, int DY, TileFlags Direction)[]
            {
                (0, -1, TileFlags.CanTravelSouth),
                (1, 0, TileFlags.CanTravelWest),
                (0, 1, TileFlags.CanTravelNorth),
                (-1, 0, TileFlags.CanTravelEast)
            })
            {
                var x = tile.X + dx;
                var y = tile.Y + dy;
                if (!map.Contains(x, y) || reachable[y * width + x] || !map[x, y].Has(TileFlags.Passable | direction))
                    continue;

                reachable[y * width + x] = true;
                queue.Enqueue(new(x, y));
            }
        }

        return reachable;
    }

    /// <summary>
    /// Field order must match Read: rate, increase, 32 day counts, then 50 hour counts.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(SpawnRate);
        writer.WriteInt32(MonthlyIncrease);
        foreach (var value in _spawnDates)
            writer.WriteInt32(value);
        foreach (var value in _spawnHours)
            writer.WriteInt32(value);
    }

    internal static PatientArrivals Read(SimReader reader)
    {
        var arrivals = new PatientArrivals { SpawnRate = reader.ReadInt32(), MonthlyIncrease = reader.ReadInt32() };
        for (var i = 0; i < arrivals._spawnDates.Length; i++)
            arrivals._spawnDates[i] = reader.ReadInt32();
        for (var i = 0; i < arrivals._spawnHours.Length; i++)
            arrivals._spawnHours[i] = reader.ReadInt32();
        return arrivals;
    }
}
