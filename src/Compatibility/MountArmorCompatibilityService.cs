/*
 * Small pure helpers for optional compatibility: a layer increase for armored mounts, detection of
 * other mods by assembly name, and the switches that decide how the YayoAnimation adapter is used.
 */
using System.Collections.Generic;

namespace Riding.Compatibility
{
    public static class MountArmorCompatibilityService
    {
        public static float ResolveAdditionalLayer(bool mountHasVisibleArmor)
        {
            // Any visible armor adds a fixed 0.05; no armor adds nothing.
            return mountHasVisibleArmor ? 0.05f : 0f;
        }

        public static bool HasVisibleArmor(int apparelCount)
        {
            return apparelCount > 0;
        }
    }

    public static class OptionalModDetector
    {
        public static bool IsLoaded(IEnumerable<string> loadedAssemblyNames, string expectedAssemblyName)
        {
            foreach (var assemblyName in loadedAssemblyNames)
            {
                // Exact name match, ignoring case. An empty name list returns false.
                if (string.Equals(assemblyName, expectedAssemblyName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class YayoAnimationAdapter
    {
        /// <summary>
        /// The fallback applies only when the add-on is present but its draw-data type was not
        /// recognized.
        /// </summary>
        public static bool ShouldUseFallbackContext(bool modDetected, bool adapterReady)
        {
            return modDetected && !adapterReady;
        }

        public static bool ResolveUsedCompatibilityFallback(bool modDetected, bool adapterReady)
        {
            return ShouldUseFallbackContext(modDetected, adapterReady);
        }

        public static bool IsAdapterReady(string? pawnDrawDataTypeName)
        {
            if (string.IsNullOrWhiteSpace(pawnDrawDataTypeName))
            {
                return false;
            }

            // Case-sensitive full type-name match. Any other name counts as not ready.
            return pawnDrawDataTypeName == "YayoAnimation.Data.PawnDrawData";
        }

        public static bool ShouldOverrideYayoOffsets(bool riderMounted, bool modDetected, bool adapterReady)
        {
            // All three conditions must hold. Without the mod, or with the adapter not ready,
            // offsets are left alone.
            return riderMounted && modDetected && adapterReady;
        }
    }
}
