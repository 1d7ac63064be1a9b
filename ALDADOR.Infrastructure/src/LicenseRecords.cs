/*
 * Three immutable positional records carrying license decision, cached license fields and
 * reachability results, compared by value.
 */
namespace ALDADOR.Infrastructure;

public sealed record LicenseDecision(string Status, string Reason, long IssuedAt);

public sealed record LicenseCache(string Key, string Serial, string Nonce, string Token, long IssuedAt);

public sealed record LicenseReachability(bool Available, string Message);
