using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.RoomWallParameters
{
    /// <summary>
    /// Does the Revit work of the window: parameter lists, the scan that pairs the filtered walls
    /// with rooms, writing room values into the walls, and wall selection.
    /// </summary>
    internal sealed class RoomWallParametersHandler : IExternalEventHandler
    {
        /// <summary>
        /// Walls matched per external event, so a long scan stays responsive and can be stopped
        /// between chunks.
        /// </summary>
        private const int BatchSize = 200;
        private Session _session;

        public event Action<RoomWallResponse> Completed;
        public RoomWallAction Action { get; set; }
        public string WallFilterParameter { get; set; }
        public List<string> WallFilterValues { get; set; }
        public double ToleranceMillimeters { get; set; }
        public List<RoomWallMapping> Mappings { get; set; }
        public bool OverwriteParameters { get; set; }
        public bool FillAmbiguous { get; set; }
        public List<int> SelectedWallIds { get; set; }

        public string GetName() { return EvdefenProduct.Name + ": параметры помещений в стены"; }

        public void Execute(UIApplication app)
        {
            RoomWallResponse response;
            try
            {
                response = ExecuteCore(app);
            }
            catch (Exception ex)
            {
                // Any failure drops the scan, so writing asks for a new check.
                _session = null;
                response = new RoomWallResponse { Message = "Ошибка: " + ex.Message };
            }
            if (Completed != null)
                Completed(response);
        }

        private RoomWallResponse ExecuteCore(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
                return new RoomWallResponse { Message = "Откройте проект Revit." };
            var doc = uiDoc.Document;
            switch (Action)
            {
                case RoomWallAction.Initialize:
                    return Initialize(doc);
                case RoomWallAction.Start:
                    return Start(doc);
                case RoomWallAction.Continue:
                    return Continue(doc);
                case RoomWallAction.Select:
                    var ids = WallIds(doc, SelectedWallIds);
                    uiDoc.Selection.SetElementIds(ids);
                    return new RoomWallResponse { Message = "Выбрано стен: " + ids.Count + "." };
                default:
                    return Apply(uiDoc);
            }
        }

        private static RoomWallResponse Initialize(Document doc)
        {
            var walls = Walls(doc);
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>().ToList();
            return new RoomWallResponse
            {
                // The filter may name a type parameter too, as FilterValue looks there next.
                WallFilterParameters = walls
                    .SelectMany(wall => Parameters(wall).Concat(Parameters(doc.GetElement(wall.GetTypeId()))))
                    .Select(parameter => parameter.Definition.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList(),
                RoomParameters = Options(rooms.SelectMany(Parameters)),
                // Only wall parameters that can be written are offered as targets.
                WallParameters = Options(walls.SelectMany(Parameters).Where(parameter => !parameter.IsReadOnly)),
                Message = "Помещений: " + rooms.Count + ", стен: " + walls.Count + ". Задайте отбор стен и пары параметров."
            };
        }

        private RoomWallResponse Start(Document doc)
        {
            _session = null;
            var values = new HashSet<string>(WallFilterValues ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var walls = new List<KeyValuePair<ElementId, string>>();
            foreach (var wall in Walls(doc))
            {
                var value = FilterValue(doc, wall);
                if (value != null && values.Contains(value))
                    walls.Add(new KeyValuePair<ElementId, string>(wall.Id, value));
            }
            if (walls.Count == 0)
                return new RoomWallResponse
                {
                    Rows = new List<RoomWallRow>(),
                    Message = "Нет стен, у которых параметр «" + WallFilterParameter + "» равен одному из значений."
                };
            _session = new Session
            {
                Document = doc,
                Walls = walls,
                Tolerance = ToleranceMillimeters / 304.8,
                Rows = new List<RoomWallRow>()
            };
            return Continue(doc);
        }

        private RoomWallResponse Continue(Document doc)
        {
            // The scan stays with its document; ids would mean other elements elsewhere.
            var s = _session;
            if (s == null || !s.Document.IsValidObject || !s.Document.Equals(doc))
                return new RoomWallResponse { Message = "Активен другой документ. Нажмите «Проверить»." };
            var limit = Math.Min(s.Index + BatchSize, s.Walls.Count);
            for (; s.Index < limit; s.Index++)
            {
                var wall = doc.GetElement(s.Walls[s.Index].Key) as Wall;
                if (wall != null)
                    s.Rows.AddRange(Match(doc, wall, s.Walls[s.Index].Value, s.Tolerance));
            }
            var more = s.Index < s.Walls.Count;
            var walls = s.Rows.GroupBy(row => row.WallId).Select(group => group.First().AvailableRoomIds.Count).ToList();
            return new RoomWallResponse
            {
                // Each response carries every row so far; the window replaces its list with them.
                Rows = s.Rows.ToList(),
                More = more,
                Message = more
                    ? "Проверено стен: " + s.Index + " из " + s.Walls.Count + "…"
                    : "Готово: стен " + walls.Count + ", с одним помещением " + walls.Count(count => count == 1) +
                      ", неоднозначных " + walls.Count(count => count > 1) + ", без помещения " + walls.Count(count => count == 0) + "."
            };
        }

        /// <summary>
        /// A wall with one room gives one row; a wall facing several rooms gives one row per room,
        /// each listing all of them; a wall with none gives a row without a room.
        /// </summary>
        private static List<RoomWallRow> Match(Document doc, Wall wall, string group, double tolerance)
        {
            var rooms = CandidateRooms(doc, wall, tolerance);
            var ids = rooms.Select(room => room.Id.IntegerValue).ToList();
            if (rooms.Count == 0)
                return new List<RoomWallRow> { new RoomWallRow { WallId = wall.Id.IntegerValue, RoomId = ElementId.InvalidElementId.IntegerValue, WallGroup = group, Room = "", Status = "Помещение не найдено" } };
            return rooms.Select(room => new RoomWallRow
            {
                WallId = wall.Id.IntegerValue,
                RoomId = room.Id.IntegerValue,
                WallGroup = group,
                Room = room.Name,
                Status = rooms.Count == 1 ? "Найдено" : "Неоднозначно",
                AvailableRoomIds = ids
            }).ToList();
        }

        /// <summary>
        /// Probes the wall at a quarter, half and three quarters of its length, on its line and
        /// beyond both faces by the tolerance, one foot above its bottom. Rooms come ordered by
        /// the number of probes inside them, so the first is the room the wall mostly faces.
        /// </summary>
        private static List<Room> CandidateRooms(Document doc, Wall wall, double tolerance)
        {
            var curve = (wall.Location as LocationCurve)?.Curve;
            var box = wall.get_BoundingBox(null);
            var found = new List<Room>();
            if (curve == null || box == null)
                return found;
            foreach (var at in new[] { 0.25, 0.5, 0.75 })
            {
                var point = curve.Evaluate(at, true);
                var center = new XYZ(point.X, point.Y, box.Min.Z + 1);
                var across = curve.ComputeDerivatives(at, true).BasisX.CrossProduct(XYZ.BasisZ).Normalize() * (wall.Width / 2 + tolerance);
                foreach (var probe in new[] { center, center + across, center - across })
                {
                    var room = doc.GetRoomAtPoint(probe);
                    if (room != null)
                        found.Add(room);
                }
            }
            return found.GroupBy(room => room.Id.IntegerValue)
                .OrderByDescending(rooms => rooms.Count()).ThenBy(rooms => rooms.Key)
                .Select(rooms => rooms.First()).ToList();
        }

        /// <summary>
        /// Apply writes every scanned wall that has a room; ApplySelected only the walls chosen in
        /// the grid, which it also selects in Revit. An ambiguous wall is filled from its first
        /// room, and only when FillAmbiguous is set; a filled wall parameter is kept unless
        /// OverwriteParameters is set.
        /// </summary>
        private RoomWallResponse Apply(UIDocument uiDoc)
        {
            var doc = uiDoc.Document;
            var s = _session;
            if (s == null || s.Index < s.Walls.Count || !s.Document.IsValidObject || !s.Document.Equals(doc))
                return new RoomWallResponse { Message = "Сначала выполните проверку в этом документе." };
            var walls = s.Rows.Where(row => row.AvailableRoomIds.Count > 0).GroupBy(row => row.WallId);
            if (Action == RoomWallAction.ApplySelected)
            {
                var selected = WallIds(doc, SelectedWallIds);
                uiDoc.Selection.SetElementIds(selected);
                walls = walls.Where(wall => selected.Contains(new ElementId(wall.Key)));
            }
            int written = 0, changedWalls = 0, kept = 0, ambiguous = 0;
            using (var transaction = new Transaction(doc, EvdefenProduct.Name + ": параметры помещений в стены"))
            {
                transaction.Start();
                foreach (var wall in walls)
                {
                    var rooms = wall.First().AvailableRoomIds;
                    if (rooms.Count > 1 && !FillAmbiguous)
                    {
                        ambiguous++;
                        continue;
                    }
                    var wallElement = doc.GetElement(new ElementId(wall.Key));
                    var room = doc.GetElement(new ElementId(rooms[0]));
                    if (wallElement == null || room == null)
                        continue;
                    var changed = false;
                    foreach (var mapping in Mappings ?? new List<RoomWallMapping>())
                    {
                        var source = Find(room, mapping.Source);
                        var target = Find(wallElement, mapping.Target);
                        if (source == null || target == null || target.IsReadOnly || !Filled(source))
                            continue;
                        if (Filled(target) && !OverwriteParameters)
                        {
                            kept++;
                            continue;
                        }
                        Copy(source, target);
                        written++;
                        changed = true;
                    }
                    if (changed)
                        changedWalls++;
                }
                transaction.Commit();
            }
            return new RoomWallResponse
            {
                Applied = true,
                Message = "Записано значений: " + written + ", стен: " + changedWalls + "." +
                    (kept > 0 ? " Заполненных параметров оставлено: " + kept + "." : "") +
                    (ambiguous > 0 ? " Неоднозначных стен пропущено: " + ambiguous + "." : "")
            };
        }

        private static List<Wall> Walls(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Wall))
                .WhereElementIsNotElementType().Cast<Wall>().ToList();
        }

        private static List<ElementId> WallIds(Document doc, List<int> ids)
        {
            // Ids of walls deleted since the scan are dropped; Revit refuses to select them.
            return (ids ?? new List<int>()).Select(id => new ElementId(id))
                .Where(id => doc.GetElement(id) != null).ToList();
        }

        private static IEnumerable<Parameter> Parameters(Element element)
        {
            return element == null
                ? Enumerable.Empty<Parameter>()
                : element.Parameters.Cast<Parameter>().Where(parameter => parameter.Definition != null && parameter.StorageType != StorageType.None);
        }

        /// <summary>One option per name, storage and data kind, however many elements carry it.</summary>
        private static List<RoomWallParameterOption> Options(IEnumerable<Parameter> parameters)
        {
            return parameters
                .GroupBy(parameter => parameter.Definition.Name + "|" + parameter.StorageType + "|" + RevitCompat.DataTypeKey(parameter.Definition))
                .Select(group => group.First())
                .Select(parameter => new RoomWallParameterOption
                {
                    Name = parameter.Definition.Name,
                    Storage = parameter.StorageType,
                    Kind = RevitCompat.DataTypeKey(parameter.Definition),
                    KindLabel = RevitCompat.DataTypeLabel(parameter.Definition)
                })
                .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static Parameter Find(Element element, RoomWallParameterOption option)
        {
            return option == null ? null : element.GetParameters(option.Name).FirstOrDefault(parameter =>
                parameter.StorageType == option.Storage && RevitCompat.DataTypeKey(parameter.Definition) == option.Kind);
        }

        /// <summary>The wall's value of the filter parameter, from the wall or else its type.</summary>
        private string FilterValue(Document doc, Element wall)
        {
            var parameter = wall.LookupParameter(WallFilterParameter)
                ?? doc.GetElement(wall.GetTypeId())?.LookupParameter(WallFilterParameter);
            if (parameter == null)
                return null;
            // Text compares as stored; other values as Revit shows them.
            return ((parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString()) ?? "").Trim();
        }

        private static bool Filled(Parameter parameter)
        {
            return parameter.StorageType == StorageType.String ? !string.IsNullOrEmpty(parameter.AsString()) : parameter.HasValue;
        }

        private static void Copy(Parameter source, Parameter target)
        {
            switch (source.StorageType)
            {
                case StorageType.Double: target.Set(source.AsDouble()); break;
                case StorageType.Integer: target.Set(source.AsInteger()); break;
                case StorageType.ElementId: target.Set(source.AsElementId()); break;
                default: target.Set(source.AsString()); break;
            }
        }

        /// <summary>One scan between external events: the filtered walls with their filter value, and the rows so far.</summary>
        private sealed class Session
        {
            public Document Document;
            public List<KeyValuePair<ElementId, string>> Walls;
            public double Tolerance;
            public List<RoomWallRow> Rows;
            public int Index;
        }
    }
}
