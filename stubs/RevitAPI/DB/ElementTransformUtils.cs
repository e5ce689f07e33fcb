// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Apply(Find(document, elementId), Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var start = axis.GetEndPoint(0);
            Apply(Find(document, elementId), Transform.CreateRotationAtPoint(axis.GetEndPoint(1) - start, angle, start));
        }

        /// <summary>Copies the element (with its parameters) and, for a host, the instances and openings it hosts.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementId, XYZ translation)
        {
            var element = Find(document, elementId);
            var copy = Copy(document, element);
            var copies = new List<ElementId> { copy.Id };
            // Only host objects bring along the family instances and openings they host. Each of
            // those copies is rehosted on the new host before all of them are moved together.
            if (element is HostObject)
            {
                foreach (var insert in document.Elements.OfType<FamilyInstance>().Where(i => i.HostId == element.Id).ToList())
                {
                    var insertCopy = Copy(document, insert);
                    insertCopy.HostId = copy.Id;
                    copies.Add(insertCopy.Id);
                }
                foreach (var opening in document.Elements.OfType<Opening>().Where(o => o.HostId == element.Id).ToList())
                {
                    var openingCopy = Copy(document, opening);
                    openingCopy.HostId = copy.Id;
                    copies.Add(openingCopy.Id);
                }
            }
            if (translation != null && !translation.IsAlmostEqualTo(XYZ.Zero))
                foreach (var id in copies) MoveElement(document, id, translation);
            return copies;
        }

        /// <summary>Moves the element's location, directions, model box (the box around its moved corners) and link placement by the transform.</summary>
        private static void Apply(Element element, Transform transform)
        {
            var point = element.Location as LocationPoint;
            if (point != null) element.Location = new LocationPoint(transform.OfPoint(point.Point));
            var curve = element.Location as LocationCurve;
            if (curve != null && curve.Curve != null) curve.Curve = (Curve)curve.Curve.Transformed(transform);
            if (element.ModelBox != null)
                element.ModelBox = BoundingBoxXYZ.Around(element.ModelBox.Corners().Select(transform.OfPoint));
            var instance = element as FamilyInstance;
            if (instance != null)
            {
                if (instance.HandOrientation != null) instance.HandOrientation = transform.OfVector(instance.HandOrientation);
                if (instance.FacingOrientation != null) instance.FacingOrientation = transform.OfVector(instance.FacingOrientation);
            }
            var wall = element as Wall;
            if (wall != null && wall.Orientation != null) wall.Orientation = transform.OfVector(wall.Orientation);
            var link = element as RevitLinkInstance;
            if (link != null) link.TotalTransform = transform.Multiply(link.GetTotalTransform());
            var view = element as View;
            if (view != null)
            {
                // A view (a section) turns its frame and its crop box with it.
                view.Origin = transform.OfPoint(view.Origin);
                view.RightDirection = transform.OfVector(view.RightDirection);
                view.UpDirection = transform.OfVector(view.UpDirection);
                view.ViewDirection = transform.OfVector(view.ViewDirection);
                var crop = view.CropBox;
                if (crop != null)
                {
                    crop.Transform = transform.Multiply(crop.Transform);
                    view.CropBox = crop;
                }
            }
        }

        private static Element Find(Document document, ElementId elementId)
        {
            var element = document.GetElement(elementId);
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            return element;
        }

        /// <summary>A field-by-field copy whose lists and arrays are its own, with its own parameters, added under a new id.</summary>
        private static T Copy<T>(Document document, T element) where T : Element
        {
            var copy = (T)Clone.Invoke(element, null);
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = null;
            for (var type = copy.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(copy);
                    if (value is Array array) field.SetValue(copy, array.Clone());
                    else if (value != null && value.GetType().Namespace == "System.Collections.Generic") field.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
                }
            }
            var point = element.Location as LocationPoint;
            var curve = element.Location as LocationCurve;
            copy.Location = point != null ? new LocationPoint(point.Point) : curve != null ? new LocationCurve(curve.Curve) : element.Location;
            copy.ModelBox = element.ModelBox?.Copy();
            var parameters = copy.ParameterList;
            parameters.Clear();
            foreach (var source in element.ParameterList)
            {
                var target = new Parameter(copy, source.Definition, source.StorageType, source.BuiltIn);
                if (source.HasValue)
                {
                    switch (source.StorageType)
                    {
                        case StorageType.Integer: target.Set(source.AsInteger()); break;
                        case StorageType.Double: target.Set(source.AsDouble()); break;
                        case StorageType.String: target.Set(source.AsString()); break;
                        case StorageType.ElementId: target.Set(source.AsElementId()); break;
                    }
                }
                target.IsReadOnly = source.IsReadOnly;
                parameters.Add(target);
            }
            return document.Add(copy);
        }
    }
}
