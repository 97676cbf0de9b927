/*
 * Formats a picker label as base label, type tag and defName, for example "Horse [动物] (Horse)";
 * the mechanoid tag takes precedence over the animal tag.
 */
namespace Riding.UI
{
    public static class WhitelistCandidateLabelService
    {
        public static string BuildLabel(string baseLabel, string defName, bool isAnimal, bool isMechanoid)
        {
            string typeLabel = isMechanoid ? "机械族" : (isAnimal ? "动物" : "种族");
            return baseLabel + " [" + typeLabel + "] (" + defName + ")";
        }
    }
}
