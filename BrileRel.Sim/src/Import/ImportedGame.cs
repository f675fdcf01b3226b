using System;
using System.Collections.Generic;

namespace BrileRel.Sim.Import;

/// <summary>
/// The simulation-shaped slice of a saved game, translated from a hospital's own save file.
///
/// It is deliberately BIGGER than what the port validates after every step: a save has to
/// RESUME, so it keeps the state the port hasn't (yet) grown to live in — the cash, the staff
/// roster, the policies and prices, the parcels, the litter and the ratholes — rather than just
/// the figures the report windows show. One import, many uses: a resumable game and a
/// cross-check of the faithful model.
/// </summary>
public sealed record ImportedGame
{
    /// <summary>Your salary as entered. Signed; null for a save that didn't keep it.</summary>
    public long? PlayerSalary { get; init; }

    // ----- calendar / people ------------------------------------------------

    public int Year { get; init; } = 1;
    /// <summary>
    /// Month and Day default to 1 like Year, so a record built with no calendar starts on day 1 of
    /// month 1 of year 1, never on a zero date.
    /// </summary>
    public int Month { get; init; } = 1;
    public int Day { get; init; } = 1;
    /// <summary>
    /// Unlike the lists, this has no default, so the name stays null unless the import sets it.
    /// </summary>
    public string PlayerName { get; init; }
    public long Balance { get; init; }
    public long Loan { get; init; }
    /// <summary>
    /// Lists default to empty arrays, so a record built without them enumerates as nothing instead
    /// of null. Record equality compares these list references, not their contents, so two imports
    /// holding the same items are not Equal.
    /// </summary>
    public IReadOnlyList<int> OwnedParcels { get; init; } = Array.Empty<int>();
    public IReadOnlyList<ImportedRoom> Rooms { get; init; } = Array.Empty<ImportedRoom>();
    public IReadOnlyList<ImportedObject> Objects { get; init; } = Array.Empty<ImportedObject>();
    public IReadOnlyList<(Economy.PolicyKind, int)> Policies { get; init; } = Array.Empty<(Economy.PolicyKind, int)>();
    public IReadOnlyList<(string, int)> Prices { get; init; } = Array.Empty<(string, int)>();
    public IReadOnlyList<ImportedStaff> Staff { get; init; } = Array.Empty<ImportedStaff>();

    // ----- the last completed year ("current year +/-") ----------------------

    public int Visitors { get; init; }
    /// <summary>
    /// Unlike the ThisYear counters, these are not nullable. A save without the last completed year
    /// reads as 0, which cannot be told apart from a year with no cures or deaths.
    /// </summary>
    public int Cured { get; init; }
    public int Deaths { get; init; }
    /// <summary>"Number of visitors this year" the game keeps LIVE — the year under way, not
    /// the last completed one. Null when the save didn't carry the counters.</summary>
    public int? VisitorsThisYear { get; init; }
    /// <summary>
    /// Null means the save did not carry the live counter; 0 means it did and the count is zero.
    /// </summary>
    public int? CuredThisYear { get; init; }
    /// <summary>"THIS YEAR: DIED" — the running year tally.</summary>
    public int? DeathsThisYear { get; init; }
    /// <summary>Patients discharged uncured in the year under way. Null when the save didn't
    /// carry it.</summary>
    public int? NotCuredThisYear { get; init; }
    /// <summary>The lowest reputation so far THIS YEAR. Null for a pre-field save.</summary>
    public int? LowestReputationThisYear { get; init; }
    /// <summary>"Total reputation". Null for a save that didn't carry it.</summary>
    public int? Reputation { get; init; }

    /// <summary>The reputation record. Null for a pre-field save.</summary>
    public (int, int)? ReputationRecord { get; init; }

    /// <summary>"Already payed insurance" per FAMILY and the amount paid. Empty for a save
    /// that has none.</summary>
    public IReadOnlyList<(int Family, int Already, long Paid)> InsuranceOwed { get; init; }
        = Array.Empty<(int, int, long)>();

    /// <summary>The current price level. Null for a pre-field save.</summary>
    public int? PriceLevel { get; init; }

    public (int, int)? VipsThisYear { get; init; }
    public int? DaysSinceVip { get; init; }

    public IReadOnlyList<(Maps.TilePosition, Entities.LitterType)> Litter { get; init; } = Array.Empty<(Maps.TilePosition, Entities.LitterType)>();
    public IReadOnlyList<(Maps.TilePosition, Entities.Direction)> Ratholes { get; init; } = Array.Empty<(Maps.TilePosition, Entities.Direction)>();

    /// <summary>"Research distributed this year". Null when the save predates the dial.</summary>
    public int? ResearchDistributedThisYear { get; init; }

    public ImportedVip? Vip { get; init; }

    public ImportedEmergency? Emergency { get; init; }

    /// <summary>The next emergency, or null for "undetermined".</summary>
    public (int Level, long? Time)? NextEmergency { get; init; }

    /// <summary>The earthquake clock. Null for a save that doesn't carry it.</summary>
    public (int NextChance, long? Time, int Nuisance)? NextEarthquake { get; init; }

    /// <summary>A quake still under way at the save. Null in most saves.</summary>
    public (int Left, long Time, int Nuisance)? EarthquakeUnderWay { get; init; }

    /// <summary>The plant-care dial. None when the save didn't carry it.</summary>
    public int? PlantCare { get; init; }

    /// <summary>"RATS: MONTH This year: N": the monthly catches and the year tally. None for
    /// a save that didn't carry it.</summary>
    public (int Month, int Year)? RatsThisYear { get; init; }

    /// <summary>The hospital's "Value" figure inside the report's "HOSPITAL FACTS" block. Null
    /// for a save that didn't carry it.</summary>
    public long? Value { get; init; }
    /// <summary>
    /// Months and Statement also start empty, so a save without monthly figures yields an empty
    /// history rather than null.
    /// </summary>
    public IReadOnlyList<Economy.MonthStatistics> Months { get; init; } = Array.Empty<Economy.MonthStatistics>();
    public IReadOnlyList<Economy.Transaction> Statement { get; init; } = Array.Empty<Economy.Transaction>();

    public IReadOnlyList<ImportedPatient> Patients { get; init; } = Array.Empty<ImportedPatient>();
    public IReadOnlyList<ImportedCase> Casebook { get; init; } = Array.Empty<ImportedCase>();

    // ----- the research stock ------------------------------------------------

    /// <summary>The research arena as the original kept it: the category shares, the object
    /// research and the expertise volumes.</summary>
    public IReadOnlyList<(Research.ResearchCategory, int)> ResearchShares { get; init; } = Array.Empty<(Research.ResearchCategory, int)>();
    public IReadOnlyList<ImportedObjectResearch> ObjectResearch { get; init; } = Array.Empty<ImportedObjectResearch>();
    public IReadOnlyList<(int, int)> ExpertiseResearch { get; init; } = Array.Empty<(int, int)>();

    // ----- the rest of the headquarters state ------------------------

    public int? ResearchPool { get; init; }
    /// <summary>
    /// A `with` copy of this record shares this list, like every other list here, with the source
    /// record rather than copying it.
    /// </summary>
    public IReadOnlyList<ImportedCompetitor> Competitors { get; init; } = Array.Empty<ImportedCompetitor>();

    /// <summary>The radiator-heat dial.</summary>
    public int? RadiatorHeat { get; init; }
}
