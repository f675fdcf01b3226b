namespace BrileRel.Client.Maps;

// one line of the bank statement: the date, the description, the amount
// and the balance
internal sealed record StatementLine(
    string Date,
    string What,
    long Amount,
    long Balance);
