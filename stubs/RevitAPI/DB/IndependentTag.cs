// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A tag of one or more elements (or linked elements) in a view: a head with text, and a leader per
    /// reference with an end and an optional elbow. Its box in a view is a text-sized rectangle around the head.
    /// </summary>
    public class IndependentTag : Element
    {
        /// <summary>Paper size of a tag head: text height plus margins, and the width of one character (feet).</summary>
        internal const double HeadHeight = 3.5 / 304.8;
        internal const double CharacterWidth = 1.8 / 304.8;
        internal const double HeadMargin = 1.0 / 304.8;

        private readonly List<Reference> _references = new List<Reference>();
        private readonly Dictionary<int, XYZ> _ends = new Dictionary<int, XYZ>();
        private readonly Dictionary<int, XYZ> _elbows = new Dictionary<int, XYZ>();
        private bool _hasLeader;

        /// <summary>A tag of the references in a view with its head at a point; used by Create and tests.</summary>
        internal IndependentTag(ElementId viewId, IEnumerable<Reference> references, XYZ head, bool hasLeader, TagOrientation orientation)
        {
            OwnerViewId = viewId;
            _references.AddRange(references);
            TagHeadPosition = head;
            _hasLeader = hasLeader;
            TagOrientation = orientation;
        }

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            return Place(document, ElementId.InvalidElementId, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (!(document.GetElement(symbolId) is ElementType)) throw new Autodesk.Revit.Exceptions.ArgumentException("Нет типа марки с таким id.");
            return Place(document, symbolId, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        private static IndependentTag Place(Document document, ElementId symbolId, ElementId viewId, Reference reference, bool addLeader,
            TagOrientation orientation, XYZ point)
        {
            if (reference == null) throw new ArgumentNullException(nameof(reference));
            var view = document.GetElement(viewId) as View;
            if (view == null || view.IsTemplate || view is ViewSheet) throw new Autodesk.Revit.Exceptions.ArgumentException("Марку нельзя поставить на этот вид.");
            var tag = new IndependentTag(viewId, new[] { reference }, point, addLeader, orientation)
            {
                TypeId = symbolId,
                Category = document.GetElement(symbolId)?.Category
            };
            document.Add(tag);
            tag._ends[0] = tag.HostPoint(reference) ?? point;
            return tag;
        }

        public XYZ TagHeadPosition { get; set; }

        public bool HasLeader
        {
            get { return _hasLeader; }
            set
            {
                _hasLeader = value;
                if (!value) _elbows.Clear();
            }
        }

        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;

        public TagOrientation TagOrientation { get; set; }

        /// <summary>The text the tag shows: set by tests, else the name of the tagged element (empty when it is gone).</summary>
        public string TagText
        {
            get
            {
                if (Text != null) return Text;
                var host = _references.Select(TaggedElement).FirstOrDefault(e => e != null);
                return host?.Name ?? string.Empty;
            }
        }

        internal string Text { get; set; }

        public IList<Reference> GetTaggedReferences()
        {
            return _references.ToList();
        }

        /// <summary>Ids of the tagged elements of this document (also of ones deleted since).</summary>
        public ICollection<ElementId> GetTaggedLocalElementIds()
        {
            return _references.Where(r => !IsLinked(r)).Select(r => r.ElementId).ToList();
        }

        public ICollection<Element> GetTaggedLocalElements()
        {
            return GetTaggedLocalElementIds().Select(id => Document?.GetElement(id)).Where(e => e != null).ToList();
        }

        public ICollection<LinkElementId> GetTaggedElementIds()
        {
            return _references.Select(r => IsLinked(r) ? new LinkElementId(r.ElementId, r.LinkedElementId) : new LinkElementId(r.ElementId)).ToList();
        }

        public bool HasLeaderElbow(Reference referenceTagged)
        {
            return _elbows.ContainsKey(IndexOf(referenceTagged));
        }

        public XYZ GetLeaderElbow(Reference referenceTagged)
        {
            XYZ elbow;
            if (!_elbows.TryGetValue(IndexOf(referenceTagged), out elbow))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("У выноски марки нет излома.");
            return elbow;
        }

        public void SetLeaderElbow(Reference referenceTagged, XYZ pnt)
        {
            var index = IndexOf(referenceTagged);
            if (!HasLeader) throw new Autodesk.Revit.Exceptions.InvalidOperationException("У марки нет выноски.");
            _elbows[index] = pnt;
        }

        /// <summary>Where the leader of a reference ends: on its element for an attached leader.</summary>
        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            XYZ end;
            return _ends.TryGetValue(IndexOf(referenceTagged), out end) ? end : TagHeadPosition;
        }

        /// <summary>Sets where the leader of a reference ends; used by tests.</summary>
        internal void SetLeaderEnd(Reference referenceTagged, XYZ pnt)
        {
            _ends[IndexOf(referenceTagged)] = pnt;
        }

        /// <summary>A tag goes with the element it tags (and with the link it tags through).</summary>
        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || _references.Any(r => r.ElementId == id);
        }

        /// <summary>The head: a text-sized rectangle (TagText at the view scale) around TagHeadPosition.</summary>
        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            view = view ?? Document?.GetElement(OwnerViewId) as View;
            return TextBox(view, TagHeadPosition, TagText, TagOrientation == TagOrientation.Vertical);
        }

        internal override Element CopyToView(View view)
        {
            var copy = new IndependentTag(view.Id, _references, TagHeadPosition, HasLeader, TagOrientation)
            {
                TypeId = TypeId,
                Category = Category,
                Text = Text,
                LeaderEndCondition = LeaderEndCondition
            };
            foreach (var pair in _ends) copy._ends[pair.Key] = pair.Value;
            foreach (var pair in _elbows) copy._elbows[pair.Key] = pair.Value;
            return copy;
        }

        /// <summary>
        /// The box of a text head in a view: CharacterWidth per character plus margins wide, HeadHeight high,
        /// at the view's scale, along its right and up directions (swapped for vertical text).
        /// </summary>
        internal static BoundingBoxXYZ TextBox(View view, XYZ center, string text, bool vertical)
        {
            if (center == null) return null;
            var scale = view == null ? 100 : Math.Max(1, view.Scale);
            var right = view == null ? XYZ.BasisX : view.RightDirection.Normalize();
            var up = view == null ? XYZ.BasisY : view.UpDirection.Normalize();
            if (vertical)
            {
                var turned = up;
                up = right.Negate();
                right = turned;
            }
            var halfWidth = (Math.Max(1, (text ?? string.Empty).Length) * CharacterWidth + 2 * HeadMargin) * scale / 2;
            var halfHeight = HeadHeight * scale / 2;
            var corners = new[]
            {
                center - right * halfWidth - up * halfHeight, center + right * halfWidth - up * halfHeight,
                center - right * halfWidth + up * halfHeight, center + right * halfWidth + up * halfHeight
            };
            return new BoundingBoxXYZ
            {
                Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
            };
        }

        private static bool IsLinked(Reference reference)
        {
            return reference.LinkedElementId != null && reference.LinkedElementId != ElementId.InvalidElementId;
        }

        /// <summary>The tagged element: in this document, or in the link's document for a linked reference.</summary>
        private Element TaggedElement(Reference reference)
        {
            if (Document == null) return null;
            if (!IsLinked(reference)) return Document.GetElement(reference.ElementId);
            var link = Document.GetElement(reference.ElementId) as RevitLinkInstance;
            return link?.GetLinkDocument()?.GetElement(reference.LinkedElementId);
        }

        /// <summary>Where the tagged element is: the reference's point, else the centre of the element's box.</summary>
        private XYZ HostPoint(Reference reference)
        {
            if (reference.GlobalPoint != null) return reference.GlobalPoint;
            var box = IsLinked(reference) ? null : TaggedElement(reference)?.get_BoundingBox(null);
            return box == null ? null : (box.Min + box.Max) * 0.5;
        }

        private int IndexOf(Reference reference)
        {
            if (reference == null) throw new ArgumentNullException(nameof(reference));
            var index = _references.IndexOf(reference);
            if (index < 0)
                index = _references.FindIndex(r => r.ElementId == reference.ElementId && r.LinkedElementId == reference.LinkedElementId);
            if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Марка не ссылается на этот элемент.");
            return index;
        }
    }
}
