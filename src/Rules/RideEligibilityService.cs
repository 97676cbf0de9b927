/*
 * Checks tameness progress and whether a creature snapshot qualifies as a mount.
 */
namespace Riding.Rules;

public static class RideEligibilityService
{
    public static bool HasRequiredTameness(int currentSteps, int totalSteps)
    {
        // A zero or negative total returns false, which also avoids dividing by zero.
        if (totalSteps <= 0)
        {
            return false;
        }

        // Needs at least 60 percent: 3 of 5 steps passes, 2 of 5 fails.
        return (float)currentSteps / totalSteps >= 0.6f;
    }

    public static bool IsQualifiedMount(RideEligibilitySnapshot snapshot)
    {
        // Whitelisted mechanoids or non-animal races skip the tamed and caravan-rideable checks.
        if (snapshot.IsPlayerFaction
            && snapshot.IsPlayerControllable
            && snapshot.IsWhitelisted
            && (snapshot.IsMechanoid || snapshot.IsNonAnimalRace))
        {
            return true;
        }

        return snapshot.IsPlayerFaction
            && snapshot.IsTamed
            && snapshot.IsPlayerControllable
            && snapshot.IsCaravanRideable;
    }
}
