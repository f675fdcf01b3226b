namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The measurements competing hospitals can be compared by.
    /// </summary>
    public enum NetCriterion : byte
    {
        /// <summary>No measurement.</summary>
        None,

        /// <summary>Emergencies.</summary>
        Emergency,

        /// <summary>VIP visits.</summary>
        Vip,

        /// <summary>Buying a plot.</summary>
        BuyPlot,

        /// <summary>Cures.</summary>
        Cures,

        /// <summary>Money.</summary>
        Money,

        /// <summary>Hospital value.</summary>
        Value,

        /// <summary>Reputation.</summary>
        Reputation,

        /// <summary>Not having the lowest reputation.</summary>
        NotLowestReputation,

        /// <summary>Not having the lowest money.</summary>
        NotLowestMoney
    }
}
