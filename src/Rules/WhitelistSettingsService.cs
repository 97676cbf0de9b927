/*
 * Chooses which creature types appear in the tuning options, the whitelist picker and the selected
 * list.
 */
namespace Riding.Rules;

public static class WhitelistSettingsService
{
    public static bool ShouldIncludeInTuningOptions(bool vanillaRideable, bool whitelistedRideable)
    {
        return vanillaRideable || whitelistedRideable;
    }

    /// <summary>
    /// The picker and the selected list are complements, so each type shows in exactly one of them.
    /// </summary>
    public static bool ShouldShowInWhitelistPicker(bool alreadySelected)
    {
        return !alreadySelected;
    }

    public static bool ShouldShowInWhitelistList(bool alreadySelected)
    {
        return alreadySelected;
    }
}
