using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.ProjectCleanup
{
    /// <summary>
    /// One place where a pattern or style is assigned. Apply re-points that place to another
    /// element id; Count is how many assignments the entry stands for (one unless set).
    /// </summary>
    internal sealed class PatternUse
    {
        public string Kind { get; set; }
        public int Count { get; set; } = 1;
        public Action<Document, ElementId> Apply { get; set; }
    }

    /// <summary>Пункт списка «Заменить на».</summary>
    internal sealed class Choice
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A line pattern, fill pattern or line style with its uses and a suggested replacement.
    /// Uses and Verdict follow from what the analyzer filled in.
    /// </summary>
    internal sealed class ReplaceRow
    {
        public ElementId Id { get; set; }
        /// <summary>What is deleted: the pattern itself, or the subcategory of a line style.</summary>
        public ElementId DeleteId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string Where { get; set; }
        public string Note { get; set; }
        public bool Builtin { get; set; }
        public bool FromDwg { get; set; }
        public bool IsDuplicate { get; set; }
        public Choice ReplaceWith { get; set; }
        public List<Choice> Candidates { get; set; } = new List<Choice>();
        public List<PatternUse> UseList { get; } = new List<PatternUse>();

        public int Uses => UseList.Sum(use => use.Count);

        public string Verdict =>
            Builtin ? "Встроенный"
            : Uses == 0 ? "Не используется"
            : IsDuplicate ? "Дубль"
            : FromDwg ? "Из DWG"
            : "Используется";
    }

    internal sealed class ImportRow
    {
        public ElementId Id { get; set; }
        public ElementId TypeId { get; set; }
        public string Name { get; set; }
        /// <summary>«Импорт» или «Связь».</summary>
        public string Kind { get; set; }
        public string View { get; set; }
        public string Note { get; set; }
        public int Layers { get; set; }
    }

    internal sealed class SimpleRow
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Verdict { get; set; }
        public string Where { get; set; }
        public string Note { get; set; }
        public int Uses { get; set; }
        public int Refs { get; set; }
        public bool Protected { get; set; }
        /// <summary>What else the deletion may take with it; null allows nothing more.</summary>
        public Func<ElementId, bool> AllowedExtra { get; set; }
    }

    internal sealed class FamilyTypeRow
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public int Uses { get; set; }
        public int Refs { get; set; }

        public string Note =>
            Uses > 0 ? "Используется"
            : Refs > 0 ? "Есть ссылки из типов"
            : "Не используется";
    }

    /// <summary>
    /// A loadable family with its types. The analyzers fill the measured values and call Changed;
    /// the counts and texts shown in the grid follow from them.
    /// </summary>
    internal sealed class FamilyRow : INotifyPropertyChanged
    {
        // «Тяжёлое» семейство: заметная доля нагрузки модели или крупный файл.
        private const double HeavyLoadPercent = 5;
        private const long HeavyFileBytes = 5 * 1048576;

        public event PropertyChangedEventHandler PropertyChanged;

        public Family Family { get; set; }
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public bool InPlace { get; set; }
        public bool Editable { get; set; }
        public List<FamilyTypeRow> Types { get; set; } = new List<FamilyTypeRow>();

        public bool LoadMeasured { get; set; }
        public long TotalFaces { get; set; }
        public int FacesPerInstance { get; set; }
        public double LoadPercent { get; set; }

        public bool FileMeasured { get; set; }
        public long SizeBytes { get; set; }
        public int Imports { get; set; }
        public int Nested { get; set; }
        public int Voids { get; set; }
        public int Formulas { get; set; }

        public int Instances => Types.Sum(type => type.Uses);
        public int TypeCount => Types.Count;
        public int UnusedTypes => Types.Count(type => type.Uses == 0);

        public bool IsHeavy =>
            (LoadMeasured && LoadPercent >= HeavyLoadPercent) || (FileMeasured && SizeBytes >= HeavyFileBytes);

        public string FacesText => LoadMeasured ? FacesPerInstance.ToString("N0") : "";
        public string LoadText => LoadMeasured ? LoadPercent.ToString("0.0") + " %" : "";
        public double SizeKb => SizeBytes / 1024.0;

        public string SizeText =>
            !FileMeasured ? ""
            : SizeKb >= 1024 ? (SizeKb / 1024).ToString("0.0") + " МБ"
            : SizeKb.ToString("0") + " КБ";

        public string Inside
        {
            get
            {
                if (!FileMeasured) return "";
                var parts = new List<string>();
                if (Imports > 0) parts.Add("DWG: " + Imports);
                if (Nested > 0) parts.Add("вложенных: " + Nested);
                if (Voids > 0) parts.Add("вырезов: " + Voids);
                if (Formulas > 0) parts.Add("формул: " + Formulas);
                return parts.Count == 0 ? "ничего лишнего" : string.Join(", ", parts);
            }
        }

        public string Note =>
            InPlace ? "Внутреннее семейство"
            : Instances == 0 && Types.Any(type => type.Refs > 0) ? "Нет экземпляров, но на типы ссылаются другие типы"
            : Instances == 0 ? "Не используется"
            : UnusedTypes > 0 ? "Типов без экземпляров: " + UnusedTypes
            : "";

        /// <summary>Обновляет в таблице все значения строки.</summary>
        public void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    internal sealed class ViewRow
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        /// <summary>Номера листов, на которых размещён вид.</summary>
        public string Sheets { get; set; }
        public string Verdict { get; set; }
        public string Note { get; set; }
        public int Uses { get; set; }
        public bool Protected { get; set; }
        /// <summary>What else the deletion may take with it; null allows anything.</summary>
        public Func<ElementId, bool> AllowedExtra { get; set; }
    }

    internal sealed class ViewLists
    {
        public List<ViewRow> Views { get; } = new List<ViewRow>();
        public List<ViewRow> Schedules { get; } = new List<ViewRow>();
        public List<ViewRow> Legends { get; } = new List<ViewRow>();
        public List<ViewRow> Sheets { get; } = new List<ViewRow>();
        public List<SimpleRow> Templates { get; } = new List<SimpleRow>();
        public List<SimpleRow> Filters { get; } = new List<SimpleRow>();
    }
}
