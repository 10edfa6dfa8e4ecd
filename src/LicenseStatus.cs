/*
 * Immutable outcome of a license check, with a factory for the unlicensed case.
 */
using System;

namespace Causeway
{
    public sealed record LicenseStatus(
        bool IsLicensed,
        string Plan,
        string Org,
        DateTime? ExpiresUtc,
        string Reason)
    {
        public static LicenseStatus Unlicensed(string reason)
        {
            // Only the reason varies: Plan is "Unlicensed", Org is empty and ExpiresUtc is null.
            return new LicenseStatus(false, "Unlicensed", "", null, reason);
        }
    }
}
