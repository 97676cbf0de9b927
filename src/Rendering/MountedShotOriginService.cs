/*
 * Shots start from the mounted draw position while the rider is mounted, otherwise from the base
 * position.
 */
using UnityEngine;

namespace Riding.Rendering;

public static class MountedShotOriginService
{
    public static Vector3 ResolveShotOrigin(
        Vector3 baseDrawPos,
        Vector3 mountedDrawPos,
        bool riderMounted)
    {
        return riderMounted ? mountedDrawPos : baseDrawPos;
    }
}
