/*
 * Carries one captured view state from ViewCodeCommandHelpers.Capture to Restore. Each Has flag
 * says whether its group of values was read; the boxes, camera vectors and level data count only
 * when their flag is true. Element ids are plain integers, valid only in the model named by
 * SourceDocumentGuid.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.ViewCodes
{
    internal sealed class ViewCodeData
    {
        public Guid SourceDocumentGuid { get; set; }
        public int ViewElementId { get; set; }
        public ViewType ViewType { get; set; }
        public bool HasCropState { get; set; }
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public bool HasCropBox { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }
        public bool HasSectionBoxState { get; set; }
        public bool SectionBoxActive { get; set; }
        public bool HasSectionBox { get; set; }
        public BoundingBoxXYZ SectionBox { get; set; }
        public bool HasLevel { get; set; }
        public string LevelName { get; set; }
        public double LevelElevation { get; set; }
        public bool HasOrientation { get; set; }
        public bool IsPerspective { get; set; }
        public XYZ Eye { get; set; }
        public XYZ Up { get; set; }
        public XYZ Forward { get; set; }
        public XYZ ZoomCorner1 { get; set; }
        public XYZ ZoomCorner2 { get; set; }
        /// <summary>
        /// Starts empty so Restore can enumerate it when nothing was selected.
        /// </summary>
        public List<int> SelectedElementIds { get; set; } = new List<int>();
    }
}
