using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Pathfinding;
using BrileRel.Sim.People;
using BrileRel.Sim.Research;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim;

/// <summary>
/// A deterministic hospital simulation. Time advances only through Step; the same initial state,
/// command stream, and frame count reproduce the same state.
/// </summary>
public sealed class Simulation
{
    private const int FormatVersion = 123;
    private const int OldestFormatVersion = 57;
    private const uint Magic = 0x56_53_4E_43;
    private const int MaxEntities = 1_048_576;
    private const int MaxPendingCommands = 1_048_576;
    private const int MaxAvailableStaff = 65_536;
    private const string Radiator = "radiator";
    // Salt for the players' money stream: its decisions are drawn from this stream rather
    // than from the core one, keeping them independent of simulation rolls. A save older
    // than format 106 holds no such stream, so loading one leaves it exactly as the
    // constructor seeded it.
    private const ulong MoneySequence = 0x3A_11E7;
    // Salt for the competitors' random stream, so their draws never change what the
    // core stream does, and a replay repeats them exactly.
    private const ulong CompetitorSequence = 0xC0_B7E5;

    private readonly List<Entity> _entities = [];
    private readonly List<FloatingDollarSign> _floatingDollarSigns = [];
    private readonly List<ScheduledCommand> _pending = [];
    private readonly List<MapObjectPlacement> _delayedObjects = [];
    private readonly List<CompetitorHospital> _competitors = [];
    // The staff applying for work, one pool per class. The dialog lists the pool as it
    // stands; the end of each month draws the pools afresh.
    private readonly List<StaffProfile>[] _availableStaff = [[], [], [], []];

    // Every seat's hospital, indexed by seat.
    private readonly Hospital[] _hospitals;

    // Radiator temperatures per tile, refilled on every simulated hour and reused;
    // derived from the radiators, so a save never stores it.
    private ushort[]? _radiatorTemperatures;

    // Tile -> id of the door observing it. Derived from the door entities by
    // RegisterObserver/RemoveEntity, so a save never stores it.
    private readonly Dictionary<TilePosition, int> _occupantObservers = [];

    /// <summary>Cached and repaired path trees; derived wholly from the map's walls, so never saved.</summary>
    internal Pathfinder Pathfinder { get; } = new();

    /// <summary>
    /// Ids start at 1, so 0 can mean "none", as in PartnerId and RoomId.
    /// </summary>
    private int NextEntityId { get; set; } = 1;

    /// <summary>Starts a new game on <paramref name="map"/>, all its randomness drawn from
    /// <paramref name="seed"/>.</summary>
    public Simulation(LevelMap map, ulong seed, GameContent? content = null, LevelRules? rules = null)
        : this(map, new SimRandom(seed, 0), content ?? GameContent.Empty, rules ?? LevelRules.Free)
    {
        // Setup draws from the main stream in a fixed order: each hospital in seat order, then
        // start staff, applicants and earthquakes. Reordering these steps changes every later
        // draw.
        for (var player = 0; player < _hospitals.Length; player++)
        {
            _hospitals[player] = new Hospital(player, Rules.StartCash, Rules.StartReputation, 0, Rules.InterestRate);
            _hospitals[player].Policies = new HospitalPolicies(Rules.Tiredness.Tired);
            _hospitals[player].FreeBuild = Rules.FreeBuild;
            // Each hospital picks its insurers from a stream of its own.
            _hospitals[player].ChooseInsurers(new SimRandom(seed, 421UL + (ulong)player));
            _hospitals[player].ScheduleNextDisaster(Random, Rules.Difficulty);
            Emergencies.Start(this, _hospitals[player]);
            foreach (var room in Content.Rooms)
                if (Rules.IsRoomDiscoveredAtStart(room))
                    _hospitals[player].DiscoverRoom(room.Id);
            _hospitals[player].Research = ResearchDepartment.Create(this, _hospitals[player]);
        }
        foreach (var planned in Rules.Competitors)
            _competitors.Add(CompetitorHospital.Create(planned, Rules, map.ParcelTileCount(1)));
        // Start staff are hired only after every hospital exists.
        for (var player = 0; player < _hospitals.Length; player++)
            StaffHiring.HireStartStaff(this, player);
        MakeAvailableStaff(0);
        Earthquakes = Earthquakes.Start(Rules.Earthquakes, Random);
        Arrivals = PatientArrivals.Start(this);
        HospitalValue.Refresh(this);
    }

    private Simulation(LevelMap map, SimRandom random, GameContent content, LevelRules rules)
    {
        Map = map;
        Temperatures = new TileTemperatures(map.Width, map.Height);
        Random = random;
        // Both side streams are salted copies of the main stream's current state. Their draws
        // never advance the main stream.
        MoneyRandom = new SimRandom(random.State, MoneySequence);
        CompetitorRandom = new SimRandom(random.State, CompetitorSequence);
        Content = content;
        Rules = rules;
        _hospitals = new Hospital[map.PlayerCount];
    }

    /// <summary>The loaded game data, for systems that need definitions at simulation time.</summary>
    public GameContent Content { get; }

    /// <summary>The level's economy tuning, which alters that economy when it is not the defaults.</summary>
    public LevelRules Rules { get; }

    /// <inheritdoc cref="TileTemperatures"/>
    public TileTemperatures Temperatures { get; private set; }

    /// <inheritdoc cref="Earthquakes"/>
    public Earthquakes Earthquakes { get; private set; }

    /// <inheritdoc cref="PatientArrivals"/>
    public PatientArrivals Arrivals { get; private set; }

    /// <summary>The round being sold now, or null when no parcel is up for bidding.</summary>
    public LandAuction? Auction { get; internal set; }

    /// <summary>The result of the last completed round, or null when none has been held.</summary>
    public AuctionResult? LastAuction { get; internal set; }

    /// <summary>How the last worldwide mission went, for the frontend's report.</summary>
    public NetMissionResult? LastNetMission { get; internal set; }

    /// <summary>Every starting seat's hospital, by seat; unheld seats are <see cref="Hospital.IsVacant"/>.</summary>
    public IReadOnlyList<Hospital> Hospitals => _hospitals;

    /// <summary>The computer hospitals in the running.</summary>
    public IReadOnlyList<CompetitorHospital> Competitors => _competitors;

    /// <summary>The staff of a class applying for work this month, in the order they were drawn.</summary>
    public IReadOnlyList<StaffProfile> AvailableStaff(StaffClass staffClass) =>
        _availableStaff[(byte)staffClass];

    /// <summary>Simulated ticks (one simulated hour each).</summary>
    public long Tick { get; private set; }

    /// <summary>The frame commands are scheduled for: <see cref="Tick"/> plus the frames
    /// spent while land auctions ran.</summary>
    public long Frame => Tick + AuctionFrames;

    /// <summary>Frames spent while a land auction was running; no game time passes
    /// during them.</summary>
    public long AuctionFrames { get; private set; }

    /// <summary>Game hours since the level start, continuous across skips.</summary>
    public long Hours => Tick + SkippedHours;

    /// <summary>The game time of the current frame.</summary>
    public GameDate Date => GameDate.FromHours(Hours);

    /// <summary>Hours run ahead without being simulated (clock speeds).</summary>
    public long SkippedHours { get; private set; }

    /// <summary>The current level asset: owned/unowned parcels, tiles, rooms, walls.</summary>
    public LevelMap Map { get; }

    /// <summary>All simulation randomness; the only source, so runs replay exactly.</summary>
    public SimRandom Random { get; private set; }

    /// <summary>The stream for the players' money decisions, kept apart from the main
    /// stream so these decisions never shift the main one's draws.</summary>
    internal SimRandom MoneyRandom { get; private set; }

    /// <summary>The random stream the computer hospitals draw from, such as the rival placed
    /// on a freed seat. Its own salted stream so it never changes what the main one does.</summary>
    internal SimRandom CompetitorRandom { get; private set; }

    /// <summary>Every entity in the simulation, in ascending id order.</summary>
    public IReadOnlyList<Entity> Entities => _entities;

    /// <summary>The money signs floating above patients who just paid.</summary>
    public IReadOnlyList<FloatingDollarSign> FloatingDollarSigns => _floatingDollarSigns;

    /// <summary>Commands waiting for their frame, in the order they will run.</summary>
    public IReadOnlyList<ScheduledCommand> PendingCommands => _pending;

    private long NextSequence { get; set; }

    /// <summary>Queues a command for its frame, after every command due earlier or with a
    /// lower sequence number.</summary>
    /// <param name="command">The command.</param>
    public void Schedule(ScheduledCommand command)
    {
        // A command for a frame already past could never run, because Step only takes commands
        // whose tick equals the current frame.
        if (command.Tick < Frame)
            throw new ArgumentException($"Command for frame {command.Tick} arrived at frame {Frame}.",
                nameof(command));
        var index = _pending.Count;
        // This walks back from the end past every command that sorts strictly later. A command
        // with the same tick and sequence goes after the ones already queued.
        while (index > 0 && Compare(_pending[index - 1], command) > 0)
            index--;
        _pending.Insert(index, command);
        // Later commands get sequence numbers above any seen so far, including those from a loaded
        // save or from other callers.
        NextSequence = Math.Max(NextSequence, command.Sequence + 1);
    }

    /// <summary>Queues a player's command for <paramref name="tick"/>, or for the current frame.</summary>
    /// <param name="player">The player.</param>
    /// <param name="command">The command.</param>
    /// <param name="tick">The frame to run it at.</param>
    /// <returns>The result.</returns>
    public ScheduledCommand Schedule(int player, Command command, long? tick = null)
    {
        var scheduled = new ScheduledCommand(tick ?? Frame, NextSequence, player, command);
        Schedule(scheduled);
        return scheduled;
    }

    /// <summary>Advances one frame: runs the commands due now and, unless a land auction is
    /// running, simulates one hour.</summary>
    public void Step()
    {
        while (_pending.Count > 0 && _pending[0].Tick == Frame)
        {
            var scheduled = _pending[0];
            _pending.RemoveAt(0);
            // While land is up for auction only bids and seat changes go through.
            if (Auction is null || scheduled.Command is BidForParcelCommand or SetSeatCommand)
            {
                scheduled.Command.Execute(this, scheduled.Player);
                // Hospital values are refreshed after each command, so the next command and the
                // hour that follows see the new value.
                HospitalValue.Refresh(this);
            }
        }
        // During an auction only the frame counter moves: Tick, Hours and Date stay put, while
        // Frame keeps advancing so queued commands still come due.
        if (Auction is not null)
        {
            LandAuction.Frame(this);
            AuctionFrames++;
            return;
        }

        var round = Earthquakes.Tick(Rules.Earthquakes, Random, Date);
        // The default round means no tremor this hour. The machines are hit only on the last
        // round.
        if (round != default)
        {
            if (round == EarthquakeRound.Last)
                Machines.EarthquakeImpact(this, Earthquakes.Size);
            // Patients standing outside a room may fall over.
            foreach (var humanoid in Entities.OfType<Humanoid>().ToList())
                if (humanoid.Behaviour is PatientBehaviour patient && humanoid.HospitalPlayer >= 0
                    && Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId == 0
                    && Content.FindPatientAnimations(humanoid.Type)?.Falling is not null
                    && Random.NextInclusive(1, 2) == 2)
                    patient.Fall(this, humanoid);
        }
        // The end of a day is detected in the day's last hour, when the next hour lies in another
        // day. OnEndDay therefore runs before that hour's arrivals and entity updates.
        if (Date.Day != GameDate.FromHours(Hours + 1).Day)
            OnEndDay();
        Arrivals.SpawnPatients(this);
        // Competitors think every 25 hours, starting with tick 0.
        if (Tick % 25 == 0)
            foreach (var competitor in _competitors)
                competitor.Think(this);

        // Entities added during this pass wait for the next frame.
        var count = _entities.Count;
        // Only entities present when the pass starts are updated; ones added by an update wait for
        // the next frame. The second bound stops the loop if an update removes entities and the
        // list shrinks.
        for (var i = 0; i < count && i < _entities.Count; i++)
            _entities[i].Update(this);

        // Plants may droop every 16 hours, in ascending id order.
        if (Tick % 16 == 0)
            foreach (var entity in _entities)
                if (entity is RoomObject { Plant: { } plant, IsDestroyed: false } roomObject
                    && plant.Droop(Random))
                    PlantCare.OnDrooped(this, roomObject);
        if (PatientNeeds.IsDue(Hours))
            PatientNeeds.Modify(this);
        foreach (var hospital in _hospitals)
        {
            hospital.TickOpeningWatch();
            VipVisits.TickInvitation(this, hospital);
            VipVisits.TickReport(this, hospital);
            hospital.TickReports(this);
            Emergencies.Tick(this, hospital);
            Epidemics.Tick(this, hospital);
        }
        // Finished entities are dropped only after every update and hospital tick has run, so
        // nothing vanishes in the middle of a pass. RemoveAll keeps the remaining order, so ids
        // stay ascending for the binary search.
        _entities.RemoveAll(entity => entity switch
        {
            Humanoid humanoid => humanoid.IsDespawning,
            ConstructionSite site => site.IsDone,
            Litter litter => litter.IsRemoved,
            Rat rat => rat.IsGone,
            RoomObject roomObject => roomObject.IsDestroyed,
            _ => false,
        });
        // Outside temperature follows the month of the coming hour, matching the date after this
        // step.
        UpdateTemperatures(GameDate.FromHours(Hours + 1).Month);
        // Signs are aged against the next tick; one is dropped once that age reaches 100.
        _floatingDollarSigns.RemoveAll(sign => sign.Age(Tick + 1) >= FloatingDollarSign.Lifetime);
        // The tick advances last, so everything in this step sees the same Tick, Frame and Date.
        Tick++;
    }

    /// <summary>Shows the money a patient paid above them; a free build shows none.</summary>
    internal void ShowFloatingDollarSign(Humanoid patient, int amount, bool insurance)
    {
        if (Rules.FreeBuild)
            return;
        _floatingDollarSigns.Add(new FloatingDollarSign(patient.HospitalPlayer, patient.Tile, amount, insurance, Tick));
    }

    private void UpdateTemperatures(int month)
    {
        _radiatorTemperatures ??= new ushort[Map.Width * Map.Height];
        Array.Clear(_radiatorTemperatures);
        foreach (var entity in _entities)
            if (entity is RoomObject { ObjectType: Radiator } radiator)
            {
                // A radiator on land nobody holds heats as the first hospital's do.
                var owner = Map.GetParcelOwner(Map[radiator.Tile.X, radiator.Tile.Y].Parcel) - 1;
                var hospital = owner >= 0 && owner < _hospitals.Length ? _hospitals[owner] : _hospitals[0];
                // The buffer is row-major: tile (x, y) sits at y * Width + x.
                _radiatorTemperatures[radiator.Tile.Y * Map.Width + radiator.Tile.X] =
                    TileTemperatures.RadiatorTemperature(hospital.RadiatorHeat);
            }
        Temperatures.Update(Map, TileTemperatures.OutsideTemperature(month), _radiatorTemperatures);
    }

    /// <summary>The single place entities enter the simulation, so their observers
    /// (the entrance doors watching each tile) are registered no matter which
    /// code creates an entity. The create function is given the next id and must
    /// use it, so ids only grow and a removed entity's id is never reused.</summary>
    public T AddEntity<T>(Func<int, T> create) where T : Entity
    {
        var entity = create(NextEntityId);
        // A mismatched id throws before the counter moves or the entity is added, so the list is
        // left as it was.
        if (entity.Id != NextEntityId)
            throw new InvalidOperationException("An entity must use the id it is given.");
        NextEntityId++;
        // Appending keeps the list in ascending id order, because each new id is larger than all
        // before it.
        _entities.Add(entity);
        RegisterObserver(entity);
        return entity;
    }

    /// <summary>The level's objects that can only be built once their parcel has an owner, and so were
    /// set aside when the level was set up.</summary>
    public IReadOnlyList<MapObjectPlacement> DelayedMapObjects => _delayedObjects;

    /// <summary>Builds level objects on their tiles and links entrance doors; an object whose parcel
    /// has no owner yet is held until that parcel is bought.</summary>
    public void PlaceMapObjects(IEnumerable<MapObjectPlacement> placements)
    {
        foreach (var placement in placements)
        {
            var parcel = Map[placement.Tile.X, placement.Tile.Y].Parcel;
            // Objects on parcel 0, or on a parcel that already has an owner, are built at once.
            // Parcel 0 can never be bought.
            if (parcel != 0 && Map.GetParcelOwner(parcel) == 0)
                _delayedObjects.Add(placement);
            else
                CreateMapObject(placement);
        }
        LinkEntranceDoors();
        Map.UpdateShadows();
        HospitalValue.Refresh(this);
    }

    /// <summary>Sets a parcel's owner, building its set-aside objects once the parcel has one.</summary>
    public void SetParcelOwner(int parcel, int owner)
    {
        // Walls are closed where the new ownership splits a room, even when the parcel is being
        // released.
        CloseRoomsAtSplitTiles(Map.SetParcelOwner(parcel, owner));
        // Owner 0 releases the parcel; set-aside objects stay waiting.
        if (owner == 0)
            return;

        var ready = new List<MapObjectPlacement>();
        for (var i = 0; i < _delayedObjects.Count; i++)
            if (Map[_delayedObjects[i].Tile.X, _delayedObjects[i].Tile.Y].Parcel == parcel)
            {
                ready.Add(_delayedObjects[i]);
                // Stepping the index back revisits the item that moved into the removed slot.
                _delayedObjects.RemoveAt(i--);
            }
        foreach (var placement in ready)
            CreateMapObject(placement);
        LinkEntranceDoors();
        Map.UpdateShadows();
        HospitalValue.Refresh(this);
    }

    /// <summary>Draws this month's applicants, overwriting what the last drawing left.
    /// While the first hospital has the SuperDoctor cheat on, every applicant is drawn
    /// with the cheat applied.</summary>
    public void MakeAvailableStaff(int month)
    {
        // Only the first hospital's cheat counts, and a game with no seats never applies it.
        var superDoctor = Hospitals.Count > 0
            && (Hospitals[0].ActiveCheats & ToggleCheats.SuperDoctor) != 0;
        foreach (var staffClass in StaffClasses.HireOrder)
        {
            var pool = _availableStaff[(byte)staffClass];
            pool.Clear();
            var count = Rules.Staff.AvailableCount(staffClass, month);
            for (var i = 0; i < count; i++)
                pool.Add(StaffProfile.CreateRandom(staffClass, month, Rules.Staff, Random, superDoctor));
        }
    }

    /// <summary>Removes and returns an applicant from a class's pool.</summary>
    internal StaffProfile TakeAvailableStaff(StaffClass staffClass, int index)
    {
        var pool = _availableStaff[(byte)staffClass];
        // The index must be within the pool; the list indexer throws otherwise.
        var profile = pool[index];
        pool.RemoveAt(index);
        return profile;
    }

    /// <summary>A tile's occupant changed (someone entered or left): let the
    /// door observing it, if any, count the change.</summary>
    internal void NotifyOccupantChange(TilePosition tile, int delta)
    {
        if (_occupantObservers.TryGetValue(tile, out var doorId)
            && FindEntity(doorId) is EntranceDoor door)
            door.OnOccupantChange(this, delta);
    }

    /// <summary>Find entity by identifier.</summary>
    /// <param name="id">The identifier.</param>
    /// <returns>The result.</returns>
    public Entity? FindEntity(int id)
    {
        var index = IndexOfEntity(id);
        return index < 0 ? null : _entities[index];
    }

    /// <summary>Remove entity.</summary>
    /// <param name="id">The identifier.</param>
    /// <returns>The result.</returns>
    public bool RemoveEntity(int id)
    {
        var index = IndexOfEntity(id);
        if (index < 0)
            return false;

        var removed = _entities[index];
        if (removed is RoomObject removedObject && removedObject.Plant is not null
            && !removedObject.IsDestroyed)
            // Only a plant taken away intact is reported; a destroyed one already was.
            PlantCare.OnRemoved(this, removedObject);
        _entities.RemoveAt(index);
        if (removed is EntranceDoor door)
            foreach (var tile in door.ObservedTiles)
                if (_occupantObservers.TryGetValue(tile, out var observer) && observer == id)
                    _occupantObservers.Remove(tile);
        return true;
    }

    /// <summary>Save.</summary>
    /// <param name="stream">The stream.</param>
    public void Save(Stream stream)
    {
        Write(new SimWriter(stream), true);
    }

    /// <summary>Load.</summary>
    /// <param name="stream">The stream.</param>
    /// <param name="content">The content.</param>
    /// <returns>The result.</returns>
    public static Simulation Load(Stream stream, GameContent? content = null)
    {
        var reader = new SimReader(stream);
        if (reader.ReadUInt32() != Magic)
            throw new InvalidDataException("Data is not a BrileRel simulation state.");

        var version = reader.ReadInt32();
        if (version is < OldestFormatVersion or > FormatVersion)
            throw new InvalidDataException(
                $"Simulation state version {version} is not supported (expected {FormatVersion}).");
        reader.Version = version;

        var tick = reader.ReadInt64();
        var skippedHours = reader.ReadInt64();
        var random = SimRandom.FromState(reader.ReadUInt64(), reader.ReadUInt64());
        var nextEntityId = reader.ReadInt32();
        var sequence = reader.ReadInt64();
        var map = LevelMap.Read(reader);
        var rules = LevelRules.Read(reader);
        // The private constructor seeds the money and competitor streams from the loaded core
        // state. A save from before those streams existed keeps these seeds.
        var loaded = new Simulation(map, random, content ?? GameContent.Empty, rules)
                     { Tick = tick, SkippedHours = skippedHours, NextEntityId = nextEntityId, NextSequence = sequence };
        for (var player = 0; player < map.PlayerCount; player++)
        {
            loaded._hospitals[player] = Hospital.Read(reader, player);
            // FreeBuild comes from the level rules on every load rather than from the hospital's
            // saved data.
            loaded._hospitals[player].FreeBuild = rules.FreeBuild;
        }

        // A competitor beyond the level's planned ones has no planned personality.
        var competitorCount = reader.ReadCount(rules.Competitors.Count + map.PlayerCount);
        for (var i = 0; i < competitorCount; i++)
            loaded._competitors.Add(CompetitorHospital.Read(reader,
                rules.StartReputation, rules.StartCash, map.ParcelTileCount(1),
                i < rules.Competitors.Count ? rules.Competitors[i].Personality : null));
        loaded.Temperatures = TileTemperatures.Read(reader, map.Width, map.Height);
        loaded.Earthquakes = Earthquakes.Read(reader);
        loaded.Arrivals = PatientArrivals.Read(reader);
        // These sections exist only from the given format on. The read order here must mirror
        // Write exactly.
        if (reader.Version is >= 96 or 0)
        {
            loaded.Auction = reader.ReadBool()
                ? LandAuction.Read(reader, map.PlayerCount) : null;
            loaded.LastAuction = reader.ReadBool() ? AuctionResult.Read(reader) : null;
        }
        if (reader.Version is >= 115 or 0)
            loaded.AuctionFrames = reader.ReadInt64();
        if (reader.Version is >= 118 or 0)
            loaded.LastNetMission = reader.ReadBool()
                ? NetMissionResult.Read(reader, map.PlayerCount) : null;
        foreach (var pool in loaded._availableStaff)
        {
            var count = reader.ReadCount(MaxAvailableStaff);
            for (var a = 0; a < count; a++)
                pool.Add(StaffProfile.Read(reader));
        }
        var entityCount = reader.ReadCount(MaxEntities);
        for (var i = 0; i < entityCount; i++)
        {
            var entity = Entity.Read(reader);
            // Ids must be strictly ascending and below the saved next id. FindEntity's binary
            // search depends on the order, and AddEntity depends on no id reaching the next one.
            if (entity.Id >= nextEntityId
                || loaded._entities.Count > 0 && entity.Id <= loaded._entities[^1].Id)
                throw new InvalidDataException($"Entity id {entity.Id} is out of order.");
            loaded._entities.Add(entity);
            loaded.RegisterObserver(entity);
        }
        // Pending commands go back through Schedule, which rejects any command before Frame. Tick
        // and AuctionFrames must therefore already be set when this runs.
        var pendingCount = reader.ReadCount(MaxPendingCommands);
        for (var i = 0; i < pendingCount; i++)
            loaded.Schedule(ScheduledCommand.Read(reader));

        var delayedCount = reader.ReadCount(map.Width * map.Height);
        for (var i = 0; i < delayedCount; i++)
            loaded._delayedObjects.Add(MapObjectPlacement.Read(reader));

        // A save older than format 122 holds no reliable plant-care figure, so
        // re-estimate each hospital's from the plants in place.
        if (version != 0 && version < 122)
            foreach (var hospital in loaded._hospitals)
                hospital.PlantCare = PlantCare.Estimate(loaded, hospital.Player);
        // A save older than format 118 holds a flag per pair of parcels that is no
        // longer used; skip it.
        if (version != 0 && version < 118)
            for (var i = 0; i < map.ParcelCount * map.ParcelCount; i++)
                reader.ReadBool();
        // A save older than format 106 has no money stream, and one older than format
        // 117 no competitors' stream; those keep the streams the constructor seeded.
        if (version >= 106)
            loaded.MoneyRandom = SimRandom.FromState(reader.ReadUInt64(), reader.ReadUInt64());
        if (version >= 117)
            loaded.CompetitorRandom = SimRandom.FromState(reader.ReadUInt64(), reader.ReadUInt64());
        return loaded;
    }

    /// <summary>Compute state hash.</summary>
    /// <returns>The result.</returns>
    public ulong ComputeStateHash()
    {
        using var hash = new StateHash();
        // The hash is written without NextSequence and without the queued commands. Two runs in
        // the same state hash equal even when different inputs are waiting.
        Write(new SimWriter(hash), false);
        return hash.Value;
    }

    /// <summary>
    /// Skips ahead, without simulating, to the last hour before <paramref name="next"/>.
    /// </summary>
    internal void SkipToLastHour(GameDate next) => SkipToHour(next.ToHours() - 1);

    internal void SkipTo(GameDate date) => SkipToHour(date.ToHours());

    private void SkipToHour(long target)
    {
        // A target at or before the current hour does nothing. For example, at hour 100 a target
        // of 130 adds 30 skipped hours.
        var from = Hours;
        if (target <= from)
            return;
        SkippedHours += target - from;
        // Let each hospital's emergencies account for the skipped span.
        foreach (var hospital in _hospitals)
            Emergencies.OnCalendarSkipped(this, hospital, from, target);
    }

    private void Write(SimWriter writer, bool includeInputs)
    {
        writer.WriteUInt32(Magic);
        writer.WriteInt32(FormatVersion);
        writer.WriteInt64(Tick);
        writer.WriteInt64(SkippedHours);
        writer.WriteUInt64(Random.State);
        writer.WriteUInt64(Random.Increment);
        writer.WriteInt32(NextEntityId);
        // Load always expects this field, so only a stream written with includeInputs can be
        // loaded.
        if (includeInputs)
            writer.WriteInt64(NextSequence);

        Map.Write(writer);
        Rules.Write(writer);
        foreach (var hospital in _hospitals)
            hospital.Write(writer);
        writer.WriteInt32(_competitors.Count);
        foreach (var competitor in _competitors)
            competitor.Write(writer);
        Temperatures.Write(writer);
        Earthquakes.Write(writer);
        Arrivals.Write(writer);
        writer.WriteBool(Auction is not null);
        Auction?.Write(writer);
        writer.WriteBool(LastAuction is not null);
        LastAuction?.Write(writer);
        writer.WriteInt64(AuctionFrames);
        writer.WriteBool(LastNetMission is not null);
        LastNetMission?.Write(writer);
        foreach (var pool in _availableStaff)
        {
            writer.WriteInt32(pool.Count);
            foreach (var profile in pool)
                profile.Write(writer);
        }
        writer.WriteInt32(_entities.Count);
        foreach (var entity in _entities)
            entity.Write(writer);
        if (includeInputs)
        {
            writer.WriteInt32(_pending.Count);
            foreach (var command in _pending)
                command.Write(writer);
        }

        writer.WriteInt32(_delayedObjects.Count);
        foreach (var placement in _delayedObjects)
            placement.Write(writer);

        // The money stream and then the competitors' stream come last; older saves
        // end before them.
        writer.WriteUInt64(MoneyRandom.State);
        writer.WriteUInt64(MoneyRandom.Increment);
        writer.WriteUInt64(CompetitorRandom.State);
        writer.WriteUInt64(CompetitorRandom.Increment);
    }

    /// <summary>
    /// Whether a player may buy a parcel: it must have no owner yet and, where the
    /// level declares which parcels border each other, border one the same player owns.
    /// </summary>
    public bool IsParcelPurchasable(int parcel, int player)
    {
        var parcelCount = Map.ParcelCount;
        // Parcel 0 and numbers past the last parcel can never be bought. An owned parcel cannot be
        // bought either.
        if (parcel <= 0 || parcel >= parcelCount || Map.GetParcelOwner(parcel) != 0)
            return false;
        var neighbours = Rules.NeighboursOf(parcel);
        if (neighbours is null)
            return true; // no relations declared
        foreach (var neighbour in neighbours)
            if (neighbour > 0 && neighbour < parcelCount
                && Map.GetParcelOwner(neighbour) == player + 1)
                return true;
        return false;
    }

    /// <summary>
    /// The land purchase price: nothing in a free build, otherwise the parcel's tile
    /// count times the level's land cost per tile.
    /// </summary>
    public long ParcelPrice(int parcel) => Rules.FreeBuild ? 0
        : (long)Map.ParcelTileCount(parcel) * Rules.LandCostPerTile;

    /// <summary>
    /// Applies a seat's setting from the frontend: whether someone holds it and
    /// whether the computer runs it. A held seat, or one not given to the computer,
    /// has no competitor; a free computer seat without one gets one of the level's
    /// reserve competitors not yet in play.
    /// </summary>
    internal void SetSeat(int seat, bool occupied, bool computer)
    {
        // A seat number outside the hospitals is ignored.
        if (seat < 0 || seat >= _hospitals.Length)
            return;
        _hospitals[seat].IsVacant = !occupied;
        var index = _competitors.FindIndex(competitor => competitor.Seat == seat);
        if (occupied || !computer)
        {
            if (index >= 0)
                _competitors.RemoveAt(index);
            return;
        }
        if (index >= 0)
            return;
        // The new competitor is drawn from the reserves not yet in play, on the
        // competitors' own stream.
        var candidates = Rules.ReserveCompetitors.Where(planned =>
            _competitors.All(competitor => competitor.Number != planned.Number)).ToList();
        // No draw is made when no reserve is left, so the competitor stream advances only when one
        // is actually chosen.
        if (candidates.Count == 0)
            return;
        var chosen = candidates[CompetitorRandom.Next(candidates.Count)];
        _competitors.Add(CompetitorHospital.ForSeat(chosen, Rules, Map.ParcelTileCount(seat + 1), seat, Tick));
    }

    /// <summary>The hospitals whose seat is held.</summary>
    public IEnumerable<Hospital> HeldHospitals => _hospitals.Where(hospital => !hospital.IsVacant);

    /// <summary>
    /// Whether <paramref name="player"/> may buy <paramref name="parcel"/>'s plot from
    /// their balance: with more than one seat the balance must exceed the price, with
    /// a single seat it may equal it.
    /// </summary>
    public bool CanAffordParcel(int parcel, int player)
    {
        if (player < 0 || player >= _hospitals.Length)
            return false;
        var price = ParcelPrice(parcel);
        // For example, with a balance of 10000 and a price of 10000, a single-seat game may buy
        // but a multi-seat one may not.
        return _hospitals.Length > 1 ? _hospitals[player].Balance > price : _hospitals[player].Balance >= price;
    }

    /// <summary>
    /// Buys a parcel's plot for its price once <see cref="CanAffordParcel"/> allows,
    /// otherwise nothing. With more than one seat the parcel goes to a land auction
    /// instead, and nobody is charged until it ends.
    /// </summary>
    internal void PurchaseParcel(int parcel, int player)
    {
        if (player < 0 || player >= _hospitals.Length || !IsParcelPurchasable(parcel, player))
            return;
        // With several seats affordability is not checked here; the auction settles the price.
        if (_hospitals.Length > 1)
        {
            LandAuction.Start(this, parcel, player);
            return;
        }
        var hospital = _hospitals[player];
        var price = ParcelPrice(parcel);
        if (CanAffordParcel(parcel, player))
        {
            SetParcelOwner(parcel, player + 1);
            // The price must fit in an int, or the checked cast throws.
            hospital.Spend(Hours, checked((int)price), TransactionKind.BuyLand,
                parcel.ToString(CultureInfo.InvariantCulture));
            // Only a direct purchase counts toward the BuyPlot criterion.
            hospital.NetMission.Happened(NetCriterion.BuyPlot);
        }
    }

    private void OnEndDay()
    {
        // The date captured here is the day's last hour; every check below uses it.
        var day = Date;

        var radiatorsByPlayer = new int[_hospitals.Length];
        var handymenByPlayer = new int[_hospitals.Length];
        foreach (var entity in _entities)
        {
            if (entity is RoomObject { ObjectType: Radiator } radiator)
            {
                var owner = Map.GetParcelOwner(Map[radiator.Tile.X, radiator.Tile.Y].Parcel) - 1;
                // Radiators on unowned land count for nobody here, unlike the heating in
                // UpdateTemperatures.
                if (owner >= 0 && owner < radiatorsByPlayer.Length)
                    radiatorsByPlayer[owner]++;
            }
            else if (entity is Humanoid { Profile.Class: StaffClass.Handyman } handyman)
            {
                var employer = handyman.Employer;
                if (employer >= 0 && employer < handymenByPlayer.Length)
                    handymenByPlayer[employer]++;
            }
        }

        // Value the hospitals afresh before the day's and the month's accounts.
        HospitalValue.Refresh(this);
        foreach (var hospital in _hospitals)
        {
            hospital.Research.OnEndDay(this, hospital);
            hospital.OnEndDayHeating(Random, radiatorsByPlayer[hospital.Player], handymenByPlayer[hospital.Player], day.DaysInMonth, Rules.Difficulty);
            Rats.OnEndDay(this, hospital);
        }
        foreach (var entity in _entities)
            if (entity is Humanoid humanoid)
            {
                (humanoid.Behaviour as VipBehaviour)?.OnEndDay(this, humanoid);
                Feelings.OnEndDay(this, humanoid);
            }
        foreach (var hospital in _hospitals)
            VipVisits.OnEndDay(this, hospital);

        Earthquakes.OnEndDay(day);
        foreach (var hospital in _hospitals)
            Emergencies.OnEndDay(this, hospital);
        Arrivals.OnEndDay(this);
        // The computer hospitals transfer on every fifth day, except a month's last.
        if (day.Day % 5 == 0 && !day.IsLastDayOfMonth)
            foreach (var competitor in _competitors)
                competitor.Transfer(this, day.MonthOfGame);
        if (!day.IsLastDayOfMonth)
            return;

        // Staff employment is settled before wages are summed, so staff fired by it are not paid.
        StaffEmployment.OnEndMonth(this);
        var salarySums = new int[_hospitals.Length];
        foreach (var entity in _entities)
            if (entity is Humanoid humanoid && humanoid.Profile is { } profile)
            {
                var employer = humanoid.Employer;
                if (!humanoid.IsFired && employer >= 0 && employer < salarySums.Length)
                    salarySums[employer] += profile.Wage;
            }
        foreach (var hospital in _hospitals)
        {
            // In the third, sixth and ninth month a hospital can win, but not lose.
            if (day.Month is 3 or 6 or 9)
            {
                CheckEndConditions(hospital, mayLose: false);
                if (hospital.Outcome == EndOutcome.Won)
                    hospital.CheckSalaryOfferAgain(Rules.EndConditions.Score(this, hospital), Random);
            }
            // Wages, insurance, heating and interest are posted in this order, all dated to the
            // day's last hour.
            hospital.PayWages(Hours, salarySums[hospital.Player]);
            hospital.PayInsurance(Hours);
            hospital.PayHeating(Hours);
            hospital.PayInterest(Hours);
            hospital.UpdatePriceLevel(Rules.Diseases);
            hospital.Research.CheckAutomaticDiscovery(this, hospital, day.MonthOfGame);
            // The month is recorded after everything it posts.
            hospital.RecordMonth(salarySums[hospital.Player]);
        }
        NetMission.OnEndMonth(this, day.MonthOfGame);
        YearEndAwards.OnEndMonth(this);
        foreach (var competitor in _competitors)
            competitor.OnEndMonth(this, day.MonthOfGame);
        if (day.IsLastDayOfYear)
        {
            YearEndAwards.Judge(this);
            foreach (var hospital in _hospitals)
            {
                hospital.OnEndYear(Hours);
                // The salary rise uses the score before this year's end conditions are checked.
                hospital.RaiseSalary(Rules.EndConditions.Score(this, hospital), Rules.ScoreMaxIncrease);
                // On level 3, the end of year 3 brings the player a salary bonus.
                if (day.Year == 3 && Rules.LevelNumber == 3)
                    hospital.PlayerSalary += Random.NextInclusive(8000, 20000);
                // Losing is only possible at a year's end.
                CheckEndConditions(hospital, mayLose: true);
            }
            foreach (var competitor in _competitors)
                competitor.OnEndYear(Rules.EndConditions.Score(competitor.Measure), Rules.ScoreMaxIncrease);
        }
        // Last, once the month's accounts are done: the arrivals' month end, then
        // the next month's applicants.
        Arrivals.OnEndMonth(this);
        // The applicants drawn here are for the month of the captured day and replace the current
        // pools.
        MakeAvailableStaff(day.MonthOfGame);
    }

    private void CheckEndConditions(Hospital hospital, bool mayLose)
    {
        // Once a hospital's outcome is decided it is never checked again.
        if (hospital.Outcome != EndOutcome.None)
            return;
        var (outcome, failedBy) = Rules.EndConditions.Check(this, hospital);
        // A loss found while losing is not allowed is ignored, and the hospital stays undecided.
        if (outcome is EndOutcome.Won || (mayLose && outcome == EndOutcome.Lost))
            hospital.End(outcome, failedBy, Random);
    }

    private void CreateMapObject(MapObjectPlacement placement)
    {
        // Types 58 and 59 are the only ones built. For type 59, true is passed to the door.
        if (placement.ObjectType is not EntranceDoor.LeftObjectType and not EntranceDoor.RightObjectType)
            return; // only entrance doors become entities
        // Even directions give a north edge, odd ones a west edge.
        var orientation = placement.Direction % 2 == 0
            ? EdgeOrientation.North
            : EdgeOrientation.West;
        AddEntity(id => new EntranceDoor(
            id, placement.Tile, orientation, placement.ObjectType == EntranceDoor.RightObjectType))
            .Place(Map);
    }

    /// <summary>Closes the open north and west edges of tiles where a room now meets
    /// another parcel, using the walls of the room's type: the inside walls when the
    /// tile is the room's, the outside walls when its neighbour is. Edges that already
    /// have a wall, door or window are left alone.</summary>
    private void CloseRoomsAtSplitTiles(IReadOnlyList<TilePosition> splitTiles)
    {
        if (splitTiles.Count == 0)
            return;

        foreach (var tile in splitTiles)
        {
            var (x, y) = tile;
            ref var here = ref Map[x, y];
            // On the map's top row or left column the tile is compared with itself. Both share a
            // parcel, so that edge stays open.
            var above = y > 0 ? Map[x, y - 1] : here;
            var left = x > 0 ? Map[x - 1, y] : here;
            if (here.NorthWall == 0)
            {
                // Both sides are tested: the edge takes the walls of whichever of the
                // two tiles belongs to a room.
                var wallSet = RoomWallSet(here, above);
                if (wallSet is not null)
                    here.NorthWall = wallSet.InsideNorth;
                else if (RoomWallSet(above, here) is { } mirroredWalls)
                    here.NorthWall = mirroredWalls.OutsideNorth;
            }
            if (here.WestWall == 0)
            {
                var wallSet = RoomWallSet(here, left);
                if (wallSet is not null)
                    here.WestWall = wallSet.InsideWest;
                else if (RoomWallSet(left, here) is { } mirroredWalls)
                    here.WestWall = mirroredWalls.OutsideWest;
            }
        }
        // Pathfinding and shadows are rebuilt once, after every split tile is closed.
        Map.UpdatePathfinding();
        Map.UpdateShadows();
    }

    /// <summary>Pairs each unlinked left entrance door with an unlinked right one on the
    /// tile to its east or south.</summary>
    private void LinkEntranceDoors()
    {
        foreach (var entity in _entities)
        {
            if (entity is not EntranceDoor left || left.IsRight || left.PartnerId != 0)
                continue;
            // A left door pairs with the first unpaired right door, in id order, on either its
            // east or its south tile.
            var right = _entities.OfType<EntranceDoor>().FirstOrDefault(d => d is { IsRight: true, PartnerId: 0 }
                    && (d.Tile == left.Tile with { X = left.Tile.X + 1 }
                        || d.Tile == left.Tile with { Y = left.Tile.Y + 1 }));
            if (right is not null)
            {
                left.PartnerId = right.Id;
                right.PartnerId = left.Id;
            }
        }
    }

    private void RegisterObserver(Entity entity)
    {
        if (entity is not EntranceDoor door)
            return;
        foreach (var tile in door.ObservedTiles)
            _occupantObservers[tile] = door.Id;
    }

    /// <summary>The walls of <paramref name="roomTile"/>'s room type, when that tile lies in a
    /// room and <paramref name="neighbour"/> is on another parcel; otherwise null.</summary>
    private WallSet? RoomWallSet(MapTile roomTile, MapTile neighbour)
    {
        // A room id that no longer finds a Room yields no walls.
        if (roomTile.RoomId == 0 || roomTile.Parcel == neighbour.Parcel
            || FindEntity(roomTile.RoomId) is not Room room)
            return null;
        return Content.FindRoom(room.RoomType)?.Walls;
    }

    private int IndexOfEntity(int id)
    {
        var low = 0;
        var high = _entities.Count - 1;
        while (low <= high)
        {
            // This form of the midpoint cannot overflow, whatever the bounds.
            var mid = low + (high - low) / 2;
            var candidate = _entities[mid].Id;
            if (candidate == id)
                return mid;
            if (candidate < id)
                low = mid + 1;
            else
                high = mid - 1;
        }
        return -1;
    }

    private static int Compare(ScheduledCommand a, ScheduledCommand b)
    {
        var tick = a.Tick.CompareTo(b.Tick);
        // Commands run in tick order, and by sequence within a tick.
        return tick != 0 ? tick : a.Sequence.CompareTo(b.Sequence);
    }
}
