/*
 * Lists the outcomes a license check can report; only Active counts as valid.
 */
namespace AddonGateway.Core.Licensing.Models;

public enum LicenseStatus
{
    Active,
    Expired,
    InvalidHwid,
    InvalidSignature,
    ClockTampered,
    Unregistered,
    Suspended
}
