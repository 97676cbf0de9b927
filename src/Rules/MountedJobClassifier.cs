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

            string normalized = defName;
            if (normalized == "Goto" ||
                normalized.Contains("Goto") ||
                normalized.Contains("Follow") ||
                normalized.Contains("Wander") ||
                normalized.Contains("MaintainPosture"))
            {
                return OrderedJobKind.Move;
            }

            // Order matters: a name containing both Goto and Attack is classed Move because the
            // move test runs first.
            if (normalized.Contains("Attack") ||
                normalized.Contains("Combat") ||
                normalized.Contains("UseVerb"))
            {
                return OrderedJobKind.Attack;
            }

            if (normalized.Contains("Haul") || normalized.Contains("Carry"))
            {
                return OrderedJobKind.Haul;
            }

            if (normalized.Contains("LayDown") || normalized.Contains("Sleep"))
            {
                return OrderedJobKind.Sleep;
            }

            // Matching is ordinal and case-sensitive, so a name holding lowercase eat, such as
            // Repeat, does not hit the Eat test.
            if (normalized.Contains("Ingest") || normalized.Contains("Eat") || normalized.Contains("Food"))
            {
                return OrderedJobKind.Ingest;
            }

            if (normalized.Contains("Equip") || normalized.Contains("Wear") ||
                normalized.Contains("Apparel") || normalized.Contains("Inventory"))
            {
                return OrderedJobKind.Equip;
            }

            if (normalized.Contains("Tend") || normalized.Contains("Operate"))
            {
                return OrderedJobKind.Tend;
            }

            // Work is a plain substring, so any name holding it that passed every earlier test
            // lands here.
            if (normalized.Contains("DoBill") || normalized.Contains("Work"))
            {
                return OrderedJobKind.Work;
            }

            return OrderedJobKind.Other;
        }

    }
}
