/*
 * Builds one row per project family with its type rows, then fills those rows in two separate
 * measuring passes. The first estimates geometric load from one placed sample per type. The second
 * gets file statistics by opening the family for editing. Collect reads instance and reference
 * counts from a ProjectCensus, and MeasureLoad uses the same census for sample instance ids from
 * SampleOf. Both measuring methods write results back into the given rows and call Changed on each
 * row they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.ProjectCleanup
{
    internal static class FamilyAnalyzer
    {
        /// <summary>
        /// Все семейства проекта со всеми их типоразмерами. Это основной результат:
        /// пользователь решает о семействах, а не о разрозненных строках.
        /// </summary>
        public static List<FamilyRow> Collect(Document doc, ProjectCensus census)
        {
            var rows = new List<FamilyRow>();
            foreach (Family family in new FilteredElementCollector(doc).OfClass(typeof(Family)))
            {
                var row = new FamilyRow
                {
                    Family = family,
                    Id = family.Id,
                    Name = family.Name,
                    Category = family.FamilyCategory?.Name ?? string.Empty,
                    InPlace = family.IsInPlace,
                    Editable = family.IsEditable
                };

                foreach (ElementId symbolId in family.GetFamilySymbolIds())
                {
                    // If the id no longer resolves to an element, the type is still listed, under
                    // the name "?", with its census counts.
                    Element symbol = doc.GetElement(symbolId);
                    row.Types.Add(new FamilyTypeRow
                    {
                        Id = symbolId,
                        Name = symbol?.Name ?? "?",
                        Uses = census.Uses(symbolId),
                        Refs = census.Refs(symbolId)
                    });
                }
                row.Types = row.Types.OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                rows.Add(row);
            }
            // Sorting is case-insensitive in the current culture; a family without a category gets
            // an empty category string, so it sorts before named categories.
            return rows
                .OrderBy(row => row.Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Геометрическая нагрузка типоразмера суммируется по числу его копий.
        /// </summary>
        public static void MeasureLoad(Document doc, ProjectCensus census, IList<FamilyRow> rows,
            Func<bool> cancelled, Action<int, int> progress)
        {
            var options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };
            int index = 0;
            foreach (FamilyRow row in rows)
            {
                // Cancellation is checked before each family; rows not reached keep LoadMeasured
                // false and are left out of the percentage pass below.
                if (cancelled())
                    break;
                progress(++index, rows.Count);

                long faces = 0;
                int copies = 0;
                // Only types with instances and with a sample FamilyInstance recorded by the
                // census are measured; the others add neither faces nor copies.
                foreach (FamilyTypeRow type in row.Types.Where(t => t.Uses > 0))
                {
                    if (!census.SampleOf.TryGetValue(type.Id.IntegerValue, out ElementId sampleId))
                        continue;

                    int faceCount = 0;
                    using (Element sample = doc.GetElement(sampleId))
                    {
                        // Geometry errors are swallowed, so an unreadable sample adds zero faces
                        // while its copies are still counted.
                        try
                        {
                            GeometryElement geometry = sample?.get_Geometry(options);
                            if (geometry != null)
                                faceCount = CountFaces(geometry);
                        }
                        catch
                        {
                        }
                    }
                    // One sample stands for every copy of its type: 120 faces × 3 copies plus 40 ×
                    // 1 gives TotalFaces 400, copies 4, FacesPerInstance 100; the long product
                    // keeps big totals from overflowing int.
                    faces += (long)faceCount * type.Uses;
                    copies += type.Uses;
                }
                row.TotalFaces = faces;
                row.FacesPerInstance = copies == 0 ? 0 : (int)(faces / copies);
                row.LoadMeasured = true;
            }

            // Shares are taken over measured rows only; a zero total gives every row 0, and 400
            // faces out of 2000 gives 20.
            long total = rows.Where(row => row.LoadMeasured).Sum(row => row.TotalFaces);
            foreach (FamilyRow row in rows.Where(row => row.LoadMeasured))
            {
                row.LoadPercent = total == 0 ? 0 : 100.0 * row.TotalFaces / total;
                row.Changed();
            }
        }

        /// <summary>
        /// Solids add their faces, meshes their triangles, instance geometry is followed
        /// recursively through GetSymbolGeometry, and other objects add nothing.
        /// </summary>
        private static int CountFaces(GeometryElement geometry)
        {
            int faces = 0;
            foreach (GeometryObject item in geometry)
            {
                if (item is Solid solid)
                    faces += solid.Faces.Size;
                else if (item is Mesh mesh)
                    faces += mesh.NumTriangles;
                else if (item is GeometryInstance instance)
                {
                    GeometryElement nested = instance.GetSymbolGeometry();
                    if (nested != null)
                        faces += CountFaces(nested);
                }
            }
            return faces;
        }

        /// <summary>
        /// Открывает семейство через EditFamily и измеряет его содержимое и размер файла.
        /// Документ семейства точно закрывается; ошибки одного
        /// семейства не останавливают анализ остальных.
        /// </summary>
        public static string MeasureFile(Document doc, FamilyRow row)
        {
            // In-place and non-editable families return a reason without being opened, and their
            // file fields stay unset.
            if (row.InPlace)
                return "внутреннее семейство";
            if (!row.Editable)
                return "семейство нельзя открыть";

            Document familyDoc = null;
            string path = Path.Combine(Path.GetTempPath(), "EvdefenCleanup_" + Guid.NewGuid().ToString("N") + ".rfa");
            try
            {
                familyDoc = doc.EditFamily(row.Family);
                row.Imports = Count(familyDoc, typeof(ImportInstance));
                row.Nested = Count(familyDoc, typeof(FamilyInstance));

                int voids = 0;
                // A void is any form of these five classes whose IsSolid is false.
                foreach (Type cls in new[] { typeof(Extrusion), typeof(Blend), typeof(Sweep), typeof(Revolution), typeof(SweptBlend) })
                    foreach (Element element in new FilteredElementCollector(familyDoc).OfClass(cls))
                    {
                        var form = (GenericForm)element;
                        if (!form.IsSolid)
                            voids++;
                    }
                row.Voids = voids;
                row.Formulas = familyDoc.FamilyManager.Parameters.Cast<FamilyParameter>()
                    .Count(p => !string.IsNullOrEmpty(p.Formula));

                // The family is saved only to read the file size; the copy is deleted in finally.
                familyDoc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                row.SizeBytes = new FileInfo(path).Length;
                row.FileMeasured = true;
                row.Changed();
                // null means success; any exception instead returns the first line of its message,
                // so the caller can go on to the next family.
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message.Split('\n')[0];
            }
            finally
            {
                // Separate catches let the temporary file be deleted even if Close fails; the
                // family document is closed without saving.
                try { familyDoc?.Close(false); } catch { }
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        private static int Count(Document document, Type kind) =>
            new FilteredElementCollector(document).OfClass(kind).GetElementCount();
    }
}
