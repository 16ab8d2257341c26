/*
 * Builds a per-track Markdown report as one string by appending fixed sections to a single
 * StringBuilder: header, provenance, calibration, extent, surfaces, layouts and validation, in
 * that order. Write fills the header and provenance itself, then hands the same builder to each
 * section writer, and each one opens with a blank line and its own heading. The baked map is
 * optional; without it the bake hash, map size and baked areas are left out or shown as zero. A
 * null or empty issue list prints a single "nothing found" line.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// The per-track report: what is in the geometry, how well it was calibrated, and what the
    /// validator found.
    ///
    /// Markdown, so it reads well for a person reviewing a diff. Among other things it states
    /// the geometry's *provenance*: whether a circuit comes from an official survey or was
    /// reconstructed from public references.
    /// </summary>
    public static class TrackReport
    {
        /// <summary>
        /// The geometry is dereferenced straight away, so it must not be null; the baked map and
        /// the issue list may be.
        /// </summary>
        public static string Write(TrackGeometry geometry, TrackSurfaceMap baked, List<TrackIssue> issues)
        {
            var report = new StringBuilder(2048);

            report.AppendLine($"# {geometry.DisplayName} ({geometry.TrackId})");
            report.AppendLine();
            report.AppendLine($"- revisão da geometria: {geometry.Revision}");
            report.AppendLine($"- esquema do arquivo: {geometry.SchemaVersion}");
            // The bake hash and baker version lines appear only when a baked map is passed in.
            if (baked != null)
            {
                report.AppendLine($"- hash do bake: `{baked.ContentHash:X16}`");
                report.AppendLine("- versão do baker: 1");
            }

            report.AppendLine();
            report.AppendLine("## Procedência");
            report.AppendLine();
            // The provenance line is always written; description, attribution and retrieval lines
            // are added only when their text is non-empty.
            report.AppendLine("- " + (geometry.Source.IsOfficialSurvey
                ? "**levantamento oficial**"
                : "reconstrução a partir de referências públicas"));
            if (!string.IsNullOrEmpty(geometry.Source.Description))
            {
                report.AppendLine("- " + geometry.Source.Description);
            }
            if (!string.IsNullOrEmpty(geometry.Source.Attribution))
            {
                report.AppendLine($"- atribuição: {geometry.Source.Attribution}");
            }
            if (!string.IsNullOrEmpty(geometry.Source.RetrievedOn))
            {
                report.AppendLine($"- referência obtida em: {geometry.Source.RetrievedOn}");
            }

            // The order of these calls is the order of sections in the output.
            WriteCalibration(geometry.Calibration, report);
            WriteExtent(geometry, baked, report);
            WriteSurfaces(geometry, baked, report);
            WriteLayouts(geometry, report);
            WriteIssues(issues, report);

            return report.ToString();
        }

        private static void WriteCalibration(TrackCalibration calibration, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("## Calibração");
            report.AppendLine();

            // With no control points there are two outcomes: no reference image means the geometry
            // was authored in metres, while an image gets its details plus a note that no residual
            // can be computed. Both return before Transform and Residual are ever called.
            if (calibration.ControlPoints.Count == 0)
            {
                if (string.IsNullOrEmpty(calibration.ReferenceImage))
                {
                    report.AppendLine("Sem referência: a geometria foi autorada diretamente em metros.");
                    return;
                }

                report.AppendLine($"- referência: `{calibration.ReferenceImage}`");
                if (!string.IsNullOrEmpty(calibration.SourceUrl))
                {
                    report.AppendLine($"- origem: {calibration.SourceUrl}");
                }
                report.AppendLine($"- imagem: {calibration.ImageWidthPixels} × {calibration.ImageHeightPixels} px");
                report.AppendLine();
                report.AppendLine("> **Sem pontos de controle independentes.** A forma vem da referência; a "
                                  + "escala vem de uma medida publicada. Não há par de pontos com distância "
                                  + "conhecida por outro caminho, então o resíduo de calibração não pode ser "
                                  + "calculado e o comprimento da volta **não é uma validação independente** "
                                  + "— ele é a entrada que fixou a escala.");
                return;
            }

            // Reached only with at least one control point, so the fit and residual always have
            // data to work from.
            SimilarityTransform fit = calibration.Transform();
            CalibrationResidual residual = calibration.Residual();

            report.AppendLine($"- referência: `{calibration.ReferenceImage}`");
            if (!string.IsNullOrEmpty(calibration.SourceUrl))
            {
                report.AppendLine($"- origem: {calibration.SourceUrl}");
            }
            report.AppendLine($"- imagem: {calibration.ImageWidthPixels} × {calibration.ImageHeightPixels} px");
            report.AppendLine($"- escala: {fit.MetresPerPixel:F4} m/px");
            report.AppendLine($"- rotação: {fit.RotationDegrees:F2}°");
            report.AppendLine();
            report.AppendLine($"- pontos de controle: {residual.PointCount}");
            report.AppendLine($"- resíduo médio: {residual.MeanMetres:F3} m");
            report.AppendLine($"- resíduo RMS: {residual.RootMeanSquareMetres:F3} m");
            report.AppendLine($"- resíduo máximo: {residual.MaximumMetres:F3} m");

            // When the residual reports it cannot be falsified, a note warns that the zero
            // residual printed above proves nothing.
            if (!residual.IsFalsifiable)
            {
                report.AppendLine();
                report.AppendLine("> Com menos de três pontos o ajuste é exato por construção. O resíduo zero "
                                  + "acima não é evidência de calibração boa — é ausência de evidência.");
            }
        }

        private static void WriteExtent(TrackGeometry geometry, TrackSurfaceMap baked, StringBuilder report)
        {
            TrackBounds bounds = geometry.Bounds();
            report.AppendLine();
            report.AppendLine("## Extensão");
            report.AppendLine();
            report.AppendLine($"- geometria: {bounds.WidthMetres:F1} × {bounds.DepthMetres:F1} m");
            report.AppendLine($"- centro: ({bounds.Centre.x:F1}, {bounds.Centre.y:F1}) m");
            // Without a bake only the vector extent is printed.
            if (baked == null)
            {
                return;
            }
            report.AppendLine($"- mapa assado: {baked.CellsPerSide} × {baked.CellsPerSide} células");
            report.AppendLine($"- resolução: {baked.CellSizeMeters:F3} m/texel");
        }

        private static void WriteSurfaces(TrackGeometry geometry, TrackSurfaceMap baked, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("## Superfícies");
            report.AppendLine();
            report.AppendLine("| superfície | polígonos | área vetorial | área assada |");
            report.AppendLine("|---|---|---|---|");

            // Counts are indexed by the enum's integer value, so every SurfaceKind value must lie
            // between zero and the number of values minus one.
            var kinds = System.Enum.GetValues(typeof(SurfaceKind));
            int[] counts = new int[kinds.Length];
            if (baked != null)
            {
                // Counted from the *same* query the game uses, so the report and the runtime agree.
                for (int row = 0; row < baked.CellsPerSide; row++)
                {
                    for (int col = 0; col < baked.CellsPerSide; col++)
                    {
                        // Each cell is counted exactly once, under whatever surface the map
                        // reports for it.
                        counts[(int)baked.SurfaceOfCell(col, row)]++;
                    }
                }
            }
            // For example, 0.5 m cells give 0.25 m² per cell. With no bake the cell area is zero,
            // so every baked-area column reads 0.
            float cellArea = baked != null ? baked.CellSizeMeters * baked.CellSizeMeters : 0f;

            // Once per *enum value*, not once per surface present.
            foreach (SurfaceKind kind in System.Enum.GetValues(typeof(SurfaceKind)))
            {
                int polygons = 0;
                float area = 0f;
                foreach (TrackSurface surface in geometry.Surfaces)
                {
                    if (surface.Kind != kind)
                    {
                        continue;
                    }
                    polygons++;
                    // Area already subtracts holes and clamps at zero; polygons of the same kind
                    // are simply summed, so any overlap between them is counted twice.
                    area += TrackPolygon.Area(surface);
                }

                float bakedArea = counts[(int)kind] * cellArea;
                // A row is skipped only when the kind has neither polygons nor baked cells, so a
                // kind that appears only in the bake still gets a row with zero polygons.
                if (polygons == 0 && bakedArea <= 0f)
                {
                    continue;
                }

                report.AppendLine($"| {kind} | {polygons} | {area:F0} m² | {bakedArea:F0} m² |");
            }

            if (geometry.Kerbs.Count > 0)
            {
                float kerbMetres = 0f;
                foreach (TrackKerb kerb in geometry.Kerbs)
                {
                    // The kerb total is the sum of each kerb's own length, reported beside the
                    // kerb count.
                    kerbMetres += kerb.LengthMetres();
                }
                report.AppendLine();
                report.AppendLine($"Zebras: {geometry.Kerbs.Count}, somando {kerbMetres:F0} m de fita.");
            }
        }

        private static void WriteLayouts(TrackGeometry geometry, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("## Traçados");
            report.AppendLine();

            if (geometry.Layouts.Count == 0)
            {
                report.AppendLine("Nenhum traçado cadastrado.");
                return;
            }

            report.AppendLine("| traçado | medido | publicado | erro | erro relativo |");
            report.AppendLine("|---|---|---|---|---|");
            foreach (TrackLayout layout in geometry.Layouts)
            {
                float length = layout.LengthMetres();
                // A non-positive published length means there is nothing to compare against;
                // dashes are printed, and this also avoids dividing by zero below.
                if (layout.KnownLengthMetres <= 0f)
                {
                    report.AppendLine($"| {layout.Id} | {length:F1} m | — | — | — |");
                    continue;
                }

                float error = layout.LengthErrorMetres();
                // For example, an error of 12.5 m on a 5000 m layout gives 0.25, shown as "+0.25
                // %". The three-section format puts an explicit sign on positive and negative
                // values and none on zero.
                float relative = error / layout.KnownLengthMetres * 100f;
                report.AppendLine($"| {layout.Id} | {length:F1} m "
                                  + $"| {layout.KnownLengthMetres:F1} m "
                                  + $"| {error:+0.0;-0.0;0.0} m | {relative:+0.00;-0.00;0.00} % |");
            }
        }

        private static void WriteIssues(List<TrackIssue> issues, StringBuilder report)
        {
            report.AppendLine();
            report.AppendLine("## Validação");
            report.AppendLine();

            // A null list and an empty list give the same output.
            if (issues == null || issues.Count == 0)
            {
                report.AppendLine("Nada encontrado.");
                return;
            }

            foreach (TrackIssue issue in issues)
            {
                // A position of exactly zero is treated as "no location", so an issue placed at
                // the origin prints without coordinates.
                string where = issue.WhereMetres == Vector2.zero
                    ? ""
                    : $" — em ({issue.WhereMetres.x:F1}, {issue.WhereMetres.y:F1}) m";
                // The issue text itself comes from the issue's own string conversion.
                report.AppendLine($"- {issue}{where}");
            }
        }
    }
}
