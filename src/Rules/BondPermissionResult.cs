/*
 * Outcome of a bond check: allowed, temporary, and a reason code.
 */
namespace Riding.Rules;

public readonly record struct BondPermissionResult(bool Allowed, bool Temporary, string Reason);
