namespace DataBackfiller;

/// <summary>
/// One instrument's daily open, high, low, close and volume.
/// </summary>
public sealed record OhlcvBar(
    DateOnly Date,
    string Ticker,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume);

/// <summary>
/// Trading costs in force from a date: broker commission and transaction tax, as rates.
/// </summary>
public sealed record FeeScheduleEntry(DateOnly EffectiveDate, decimal CommissionRate, decimal TaxRate);
