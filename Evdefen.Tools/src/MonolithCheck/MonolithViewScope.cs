using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Сверка АР–КЖ: область видимости плоского вида.
    /// </summary>
    internal static class MonolithViewScope
    {
        /// <summary>
        /// Проверка: поддерживает ли сверка вид такого типа.
        /// </summary>
        /// <param name="view">Вид.</param>
        /// <returns>Признак: план или разрез, не шаблон.</returns>
        public static bool IsFlatView(View view)
        {
            return (view is ViewPlan || view is ViewSection) && !view.IsTemplate;
        }

        /// <summary>
        /// Сверка АР–КЖ: объёмы, видимые в виде, по глубине, высоте среза и обрезке
        /// плана – так этаж считается по своему плану, а не весь дом.
        /// </summary>
        /// <param name="view">План или разрез.</param>
        /// <returns>Фильтр объёмов; <c>null</c> – без ограничения.</returns>
        public static Func<XYZ, XYZ, bool> VisibleFilter(View view)
        {
            if (view is ViewPlan plan)
            {
                // With the crop box off, only height limits apply to a plan.
                Func<XYZ, XYZ, bool> crop = plan.CropBoxActive
                    ? BoxFilter(plan.CropBox, false)
                    : (Func<XYZ, XYZ, bool>)null;
                // If the view range cannot be resolved, only the crop limits the plan, and with no
                // crop this is null, meaning unlimited.
                if (!TryPlanRange(plan, out double low, out double high))
                {
                    return crop;
                }

                // Overlap, not containment: a solid counts if any part of its box falls within the
                // height band, with a small tolerance.
                return (min, max) => max.Z >= low - 1e-6 && min.Z <= high + 1e-6 &&
                                     (crop == null || crop(min, max));
            }

            if (view is ViewSection section)
            {
                return SectionFilter(section);
            }

            return null;
        }

        /// <summary>
        /// Сверка АР–КЖ: полоса объёмов, входящих в запуск вида.
        /// </summary>
        /// <param name="view">Вид.</param>
        /// <returns>Фильтр объёмов; <c>null</c> – весь документ.</returns>
        public static Func<XYZ, XYZ, bool> ScopeFilter(View view)
        {
            // Трёхмерный вид ограничивает только активная коробка сечения.
            if (view is View3D view3d)
            {
                // Height also counts here, because the section box bounds the 3D view in all
                // directions.
                return view3d.IsSectionBoxActive ? BoxFilter(view3d.GetSectionBox(), true) : null;
            }
            return VisibleFilter(view);
        }

        /// <summary>
        /// Сверка АР–КЖ: попадание объёма в прямоугольную область видимости, у которой свой
        /// поворот – её углы переводятся в её собственную систему координат.
        /// </summary>
        /// <param name="box">Область видимости.</param>
        /// <param name="checkZ">Учитывать ли высоту: для 3D вида высоту задаёт сама коробка.</param>
        /// <returns>Признак вхождения.</returns>
        private static Func<XYZ, XYZ, bool> BoxFilter(BoundingBoxXYZ box, bool checkZ)
        {
            if (box == null)
            {
                return null;
            }

            // The view box may be rotated, so all eight corners of the model-space box are moved
            // into the view box's frame before comparing.
            Transform inverse = box.Transform.Inverse;
            return (min, max) =>
            {
                var points = new List<XYZ>();
                foreach (double x in new[] { min.X, max.X })
                foreach (double y in new[] { min.Y, max.Y })
                foreach (double z in new[] { min.Z, max.Z })
                {
                    points.Add(inverse.OfPoint(new XYZ(x, y, z)));
                }

                // The corner extremes give the box's extent in that frame, which is tested for
                // overlap with the view box on each axis.
                return points.Max(p => p.X) >= box.Min.X - 1e-6 &&
                       points.Min(p => p.X) <= box.Max.X + 1e-6 &&
                       points.Max(p => p.Y) >= box.Min.Y - 1e-6 &&
                       points.Min(p => p.Y) <= box.Max.Y + 1e-6 &&
                       (!checkZ || (points.Max(p => p.Z) >= box.Min.Z - 1e-6 &&
                                    points.Min(p => p.Z) <= box.Max.Z + 1e-6));
            };
        }

        /// <summary>
        /// Сверка АР–КЖ: попадание объёма в глубину разреза и в обрезку – всё
        /// считается от положения прямоугольника разреза, который бывает повёрнут.
        /// </summary>
        /// <param name="section">Разрез.</param>
        /// <returns>Полоса объёмов этого разреза.</returns>
        private static Func<XYZ, XYZ, bool> SectionFilter(ViewSection section)
        {
            BoundingBoxXYZ box = section.CropBox;
            if (box == null)
            {
                return null;
            }

            Transform inverse = box.Transform.Inverse;
            bool crop = section.CropBoxActive;
            // Дальняя граница обрезки включена не всегда.
            Parameter farClip = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            bool farClipActive = farClip != null && farClip.AsInteger() != 0;
            return (min, max) =>
            {
                var points = new List<XYZ>();
                foreach (double x in new[] { min.X, max.X })
                foreach (double y in new[] { min.Y, max.Y })
                foreach (double z in new[] { min.Z, max.Z })
                {
                    points.Add(inverse.OfPoint(new XYZ(x, y, z)));
                }

                // In the section's frame the view looks along negative Z from Max.Z; anything
                // wholly in front of the cut plane is hidden.
                if (points.Min(p => p.Z) > box.Max.Z + 1e-6)
                {
                    return false;
                }

                // Depth is limited only when far clipping is switched on; otherwise everything
                // behind the cut plane is included.
                if (farClipActive && points.Max(p => p.Z) < box.Min.Z - 1e-6)
                {
                    return false;
                }

                // Without an active crop, depth alone decides.
                return !crop ||
                       (points.Max(p => p.X) >= box.Min.X - 1e-6 &&
                        points.Min(p => p.X) <= box.Max.X + 1e-6 &&
                        points.Max(p => p.Y) >= box.Min.Y - 1e-6 &&
                        points.Min(p => p.Y) <= box.Max.Y + 1e-6);
            };
        }

        /// <summary>
        /// Сверка АР–КЖ: границы плана этажа в координатах модели.
        /// </summary>
        /// <param name="plan">План.</param>
        /// <param name="low">Нижняя граница.</param>
        /// <param name="high">Верхняя граница.</param>
        /// <returns>Признак: границы плана найдены; иначе попадает только обрезка по прямоугольнику плана.</returns>
        public static bool TryPlanRange(ViewPlan plan, out double low, out double high)
        {
            low = double.NegativeInfinity;
            high = double.PositiveInfinity;

            PlanViewRange range = plan.GetViewRange();
            if (range == null)
            {
                return false;
            }

            // View depth is the lowest plane seen; the bottom clip plane stands in when the depth
            // level cannot be resolved.
            double? bottom = Elevation(plan, range, PlanViewPlane.ViewDepthPlane) ??
                             Elevation(plan, range, PlanViewPlane.BottomClipPlane);
            double? top = Elevation(plan, range, PlanViewPlane.TopClipPlane);
            if (bottom == null || top == null)
            {
                return false;
            }

            // Min/max ordering guards against offsets that put the top plane below the bottom one.
            low = Math.Min(bottom.Value, top.Value);
            high = Math.Max(bottom.Value, top.Value);
            return true;
        }

        /// <summary>
        /// Сверка АР–КЖ: отметка плоскости плана: уровень плоскости и её смещение.
        /// </summary>
        /// <param name="plan">План.</param>
        /// <param name="range">Диапазон видимости.</param>
        /// <param name="plane">Плоскость.</param>
        /// <returns>Отметка; <c>null</c> – плоскость не задана или её уровень не найден.</returns>
        private static double? Elevation(ViewPlan plan, PlanViewRange range, PlanViewPlane plane)
        {
            // A plane set to unlimited or a missing level yields null here.
            if (!(plan.Document.GetElement(range.GetLevelId(plane)) is Level level))
            {
                return null;
            }

            return level.ProjectElevation + range.GetOffset(plane);
        }

    }
}
