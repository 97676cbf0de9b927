/*
 * Where a rider is drawn, which way it faces, and whether the compatibility fallback was used.
 */
using Verse;
using UnityEngine;

namespace Riding.Rendering;

public readonly record struct RiderRenderContext(
    Vector3 DrawLoc,
    Rot4 Rotation,
    bool UsedCompatibilityFallback);
