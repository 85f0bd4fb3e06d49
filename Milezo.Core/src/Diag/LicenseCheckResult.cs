/*
 * Carries a license check's mode, optional client, and refusal reason.
 */
namespace Milezo.Core.Diag;

public sealed record LicenseCheckResult(LicenseMode Mode, string? Client, string? RefuseReason);
