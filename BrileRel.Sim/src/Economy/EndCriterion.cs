namespace BrileRel.Sim.Economy
{
    /// <summary>The measurements a level's end can be judged by.</summary>
    public enum EndCriterion : byte
    {
        /// <summary>The hospital's reputation.</summary>
        Reputation = 1,

        /// <summary>The bank balance.</summary>
        Balance,

        /// <summary>The share of patients cured.</summary>
        PercentageCured,

        /// <summary>The number of patients cured.</summary>
        NumCured,

        /// <summary>The share of patients killed.</summary>
        PercentageKilled,

        /// <summary>The hospital's value.</summary>
        Value,

        /// <summary>How happy the staff are.</summary>
        StaffHappiness,

        /// <summary>How happy the patients are.</summary>
        PatientHappiness,

        /// <summary>The number of months played.</summary>
        MonthsPlayed
    }
}
