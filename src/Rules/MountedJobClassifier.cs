/*
 * Maps a job definition name to a coarse kind using case-sensitive substring tests checked in a
 * fixed order; the first match wins and anything unmatched falls to Other.
 */
using System;

namespace Riding.Rules
{
    public static class MountedJobClassifier
    {
        /// <summary>
        /// Blank or null names short-circuit to Other.
        /// </summary>
        public static OrderedJobKind ClassifyJobDefName(string defName)
        {
            if (string.IsNullOrWhiteSpace(defName))
            {
                return OrderedJobKind.Other;
            }

            if (defName == "Goto" ||
                defName.Contains("Goto") ||
                defName.Contains("Follow") ||
                defName.Contains("Wander") ||
                defName.Contains("MaintainPosture"))
            {
                return OrderedJobKind.Move;
            }

            // Order matters: a name containing both Goto and Attack is classed Move because the
            // move test runs first.
            if (defName.Contains("Attack") ||
                defName.Contains("Combat") ||
                defName.Contains("UseVerb"))
            {
                return OrderedJobKind.Attack;
            }

            if (defName.Contains("Haul") || defName.Contains("Carry"))
            {
                return OrderedJobKind.Haul;
            }

            if (defName.Contains("LayDown") || defName.Contains("Sleep"))
            {
                return OrderedJobKind.Sleep;
            }

            // Matching is ordinal and case-sensitive, so a name holding lowercase eat, such as
            // Repeat, does not hit the Eat test.
            if (defName.Contains("Ingest") || defName.Contains("Eat") || defName.Contains("Food"))
            {
                return OrderedJobKind.Ingest;
            }

            if (defName.Contains("Equip") || defName.Contains("Wear") ||
                defName.Contains("Apparel") || defName.Contains("Inventory"))
            {
                return OrderedJobKind.Equip;
            }

            if (defName.Contains("Tend") || defName.Contains("Operate"))
            {
                return OrderedJobKind.Tend;
            }

            // Work is a plain substring, so any name holding it that passed every earlier test
            // lands here.
            if (defName.Contains("DoBill") || defName.Contains("Work"))
            {
                return OrderedJobKind.Work;
            }

            return OrderedJobKind.Other;
        }

    }
}
