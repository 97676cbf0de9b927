/*
 * Filters creature types for the whitelist, keeping only pawn races.
 */
using System;

namespace Riding.Rules;

public static class WhitelistCandidateService
{
    public static bool ShouldIncludeCandidate(
        bool isPawnRace,
        bool isAnimal,
        bool isMechanoid,
        bool isCorpse,
        bool isBuilding,
        bool isItem,
        string? defName = null)
    {
        // Corpses, buildings and items are rejected before any other check.
        if (isCorpse || isBuilding || isItem)
        {
            return false;
        }

        // Names containing "kiiro" in any letter case are excluded; null or blank names skip this
        // test.
        if (!string.IsNullOrWhiteSpace(defName)
            && defName.IndexOf("kiiro", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        // The animal and mechanoid flags are not consulted here.
        return isPawnRace;
    }
}
