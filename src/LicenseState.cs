/*
 * Lists the license statuses and the license tiers as two plain enumerations.
 */
namespace TouchBridge;

public enum LicenseStatus
{
    Trial,

    TrialExpired,

    Licensed,

    Grace,

    Expired,

    Invalid,

    None
}

public enum LicenseTier
{
    Subscription,

    Perpetual
}
