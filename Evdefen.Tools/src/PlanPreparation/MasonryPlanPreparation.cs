/*
 * Holds the options and report for preparing masonry plans, and infers a drawing style from the
 * masonry floor plans already in a project. FromProject gathers those plans and picks their most
 * used template. It then samples the tags and linear dimensions the plans own to choose the most
 * common tag type for each tagged category and the most common dimension types. It also decides
 * which tags and dimension chains appear often enough to switch on. With no plans, or no sampled
 * tags or dimensions, the style keeps the defaults set on its properties. TagType then looks up
 * the chosen tag type for a category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Evdefen.TagManager.Core.Revit;

namespace Evdefen.Commands.PlanPreparation;

internal sealed class MasonryPlanOptions
{
    /// <summary>
    /// The list instance is fixed. Callers add view ids to it rather than replacing it.
    /// </summary>
    public List<ElementId> SourceViewIds { get; } = new List<ElementId>();
    public MasonryPlanStyle Style { get; set; }
    public ElementId TemplateId { get; set; } = ElementId.InvalidElementId;
    public string Prefix { get; set; } = "К_";
    public bool Dimensions { get; set; } = true;
    public bool AxisDimensions { get; set; } = true;
    public bool RoomTags { get; set; } = true;
    public bool Tags { get; set; } = true;
    public bool LintelTags { get; set; } = true;
    public bool DoorTags { get; set; } = true;
    public bool OpeningTags { get; set; } = true;
}

/// <summary>
/// Both lists are created with the report and can only be appended to, not replaced.
/// </summary>
internal sealed class PlanPreparationReport
{
    public List<ElementId> CreatedViews { get; } = new List<ElementId>();
    public List<string> Lines { get; } = new List<string>();
}

internal sealed class MasonryPlanStyle
{
    /// <summary>
    /// These defaults stay in force when FromProject finds no masonry plans or no samples. Every
    /// flag starts true except ChainsWindows.
    /// </summary>
    public ElementId TemplateId { get; private set; } = ElementId.InvalidElementId;
    public ElementId DimensionTypeId { get; private set; } = ElementId.InvalidElementId;
    public ElementId AxisDimensionTypeId { get; private set; } = ElementId.InvalidElementId;
    /// <summary>
    /// Keyed by the integer category id of the tagged host. Each value is the tag type used most
    /// often for that category.
    /// </summary>
    public Dictionary<int, ElementId> TagTypes { get; } = new Dictionary<int, ElementId>();
    /// <summary>
    /// Number of masonry plans that own at least one tag or counted dimension. The half-majority
    /// rules compare against it.
    /// </summary>
    public int Samples { get; private set; }
    public bool TagsRooms { get; private set; } = true;
    public bool TagsWalls { get; private set; } = true;
    public bool TagsLintels { get; private set; } = true;
    public bool TagsDoors { get; private set; } = true;
    public bool TagsOpenings { get; private set; } = true;
    public bool DimensionsAxes { get; private set; } = true;
    public bool ChainsGrids { get; private set; } = true;
    public bool ChainsWindows { get; private set; }
    public bool ChainsColumns { get; private set; } = true;

    /// <summary>
    /// A view is a masonry plan when its template name or its own name contains the marker text, or
    /// its name starts with the default prefix; templates and views prefixed EVDEFEN_ never
    /// qualify.
    /// </summary>
    public static bool IsMasonryPlan(Document document, View view)
    {
        if (view.IsTemplate || view.Name.StartsWith("EVDEFEN_", StringComparison.OrdinalIgnoreCase)) return false;
        // With no template, or a template element that cannot be found, the name is empty, so only
        // the view's own name is tested.
        string template = view.ViewTemplateId == ElementId.InvalidElementId ? "" :
            document.GetElement(view.ViewTemplateId)?.Name ?? "";
        return template.IndexOf("ладоч", StringComparison.CurrentCultureIgnoreCase) >= 0 ||
            view.Name.IndexOf("ладоч", StringComparison.CurrentCultureIgnoreCase) >= 0 ||
            view.Name.StartsWith("К_", StringComparison.CurrentCulture);
    }

    public static MasonryPlanStyle FromProject(Document document)
    {
        var style = new MasonryPlanStyle();
        // Only floor plans are collected. Other plan types are ignored even if they pass
        // IsMasonryPlan.
        var plans = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => v.ViewType == ViewType.FloorPlan && IsMasonryPlan(document, v)).ToList();
        // Picks the most frequent template among plans that have one. A tie keeps the group met
        // first, because the ordering is stable. With no templated plans, the result is
        // InvalidElementId.
        style.TemplateId = plans.Where(v => v.ViewTemplateId != ElementId.InvalidElementId)
            .GroupBy(v => v.ViewTemplateId.IntegerValue).OrderByDescending(g => g.Count())
            .Select(g => new ElementId(g.Key)).FirstOrDefault() ?? ElementId.InvalidElementId;

        var ids = new HashSet<int>(plans.Select(v => v.Id.IntegerValue));
        // No masonry plans: return the style with all defaults.
        if (ids.Count == 0) return style;
        var tags = new FilteredElementCollector(document).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(t => ids.Contains(t.OwnerViewId.IntegerValue)).ToList();
        // Keeps only non-spot dimensions that have a linear type, and leaves out dimensions of one
        // category, matched by its id.
        var dims = new FilteredElementCollector(document).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Where(d => ids.Contains(d.OwnerViewId.IntegerValue) && !(d is SpotDimension) && d.DimensionType != null &&
                d.DimensionType.StyleType == DimensionStyleType.Linear &&
                (d.Category == null || d.Category.Id.IntegerValue != -2000261)).ToList();
        // Counts the distinct plans that own spatial element tags, not the tags themselves.
        int roomPlans = new FilteredElementCollector(document).OfClass(typeof(SpatialElementTag))
            .Cast<Element>().Where(t => ids.Contains(t.OwnerViewId.IntegerValue))
            .Select(t => t.OwnerViewId.IntegerValue).Distinct().Count();
        // Room tags are counted apart and do not add to the samples.
        var samples = new HashSet<int>(tags.Select(t => t.OwnerViewId.IntegerValue)
            .Concat(dims.Select(d => d.OwnerViewId.IntegerValue)));
        style.Samples = samples.Count;
        // Without samples the flags keep their defaults instead of all turning false.
        if (style.Samples == 0) return style;

        // Tags whose host or host category cannot be resolved fall under key 0 and are skipped.
        foreach (var group in tags.GroupBy(t => (int)(TagApi.TaggedHost(t)?.Category?.Id.IntegerValue ?? 0)))
            if (group.Key != 0)
                style.TagTypes[group.Key] = group.GroupBy(t => t.GetTypeId().IntegerValue)
                    .OrderByDescending(g => g.Count()).Select(g => new ElementId(g.Key)).First();
        // A category counts as present when at least half the sample plans tag it. For example, 3
        // of 5 plans gives 6 >= 5 (true), while 2 of 5 gives 4 < 5 (false).
        Func<int, bool> present = category =>
        {
            int taggedPlans = tags.Where(t => (int?)TagApi.TaggedHost(t)?.Category?.Id.IntegerValue == category)
                .Select(t => t.OwnerViewId.IntegerValue).Distinct().Count();
            return taggedPlans * 2 >= style.Samples;
        };
        style.TagsRooms = roomPlans * 2 >= style.Samples;
        style.TagsWalls = present((int)BuiltInCategory.OST_Walls);
        style.TagsLintels = present((int)BuiltInCategory.OST_StructuralFraming);
        style.TagsDoors = present((int)BuiltInCategory.OST_Doors);
        style.TagsOpenings = present((int)BuiltInCategory.OST_GenericModel);

        // An axis dimension has two or more references, and every one of them resolves to a grid.
        Func<Dimension, bool> isAxis = d => d.References.Size > 1 && d.References.Cast<Reference>().All(r =>
            document.GetElement(r.ElementId) is Grid);
        style.DimensionTypeId = dims.Where(d => !isAxis(d)).GroupBy(d => d.GetTypeId().IntegerValue)
            .OrderByDescending(g => g.Count()).Select(g => new ElementId(g.Key)).FirstOrDefault() ?? ElementId.InvalidElementId;
        // Axis dimensions are switched on by the same half-of-samples rule, counted in distinct
        // plans.
        bool axesPresent = dims.Where(isAxis).Select(d => d.OwnerViewId.IntegerValue).Distinct().Count() * 2 >= style.Samples;
        var chains = dims.Where(d => !isAxis(d)).ToList();
        // True when at least a tenth of the non-axis dimensions reference an element of the given
        // kind. For example, 3 of 25 gives 30 >= 25 (true). With no chains it is false.
        Func<Func<Element, bool>, bool> chainsContain = kind => chains.Count > 0 &&
            chains.Count(d => d.References.Cast<Reference>().Any(r => kind(document.GetElement(r.ElementId)))) * 10 >= chains.Count;
        Func<Element, int> categoryId = e => e?.Category?.Id.IntegerValue ?? 0;
        // Without axis dimensions the axis type falls back to the ordinary dimension type, which
        // may itself be InvalidElementId.
        style.AxisDimensionTypeId = dims.Where(isAxis).GroupBy(d => d.GetTypeId().IntegerValue)
            .OrderByDescending(g => g.Count()).Select(g => new ElementId(g.Key)).FirstOrDefault() ?? style.DimensionTypeId;
        style.DimensionsAxes = axesPresent;
        style.ChainsGrids = chainsContain(e => e is Grid);
        style.ChainsWindows = chainsContain(e => categoryId(e) == -2000014);
        style.ChainsColumns = chainsContain(e => categoryId(e) == -2001330 || categoryId(e) == -2000100);
        return style;
    }

    /// <summary>
    /// Returns InvalidElementId when no tag on that category was sampled.
    /// </summary>
    public ElementId TagType(BuiltInCategory taggedCategory)
    { return TagTypes.TryGetValue((int)taggedCategory, out var id) ? id : ElementId.InvalidElementId; }
}
