using System;
using System.Collections.Generic;
using System.Linq;
using BrileRel.Sim;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Audio;

/// <summary>
/// Difference hospital-state logger for the announcement voice: scans the simulation each frame
/// against a retained snapshot and emits the matching sounds once per event.
///
/// <para>Fired staff stay in the snapshot for as long as they remain in the simulation, so each
/// departure is announced only once.</para>
/// </summary>
internal sealed class HospitalAnnouncements
{
    /// <summary>Room type to the "room needed" call for it.</summary>
    private static readonly Dictionary<string, string> CallSounds = new(StringComparer.Ordinal)
    {
        ["blood_machine"] = "reqd006.wav",         // "We need a Blood Machine over here"
        ["cardiogram"] = "reqd001.wav",            // "We need a Cardiogram room here"
        ["decontamination"] = "reqd024.wav",       // "Decontamination please"
        ["dna_fixer"] = "reqd015.wav",             // "We need a DNA Fixer here"
        ["electrolysis"] = "reqd019.wav",          // "We need an Electrolysis room here"
        ["fracture_clinic"] = "reqd004.wav",       // "We need a Fracture Clinic here"
        ["general_diag"] = "reqd021.wav",          // "We need a General Diag room here"
        ["gp"] = "reqd008.wav",                    // "We need a Family GP's room"
        ["hair_restoration"] = "reqd016.wav",      // "We need a Hair Restoration room here"
        ["inflation"] = "reqd014.wav",             // "We need an Inflation room here"
        ["jelly_vat"] = "reqd020.wav",             // "We need a Jelly Vat here"
        ["operating_theatre"] = "reqd010.wav",     // "We need an Operating Theatre here"
        ["pharmacy"] = "reqd012.wav",              // "We need a Pharmacy here"
        ["psych"] = "reqd003.wav",                 // "We need a Psychiatric Room here"
        ["research"] = "reqd023.wav",              // "Kindly construct a Research Room"
        ["scanner"] = "reqd002.wav",               // "We need a Scanner room here"
        ["slack_tongue"] = "reqd005.wav",          // "We need a Slack Tongue room here"
        ["ultrascan"] = "reqd007.wav",             // "We need an Ultrascan room here"
        ["ward"] = "reqd009.wav",                  // "We need a Ward here"
        ["x_ray"] = "reqd013.wav",                 // "We need an X-Ray room here"
    };

    private readonly Random _random;
    /// <summary>
    /// Never cleared, not even by Reset. Each visitor is therefore announced at most once for the
    /// life of this object.
    /// </summary>
    private readonly HashSet<int> _announcedVisitors = new();
    private readonly List<(string Id, AnnouncementPriority Priority)> _announcements = new();
    /// <summary>
    /// False until the first scan after construction or Reset. That scan only records the snapshot,
    /// so anything already true at that point is never announced.
    /// </summary>
    private bool _watching;
    private HashSet<int> _calling = new();
    private Epidemic? _epidemic;
    private bool _revealed;
    private bool _cheated;
    private long _hours;
    private bool _heatingBroken;
    private int _cured;
    private int _deaths;
    private HashSet<int> _marked = new();
    private HashSet<int> _fired = new();
    private bool _open;

    public HospitalAnnouncements(Random random) => _random = random;

    /// <summary>Takes the announcements made since the last take, draining the queue — so the
    /// announcer can sort them by priority before they're spoken.</summary>
    public List<(string Id, AnnouncementPriority Priority)> TakeAnnouncements()
    {
        // Copied before clearing, so the caller's list is not affected by later scans.
        var announcements = _announcements.ToList();
        _announcements.Clear();
        return announcements;
    }

    /// <summary>Stops announcing until the next scan has taken a fresh snapshot.</summary>
    public void Reset() => _watching = false;

    /// <summary>Scans the hospital state, returns sound IDs to play immediately, and queues the
    /// announcements to be taken with <see cref="TakeAnnouncements"/>.</summary>
    public List<string> Update(Simulation simulation, int player)
    {
        var sounds = new List<string>();
        Hospital hospital = simulation.Hospitals[player];

        // Rooms owned by the player that can't run for want of staff — fewer than two doctors in
        // an operating theatre, no nurse on a ward, no staff at all anywhere else.
        var calling = new HashSet<int>();
        foreach (Room room in simulation.Entities.OfType<Room>())
        {
            if (room.IsActive && !room.IsCrashed
                && CallSounds.ContainsKey(room.RoomType)
                && RoomBuilder.IsOwnedBy(simulation.Map, room, player)
                && LacksStaff(simulation, room))
            {
                calling.Add(room.Id);
                // Only a room that newly joins the set is announced. A room that gets staff and
                // later loses them is called again.
                if (_watching && !_calling.Contains(room.Id))
                {
                    _announcements.Add((CallSounds[room.RoomType], AnnouncementPriority.Normal));
                }
            }
        }

        Epidemic? epidemic = hospital.Epidemics.Current;
        // Fires for a different epidemic that is already revealed, or for the same one revealed
        // since the last scan. It stays silent on later frames.
        if (_watching && epidemic is { IsRevealed: true }
            && (!ReferenceEquals(epidemic, _epidemic) || !_revealed))
        {
            // "epid001".."epid004" — an outbreak reported.
            _announcements.Add(($"EPID00{_random.Next(1, 5)}.wav", AnnouncementPriority.Critical));
        }

        // Fires once, on the frame the ended epidemic stops being Current, whether it was replaced
        // or cleared to null.
        if (_watching && _epidemic is { Outcome: not EpidemicOutcome.None }
            && !ReferenceEquals(epidemic, _epidemic))
        {
            // "epid005".."epid008" — the outbreak has ended.
            _announcements.Add(($"EPID00{_random.Next(5, 9)}.wav", AnnouncementPriority.Critical));
        }

        if (_watching && hospital.Cheated && !_cheated)
        {
            // "cheat001".."cheat003"
            _announcements.Add(($"cheat00{_random.Next(1, 4)}.wav", AnnouncementPriority.Critical));
        }

        if (_watching && hospital.IsOpen && !_open)
        {
            sounds.Add("fanfare.wav");                   // The hospital opens
        }

        // One cheer per scan, however many were cured since the last one; the boo below works the
        // same way.
        if (_watching && hospital.Cured > _cured)
        {
            sounds.Add("cheer.wav");
        }

        if (_watching && hospital.Deaths > _deaths)
        {
            sounds.Add("boo.wav");
        }

        // Patients marked for vaccination — announced when one is newly marked.
        var marked = simulation.Entities.OfType<Humanoid>()
            .Where(h => h.HospitalPlayer == player
                && h.Behaviour is PatientBehaviour { IsMarkedForVaccination: true })
            .Select(h => h.Id).ToHashSet();
        // Only IDs absent from the last snapshot count, so a patient unmarked and then marked
        // again sounds again.
        if (_watching && marked.Except(_marked).Any())
        {
            sounds.Add("vaccin.wav");                    // "Waiting for vaccination"
        }

        // Fired staff leaving — one line per departure, by class; they remain in the snapshot
        // while they are still in the simulation.
        var fired = new HashSet<int>();
        foreach (Humanoid staff in simulation.Entities.OfType<Humanoid>()
            .Where(h => h != null && h.IsFired && h.Profile != null && h.Employer == player))
        {
            fired.Add(staff.Id);
            // Staff already fired at the first scan are recorded silently and never announced.
            if (_watching && !_fired.Contains(staff.Id))
            {
                string[]? lines = LeaveSounds(staff.Profile!);
                // Classes without lines get an empty array, so nothing is queued for them.
                if (lines is { Length: > 0 })
                {
                    // Sacking a consultant gets a higher priority.
                    _announcements.Add((lines[_random.Next(lines.Length)],
                        staff.Profile.IsConsultant
                            ? AnnouncementPriority.High : AnnouncementPriority.Normal));
                }
            }
        }

        // Visitors entering the hospital, once each — "vip001".."vip005" for a VIP, "vip008" for
        // an inspector.
        foreach (Humanoid visitor in simulation.Entities.OfType<Humanoid>()
            .Where(h => h.Behaviour is VipBehaviour or InspectorBehaviour))
        {
            // Recorded even while not watching, so a visitor already inside at the first scan
            // stays silent.
            if (!_announcedVisitors.Contains(visitor.Id) && InHospital(simulation, player, visitor.Tile))
            {
                _announcedVisitors.Add(visitor.Id);
                if (_watching)
                {
                    _announcements.Add((visitor.Behaviour is VipBehaviour
                        ? $"vip00{_random.Next(1, 6)}.wav" : "vip008.wav", AnnouncementPriority.High));
                }
            }
        }

        if (_watching && hospital.IsHeatingBroken && !_heatingBroken)
        {
            // Half the time sorry004 regardless; otherwise sorry003 when RadiatorHeat is 10 or
            // more, sorry002 below that.
            bool radiators = hospital.RadiatorHeat >= 10;
            _announcements.Add((
                _random.Next(2) == 0 ? "sorry004.wav"
                : radiators ? "sorry003.wav"
                : "sorry002.wav",
                AnnouncementPriority.Normal));
        }

        // Once an hour, 1 in 100, with a GP's office and more than two patients.
        if (_watching && simulation.Hours > _hours && _random.Next(1, 101) == 3
            && simulation.Entities.OfType<Room>().Any(room =>
                room.RoomType == "gp" && RoomBuilder.IsOwnedBy(simulation.Map, room, player))
            && simulation.Entities.Count(e => e is Humanoid { Behaviour: PatientBehaviour } h
                && h.HospitalPlayer == player) > 2)
        {
            // The :000 format pads to three digits, e.g. 7 gives ispot007.
            sounds.Add($"ispot{_random.Next(1, 26):000}.wav");  // "ispot001".."ispot025"
        }

        // The snapshot is replaced only after every check above has compared against the old one.
        // Moving this earlier would silence every announcement.
        _watching = true;
        _calling = calling;
        _epidemic = epidemic;
        _revealed = epidemic?.IsRevealed ?? false;
        _cheated = hospital.Cheated;
        _open = hospital.IsOpen;
        _hours = simulation.Hours;
        _heatingBroken = hospital.IsHeatingBroken;
        _cured = hospital.Cured;
        _deaths = hospital.Deaths;
        _marked = marked;
        _fired = fired;
        return sounds;
    }

    /// <summary>Inside the player's hospital (hospital tile flag, parcel owner is player + 1).</summary>
    private static bool InHospital(Simulation simulation, int player, TilePosition tile)
    {
        LevelMap map = simulation.Map;
        // Contains is checked first, so an off-map tile returns false instead of indexing outside
        // the map.
        return map.Contains(tile.X, tile.Y) && map[tile.X, tile.Y].Has(TileFlags.Hospital)
            && map.GetParcelOwner(map[tile.X, tile.Y].Parcel) == player + 1;
    }

    /// <summary>The departure lines by staff class, a consultant's apart — empty for a class with no line.</summary>
    private static string[]? LeaveSounds(StaffProfile profile) => profile switch
    {
        { IsConsultant: true } => new[] { "sack007.wav", "sack008.wav" },
        { Class: StaffClass.Nurse } => new[] { "sack001.wav", "sack002.wav", "sack003.wav" },
        { Class: StaffClass.Doctor } => new[] { "sack004.wav", "sack005.wav" },
        { Class: StaffClass.Receptionist } => new[] { "sack006.wav" },
        _ => Array.Empty<string>(),
    };

    /// <summary>Whether a room is short of staff — fewer than two doctors for an operating
    /// theatre, no nurse for a ward, no assigned staff for anything else.</summary>
    private static bool LacksStaff(Simulation simulation, Room room) => room.RoomType switch
    {
        "operating_theatre" => simulation.Entities.Count(e => e is Humanoid
            { Behaviour: DoctorBehaviour doctor } && doctor.RoomId == room.Id) < 2,
        "ward" => !simulation.Entities.Any(e => e is Humanoid
            { Behaviour: NurseBehaviour nurse } && nurse.RoomId == room.Id),
        _ => room.StaffId == 0,
    };
}
