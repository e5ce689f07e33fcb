/*
 * Places or updates reveal families (generic model instances) around wall-hosted windows and
 * doors, filling their size parameters from the opening and from the host wall's layers. Run
 * resolves the chosen outer and inner types, gathers openings through CollectOpenings, and indexes
 * existing reveals of those families by host wall. It then processes each opening in its own
 * subtransaction inside one transaction that deletes warnings. Place reads the opening data, asks
 * RevealLayers for the layer depths, and uses Ensure to reuse a nearby reveal or create one and
 * turn it to match the opening. After commit, FindOrphans reports reveals standing near no
 * opening, and every outcome accumulates in the RevealReport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Evdefen.Commands.Reveals
{
    /// <summary>
    /// Размещение откосов вокруг окон и дверей: тип, геометрия проёма и основы берётся из модели.
    /// </summary>
    public static class RevealPlacementService
    {
        internal const string TypeParameter = "Тип";
        internal const string OuterKind = "Наружный";
        internal const string InnerKind = "Внутренний";
        /// <summary>
        /// Distance threshold in feet, Revit's internal unit; with the 304.8 factor used by Mm it
        /// equals 10 mm, and it decides whether a reveal already sits at an opening's point or must
        /// be moved.
        /// </summary>
        private const double Tolerance = 0.03280839895013123d;
        internal const string FinishParameter = "Отделка_Глубина";
        internal const string MoldingParameter = "Молдинг";
        internal const string IssueMirrored = "Проём отражён по горизонтали";
        internal const string IssueFacingInward = "Окно стоит лицом внутрь (слои только с внутренней стороны)";
        internal const string IssueSingleLayer = "Снаружи от стены только один слой";
        internal const string IssueOrphan = "Откос не стоит ни у одного окна или двери";

        /// <summary>
        /// Типы откосов модели по параметру «Тип».
        /// </summary>
        public static List<FamilySymbol> RevealTypes(Document document, string kind)
        {
            // Only generic model types whose KindOf matches ignoring case are kept, sorted by
            // family name and then type name; a null kind matches types for which KindOf also
            // returns null.
            return new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_GenericModel).Cast<FamilySymbol>()
                .Where(x => string.Equals(KindOf(x), kind, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.FamilyName).ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Тип откоса по параметру «Тип» («Внутренний» или «Наружный»),
        /// без параметра — по имени семейства.
        /// </summary>
        internal static string KindOf(FamilySymbol symbol)
        {
            // The parameter is used only when it stores a string, so a missing or numeric «Тип»
            // falls back to the family-name check below.
            var value = symbol?.LookupParameter(TypeParameter)?.StorageType == StorageType.String ? symbol?.LookupParameter(TypeParameter).AsString() : null;
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Any non-blank text is returned trimmed, so values other than the two known kinds
                // pass through and will simply not match them.
                return value.Trim();
            }

            var name = symbol?.FamilyName ?? "";
            if (name.IndexOf("Откос", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            // The outer marker is tested first, so a family name containing both markers counts as
            // outer; a name with «Откос» but neither marker yields null.
            return name.IndexOf("Наружн", StringComparison.OrdinalIgnoreCase) >= 0 ? OuterKind
                : name.IndexOf("Внутрен", StringComparison.OrdinalIgnoreCase) >= 0 ? InnerKind
                : null;
        }

        /// <summary>
        /// Returns a report with Cancelled set when the user aborts picking, and throws when no
        /// type is chosen or no valid opening is found; per-opening failures are recorded in rows
        /// instead of being thrown.
        /// </summary>
        public static RevealReport Run(UIDocument uiDocument, RevealRunOptions options)
        {
            var document = uiDocument.Document;
            var report = new RevealReport();
            // An id of zero or less means that side is not placed; an id that resolves to
            // something other than a FamilySymbol is treated the same way.
            var outerType = options.OuterTypeId > 0 ? document.GetElement(new ElementId(options.OuterTypeId)) as FamilySymbol : null;
            var innerType = options.InnerTypeId > 0 ? document.GetElement(new ElementId(options.InnerTypeId)) as FamilySymbol : null;
            if (outerType == null && innerType == null)
            {
                throw new InvalidOperationException("Не выбран ни один тип откоса.");
            }

            var openings = CollectOpenings(uiDocument, options);
            if (openings == null)
            {
                report.Cancelled = true;
                return report;
            }

            if (openings.Count == 0)
            {
                throw new InvalidOperationException("Не найдено окон и дверей, размещённых в стенах.");
            }

            // Matching is by family, not by type, so reveals of any type in the chosen families
            // are reused and checked for orphans.
            var families = new HashSet<int>(new[] { outerType, innerType }.Where(x => x != null).Select(x => x.Family.Id.IntegerValue));
            // Built before the transaction, so reveals created during this run are not in the
            // lookup and cannot be reused for a later opening in the same wall.
            var existing = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_GenericModel).Cast<FamilyInstance>()
                .Where(x => x.Host != null && families.Contains(x.Symbol.Family.Id.IntegerValue)).ToLookup(x => x.Host.Id.IntegerValue);
            using (var transaction = new Transaction(document, "Evdefen — откосы по окнам и дверям"))
            {
                var failures = transaction.GetFailureHandlingOptions();
                // Only warnings are deleted by WarningSwallower; errors still go through Revit's
                // normal failure handling.
                failures.SetFailuresPreprocessor(new WarningSwallower());
                transaction.SetFailureHandlingOptions(failures);
                transaction.Start();
                // Inactive types must be activated before NewFamilyInstance, and the regenerate
                // that follows lets their geometry settle before placement.
                foreach (var symbol in new[] { outerType, innerType }.Where(x => x != null && !x.IsActive))
                {
                    symbol.Activate();
                }

                document.Regenerate();
                foreach (var opening in openings)
                {
                    var row = new RevealRow { OpeningId = opening.Id.IntegerValue, Opening = opening.Category.Name + " «" + opening.Symbol.FamilyName + " : " + opening.Symbol.Name + "»" };
                    report.Rows.Add(row);
                    // A subtransaction per opening lets a failure roll back only that opening's
                    // reveals, while the changes for earlier openings stay in the outer
                    // transaction.
                    using (var sub = new SubTransaction(document))
                    {
                        sub.Start();
                        try
                        {
                            Place(document, opening, outerType, innerType, options, existing, row, report);
                            sub.Commit();
                            // A status already set by Place is kept; otherwise any note turns the
                            // row into "Проверить".
                            row.Status = row.Status ?? (row.Notes.Count > 0 ? "Проверить" : "Готово");
                        }
                        catch (Exception ex)
                        {
                            // Commit itself may have thrown, so rollback is attempted only while
                            // the subtransaction is still open.
                            if (!sub.HasEnded()) { sub.RollBack(); }
                            row.Status = "Ошибка";
                            row.Notes.Add(ex.Message);
                        }
                    }
                }

                transaction.Commit();
            }

            // Runs after commit, so newly created and moved reveals are included in the orphan
            // check.
            FindOrphans(document, families, report);
            return report;
        }

        /// <summary>
        /// Откосы, рядом с которыми (в пределах половины ширины и высоты проёма) нет окна или двери в той же основе.
        /// </summary>
        private static void FindOrphans(Document document, HashSet<int> families, RevealReport report)
        {
            // Openings here are grouped by host id without the wall-host and nested-component
            // limits that CollectOpenings applies.
            var openings = new FilteredElementCollector(document).WherePasses(new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors })).WhereElementIsNotElementType().OfType<FamilyInstance>()
                .Where(x => x.Host != null && x.Location is LocationPoint).ToLookup(x => x.Host.Id.IntegerValue);
            foreach (var reveal in new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_GenericModel).Cast<FamilyInstance>()
                .Where(x => families.Contains(x.Symbol.Family.Id.IntegerValue) && x.Location is LocationPoint))
            {
                var center = ((LocationPoint)reveal.Location).Point;
                // A reveal without a host is always an orphan. Otherwise it is near when it lies
                // within Tolerance of an opening point, or within half the width along the
                // opening's hand direction and half the height vertically. For example, with a
                // width of 3 ft, an offset of 1.2 ft along the hand direction counts as near and
                // 1.6 ft does not.
                var near = reveal.Host != null && openings[reveal.Host.Id.IntegerValue].Any(opening =>
                {
                    var delta = center - ((LocationPoint)opening.Location).Point;
                    if (delta.GetLength() <= Tolerance)
                    {
                        return true;
                    }

                    var size = RevealOpeningData.Read(opening);
                    return Math.Abs(delta.DotProduct(opening.HandOrientation)) <= size.Width / 2d && Math.Abs(delta.Z) <= size.Height / 2d;
                });
                if (!near)
                {
                    report.AddIssue(IssueOrphan, reveal.Id);
                }
            }
        }

        private static List<FamilyInstance> CollectOpenings(UIDocument uiDocument, RevealRunOptions options)
        {
            var document = uiDocument.Document;
            // Accepts only family instances in the window or door category that are hosted by a
            // wall and placed by a point; the same test guards pre-selection, interactive picking
            // and the final filter.
            Func<Element, bool> isOpening = e => e is FamilyInstance && ((FamilyInstance)e).Host is Wall && ((FamilyInstance)e).Location is LocationPoint && e.Category != null && (e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Windows || e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Doors);
            IEnumerable<Element> source;
            if (options.OpeningIds != null)
            {
                // Explicit ids take priority over the scope; ids that no longer resolve give null
                // and are dropped by the final filter.
                source = options.OpeningIds.Select(id => document.GetElement(new ElementId(id)));
            }
            else if (options.Scope == RevealScope.Document || options.Scope == RevealScope.ActiveView)
            {
                var collector = options.Scope == RevealScope.ActiveView ? new FilteredElementCollector(document, uiDocument.ActiveView.Id) : new FilteredElementCollector(document);
                source = collector.WherePasses(new ElementMulticategoryFilter(new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors })).WhereElementIsNotElementType().ToElements();
            }
            else
            {
                // Existing selection is used when it holds at least one valid opening; otherwise
                // the user is prompted to pick.
                source = uiDocument.Selection.GetElementIds().Select(document.GetElement).Where(e => e != null && isOpening(e)).ToList();
                if (!source.Any())
                {
                    try
                    {
                        source = uiDocument.Selection.PickObjects(ObjectType.Element, new OpeningFilter(isOpening), "Выберите окна и двери для откосов").Select(x => document.GetElement(x.ElementId)).ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Cancelling the pick returns null, which Run reports as cancelled rather
                        // than as an empty result.
                        return null;
                    }
                }
            }

            // Nested instances (with a SuperComponent) are skipped, and duplicate ids are
            // collapsed, keeping the first occurrence and its order.
            return source.Where(e => e != null && isOpening(e)).Cast<FamilyInstance>().Where(fi => fi.SuperComponent == null).GroupBy(x => x.Id.IntegerValue)
                .Select(x => x.First()).ToList();
        }

        private static void Place(Document document, FamilyInstance opening, FamilySymbol outerType, FamilySymbol innerType, RevealRunOptions options, ILookup<int, FamilyInstance> existing, RevealRow row, RevealReport report)
        {
            var host = (Wall)opening.Host;
            var size = RevealOpeningData.Read(opening);
            // Parameters the opening lacks are read as 0; each one is noted, so the row ends as
            // "Проверить".
            row.Notes.AddRange(size.Missing.Select(x => "у окна нет параметра «" + x + "» — принято 0"));
            // A width or height at or below 1e-6 ft aborts this opening; Run rolls back its
            // subtransaction and marks the row "Ошибка".
            if (size.Width <= 1e-6 || size.Height <= 1e-6)
            {
                throw new InvalidOperationException("Не прочитаны ширина и высота проёма.");
            }

            if (outerType != null)
            {
                var layers = RevealLayers.Find(document, opening, host, size, false);
                row.Layers = layers.Describe();
                row.Notes.AddRange(layers.Notes);
                var element = Ensure(document, opening, host, outerType, existing, report, row, out var action);
                var molding = MoldingEnabled(element);
                // With Recess on and molding enabled, the outermost layer goes into the molding
                // instead of the depth. For example, layers of 100 mm and 20 mm where 20 is
                // outermost give 100 mm instead of 120 mm, and the depth is clamped at 0 when
                // written.
                var depth = layers.Sum - (options.Recess && molding ? layers.Outermost : 0d);
                // ParameterWriter skips unusable parameters and collects their names, so a type
                // lacking a parameter does not fail the opening.
                var writer = new ParameterWriter(element);
                writer.Length("ADSK_Размер_Ширина", size.OuterWidth);
                writer.Length("ADSK_Размер_Высота", size.OuterHeight);
                writer.Length("ADSK_Размер_Глубина", Math.Max(0d, depth));
                writer.Length("Молдинг_Толщина", layers.Outermost);
                writer.Length("Окно_Глубина", size.Inset);
                row.Outer = action + " #" + element.Id.IntegerValue + ": " + Mm(size.OuterWidth) + "×" + Mm(size.OuterHeight) + ", глубина " + Mm(Math.Max(0d, depth)) + (molding ? ", молдинг " + Mm(layers.Outermost) : ", молдинг у типа выключен") + ", окно_глубина " + Mm(size.Inset);
                row.Notes.AddRange(writer.Missing.Select(x => "у наружного откоса нет параметра «" + x + "»"));
                if (layers.FacingInward)
                {
                    report.AddIssue(IssueFacingInward, opening.Id);
                }

                if (layers.Count == 0)
                {
                    row.Notes.Add("снаружи от стены-основы не найдено слоёв — глубина наружного откоса 0");
                }
                else if (layers.Count == 1)
                {
                    // With a single layer and Recess plus molding, the whole layer becomes the
                    // molding, so the outer depth is 0.
                    row.Notes.Add("снаружи один слой" + (options.Recess && molding ? ": при «Углублении» он весь ушёл в молдинг, глубина наружного откоса 0" : ""));
                    report.AddIssue(IssueSingleLayer, opening.Id);
                }
            }

            if (innerType != null)
            {
                // The inner reveal gets the clear opening size and the gaps, while the outer one
                // gets the outer size.
                var element = Ensure(document, opening, host, innerType, existing, report, row, out var action);
                var writer = new ParameterWriter(element);
                writer.Length("ADSK_Размер_Ширина", size.Width);
                writer.Length("ADSK_Размер_Высота", size.Height);
                writer.Length("МЗ_Сверху", size.GapTop);
                writer.Length("МЗ_Слева", size.GapLeft);
                writer.Length("МЗ_Справа", size.GapRight);
                writer.Length("МЗ_Снизу", size.GapBottom);
                writer.Length("Окно_Толщина", size.Inset + size.Frame);
                var layers = RevealLayers.Find(document, opening, host, size, true);
                // Finish depth is written only when the instance exposes «Отделка_Глубина»;
                // otherwise a non-zero layer sum is reported as not taken into account.
                if (element.LookupParameter(FinishParameter) != null)
                {
                    writer.Length(FinishParameter, layers.Sum);
                }
                else if (layers.Count > 0)
                {
                    row.Notes.Add("внутренняя отделка " + Mm(layers.Sum) + " мм не учтена: у «" + innerType.FamilyName + "» нет параметра «Отделка_Глубина»");
                }

                row.Notes.AddRange(layers.Notes);
                row.Inner = action + " #" + element.Id.IntegerValue + ": " + Mm(size.Width) + "×" + Mm(size.Height) + ", МЗ " + Mm(size.GapTop) + "/" + Mm(size.GapLeft) + "/" + Mm(size.GapRight) + "/" + Mm(size.GapBottom) + ", окно_толщина " + Mm(size.Inset + size.Frame) + ", отделка " + (layers.Count == 0 ? "нет" : layers.Describe());
                row.Notes.AddRange(writer.Missing.Select(x => "у внутреннего откоса нет параметра «" + x + "»"));
                var wall = host.Width;
                // Compares inset plus frame with the host wall thickness, in feet with a 1e-6
                // margin, and only adds a note; nothing is clamped.
                if (size.Inset + size.Frame > wall + 1e-6)
                {
                    row.Notes.Add("вставка + рама (" + Mm(size.Inset + size.Frame) + ") больше толщины стены-основы (" + Mm(wall) + ") — глубина внутреннего откоса отрицательная");
                }
            }
        }

        private static bool MoldingEnabled(FamilyInstance reveal)
        {
            var molding = reveal.Symbol.LookupParameter(MoldingParameter) ?? reveal.LookupParameter(MoldingParameter);
            // The type parameter is checked before the instance one. A missing or non-integer
            // parameter counts as enabled, so only an integer 0 turns the molding off.
            return molding == null || molding.StorageType != StorageType.Integer || molding.AsInteger() != 0;
        }

        private static FamilyInstance Ensure(Document document, FamilyInstance opening, Wall host, FamilySymbol symbol, ILookup<int, FamilyInstance> existing, RevealReport report, RevealRow row, out string action)
        {
            var point = ((LocationPoint)opening.Location).Point;
            var line = (host.Location as LocationCurve)?.Curve as Line;
            // Curved or unlocated walls fall back to the X axis as the direction along the wall.
            var along = line == null ? XYZ.BasisX : new XYZ(line.Direction.X, line.Direction.Y, 0d).Normalize();
            var size = RevealOpeningData.Read(opening);
            // Candidates are reveals of the same family in the same host, still present in the
            // document, within half the opening width along the wall and half its height
            // vertically (never less than Tolerance). The nearest one wins.
            var found = existing[host.Id.IntegerValue].Where(x => x.Symbol.Family.Id == symbol.Family.Id && x.Location is LocationPoint && document.GetElement(x.Id) != null).Select(x => new { Reveal = x, Delta = ((LocationPoint)x.Location).Point - point })
                .Where(x => Math.Abs(x.Delta.DotProduct(along)) <= Math.Max(Tolerance, size.Width / 2d) && Math.Abs(x.Delta.Z) <= Math.Max(Tolerance, size.Height / 2d))
                .OrderBy(x => x.Delta.GetLength()).Select(x => x.Reveal).FirstOrDefault();
            if (found != null)
            {
                var delta = point - ((LocationPoint)found.Location).Point;
                action = delta.GetLength() > Tolerance ? "обновлён и перемещён к окну" : "обновлён";
                // A reused reveal is moved onto the opening point only when it is more than
                // Tolerance away.
                if (delta.GetLength() > Tolerance) { ElementTransformUtils.MoveElement(document, found.Id, delta); }
                report.Updated++;
            }
            else
            {
                // The opening's level is preferred, with the host wall's level as the fallback.
                var level = document.GetElement(opening.LevelId) as Level ?? document.GetElement(host.LevelId) as Level;
                found = document.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural);
                // Regenerating makes the new instance's orientation vectors valid before the flip
                // checks below.
                document.Regenerate();
                action = "создан";
                report.Created++;
            }

            // Facing is flipped only when the family allows it; an opposed facing that cannot be
            // flipped is left without a note.
            if (found.CanFlipFacing && found.FacingOrientation.DotProduct(opening.FacingOrientation) < 0d)
            {
                found.flipFacing();
                document.Regenerate();
            }

            // An opposed hand direction that cannot be flipped is recorded as a mirrored-opening
            // issue rather than being corrected.
            if (found.HandOrientation.DotProduct(opening.HandOrientation) < 0d)
            {
                if (found.CanFlipHand)
                {
                    found.flipHand();
                    document.Regenerate();
                }
                else
                {
                    row.Notes.Add("проём отражён по горизонтали — см. «Ошибки модели»");
                    report.AddIssue(IssueMirrored, opening.Id);
                }
            }

            report.RevealIds.Add(found.Id);
            return found;
        }

        /// <summary>
        /// Converts feet to whole millimetres for report text; for example, 3.28084 ft gives
        /// "1000".
        /// </summary>
        internal static string Mm(double feet) => Math.Round(feet * 304.8d).ToString(CultureInfo.InvariantCulture);
        private sealed class OpeningFilter : ISelectionFilter
        {
            private readonly Func<Element, bool> _allow;

            public OpeningFilter(Func<Element, bool> allow)
            {
                _allow = allow;
            }

            public bool AllowElement(Element element) => _allow(element);
            /// <summary>
            /// References are always rejected, so picking selects whole elements only.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        private sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                // Warnings are deleted and other severities are left alone; Continue lets the
                // commit proceed.
                foreach (var failure in accessor.GetFailureMessages())
                {
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(failure);
                    }
                }

                return FailureProcessingResult.Continue;
            }
        }

        private sealed class ParameterWriter
        {
            private readonly Element _element;
            public List<string> Missing { get; } = new List<string>();

            public ParameterWriter(Element element)
            {
                _element = element;
            }

            public void Length(string name, double value)
            {
                var parameter = _element.LookupParameter(name);
                // Absent, read-only or non-double parameters are recorded in Missing instead of
                // being set; values are written as given, in feet.
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double)
                {
                    Missing.Add(name);
                    return;
                }

                parameter.Set(value);
            }
        }
    }
}
