/*
 * Names each kind of line in a hospital's accounts as a one-byte value.
 */
namespace BrileRel.Sim.Economy
{
    /// <summary>
    /// The twenty-nine kinds of line in a hospital's accounts, numbered from zero.
    /// </summary>
    public enum TransactionKind : byte
    {
        /// <summary>
        /// Members count up from zero without gaps, so BuyObject is zero and RemoveRoom is
        /// twenty-eight, and a default value reads as BuyObject.
        /// </summary>
        BuyObject = 0,
        SellObject,
        BuildRoom,
        HireStaff,
        Wages,
        Treatment,
        Insurance,
        DrugCost,
        TrophyBonus,
        AwardBonus,
        Loan,
        LoanRepayment,
        LoanInterest,
        Overdraft,
        BuyLand,
        Heating,
        Cheat,
        Severance,
        VipAward,
        EmergencyBonus,
        EpidemicFine,
        EpidemicCoverUpFine,
        EpidemicCompensation,
        Vaccination,
        Drinks,
        Research,
        PersonalBonus,
        MachineReplacement,
        RemoveRoom,
    }
}
