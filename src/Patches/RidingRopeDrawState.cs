/*
 * Value struct pairing an Overridden flag with the original LocalTargetInfo target.
 */
using UnityEngine;
using Verse;

namespace Riding.Patches
{
    public struct RidingRopeDrawState
    {
        public bool Overridden;
        public LocalTargetInfo OriginalTarget;
    }
}
