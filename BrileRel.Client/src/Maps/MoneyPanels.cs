/*
 * Turns a hospital's transaction log into printable statement rows and formats money amounts.
 * StatementLines walks the log and relies on Describe for each row's label. Describe pairs each
 * transaction kind with a localized label that has an English default, and appends the
 * transaction's subject where the kind names one. InsuranceCompanyName lets an insurer number be
 * shown as a company name. MoneyText renders amounts with dollar signs and thousands separators.
 */
using System.Globalization;
using BrileRel.Client.Ui;
using BrileRel.Content;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Economy;

namespace BrileRel.Client.Maps;

// the treasurer's statement and the money graph
internal static class MoneyPanels {
	public const int GraphMonths = 12;

	/// <summary>
	/// Rows are produced lazily, one per transaction, in log order. The date comes from the
	/// transaction's hour count. Day and month are padded with spaces to width two, so day 5 of
	/// month 3 starts " 5/ 3/". Invariant culture keeps the digits the same on every locale.
	/// </summary>
	public static IEnumerable<StatementLine> StatementLines(Hospital hospital)
	{
		foreach(Transaction transaction in hospital.Transactions)
		{
			GameDate date = GameDate.FromHours(transaction.Hour);
			yield return new StatementLine(
				string.Create(CultureInfo.InvariantCulture, $"{date.Day,2}/{date.Month,2}/{date.Year}"),
				Describe(transaction, hospital),
				transaction.Amount,
				transaction.Balance);
		}
	}

	// the table prints the insurance company's name; the logged id stays when there is none
	public static string? InsuranceCompanyName(OriginalTexts? texts, Hospital hospital, int company) =>
		company is < 1 or > 3 ? null : texts?.String(20, hospital.Insurers[company - 1] + 1);

	/// <summary>
	/// For insurance, the subject is parsed as a company number. Numbers 1 to 3 pick an entry of
	/// hospital.Insurers, and that entry plus one is the string read from text table 20. For
	/// example, company 2 with Insurers[1] = 4 reads string 5. An unparsable subject, an
	/// out-of-range number or no loaded texts leaves the raw subject. Treatment also falls back to
	/// the subject when no texts are loaded. Any kind not listed prints its enum name.
	/// </summary>
	public static string Describe(Transaction transaction, Hospital hospital) => transaction.Kind switch
	{
		TransactionKind.BuyObject => UiText.Get("transactions.buy_object", "Buy") + ": " + UiText.ObjectName(transaction.Subject),
		TransactionKind.SellObject => UiText.Get("transactions.sell_object", "Sell") + ": " + UiText.ObjectOrRoomName(transaction.Subject),
		TransactionKind.BuildRoom => UiText.Get("transactions.build_room", "Build") + ": " + UiText.RoomName(transaction.Subject),
		TransactionKind.HireStaff => UiText.Get("transactions.hire_staff", "Hire staff"),
		TransactionKind.Wages => UiText.Get("transactions.wages", "Wages"),
		TransactionKind.Treatment => UiText.Get("transactions.cure_colon", "Treatment:") + " " + (UiText.Current?.DiseaseName(transaction.Subject) ?? transaction.Subject),
		TransactionKind.Insurance => UiText.Get("transactions.insurance_colon", "Insurance:") + " " + (int.TryParse(transaction.Subject, out int company)
			? InsuranceCompanyName(UiText.Current, hospital, company) ?? transaction.Subject
			: transaction.Subject),
		TransactionKind.DrugCost => UiText.Get("transactions.drug_cost", "Drug costs"),
		TransactionKind.TrophyBonus => UiText.Get("transactions.eoy_trophy_bonus", "Trophy money"),
		TransactionKind.AwardBonus => UiText.Get("transactions.eoy_bonus_penalty", "Awards and fines"),
		TransactionKind.Loan => UiText.Get("transactions.bank_loan", "Bank loan"),
		TransactionKind.LoanRepayment => UiText.Get("transactions.loan_repayment", "Loan repayment"),
		TransactionKind.LoanInterest => UiText.Get("transactions.loan_interest", "Loan interest"),
		TransactionKind.Overdraft => UiText.Get("transactions.overdraft", "Overdraft"),
		TransactionKind.BuyLand => UiText.Get("transactions.buy_land", "Buy parcel") + " " + transaction.Subject,
		TransactionKind.Heating => UiText.Get("transactions.heating", "Heating"),
		TransactionKind.Cheat => UiText.Get("transactions.cheat", "Cheat"),
		TransactionKind.Severance => UiText.Get("transactions.severance", "Severance pay") + ": " + transaction.Subject,
		TransactionKind.PersonalBonus => UiText.Get("transactions.personal_bonus", "Staff bonus") + ": " + transaction.Subject,
		TransactionKind.RemoveRoom => UiText.Get("transactions.remove_room", "Build: Remove destroyed room"),
		_ => transaction.Kind.ToString()
	};
}

// $1,234,567 - negatives as -$1,234,567
internal static class MoneyText
{
	/// <summary>
	/// The sign is taken off before formatting so the minus goes in front of the dollar sign. "N0"
	/// with invariant culture gives comma grouping, so 0 prints "$0".
	/// </summary>
	public static string Format(long amount) =>
		(amount < 0 ? "-$" : "$") + Math.Abs(amount).ToString("N0", CultureInfo.InvariantCulture);
}
