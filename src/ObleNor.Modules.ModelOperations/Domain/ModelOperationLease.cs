/*
 * Models a time-limited claim on one operation within one scope. It records which owner holds the
 * claim, under which fencing token and until when. Renew extends the expiry only for the current
 * token and owner. Transfer, allowed only once the lease has expired, moves the lease to a new
 * owner with the next token. The token changes only through Transfer.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed class ModelOperationLease
{
    public string OperationCode { get; }
    public string ScopeKey { get; }
    public LeaseFencingToken Token { get; private set; }
    public DateTimeOffset ExpiresAt { get; private set; }
    public string Owner { get; private set; }

    public ModelOperationLease(string operationCode, string scopeKey, LeaseFencingToken token, string owner, DateTimeOffset expiresAt)
    {
        // Only the three identity strings are checked; the token and expiry are taken as given, so
        // a lease that has already expired can be built.
        if (string.IsNullOrWhiteSpace(operationCode) || string.IsNullOrWhiteSpace(scopeKey) || string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("Lease identity is required.");
        OperationCode = operationCode;
        ScopeKey = scopeKey;
        Token = token;
        Owner = owner;
        ExpiresAt = expiresAt;
    }

    public void Renew(LeaseFencingToken expectedToken, string owner, DateTimeOffset newExpiresAt)
    {
        // A caller whose token or owner differs from the current ones is rejected, so only the
        // present holder can extend the lease.
        if (expectedToken != Token || owner != Owner) throw new InvalidOperationException("Stale lease fencing token or owner.");
        // The new expiry must be strictly later: with expiry 10:00, renewing to 10:00 throws and
        // renewing to 10:05 succeeds.
        if (newExpiresAt <= ExpiresAt) throw new InvalidOperationException("Lease renewal must extend expiry.");
        ExpiresAt = newExpiresAt;
    }

    public LeaseFencingToken Transfer(DateTimeOffset now, string newOwner, DateTimeOffset newExpiresAt)
    {
        // When now equals ExpiresAt the lease counts as expired, so the transfer is allowed.
        if (now < ExpiresAt) throw new InvalidOperationException("Active lease cannot be transferred.");
        if (newExpiresAt <= now) throw new InvalidOperationException("New lease must expire in the future.");
        // The returned token is the one that later Renew calls must present.
        Token = LeaseFencingToken.Next(Token);
        Owner = newOwner;
        ExpiresAt = newExpiresAt;
        return Token;
    }
}
