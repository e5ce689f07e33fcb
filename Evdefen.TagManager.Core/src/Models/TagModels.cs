/*
 * Plain data holders that carry the inputs for tagging: the view, candidate elements, per-category
 * profiles with their tag-type and parameter rules, shared settings, and optional progress and
 * cancellation callbacks. TagRepair builds a TagProfile for each tag with only the name and leader
 * fields set. When it is given no settings, it falls back to a new TagEngineCommonSettings, so the
 * property initialisers here are the values it then uses.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Evdefen.TagManager.Core.Revit;

namespace Evdefen.TagManager.Core.Models
{
    public sealed class TagEngineRequest
    {
        public ElementId ViewId { get; set; }
        public IReadOnlyList<ElementId> CandidateElementIds { get; set; }
        public IReadOnlyList<TagProfile> Profiles { get; set; }
        public TagEngineCommonSettings Common { get; set; }
        public string SpatialGrouping { get; set; }
        public IReadOnlyDictionary<int, XYZ> PreferredPoints { get; set; }
        public IReadOnlyDictionary<int, IReadOnlyList<XYZ>> CandidatePositions { get; set; }
        public IReadOnlyDictionary<int, TagOrientation> Orientations { get; set; }
        /// <summary>
        /// Progress receives TagProgressInfo objects, and CancellationRequested is a flag that can
        /// be polled.
        /// </summary>
        public Action<TagProgressInfo> Progress { get; set; }
        public Func<bool> CancellationRequested { get; set; }
    }

    public sealed class TagProgressInfo
    {
        public string Stage { get; set; }
        public int Current { get; set; }
        public int Total { get; set; }
        public int Created { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
    }

    public sealed class TagEngineCommonSettings
    {
        public bool ReplaceExistingTags { get; set; }
        public bool KeepExistingTagsOfUnmatchedTypes { get; set; }
        public bool CleanBadTags { get; set; }
        /// <summary>
        /// These three initialisers are the only non-zero defaults: SkipEmptyTags is true,
        /// MaxTagOverlaps is 3 and OptionsCount is 20.
        /// </summary>
        public bool SkipEmptyTags { get; set; } = true;
        public bool SkipExcessiveOverlap { get; set; }
        public int MaxTagOverlaps { get; set; } = 3;
        public int OptionsCount { get; set; } = 20;
        public string GroupStyle { get; set; }
        public IReadOnlyList<int> UnderlayCategoryIds { get; set; }
        public bool IncludeLinkedUnderlays { get; set; }

        /// <summary>Известные габариты марок, значение — {w, h}.</summary>
        public IReadOnlyDictionary<int, double[]> KnownFootprints { get; set; }

        /// <summary>Измеритель габарита марки.</summary>
        public Func<IndependentTag, double[], double[]> BodyExtents { get; set; }
    }

    public sealed class TagProfile
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public ElementId CategoryId { get; set; }
        public bool ProcessLinkedElements { get; set; }
        public bool ProcessNestedComponents { get; set; }
        public bool ExcludeElementsNotOnViewLevel { get; set; }
        /// <summary>
        /// The lists are get-only and created with the object, so they start empty rather than
        /// null, and callers add to them instead of assigning.
        /// </summary>
        public List<TagTypeRule> TagTypes { get; } = new List<TagTypeRule>();
        public List<TagParameterRule> Conditions { get; } = new List<TagParameterRule>();
        public bool UseLeaders { get; set; }
        public List<string> AllowedPositions { get; } = new List<string>();
        public double MinOffsetMm { get; set; }
        public double MaxOffsetMm { get; set; }
        /// <summary>
        /// TagRepair sets both bounds to the same angle, 45 degrees by default, which fixes the
        /// leader at that one angle.
        /// </summary>
        public double MinLeaderAngle { get; set; }
        public double MaxLeaderAngle { get; set; }
        public bool GroupNearbyHosts { get; set; }
        public double GroupingDistanceMm { get; set; }
    }

    public sealed class TagTypeRule
    {
        public ElementId TagTypeId { get; set; }
        public string TargetMode { get; set; }
    }

    public sealed class TagParameterRule
    {
        public string Scope { get; set; }
        public string ParameterName { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }
}
