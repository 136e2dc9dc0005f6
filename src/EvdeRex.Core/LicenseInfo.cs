/*
 * Carries license activation details and the outcome of an export authorization check.
 */
namespace EvdeRex.Core;

public sealed record LicenseInfo(string Token, string Plan, DateTimeOffset? ExpiresAt, int? ExportQuota = null);
public sealed record ExportAuthorizeResult(bool Ok, int? Remaining);
