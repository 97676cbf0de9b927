/*
 * Plain value struct: an Applied flag plus the tweened position stored with it.
 */
using RimWorld;
using Riding.Defs;
using Riding.Game;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Riding.Patches
{
    public struct MountedShotOriginState
    {
        public bool Applied;
        public Vector3 OriginalTweenedPos;
    }
}
