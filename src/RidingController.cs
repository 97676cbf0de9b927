/*
 * Registers Harmony patches at startup and draws the mod's two-tab settings window. Settings come
 * from RidingSettings, which stores global defaults; while a game is loaded, the window and the
 * Data property read and write the game component's SettingsData instead, so edits then go to that
 * game's data. The Mounts tab edits the selected animal's per-facing rider offsets by cloning its
 * tuning, letting sliders change the clone, writing it back every frame and previewing it. It also
 * shows charge factors and debug toggles. The Whitelist tab adds or removes candidate defs in the
 * settings' whitelist, and membership in that whitelist is passed into the Mounts tab's animal
 * filter.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.Sound;
using Riding.Game;
using Riding.Rendering;
using Riding.Rules;
using Riding.Settings;
using Riding.UI;

namespace Riding
{
    /// <summary>
    /// StaticConstructorOnStartup makes RimWorld run the static constructor once after defs load,
    /// and PatchAll then applies every Harmony patch class in this assembly at that point.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class RidingBootstrap
    {
        /// <summary>
        /// Owner ID under which the patches below are registered with Harmony.
        /// </summary>
        public const string HarmonyId = "local.rimworld.riding";

        static RidingBootstrap()
        {
            new Harmony(HarmonyId).PatchAll();
        }
    }

    public sealed class RidingMod : Mod
    {
        /// <summary>
        /// Assigned once in the constructor, which RimWorld calls at startup; CurrentSettings reads
        /// GlobalDefaults from it and relies on that having happened.
        /// </summary>
        public static RidingSettings Settings { get; private set; }

        /// <summary>
        /// Scroll offset of the settings window, kept on the instance so it persists between frames
        /// while the window is open.
        /// </summary>
        private Vector2 settingsScrollPosition = Vector2.zero;
        /// <summary>
        /// Whitelist picker selection. It lives only on this instance and is not written by
        /// RidingSettings.ExposeData, so it starts as Horse again after a restart.
        /// </summary>
        private string selectedWhitelistAnimalDefName = "Horse";

        public RidingMod(ModContentPack content)
            : base(content)
        {
            Settings = GetSettings<RidingSettings>();
        }

        public override string SettingsCategory()
        {
            return "骑乘";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            RidingSettingsData current = CurrentSettings;
            // Runs on every frame of the window, before anything below reads the data.
            current.NormalizeOverrides();

            Rect tabRect = new Rect(inRect.x, inRect.y, inRect.width, 36f);
            DrawTopTabs(tabRect, current);

            Rect contentRect = new Rect(inRect.x, tabRect.yMax + 8f, inRect.width, inRect.height - tabRect.height - 8f);
            // Content height is fixed at 1850 px whichever tab is shown, and 20 px of width is
            // left for the vertical scrollbar.
            Rect scrollRect = new Rect(0f, 0f, contentRect.width - 20f, 1850f);
            Widgets.BeginScrollView(contentRect, ref settingsScrollPosition, scrollRect);
            Listing_Standard listing = new Listing_Standard();
            // The listing lays out inside the scroll view's own coordinates, starting at 0,0.
            listing.Begin(scrollRect);

            // Any tab value other than Mounts shows the whitelist tab.
            if (current.SelectedSettingsTab == RidingSettingsData.CurrentTabMounts)
            {
                DrawMountSettings(listing, current);
            }
            else
            {
                DrawWhitelistSettings(listing, current);
            }

            listing.End();
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Same lookup as RidingSettings.Data: global defaults while no game exists, and the
        /// running game's component data once Current.Game is set.
        /// </summary>
        private static RidingSettingsData CurrentSettings
        {
            get
            {
                if (Verse.Current.Game == null)
                {
                    return Settings.GlobalDefaults;
                }

                return RidingGameComponent.Instance.SettingsData;
            }
        }

        private static void DrawTopTabs(Rect rect, RidingSettingsData current)
        {
            Rect left = new Rect(rect.x, rect.y, rect.width / 2f - 4f, rect.height);
            Rect right = new Rect(rect.center.x + 4f, rect.y, rect.width / 2f - 4f, rect.height);
            DrawTabButton(left, "当前动物与调整", RidingSettingsData.CurrentTabMounts, current);
            DrawTabButton(right, "白名单设置", RidingSettingsData.CurrentTabWhitelist, current);
        }

        private static void DrawTabButton(Rect rect, string label, string tabKey, RidingSettingsData current)
        {
            bool isSelected = current.SelectedSettingsTab == tabKey;
            Color oldColor = GUI.color;
            // A gold tint marks the active tab, and GUI.color is restored afterwards so later
            // widgets are not tinted.
            GUI.color = isSelected ? new Color(0.82f, 0.72f, 0.42f) : Color.white;
            if (Widgets.ButtonText(rect, label))
            {
                // The selection is stored in the settings data itself, so the chosen tab follows
                // whichever data object CurrentSettings returns.
                current.SelectedSettingsTab = tabKey;
            }

            GUI.color = oldColor;
        }

        private void DrawMountSettings(Listing_Standard listing, RidingSettingsData current)
        {
            DrawDebugSettings(listing, current);
            DrawChargeSettings(listing, current);
            listing.GapLine();
            // Replaces the selected animal's whole tuning with its initial scheme. This runs
            // before the animal list is checked below, so it targets the name selected as of the
            // previous frame.
            if (Widgets.ButtonText(listing.GetRect(30f), "重置为初始方案"))
            {
                current.SetSelectedAnimalTuning(RidingSettingsData.GetInitialScheme(current.SelectedAnimalDefName));
            }

            List<string> availableAnimals = ResolveRideableAnimalOptions(current);
            // If the stored animal is no longer offered, the first option alphabetically is used
            // instead, or Horse when the list is empty.
            if (!availableAnimals.Contains(current.SelectedAnimalDefName))
            {
                current.SelectedAnimalDefName = availableAnimals.FirstOrDefault() ?? "Horse";
            }

            listing.GapLine();
            listing.Label("当前动物");
            if (Widgets.ButtonText(listing.GetRect(28f), FormatAnimalOption(current.SelectedAnimalDefName)))
            {
                // Each option's delegate captures its own defName, so picking an option sets
                // exactly that animal.
                List<FloatMenuOption> options = availableAnimals
                        .Select(defName => new FloatMenuOption(
                            FormatAnimalOption(defName),
                            delegate { current.SelectedAnimalDefName = defName; }))
                    .ToList();
                Find.WindowStack.Add(new FloatMenu(options));
            }

            // The per-slider R buttons reset to these values from GetBuiltInDefault, not to the
            // GetInitialScheme values used by the reset button above.
            AttachmentTuning defaults = RidingSettingsData.GetBuiltInDefault(current.SelectedAnimalDefName);
            // Edits go to a clone that the lambdas below close over; it is written back once all
            // four sections have been drawn.
            AttachmentTuning tuning = current.GetSelectedAnimalTuning().Clone();
            listing.Gap();
            // Each call passes the enabled flag by ref plus a getter, setter and default for one
            // facing's horizontal, forward, height and layer values; the North, South, East, West
            // call order sets the on-screen order.
            DrawDirectionalSection(listing, "朝上", ref tuning.NorthEnabled, () => tuning.NorthHorizontal, value => tuning.NorthHorizontal = value, defaults.NorthHorizontal, () => tuning.NorthForward, value => tuning.NorthForward = value, defaults.NorthForward, () => tuning.NorthHeight, value => tuning.NorthHeight = value, defaults.NorthHeight, () => tuning.NorthLayer, value => tuning.NorthLayer = value, defaults.NorthLayer);
            DrawDirectionalSection(listing, "朝下", ref tuning.SouthEnabled, () => tuning.SouthHorizontal, value => tuning.SouthHorizontal = value, defaults.SouthHorizontal, () => tuning.SouthForward, value => tuning.SouthForward = value, defaults.SouthForward, () => tuning.SouthHeight, value => tuning.SouthHeight = value, defaults.SouthHeight, () => tuning.SouthLayer, value => tuning.SouthLayer = value, defaults.SouthLayer);
            DrawDirectionalSection(listing, "朝右", ref tuning.EastEnabled, () => tuning.EastHorizontal, value => tuning.EastHorizontal = value, defaults.EastHorizontal, () => tuning.EastForward, value => tuning.EastForward = value, defaults.EastForward, () => tuning.EastHeight, value => tuning.EastHeight = value, defaults.EastHeight, () => tuning.EastLayer, value => tuning.EastLayer = value, defaults.EastLayer);
            DrawDirectionalSection(listing, "朝左", ref tuning.WestEnabled, () => tuning.WestHorizontal, value => tuning.WestHorizontal = value, defaults.WestHorizontal, () => tuning.WestForward, value => tuning.WestForward = value, defaults.WestForward, () => tuning.WestHeight, value => tuning.WestHeight = value, defaults.WestHeight, () => tuning.WestLayer, value => tuning.WestLayer = value, defaults.WestLayer);
            // Written back on every frame, even when nothing changed.
            current.SetSelectedAnimalTuning(tuning);

            listing.GapLine();
            Rect previewRect = listing.GetRect(190f);
            // The preview gets the edited clone, so it already reflects this frame's edits.
            RidingPreviewDrawer.DrawPreview(previewRect, tuning);
        }

        private void DrawWhitelistSettings(Listing_Standard listing, RidingSettingsData current)
        {
            // Scans every ThingDef and keeps those that pass two checks: race and category flags
            // given to WhitelistCandidateService, and whether the def is already whitelisted. The
            // result is sorted by display label and reduced to defNames.
            List<string> candidateMounts = DefDatabase<ThingDef>.AllDefsListForReading
                    .Where(def => def != null
                        && WhitelistCandidateService.ShouldIncludeCandidate(
                        def.race != null,
                        def.race?.Animal == true,
                        def.race?.IsMechanoid == true,
                        def.thingClass == typeof(Corpse),
                        def.category == ThingCategory.Building,
                        def.category == ThingCategory.Item,
                        def.defName)
                        && WhitelistSettingsService.ShouldShowInWhitelistPicker(current.RideableWhitelistDefNames.Contains(def.defName)))
                .OrderBy(def => def.LabelCap.RawText)
                .Select(def => def.defName)
                .ToList();

            // When no candidate remains, the old selection is kept, so Add and Remove still act on
            // it; a selection picked from the whitelist below is kept too, so Remove acts on it.
            if (!candidateMounts.Contains(selectedWhitelistAnimalDefName) && !current.RideableWhitelistDefNames.Contains(selectedWhitelistAnimalDefName))
            {
                selectedWhitelistAnimalDefName = candidateMounts.FirstOrDefault() ?? selectedWhitelistAnimalDefName;
            }

            listing.Label("骑乘白名单");
            Rect dropdownRect = listing.GetRect(28f);
            if (Widgets.ButtonText(dropdownRect, FormatAnimalOption(selectedWhitelistAnimalDefName)))
            {
                List<FloatMenuOption> options = candidateMounts
                    .Select(defName => new FloatMenuOption(
                        FormatAnimalOption(defName),
                        delegate { selectedWhitelistAnimalDefName = defName; }))
                    .ToList();
                Find.WindowStack.Add(new FloatMenu(options));
            }

            Rect actionRect = listing.GetRect(30f);
            // Splits the row into two halves with an 8 px gap: add on the left, remove on the
            // right.
            Rect addRect = new Rect(actionRect.x, actionRect.y, actionRect.width / 2f - 4f, actionRect.height);
            Rect removeRect = new Rect(actionRect.center.x + 4f, actionRect.y, actionRect.width / 2f - 4f, actionRect.height);
            if (Widgets.ButtonText(addRect, "加入白名单"))
            {
                current.RideableWhitelistDefNames.Add(selectedWhitelistAnimalDefName);
            }

            if (Widgets.ButtonText(removeRect, "移出白名单"))
            {
                current.RideableWhitelistDefNames.Remove(selectedWhitelistAnimalDefName);
            }

            listing.Gap();
            listing.Label("当前白名单");
            if (current.RideableWhitelistDefNames.Count == 0)
            {
                listing.Label("无");
            }
            else
            {
                // Entries are listed in defName order. Clicking one makes it the picker selection,
                // so it can then be removed with the button above.
                foreach (string defName in current.RideableWhitelistDefNames.OrderBy(name => name))
                {
                    if (!WhitelistSettingsService.ShouldShowInWhitelistList(current.RideableWhitelistDefNames.Contains(defName)))
                    {
                        continue;
                    }

                    if (Widgets.ButtonText(listing.GetRect(28f), FormatAnimalOption(defName)))
                    {
                        selectedWhitelistAnimalDefName = defName;
                    }
                }
            }
        }

        private static void DrawDebugSettings(Listing_Standard listing, RidingSettingsData current)
        {
            listing.Label("调试");
            // Properties can't be passed by ref, so each flag is copied to a local for
            // CheckboxLabeled and then copied back.
            bool enable = current.EnableDebugLogging;
            listing.CheckboxLabeled("启用调试日志", ref enable);
            current.EnableDebugLogging = enable;

            bool movementDebug = current.EnableMovementDebugLogging;
            listing.CheckboxLabeled("启用骑乘移动调试日志", ref movementDebug);
            current.EnableMovementDebugLogging = movementDebug;
        }

        private static void DrawChargeSettings(Listing_Standard listing, RidingSettingsData current)
        {
            listing.GapLine();
            listing.Label("冲锋设置");
            // Both factors are set through sliders spanning 0.1 to 2.0; R restores 0.5 for the
            // player and 0.25 for enemies.
            current.PlayerChargeDamageMassFactor = DrawSliderWithReset(listing, "玩家冲锋伤害系数", current.PlayerChargeDamageMassFactor, 0.1f, 2.0f, 0.5f);
            current.EnemyChargeDamageMassFactor = DrawSliderWithReset(listing, "敌方冲锋伤害系数", current.EnemyChargeDamageMassFactor, 0.1f, 2.0f, 0.25f);
        }

        /// <summary>
        /// Draws one facing's enable checkbox and, when it is enabled, four sliders. The values go
        /// through getter and setter delegates so one method can serve the separate fields of all
        /// four facings.
        /// </summary>
        private static void DrawDirectionalSection(
            Listing_Standard listing,
            string title,
            ref bool enabled,
            Func<float> getHorizontal,
            Action<float> setHorizontal,
            float defaultHorizontal,
            Func<float> getForward,
            Action<float> setForward,
            float defaultForward,
            Func<float> getHeight,
            Action<float> setHeight,
            float defaultHeight,
            Func<float> getLayer,
            Action<float> setLayer,
            float defaultLayer)
        {
            listing.GapLine();
            listing.CheckboxLabeled(title + "方向启用", ref enabled);

            // When the facing is disabled, the sliders are hidden and the stored offsets are left
            // untouched, so re-enabling shows them as they were.
            if (!enabled)
            {
                listing.Label(title + "方向已关闭，将回退到默认贴图位置。");
                return;
            }

            // Offsets span -3 to 3 and layer spans -1 to 1; each slider's result is written back
            // straight away through its setter.
            setHorizontal(DrawSliderWithReset(listing, title + "横向", getHorizontal(), -3f, 3f, defaultHorizontal));
            setForward(DrawSliderWithReset(listing, title + "纵向", getForward(), -3f, 3f, defaultForward));
            setHeight(DrawSliderWithReset(listing, title + "高度", getHeight(), -3f, 3f, defaultHeight));
            setLayer(DrawSliderWithReset(listing, title + "层级", getLayer(), -1f, 1f, defaultLayer));
        }

        /// <summary>
        /// Draws a label row showing the value to two decimals, with a 36 px R button at the right,
        /// then a slider row below it. For example, 1.234 shows as 1.23. Pressing R swaps in
        /// resetValue before the slider is drawn, so the reset value is returned, although this
        /// frame's label still shows the old value.
        /// </summary>
        private static float DrawSliderWithReset(Listing_Standard listing, string label, float value, float min, float max, float resetValue)
        {
            Rect row = listing.GetRect(Text.LineHeight);
            Rect labelRect = new Rect(row.x, row.y, row.width - 42f, row.height);
            Rect buttonRect = new Rect(row.xMax - 36f, row.y, 36f, row.height);
            Widgets.Label(labelRect, $"{label}: {value:F2}");
            if (Widgets.ButtonText(buttonRect, "R"))
            {
                value = resetValue;
            }

            return Widgets.HorizontalSlider(listing.GetRect(24f), value, min, max);
        }

        /// <summary>
        /// Offers every def with a race and lets WhitelistSettingsService decide from two flags:
        /// whether it is an animal that is also caravan-rideable, and whether it is whitelisted.
        /// The result is sorted by defName.
        /// </summary>
        private static List<string> ResolveRideableAnimalOptions(RidingSettingsData current)
        {
            return DefDatabase<ThingDef>.AllDefsListForReading
                .Where(def => def?.race != null
                              && WhitelistSettingsService.ShouldIncludeInTuningOptions(
                                  def.race.Animal && CaravanRideableUtility.IsCaravanRideable(def),
                                  current.IsWhitelistedRideable(def.defName)))
                .Select(def => def.defName)
                .OrderBy(name => name)
                .ToList();
        }

        private static string FormatAnimalOption(string defName)
        {
            // A defName with no loaded def, such as a whitelist entry for a def that isn't
            // present, is shown as the raw name.
            ThingDef animal = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (animal == null)
            {
                return defName;
            }

            // Example: a def labeled Horse with defName Horse gives "Horse [动物] (Horse)".
            return WhitelistCandidateLabelService.BuildLabel(
                animal.LabelCap.RawText,
                defName,
                animal.race?.Animal == true,
                animal.race?.IsMechanoid == true);
        }
    }

    /// <summary>
    /// Persisted mod settings that hold only the global defaults; per-game data is reached through
    /// Data while a game is running.
    /// </summary>
    public sealed class RidingSettings : ModSettings
    {
        private RidingSettingsData globalDefaults = new RidingSettingsData();

        public RidingSettingsData GlobalDefaults => globalDefaults;

        public RidingSettingsData Data
        {
            get
            {
                if (Verse.Current.Game == null)
                {
                    return globalDefaults;
                }

                return RidingGameComponent.Instance.SettingsData;
            }
        }

        public override void ExposeData()
        {
            // Scribe_Deep saves and loads the whole RidingSettingsData object. If loading leaves
            // it null, for example because the node is missing, a fresh instance replaces it so
            // GlobalDefaults does not return null.
            Scribe_Deep.Look(ref globalDefaults, "globalDefaults");
            if (globalDefaults == null)
            {
                globalDefaults = new RidingSettingsData();
            }
        }
    }
}
