/*
 * Draws a schematic preview of the rider's position: a brown box stands for the mount and a white
 * square for the rider. The rider is placed by running the tuning through AttachmentCalculator
 * against a fixed baseline, and only the horizontal and height results move it.
 */
using UnityEngine;
using Verse;
using Riding.Rendering;
using Riding.Settings;

namespace Riding.UI
{
    public static class RidingPreviewDrawer
    {
        public static void DrawPreview(Rect rect, AttachmentTuning tuning)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);
            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 20f), "形象预览");

            Rect mountRect = new Rect(inner.center.x - 60f, inner.y + 70f, 120f, 34f);
            Widgets.DrawBoxSolid(mountRect, new Color(0.34f, 0.22f, 0.12f));
            Widgets.Label(new Rect(mountRect.x + 10f, mountRect.y + 8f, 80f, 20f), "坐骑");

            AttachmentBaseline baseline = new AttachmentBaseline("Horse", 1.6f, 2.4f, 1.8f, 1);
            AttachmentResult result = AttachmentCalculator.Calculate(baseline, tuning, new AttachmentTuning(), false);
            // Each result unit is 18 px. For example, Horizontal 1 puts the square's center 18 px
            // right of the panel center, and the -12 centers the 24 px square.
            float riderX = inner.center.x + result.Horizontal * 18f - 12f;
            float riderY = mountRect.y - result.Height * 18f - 28f;
            Rect riderRect = new Rect(riderX, riderY, 24f, 24f);
            Widgets.DrawBoxSolid(riderRect, Color.white);
            Widgets.Label(new Rect(riderRect.x - 12f, riderRect.y - 18f, 60f, 16f), "骑手");
        }
    }
}
