using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Openings
{
    internal sealed partial class CubeToolsHandler
    {
        /// <summary>
        /// Начало запуска: связь, пустые индексы, кандидаты в кубики и конструкции, область проверки.
        /// Without a loaded link the lists stay empty and Execute stops with its link message.
        /// </summary>
        private void Start(UIDocument ui)
        {
            _reverse = _reverseRequest;
            _dirty = false; _scopeAll = false;
            _selected.Clear(); _timings.Clear(); _elapsed.Restart(); _phaseTime.Reset();
            _link = _doc.GetElement(new ElementId(_linkId)) as RevitLinkInstance;
            _ar = _link?.GetLinkDocument();
            if (_ar == null) return;
            _model = new CubeSpatialIndex(); _cubes = new CubeSpatialIndex();
            Document cubeDoc = _reverse ? _ar : _doc, hostDoc = _reverse ? _doc : _ar;
            _localIds = new FilteredElementCollector(cubeDoc).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().ToElementIds().ToList();
            // Walls, slabs, columns and openings host or block cubes; grids serve as dimension datums.
            _linkedIds = new FilteredElementCollector(hostDoc).WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_GenericModel }))
                .WhereElementIsNotElementType().ToElementIds()
                .Concat(new FilteredElementCollector(hostDoc).OfClass(typeof(Grid)).ToElementIds()).ToList();
            if (_reverse) BuildRegions(ui);
            else
            {
                // Scope 0 is the selection, scope 1 the active view and scope 2 the whole document.
                IEnumerable<ElementId> scope = _scope == 0 ? ui.Selection.GetElementIds()
                    : _scope == 1 ? new FilteredElementCollector(_doc, ui.ActiveView.Id).OfCategory(BuiltInCategory.OST_GenericModel).WhereElementIsNotElementType().ToElementIds()
                    : _localIds;
                _scopeIds = new HashSet<int>(scope.Select(x => x.IntegerValue));
            }
            Phase(0, _reverse ? "Кубики связи" : "Кубики", _localIds.Count);
        }
    }
}
