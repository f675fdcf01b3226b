namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The thirty-seven awards and trophies that can be given at the end of a year, numbered from zero.
    /// </summary>
    public enum YearEndAwardKind : byte
    {
        /// <summary>
        /// Each award's number is its position, zero to thirty-six, with awards and trophies in one
        /// sequence. A new award belongs at the end so the others keep their numbers.
        /// </summary>
        ConsistentReputation = 0,
        AllCuredTrophy,
        NoDeathsTrophy,
        ManyCuredTrophy,
        HighReputation,
        PoorReputation,
        HighValue,
        LowValue,
        ManyCures,
        FewCures,
        AllCures,
        FewDeaths,
        ManyDeaths,
        CuresOverDeaths,
        DeathsOverCures,
        HappyVips,
        DrinksSoldTrophy,
        HappyStaffTrophy,
        RatsKilledTrophy,
        RatAccuracyTrophy,
        HealthyPlantsTrophy,
        HighPopulationShare,
        LowPopulationShare,
        HappyPatients,
        UnhappyPatients,
        HappyStaff,
        UnhappyStaff,
        Clean,
        Dirty,
        ShortWaits,
        LongWaits,
        EmergenciesSaved,
        EmergenciesLost,
        GoodResearch,
        PoorResearch,
        WellKeptMachines,
        NeglectedMachines,
    }
}
