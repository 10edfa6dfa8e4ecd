/*
 * Immutable record holding the fields a license carries.
 */
using System;

namespace Causeway
{
    /// <summary>
    /// Record equality compares HubDomains by array reference, not by contents.
    /// </summary>
    public sealed record LicensePayload(
        string InstallId,
        string Org,
        string[] HubDomains,
        int Seats,
        string Plan,
        DateTimeOffset ExpiresUtc,
        DateTimeOffset IssuedUtc,
        int GraceDays);
}
