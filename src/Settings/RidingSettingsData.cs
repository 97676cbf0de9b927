/*
 * Holds the mod's settings: two logging switches, the player and enemy charge damage factors, the
 * rideable whitelist, per-animal placement overrides keyed by def name, and the selected animal
 * and tab for the settings screen. Overrides keep only tunings that differ from the built-in
 * default: lookups fall back to GetBuiltInDefault, and storing or normalizing a tuning equal to it
 * removes the entry. ExposeData upgrades and normalizes before saving and again after loading
 * values, so both the written file and the loaded object hold cleaned data. Clone returns a copy
 * with its own collections and cloned tunings.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace Riding.Settings;

public sealed class RidingSettingsData : IExposable
{
    /// <summary>
    /// Compared with AnimalOverrideFormatVersion; a save without that key loads as 0 and is
    /// upgraded once by UpgradeLegacyAnimalOverridesIfNeeded.
    /// </summary>
    public const int CurrentAnimalOverrideFormatVersion = 1;
    public const string CurrentTabMounts = "Mounts";
    public const string CurrentTabWhitelist = "Whitelist";

    public bool EnableDebugLogging { get; set; } = false;
    public bool EnableMovementDebugLogging { get; set; } = false;
    /// <summary>
    /// Both factors are kept positive: NormalizeChargeFactors replaces zero or negative values with
    /// 0.5 and 0.25.
    /// </summary>
    public float PlayerChargeDamageMassFactor { get; set; } = 0.5f;
    public float EnemyChargeDamageMassFactor { get; set; } = 0.25f;
    /// <summary>
    /// Names are matched as exact strings with the set's default comparer, so the case must match.
    /// </summary>
    public HashSet<string> RideableWhitelistDefNames { get; set; } = new();
    public Dictionary<string, AttachmentTuning> AnimalOverrides { get; set; } = new();
    public string SelectedAnimalDefName { get; set; } = "Horse";
    public string SelectedSettingsTab { get; set; } = CurrentTabMounts;
    /// <summary>
    /// Starts at the current format so fresh settings are never upgraded; loading replaces it with
    /// the saved value, or 0 when the key is absent.
    /// </summary>
    public int AnimalOverrideFormatVersion { get; set; } = CurrentAnimalOverrideFormatVersion;

    public bool IsWhitelistedRideable(string defName)
    {
        // A null, empty or whitespace name returns false without consulting the set.
        return !string.IsNullOrWhiteSpace(defName) && RideableWhitelistDefNames.Contains(defName);
    }

    /// <summary>
    /// A stored override is returned as the dictionary's own instance, so edits to it change the
    /// setting directly; the fallback is a fresh default object each call. The name check comes
    /// first so a null name never reaches TryGetValue.
    /// </summary>
    public AttachmentTuning GetTuningFor(string defName)
    {
        return !string.IsNullOrWhiteSpace(defName) && AnimalOverrides.TryGetValue(defName, out var tuning)
            ? tuning
            : GetBuiltInDefault(defName);
    }

    public AttachmentTuning GetSelectedAnimalTuning()
    {
        return GetTuningFor(SelectedAnimalDefName);
    }

    /// <summary>
    /// A tuning equal to the default deletes the entry, for example after a reset to the built-in
    /// values; any other tuning is stored as a clone so later edits to the caller's object don't
    /// change the saved override. A blank selected name makes this do nothing.
    /// </summary>
    public void SetSelectedAnimalTuning(AttachmentTuning tuning)
    {
        if (string.IsNullOrWhiteSpace(SelectedAnimalDefName))
        {
            return;
        }

        var builtInDefault = GetBuiltInDefault(SelectedAnimalDefName);
        if (IsSame(tuning, builtInDefault))
        {
            AnimalOverrides.Remove(SelectedAnimalDefName);
        }
        else
        {
            AnimalOverrides[SelectedAnimalDefName] = tuning.Clone();
        }
    }

    public void NormalizeOverrides()
    {
        // Keys are gathered first and removed afterwards, because removing from a Dictionary while
        // enumerating it throws InvalidOperationException.
        var removals = new List<string>();

        foreach (var pair in AnimalOverrides)
        {
            var builtInDefault = GetBuiltInDefault(pair.Key);
            // A tuning with every offset at zero and every facing enabled is dropped as well, so
            // GetTuningFor returns the built-in default for that animal.
            if (IsSame(pair.Value, builtInDefault) || IsBrokenZeroOverride(pair.Value))
            {
                removals.Add(pair.Key);
            }
        }

        for (var i = 0; i < removals.Count; i++)
        {
            AnimalOverrides.Remove(removals[i]);
        }

        NormalizeWhitelist();
        NormalizeTabs();
        NormalizeChargeFactors();
    }

    public void NormalizeWhitelist()
    {
        // Drops null, empty and whitespace-only names.
        RideableWhitelistDefNames.RemoveWhere(string.IsNullOrWhiteSpace);
    }

    public void NormalizeTabs()
    {
        // Any value other than the two known tab names, including null, is reset to the Mounts
        // tab.
        if (SelectedSettingsTab != CurrentTabMounts &&
            SelectedSettingsTab != CurrentTabWhitelist)
        {
            SelectedSettingsTab = CurrentTabMounts;
        }
    }

    public void NormalizeChargeFactors()
    {
        // There is no upper bound: -1 becomes 0.5 for the player factor, while 3 stays 3.
        PlayerChargeDamageMassFactor = ClampChargeFactor(PlayerChargeDamageMassFactor, 0.5f);
        EnemyChargeDamageMassFactor = ClampChargeFactor(EnemyChargeDamageMassFactor, 0.25f);
    }

    public void UpgradeLegacyAnimalOverridesIfNeeded()
    {
        // After an upgrade the version is set to current, so later calls return here and the
        // overrides are never upgraded twice.
        if (AnimalOverrideFormatVersion >= CurrentAnimalOverrideFormatVersion)
        {
            return;
        }

        // The upgraded entries go into a new dictionary rather than being written back while
        // AnimalOverrides is being enumerated.
        var upgraded = new Dictionary<string, AttachmentTuning>();
        foreach (var pair in AnimalOverrides)
        {
            upgraded[pair.Key] = UpgradeLegacyOverride(pair.Key, pair.Value);
        }

        AnimalOverrides = upgraded;
        AnimalOverrideFormatVersion = CurrentAnimalOverrideFormatVersion;
    }

    /// <summary>
    /// defName is not used, so every animal shares the same default values; each call builds a new
    /// object that the caller may change freely.
    /// </summary>
    public static AttachmentTuning GetBuiltInDefault(string defName)
    {
        return new AttachmentTuning(
            horizontal: 0f,
            forward: 0f,
            height: 0f,
            layer: 0f,
            northHorizontal: 0f,
            northForward: -0.2f,
            northHeight: 0f,
            southHorizontal: 0f,
            southForward: -1.4f,
            southHeight: 0.35f,
            eastHorizontal: -0.65f,
            eastForward: -0.85f,
            eastHeight: 0f,
            eastLayer: 0f,
            westHorizontal: 0.7f,
            westForward: -0.75f,
            westHeight: 0f,
            westLayer: 0f,
            northLayer: 0f,
            southLayer: -1f)
        {
            NorthEnabled = true,
            SouthEnabled = true,
            EastEnabled = true,
            WestEnabled = true,
        };
    }

    public static AttachmentTuning GetInitialScheme(string defName)
    {
        return GetBuiltInDefault(defName).Clone();
    }

    private static bool IsSame(AttachmentTuning a, AttachmentTuning b)
    {
        // Uses exact float equality, so a value that differs from the default only by rounding
        // still counts as different and stays stored.
        return a.Horizontal == b.Horizontal &&
               a.Forward == b.Forward &&
               a.Height == b.Height &&
               a.Layer == b.Layer &&
               a.NorthHorizontal == b.NorthHorizontal &&
               a.NorthForward == b.NorthForward &&
               a.NorthHeight == b.NorthHeight &&
               a.NorthLayer == b.NorthLayer &&
               a.SouthHorizontal == b.SouthHorizontal &&
               a.SouthForward == b.SouthForward &&
               a.SouthHeight == b.SouthHeight &&
               a.SouthLayer == b.SouthLayer &&
               a.EastHorizontal == b.EastHorizontal &&
               a.EastForward == b.EastForward &&
               a.EastHeight == b.EastHeight &&
               a.EastLayer == b.EastLayer &&
               a.WestHorizontal == b.WestHorizontal &&
               a.WestForward == b.WestForward &&
               a.WestHeight == b.WestHeight &&
               a.WestLayer == b.WestLayer &&
               a.NorthEnabled == b.NorthEnabled &&
               a.SouthEnabled == b.SouthEnabled &&
               a.EastEnabled == b.EastEnabled &&
               a.WestEnabled == b.WestEnabled;
    }

    private static AttachmentTuning UpgradeLegacyOverride(string defName, AttachmentTuning legacy)
    {
        // The upgrade starts from the defaults and overlays the legacy values onto them.
        var upgraded = GetBuiltInDefault(defName).Clone();
        // Whether any non-core value is nonzero decides how zeros among the core values are
        // treated below.
        var hasExtendedDirectionalData = HasExtendedDirectionalData(legacy);

        // Core values are the general set plus north and south forward. Without extended data
        // every core value is copied, zeros included; with it, a zero keeps the default. For
        // example, legacy SouthForward 0 with EastHorizontal -0.5 keeps SouthForward at -1.4 and
        // sets EastHorizontal to -0.5, whereas with no extended data SouthForward becomes 0.
        ApplyLegacyCoreValue(ref upgraded.Horizontal, legacy.Horizontal, hasExtendedDirectionalData);
        ApplyLegacyCoreValue(ref upgraded.Forward, legacy.Forward, hasExtendedDirectionalData);
        ApplyLegacyCoreValue(ref upgraded.Height, legacy.Height, hasExtendedDirectionalData);
        ApplyLegacyCoreValue(ref upgraded.Layer, legacy.Layer, hasExtendedDirectionalData);

        ApplyLegacyCoreValue(ref upgraded.NorthForward, legacy.NorthForward, hasExtendedDirectionalData);
        ApplyLegacyCoreValue(ref upgraded.SouthForward, legacy.SouthForward, hasExtendedDirectionalData);

        // An extended value replaces the default only when it is nonzero, so a legacy zero can
        // never clear a nonzero default such as WestHorizontal 0.7.
        ApplyExtendedValue(ref upgraded.NorthHorizontal, legacy.NorthHorizontal);
        ApplyExtendedValue(ref upgraded.NorthHeight, legacy.NorthHeight);
        ApplyExtendedValue(ref upgraded.NorthLayer, legacy.NorthLayer);

        ApplyExtendedValue(ref upgraded.SouthHorizontal, legacy.SouthHorizontal);
        ApplyExtendedValue(ref upgraded.SouthHeight, legacy.SouthHeight);
        ApplyExtendedValue(ref upgraded.SouthLayer, legacy.SouthLayer);

        ApplyExtendedValue(ref upgraded.EastHorizontal, legacy.EastHorizontal);
        ApplyExtendedValue(ref upgraded.EastForward, legacy.EastForward);
        ApplyExtendedValue(ref upgraded.EastHeight, legacy.EastHeight);
        ApplyExtendedValue(ref upgraded.EastLayer, legacy.EastLayer);

        ApplyExtendedValue(ref upgraded.WestHorizontal, legacy.WestHorizontal);
        ApplyExtendedValue(ref upgraded.WestForward, legacy.WestForward);
        ApplyExtendedValue(ref upgraded.WestHeight, legacy.WestHeight);
        ApplyExtendedValue(ref upgraded.WestLayer, legacy.WestLayer);

        // The switches are copied as they are, without any comparison to the defaults.
        upgraded.NorthEnabled = legacy.NorthEnabled;
        upgraded.SouthEnabled = legacy.SouthEnabled;
        upgraded.EastEnabled = legacy.EastEnabled;
        upgraded.WestEnabled = legacy.WestEnabled;

        return upgraded;
    }

    private static bool HasExtendedDirectionalData(AttachmentTuning tuning)
    {
        // Checks every per-facing field except NorthForward and SouthForward; the general set is
        // not checked either.
        return tuning.NorthHorizontal != 0f ||
               tuning.NorthHeight != 0f ||
               tuning.NorthLayer != 0f ||
               tuning.SouthHorizontal != 0f ||
               tuning.SouthHeight != 0f ||
               tuning.SouthLayer != 0f ||
               tuning.EastHorizontal != 0f ||
               tuning.EastForward != 0f ||
               tuning.EastHeight != 0f ||
               tuning.EastLayer != 0f ||
               tuning.WestHorizontal != 0f ||
               tuning.WestForward != 0f ||
               tuning.WestHeight != 0f ||
               tuning.WestLayer != 0f;
    }

    private static void ApplyLegacyCoreValue(ref float target, float legacyValue, bool hasExtendedDirectionalData)
    {
        // Copies when the legacy data has no extended values, or when the core value itself is
        // nonzero.
        if (!hasExtendedDirectionalData || legacyValue != 0f)
        {
            target = legacyValue;
        }
    }

    private static void ApplyExtendedValue(ref float target, float legacyValue)
    {
        if (legacyValue != 0f)
        {
            target = legacyValue;
        }
    }

    private static float ClampChargeFactor(float value, float fallback)
    {
        // Only non-positive values are replaced; any positive value is returned unchanged.
        return value <= 0f ? fallback : value;
    }

    private static bool IsBrokenZeroOverride(AttachmentTuning tuning)
    {
        // Matches only when every offset is zero and all four facings are enabled, so a zeroed
        // tuning with any facing turned off is kept.
        return tuning.Horizontal == 0f &&
               tuning.Forward == 0f &&
               tuning.Height == 0f &&
               tuning.Layer == 0f &&
               tuning.NorthHorizontal == 0f &&
               tuning.NorthForward == 0f &&
               tuning.NorthHeight == 0f &&
               tuning.NorthLayer == 0f &&
               tuning.SouthHorizontal == 0f &&
               tuning.SouthForward == 0f &&
               tuning.SouthHeight == 0f &&
               tuning.SouthLayer == 0f &&
               tuning.EastHorizontal == 0f &&
               tuning.EastForward == 0f &&
               tuning.EastHeight == 0f &&
               tuning.EastLayer == 0f &&
               tuning.WestHorizontal == 0f &&
               tuning.WestForward == 0f &&
               tuning.WestHeight == 0f &&
               tuning.WestLayer == 0f &&
               tuning.NorthEnabled &&
               tuning.SouthEnabled &&
               tuning.EastEnabled &&
               tuning.WestEnabled;
    }

    /// <summary>
    /// The whitelist is copied into a new set and each tuning is cloned, so changing the copy
    /// leaves this object untouched.
    /// </summary>
    public RidingSettingsData Clone()
    {
        var clone = new RidingSettingsData
        {
            EnableDebugLogging = EnableDebugLogging,
            EnableMovementDebugLogging = EnableMovementDebugLogging,
            PlayerChargeDamageMassFactor = PlayerChargeDamageMassFactor,
            EnemyChargeDamageMassFactor = EnemyChargeDamageMassFactor,
            SelectedAnimalDefName = SelectedAnimalDefName,
            SelectedSettingsTab = SelectedSettingsTab,
            AnimalOverrideFormatVersion = AnimalOverrideFormatVersion,
            RideableWhitelistDefNames = new HashSet<string>(RideableWhitelistDefNames),
        };

        foreach (var pair in AnimalOverrides)
        {
            clone.AnimalOverrides[pair.Key] = pair.Value.Clone();
        }

        return clone;
    }

    public void ExposeData()
    {
        // Upgrading and normalizing before writing means the file holds the current format version
        // and no default or blank entries.
        if (Scribe.mode == LoadSaveMode.Saving)
        {
            UpgradeLegacyAnimalOverridesIfNeeded();
            NormalizeOverrides();
        }

        // Properties can't be passed by ref, so each one is copied to a local, passed to Scribe
        // and assigned back; while saving, the assignment just restores the same value.
        var debugLogging = EnableDebugLogging;
        // No default is given, so a missing key loads as false.
        Scribe_Values.Look(ref debugLogging, "enableDebugLogging");
        EnableDebugLogging = debugLogging;

        var movementDebugLogging = EnableMovementDebugLogging;
        Scribe_Values.Look(ref movementDebugLogging, "enableMovementDebugLogging");
        EnableMovementDebugLogging = movementDebugLogging;

        var playerChargeFactor = PlayerChargeDamageMassFactor;
        Scribe_Values.Look(ref playerChargeFactor, "playerChargeDamageMassFactor", 0.5f);
        PlayerChargeDamageMassFactor = playerChargeFactor;

        var enemyChargeFactor = EnemyChargeDamageMassFactor;
        Scribe_Values.Look(ref enemyChargeFactor, "enemyChargeDamageMassFactor", 0.25f);
        EnemyChargeDamageMassFactor = enemyChargeFactor;

        var currentDefName = SelectedAnimalDefName;
        Scribe_Values.Look(ref currentDefName, "selectedAnimalDefName", "Horse");
        SelectedAnimalDefName = currentDefName;

        var tab = SelectedSettingsTab;
        Scribe_Values.Look(ref tab, "selectedSettingsTab", CurrentTabMounts);
        SelectedSettingsTab = tab;

        var whitelist = RideableWhitelistDefNames;
        Scribe_Collections.Look(ref whitelist, "rideableWhitelistDefNames", LookMode.Value);
        // A missing key can leave the collection null, so an empty set is substituted.
        RideableWhitelistDefNames = whitelist ?? new HashSet<string>();

        var overrideFormatVersion = AnimalOverrideFormatVersion;
        // The default of 0 makes saves written before this key existed load as the legacy format
        // and get upgraded below.
        Scribe_Values.Look(ref overrideFormatVersion, "animalOverrideFormatVersion", 0);
        AnimalOverrideFormatVersion = overrideFormatVersion;

        var overrides = AnimalOverrides;
        // Keys are saved as plain values and each tuning is saved deep through its own ExposeData.
        Scribe_Collections.Look(ref overrides, "animalOverrides", LookMode.Value, LookMode.Deep);
        AnimalOverrides = overrides ?? new Dictionary<string, AttachmentTuning>();

        // This runs after every value above has been read, so the loaded version number decides
        // whether an upgrade is needed.
        if (Scribe.mode == LoadSaveMode.LoadingVars)
        {
            UpgradeLegacyAnimalOverridesIfNeeded();
            NormalizeOverrides();
        }
    }
}
