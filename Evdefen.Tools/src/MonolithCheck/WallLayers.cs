using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Сверка АР–КЖ: фигуры железобетонных слоёв стен.
    /// </summary>
    internal static class WallLayers
    {
        private const double AngleTolerance = 1e-6;

        /// <summary>
        /// Сверка АР–КЖ: только монолитные слои составной стены.
        /// </summary>
        /// <param name="wall">Стена.</param>
        /// <param name="solids">Объёмы слоёв.</param>
        /// <param name="materialParts">Наименования материалов бетона по конфигурации.</param>
        /// <returns>Монолитные слои; если разделить объём нельзя – все слои, чтобы элемент не исчез из сверки.</returns>
        public static List<Solid> KeepMonolith(
            Wall wall,
            List<Solid> solids,
            IList<string> materialParts)
        {
            if (!(wall.Location is LocationCurve location) || !(location.Curve is Line))
            {
                return solids;
            }

            var structure = wall.WallType?.GetCompoundStructure();
            if (structure == null)
            {
                return solids;
            }

            // Zero-width layers are dropped so they neither form bands nor shift the offsets of
            // the layers after them.
            var layers = structure.GetLayers().Where(l => l.Width > 1e-9).ToList();
            List<bool> monolith = layers
                .Select(l => IsMonolith(wall.Document, l.MaterialId, materialParts))
                .ToList();
            // A wall with fewer than two real layers, or with all layers the same kind, gives
            // nothing to separate, so its solids come back whole.
            if (layers.Count < 2 || monolith.All(k => k) || !monolith.Any(k => k))
            {
                // Слой ровно один или весь одинаковый – резать нечего.
                return solids;
            }

            XYZ normal = wall.Orientation.Normalize();
            double? exterior = ExteriorOffset(solids, normal);
            // Without an outer face there is no reference for layer offsets, so the wall stays in
            // the comparison uncut.
            if (exterior == null)
            {
                return solids;
            }

            // Диапазоны монолитных слоёв по удалению от наружной грани (попутный
            // сосед с той же отметкой учитывается как часть такого же бетона).
            var bands = new List<(double Low, double High, bool AtExteriorFace, bool AtInteriorFace)>();
            // Offsets run inward from the exterior face, decreasing by each layer width: with the
            // face at 10 and layers 0.2 and 0.5, the first spans 10 to 9.8 and the second 9.8 to
            // 9.3.
            double low = exterior.Value;
            for (int i = 0; i < layers.Count; i++)
            {
                double high = low;
                low -= layers[i].Width;
                if (!monolith[i])
                {
                    continue;
                }

                // A monolith layer that starts where the previous band ends extends that band, so
                // adjacent concrete layers are cut as one piece rather than split at their shared
                // face.
                if (bands.Count > 0 && Math.Abs(bands[bands.Count - 1].Low - high) < 1e-9)
                {
                    bands[bands.Count - 1] = (low, bands[bands.Count - 1].High,
                        bands[bands.Count - 1].AtExteriorFace, i == layers.Count - 1);
                }
                else
                {
                    // A band touching the first or last layer is flagged so that side is left
                    // uncut; the wall's own face already bounds it there.
                    bands.Add((low, high, i == 0, i == layers.Count - 1));
                }
            }

            try
            {
                var result = new List<Solid>();
                foreach (Solid whole in solids)
                {
                    foreach ((double bandLow, double bandHigh, bool atExteriorFace, bool atInteriorFace) in bands)
                    {
                        Solid solid = whole;
                        if (!atInteriorFace)
                        {
                            // Keeps the part lying beyond the band's inner offset, measured along
                            // the outward normal.
                            solid = Cut(solid, normal, bandLow);
                        }

                        // A band may miss a given solid entirely, for example in a wall split into
                        // several pieces; such empty remainders are skipped.
                        if (solid == null || solid.Volume <= 1e-9)
                        {
                            continue;
                        }

                        if (!atExteriorFace)
                        {
                            // Cutting with the reversed normal at the negated offset keeps the
                            // part on the inner side of the band's outer boundary.
                            solid = Cut(solid, normal.Negate(), -bandHigh);
                        }

                        if (solid != null && solid.Volume > 1e-9)
                        {
                            result.Add(solid);
                        }
                    }
                }

                // If every cut comes out empty, the result list is empty, not the original solids.
                return result;
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error(
                    "Сверка АР–КЖ: не удалось отделить слои стены " + wall.Id.IntegerValue,
                    ex);
                // Failed geometry cutting falls back to the whole solids so the element still
                // takes part in the comparison.
                return solids;
            }
        }

        /// <summary>
        /// Сверка АР–КЖ: наружная грань стены по внешней нормали (наибольшая плоская грань).
        /// </summary>
        /// <param name="solids">Объёмы стены.</param>
        /// <param name="normal">Внешняя нормаль.</param>
        /// <returns>Удаление грани вдоль нормали; <c>null</c> – грани не нашлось.</returns>
        private static double? ExteriorOffset(List<Solid> solids, XYZ normal)
        {
            PlanarFace best = null;
            foreach (Solid solid in solids)
            {
                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace planar))
                    {
                        continue;
                    }

                    // Only faces facing the same way as the wall orientation count, within a tight
                    // angular tolerance.
                    if (!planar.FaceNormal.IsAlmostEqualTo(normal, AngleTolerance))
                    {
                        continue;
                    }

                    // The largest such face is taken, so small returns or openings facing outward
                    // do not set the reference.
                    if (best == null || planar.Area > best.Area)
                    {
                        best = planar;
                    }
                }
            }

            // Origin projected on the normal gives the plane's signed distance, matching the
            // offsets used by Cut.
            return best == null ? (double?)null : best.Origin.DotProduct(normal);
        }

        /// <summary>
        /// Обрезка объёма полупространством.
        /// </summary>
        /// <param name="solid">Объём.</param>
        /// <param name="direction">Нормаль режущей плоскости; остаётся сторона, куда она смотрит.</param>
        /// <param name="offset">Координата плоскости вдоль нормали.</param>
        /// <returns>Остаток.</returns>
        private static Solid Cut(Solid solid, XYZ direction, double offset)
        {
            // The plane passes through direction × offset, so offset is its coordinate along that
            // direction.
            return BooleanOperationsUtils.CutWithHalfSpace(
                solid, Plane.CreateByNormalAndOrigin(direction, direction * offset));
        }

        /// <summary>
        /// Параметра «Монолитность» Revit не знает, поэтому монолитом считается
        /// слой, чей материал по названию либо по классу – конструктивный, бетон.
        /// </summary>
        /// <param name="document">Документ.</param>
        /// <param name="materialId">Материал слоя.</param>
        /// <param name="parts">Части наименования материала бетона по конфигурации.</param>
        /// <returns>Признак монолита.</returns>
        private static bool IsMonolith(
            Document document, ElementId materialId, IList<string> parts)
        {
            if (!(document.GetElement(materialId) is Material material))
            {
                return false;
            }

            // Name and class are searched together, so a configured fragment matching either marks
            // the material as concrete.
            string text = material.Name + " " + material.MaterialClass;
            if (parts.Any(p =>
                    text.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            // Without a name match, only a concrete structural asset class can still make the
            // layer monolith.
            if (material.StructuralAssetId == ElementId.InvalidElementId)
            {
                return false;
            }

            PropertySetElement asset =
                document.GetElement(material.StructuralAssetId) as PropertySetElement;
            StructuralAsset structural = asset?.GetStructuralAsset();
            return structural != null &&
                   structural.StructuralAssetClass == StructuralAssetClass.Concrete;
        }
    }
}
