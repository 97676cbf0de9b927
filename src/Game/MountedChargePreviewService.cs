/*
 * Draws the charge preview on the map for a chosen target cell. It asks the command service for
 * the permission colour and the lane width, and builds one shifted lane per rider. For each lane
 * cell it paints a three-cell band across the direction of travel and a line from the previous
 * cell.
 */
using System.Collections.Generic;
using RimWorld;
using Riding.Rules;
using Verse;
using UnityEngine;

namespace Riding.Game
{
    [StaticConstructorOnStartup]
    public static class MountedChargePreviewService
    {
        private static readonly Material PreviewMat = SolidColorMaterials.NewSolidColorMaterial(
            new Color(0.95f, 0.85f, 0.25f, 0.35f),
            ShaderDatabase.MetaOverlay);

        // One material per preview colour, built once and reused on every frame.
        private static readonly Dictionary<Color, Material> PreviewMatsByColor = new Dictionary<Color, Material>();

        /// <summary>
        /// Nothing is drawn for a null or empty selection or an invalid cell. The material is taken
        /// from the state's colour, so the lanes turn red when the charge cannot launch.
        /// </summary>
        public static void DrawPreview(IReadOnlyList<Pawn> riders, IntVec3 targetCell)
        {
            if (riders == null || riders.Count == 0 || !targetCell.IsValid)
            {
                return;
            }

            MountedChargeCommandService.ChargePreviewState previewState =
                MountedChargeCommandService.ResolvePreviewState(riders, targetCell);
            float width = previewState.Width;
            if (!PreviewMatsByColor.TryGetValue(previewState.Color, out Material previewMat))
            {
                previewMat = SolidColorMaterials.NewSolidColorMaterial(previewState.Color, ShaderDatabase.MetaOverlay);
                PreviewMatsByColor[previewState.Color] = previewMat;
            }

            // Lanes use the positions of every rider passed in, while the colour and permission
            // consider only the melee-capable ones.
            IntVec3[] riderPositions = new IntVec3[riders.Count];
            for (int i = 0; i < riders.Count; i++)
            {
                riderPositions[i] = riders[i].Position;
            }

            List<List<IntVec3>> formationPaths = MountedChargeCommandService.ResolveProjectedFormationPaths(riderPositions, targetCell);
            if (formationPaths.Count == 0)
            {
                return;
            }

            for (int pathIndex = 0; pathIndex < formationPaths.Count; pathIndex++)
            {
                List<IntVec3> path = formationPaths[pathIndex];
                if (path.Count == 0)
                {
                    continue;
                }

                // Cell 0 has no previous cell, so it gets only its band. Each later cell also gets
                // a line from the previous cell's centre, drawn at the meta-overlay altitude with
                // the preview width.
                for (int cellIndex = 0; cellIndex < path.Count; cellIndex++)
                {
                    RenderChargeBandCell(path, cellIndex, previewMat);
                    if (cellIndex == 0)
                    {
                        continue;
                    }
                    GenDraw.DrawLineBetween(
                        path[cellIndex - 1].ToVector3ShiftedWithAltitude(Altitudes.AltitudeFor(AltitudeLayer.MetaOverlays)),
                        path[cellIndex].ToVector3ShiftedWithAltitude(Altitudes.AltitudeFor(AltitudeLayer.MetaOverlays)),
                        Altitudes.AltitudeFor(AltitudeLayer.MetaOverlays),
                        previewMat,
                        width);
                }
            }
        }

        /// <summary>
        /// Paints the cell and the two cells beside it. The direction of travel comes from the
        /// neighbouring cells, and at either end of the path the cell itself stands in for the
        /// missing neighbour.
        /// </summary>
        private static void RenderChargeBandCell(IReadOnlyList<IntVec3> path, int index, Material material)
        {
            IntVec3 current = path[index];
            CellRenderer.RenderCell(current, material);

            IntVec3 previous = index > 0 ? path[index - 1] : current;
            IntVec3 next = index < path.Count - 1 ? path[index + 1] : current;
            Rot4 rotation = MountedChargeService.ResolveChargeRotation(previous, next);
            // Horizontal travel widens the band to the south and any other direction to the east,
            // so the band lies on one side of the lane. For example, a cell at (10,0,10) on an
            // east-west lane also paints (10,0,9) and (10,0,8).
            IntVec3 lateralStep = rotation.IsHorizontal ? IntVec3.South : IntVec3.East;

            CellRenderer.RenderCell(current + lateralStep, material);
            CellRenderer.RenderCell(current + lateralStep + lateralStep, material);
        }
    }
}
