// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A text note drawn in a view at a point.</summary>
    public class TextNote : Element
    {
        internal TextNote(ElementId viewId, XYZ coord, string text, TextNoteOptions options)
        {
            OwnerViewId = viewId;
            Coord = coord;
            Text = text;
            TypeId = options.TypeId;
            HorizontalAlignment = options.HorizontalAlignment;
            Rotation = options.Rotation;
        }

        internal XYZ Coord { get; set; }

        internal string Text { get; }

        internal HorizontalTextAlignment HorizontalAlignment { get; }

        internal double Rotation { get; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            // Only the view id is checked here. A null document or options argument fails with a
            // NullReferenceException, and null text goes through unchecked, whereas Revit rejects
            // a null argument with an ArgumentNullException.
            if (!(document.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("Нет вида с таким id.");
            return document.Add(new TextNote(viewId, position, text, options));
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            return Create(document, viewId, position, text, new TextNoteOptions(typeId));
        }

        internal override Element CopyToView(View view)
        {
            return new TextNote(view.Id, Coord, Text, new TextNoteOptions(TypeId) { HorizontalAlignment = HorizontalAlignment, Rotation = Rotation }) { Category = Category };
        }
    }

    /// <summary>How a text note is created: its type, alignment and rotation (radians).</summary>
    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId)
        {
            TypeId = typeId;
        }

        internal ElementId TypeId { get; }

        public HorizontalTextAlignment HorizontalAlignment { get; set; }

        public double Rotation { get; set; }
    }
}
