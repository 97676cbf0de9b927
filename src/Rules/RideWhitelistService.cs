/*
 * A creature is rideable if the base game allows it or it is whitelisted.
 */
namespace Riding.Rules;

public static class RideWhitelistService
{
    public static bool IsRideableSource(bool vanillaRideable, bool inWhitelist)
    {
        return vanillaRideable || inWhitelist;
    }
}
