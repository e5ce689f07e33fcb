using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.Reveals
{
    /// <summary>
    /// Одна строка отчёта: окно или дверь и что сделано с его откосами.
    /// </summary>
    public sealed class RevealRow
    {
        public int OpeningId { get; set; }
        public string Opening { get; set; }
        public string Status { get; set; }
        public string Layers { get; set; }
        public string Outer { get; set; }
        public string Inner { get; set; }
        public List<string> Notes { get; } = new List<string>();
    }

    /// <summary>
    /// Итог размещения откосов: строки по проёмам, счётчики и «Ошибки модели».
    /// </summary>
    public sealed class RevealReport
    {
        /// <summary>
        /// Model issues keyed by their text, each with the ids it was reported for, in the order
        /// they first appeared.
        /// </summary>
        private readonly Dictionary<string, List<ElementId>> _issues = new Dictionary<string, List<ElementId>>();

        public bool Cancelled { get; set; }
        public List<RevealRow> Rows { get; } = new List<RevealRow>();
        public List<ElementId> RevealIds { get; } = new List<ElementId>();
        public int Created { get; set; }
        public int Updated { get; set; }

        /// <summary>
        /// An element is listed once per issue, however often the issue is reported for it.
        /// </summary>
        public void AddIssue(string issue, ElementId id)
        {
            if (!_issues.TryGetValue(issue, out var ids)) _issues[issue] = ids = new List<ElementId>();
            if (!ids.Contains(id)) ids.Add(id);
        }

        public string Text()
        {
            var lines = new List<string>
            {
                "Проёмов: " + Rows.Count + ", откосов создано: " + Created + ", обновлено: " + Updated + "."
            };
            foreach (var row in Rows)
            {
                lines.Add("");
                lines.Add(row.Opening + " #" + row.OpeningId + " — " + row.Status);
                if (row.Layers != null) lines.Add("  слои снаружи: " + row.Layers);
                if (row.Outer != null) lines.Add("  наружный откос " + row.Outer);
                if (row.Inner != null) lines.Add("  внутренний откос " + row.Inner);
                lines.AddRange(row.Notes.Select(x => "  • " + x));
            }

            if (_issues.Count > 0)
            {
                lines.Add("");
                lines.Add("Ошибки модели:");
                foreach (var issue in _issues)
                {
                    lines.Add("• " + issue.Key + " (" + issue.Value.Count + "): " + string.Join(", ", issue.Value.Select(x => "#" + x.IntegerValue)));
                }
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
