using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Openings
{
    /// <summary>
    /// Crops a 3D view with a section box around records with a 500 mm margin. Records already hold
    /// host coordinates, so a linked cube's offset and rotation are taken into account. The active 3D
    /// view is cropped; otherwise the personal view «… — обрезка 3D» is opened (made on first use).
    /// </summary>
    internal static class OpeningSectionBox
    {
        private static readonly string ViewName = EvdefenProduct.Name + " — обрезка 3D";

        public static void FromCube(UIDocument ui, CubeRecord cube) { FromRecords(ui, new[] { cube }); }

        public static void FromRecords(UIDocument ui, IEnumerable<CubeRecord> records)
        {
            List<XYZ> corners = records.Where(x => x != null).SelectMany(OpeningCoordinationService.CalculatedCorners).ToList();
            if (corners.Count == 0) throw new InvalidOperationException("Нет габаритов для обрезки 3D-вида.");
            Document doc = ui.Document;
            double margin = CubeGeometry.Ft(500);
            View3D view = ui.ActiveView is View3D active && !active.IsTemplate ? active
                : new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(x => !x.IsTemplate && x.Name == ViewName);
            using (var t = new Transaction(doc, ViewName))
            {
                t.Start();
                if (view == null)
                {
                    ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional) ?? throw new InvalidOperationException("В проекте нет типа 3D-вида.");
                    view = View3D.CreateIsometric(doc, type.Id);
                    view.Name = ViewName;
                }
                view.SetSectionBox(new BoundingBoxXYZ
                {
                    Min = new XYZ(corners.Min(p => p.X) - margin, corners.Min(p => p.Y) - margin, corners.Min(p => p.Z) - margin),
                    Max = new XYZ(corners.Max(p => p.X) + margin, corners.Max(p => p.Y) + margin, corners.Max(p => p.Z) + margin)
                });
                view.IsSectionBoxActive = true;
                t.Commit();
            }
            if (ui.ActiveView?.Id != view.Id) ui.RequestViewChange(view);
        }
    }
}
