/*
 * Data holders for the clash page: option types for report and version pickers, result bags from
 * loading HTML reports and analytics scopes, and queued persistence writes tagged by kind. Two
 * geometry helpers sit alongside them. LocatedElement resolves an element that may sit in a linked
 * model to the id to act on in the host and the transform into host coordinates. AxisBounds grows
 * an axis-aligned box one point at a time.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class ClashPage : UserControl, IDisposable
    {
        #region Nested Types

        /// <summary>
        /// ToString returns DisplayName, so an item control that shows items without a template
        /// displays that text.
        /// </summary>
        private sealed class HtmlReportOption
        {
            public string DisplayName { get; set; }

            public string FullPath { get; set; }

            public string TestKey { get; set; }

            public bool IsAllReports { get; set; }

            public override string ToString()
            {
                return DisplayName;
            }
        }

        /// <summary>
        /// ToString returns Name, so a picker that lists versions without a template shows that
        /// text.
        /// </summary>
        private sealed class ReportVersionOption
        {
            public string Name { get; set; }

            public string DirectoryPath { get; set; }

            public DateTime Date { get; set; }

            /// <summary>
            /// Part starts as an empty string rather than null.
            /// </summary>
            public string Part { get; set; } = "";

            public override string ToString()
            {
                return Name;
            }
        }

        private sealed class HtmlLoadResult
        {
            public List<ClashTest> Tests { get; set; }

            public List<ClashTest> AllTests { get; set; }

            public List<ClashActivity> Activities { get; set; }

            public string StatusFilePath { get; set; }

            public string ActivityFilePath { get; set; }

            public int MissingImages { get; set; }
        }

        private sealed class AnalyticsScopeResult
        {
            public Dictionary<string, List<ClashTest>> Reports { get; set; }

            public Dictionary<string, List<ClashActivity>> Activities { get; set; }

            public int ErrorCount { get; set; }
        }

        private sealed class PersistenceWrite
        {
            public string Path { get; set; }

            public XDocument Document { get; set; }

            public HashSet<string> Keys { get; set; }

            public PersistenceWriteKind Kind { get; set; }
        }

        private sealed class VersionSummaryWrite
        {
            public string VersionDirectory { get; set; }
        }

        private sealed class LocatedElement
        {
            public Element Element { get; set; }

            public RevitLinkInstance LinkInstance { get; set; }

            /// <summary>
            /// True only when LinkInstance is set, meaning Element belongs to a linked document
            /// rather than the host.
            /// </summary>
            public bool IsLinked
            {
                get { return LinkInstance != null; }
            }

            /// <summary>
            /// A linked element's own id refers to the linked document, so the link instance's id
            /// is used for the host instead.
            /// </summary>
            public ElementId VisibleElementId
            {
                get
                {
                    if (!IsLinked)
                        return Element.Id;
                    return LinkInstance.Id;
                }
            }

            /// <summary>
            /// Identity for host elements; for linked ones GetTotalTransform maps link coordinates
            /// into host coordinates.
            /// </summary>
            public Transform ModelTransform
            {
                get
                {
                    if (!IsLinked)
                        return Transform.Identity;
                    return LinkInstance.GetTotalTransform();
                }
            }
        }

        private sealed class AxisBounds
        {
            /// <summary>
            /// Leaves both corners null, so IsValid stays false until the first non-null Add.
            /// </summary>
            public AxisBounds()
            {
            }

            public AxisBounds(XYZ minimum, XYZ maximum)
            {
                Minimum = minimum;
                Maximum = maximum;
            }

            public XYZ Minimum { get; private set; }

            public XYZ Maximum { get; private set; }

            public bool IsValid
            {
                get { return Minimum != null && Maximum != null; }
            }

            /// <summary>
            /// Null points are ignored. The first point sets both corners to itself, and later
            /// points widen them component by component: adding (0,0,0) then (2,-1,5) gives Minimum
            /// (0,-1,0) and Maximum (2,0,5).
            /// </summary>
            public void Add(XYZ point)
            {
                if (point == null)
                    return;

                Minimum = Minimum == null
                    ? point
                    : new XYZ(Math.Min(Minimum.X, point.X), Math.Min(Minimum.Y, point.Y), Math.Min(Minimum.Z, point.Z));
                Maximum = Maximum == null
                    ? point
                    : new XYZ(Math.Max(Maximum.X, point.X), Math.Max(Maximum.Y, point.Y), Math.Max(Maximum.Z, point.Z));
            }
        }

        /// <summary>
        /// Explicit values fix Status at 0 and Activity at 1.
        /// </summary>
        private enum PersistenceWriteKind
        {
            Status = 0,
            Activity = 1
        }

        #endregion Nested Types
    }
}
