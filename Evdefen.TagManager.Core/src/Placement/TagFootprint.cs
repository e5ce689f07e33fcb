/*
 * Converts CollisionContext measurements of tag heads, model elements and view annotations into
 * plain [minX, minY, maxX, maxY] arrays in the view's axes. The file also holds small placement
 * helpers: a test for tag text with no letters or digits, and a record of one tag waiting to be
 * placed.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Evdefen.TagManager.Core.Models;

namespace Evdefen.TagManager.Core.Placement {
    public static class TagFootprint {
        // Прямоугольники голов меток в осях вида; метки без корректного размера пропускаются.
        public static Dictionary<ElementId, double[]> Bodies(Document document, View view, IEnumerable<Element> tags) {
            var result = new Dictionary<ElementId, double[]>();
            // Heads that are not valid are left out, and a repeated id keeps its last rectangle.
            foreach (var pair in CollisionContext.MeasureHeads(document, view, tags)) if (pair.Value.IsValid)
                result[pair.Key] = new[] { pair.Value.MinX, pair.Value.MinY, pair.Value.MaxX, pair.Value.MaxY };
            return result;
        }

        // Прямоугольник элемента модели в осях вида; null, если он не определён.
        public static double[] Model(Element element, View view) {
            var box = CollisionContext.ModelRect(element, view);
            return !box.IsValid ? null : new[] { box.MinX, box.MinY, box.MaxX, box.MaxY };
        }

        // Прямоугольники аннотаций вида в осях вида.
        public static List<KeyValuePair<ElementId, double[]>> Annotations(Document document, View view,
            TagEngineCommonSettings common = null) {
            var result = new List<KeyValuePair<ElementId, double[]>>();
            // Unlike Bodies, this keeps every annotation without a validity check, in the order
            // CollisionContext yields them.
            foreach (var pair in CollisionContext.ViewAnnotations(document, view, common))
                result.Add(new KeyValuePair<ElementId, double[]>(pair.Key.Id,
                    new[] { pair.Value.MinX, pair.Value.MinY, pair.Value.MaxX, pair.Value.MaxY }));
            return result;
        }
    }

    internal static class TagText {
        // Текст тега пуст, если в нём нет ни букв, ни цифр, например «-».
        public static bool IsEmpty(string text) {
            // Whitespace-only text counts as empty as well.
            return string.IsNullOrWhiteSpace(text) || !text.Any(char.IsLetterOrDigit);
        }
    }

    /// <summary>
    /// Groups one tag with its profile, host centre, box, id and axis, measured extents, text and
    /// candidate points, so placement steps can pass them together.
    /// </summary>
    internal sealed class PendingTag {
        public IndependentTag Tag { get; set; }
        public TagProfile Profile { get; set; }
        public XYZ Center { get; set; }
        public BoundingBoxXYZ HostBox { get; set; }
        public ElementId OwnHostId { get; set; }
        public WallAxis HostAxis { get; set; }
        public TagRect Extents { get; set; }
        public string Text { get; set; }
        public IReadOnlyList<XYZ> Candidates { get; set; }
    }
}
