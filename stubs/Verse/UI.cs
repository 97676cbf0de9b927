// Stand-in for the game (RimWorld's Verse UI): windows, float menus, gizmos and commands,
// selection, targeting and the immediate-mode widgets. It is not the game and draws nothing: the
// widgets record what they were asked to draw and return the click or value a caller set, so the
// mod's windows and commands can be driven outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Window { }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public Thing iconThing;
        public FloatMenuOption(string label, Action action, Thing iconThing = null, Color iconColor = default)
        {
            Label = label;
            this.action = action;
            this.iconThing = iconThing;
        }
        public bool Disabled => action == null;
        public void Chosen() => action?.Invoke();
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
    }

    public class Selector
    {
        public readonly List<Pawn> SelectedPawns = new List<Pawn>();
    }

    /// <summary>The command whose target the player is choosing; a caller completes it.</summary>
    public class Targeter
    {
        public Command_Target Targeting;
        public void BeginTargeting(Command_Target command) => Targeting = command;
        public void TargeterUpdate(LocalTargetInfo mouseTarget) => Targeting?.onUpdate?.Invoke(mouseTarget);

        public void Complete(LocalTargetInfo target)
        {
            var command = Targeting;
            Targeting = null;
            command?.action?.Invoke(target);
        }
    }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;
        public void Disable(string reason = null)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public abstract void ProcessInput(Event ev);
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput(Event ev) => action?.Invoke();
    }

    public class Command_Target : Command
    {
        public TargetingParameters targetingParams;
        public Action<LocalTargetInfo> action;
        public Action<LocalTargetInfo> onUpdate;
        public override void ProcessInput(Event ev) => Find.Targeter.BeginTargeting(this);
    }

    public static class Text
    {
        public static float LineHeight = 22f;
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    /// <summary>Records each label, button and box drawn. A button whose label equals ClickLabel
    /// reports one click; the slider drawn after a label starting with SlideLabel returns SlideTo.</summary>
    public static class Widgets
    {
        public static readonly List<string> Drawn = new List<string>();
        public static readonly List<Rect> Boxes = new List<Rect>();
        public static string ClickLabel;
        public static string SlideLabel;
        public static float SlideTo;
        private static string lastLabel;

        public static void Label(Rect rect, string label)
        {
            Drawn.Add(label);
            lastLabel = label;
        }

        public static bool ButtonText(Rect rect, string label)
        {
            Drawn.Add(label);
            if (label != ClickLabel) return false;
            ClickLabel = null;
            return true;
        }

        public static float HorizontalSlider(Rect rect, float value, float min, float max)
        {
            var slide = SlideLabel != null && lastLabel != null && lastLabel.StartsWith(SlideLabel);
            return Mathf.Clamp(slide ? SlideTo : value, min, max);
        }

        public static void DrawBoxSolid(Rect rect, Color color) => Boxes.Add(rect);
        public static void DrawMenuSection(Rect rect) { }
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) { }
        public static void EndScrollView() { }
    }

    /// <summary>Lays rects out top to bottom; checkboxes toggle when their label is clicked.</summary>
    public class Listing_Standard
    {
        private Rect rect;
        private float curY;
        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = rect.y;
        }
        public void End() { }

        public Rect GetRect(float height)
        {
            var result = new Rect(rect.x, curY, rect.width, height);
            curY += height;
            return result;
        }

        public void Label(string label) => Widgets.Label(GetRect(Text.LineHeight), label);
        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            if (Widgets.ButtonText(GetRect(Text.LineHeight), label)) checkOn = !checkOn;
        }
    }
}
