using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Сверка АР–КЖ: один кусок расхождения — остаток элемента одной стороны, не покрытый другой.
    /// </summary>
    internal sealed class MonolithDiscrepancy
    {
        private MonolithMesh _mesh;

        public MonolithSide Side { get; set; }
        public string Status { get; set; }
        public string Category { get; set; }
        public string Model { get; set; }
        public string TypeName { get; set; }
        public string ElementName { get; set; }
        public string Level { get; set; }
        public string SizeMm { get; set; }
        public int ElementId { get; set; }
        public int LinkId { get; set; }
        public double VolumeM3 { get; set; }
        public double ThicknessMm { get; set; }
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public int Place { get; set; }

        /// <summary>Построение сетки куска; вызывается при первой отрисовке.</summary>
        public Func<MonolithMesh> MeshFactory { get; set; }

        public MonolithMesh Mesh => _mesh ?? (_mesh = MeshFactory?.Invoke());

        /// <summary>"linkId:elementId", как у ключей исключения и выбора в Revit.</summary>
        public string Key => LinkId + ":" + ElementId;

        /// <summary>Тексты совпадают с пунктами списка направлений в окне.</summary>
        public string Direction => Side == MonolithSide.Ar ? "Есть в АР, нет в КЖ" : "Есть в КЖ, нет в АР";
    }

    /// <summary>Сверка АР–КЖ: итог расчёта для окна.</summary>
    internal sealed class MonolithCheckResult
    {
        public string LinkName { get; set; }
        public string Scope { get; set; }
        public string CubeNote { get; set; } = "";
        public int ArCount { get; set; }
        public int KrCount { get; set; }
        public int FailedElements { get; set; }
        public int HiddenPieces { get; set; }
        public int CubeCount { get; set; }
        public int SkippedElements { get; set; }
        public int LoadedElements { get; set; }
        public int TotalElements { get; set; }
        public int ExcludedElements { get; set; }
        public int ExcludedTypes { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> SkippedTypes { get; } = new List<string>();
        public List<MonolithDiscrepancy> Rows { get; } = new List<MonolithDiscrepancy>();

        /// <summary>Число разных мест среди кусков.</summary>
        public int Places => Rows.Select(r => r.Place).Distinct().Count();
    }

    /// <summary>Сверка АР–КЖ: строка списка — куски одного элемента с одним статусом.</summary>
    internal sealed class MonolithGroup
    {
        public string Key { get; private set; }
        public int ElementId { get; private set; }
        public string Direction { get; private set; }
        public string Status { get; private set; }
        public string Level { get; private set; }
        public string Model { get; private set; }
        public string Category { get; private set; }
        public string ElementName { get; private set; }
        public string TypeName { get; private set; }
        public double VolumeM3 { get; private set; }
        /// <summary>Номера мест кусков через запятую, по возрастанию.</summary>
        public string Places { get; private set; }
        public List<MonolithDiscrepancy> Pieces { get; private set; }

        public static IEnumerable<MonolithGroup> Build(List<MonolithDiscrepancy> rows) =>
            rows.GroupBy(r => r.Key + "|" + r.Status).Select(g =>
            {
                var first = g.First();
                // Every field except volume, places and pieces is taken from the first piece of
                // the group.
                return new MonolithGroup
                {
                    Key = first.Key,
                    ElementId = first.ElementId,
                    Direction = first.Direction,
                    Status = first.Status,
                    Level = first.Level,
                    Model = first.Model,
                    Category = first.Category,
                    ElementName = first.ElementName,
                    TypeName = first.TypeName,
                    VolumeM3 = g.Sum(r => r.VolumeM3),
                    Places = string.Join(", ", g.Select(r => r.Place).Distinct().OrderBy(p => p)),
                    Pieces = g.ToList()
                };
            });
    }
}
