/*
 * Writes .xlsx workbooks by building each SpreadsheetML part as an XDocument and zipping the parts
 * into an Open Packaging Conventions package by hand. The public export methods turn their input
 * into lists of object-array rows wrapped in WorkbookSheet objects, may attach row outline levels
 * or a ChartSpec, and pass the sheets to Save. Save writes the package-level parts first, then
 * each worksheet, and for a sheet with a chart also a drawing, a chart and the relationship parts
 * that link them. Part numbering must agree across methods: sheet n is rId n in the workbook, and
 * the k-th charted sheet owns drawing k and chart k, which ContentTypesDocument declares by count
 * alone. Cells refer to styles 0 to 3, which are positions in the cellXfs list that StylesDocument
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions
{
    internal static class ExcelXmlExportService
    {
        /// <summary>
        /// Writes a single plain sheet. The first row is styled as a bold header, the top row is
        /// frozen and an autofilter covers the whole used range.
        /// </summary>
        public static void ExportTable(string path, string sheetName, IEnumerable<object[]> rows)
        {
            Save(path, new[] { Sheet(sheetName, rows) });
        }

        /// <summary>
        /// Writes one sheet in which each group's key row is followed by its detail rows, so that
        /// Excel can collapse each group. For example, a header plus two groups of 2 and 3 rows
        /// gives 8 rows with levels 0,0,1,1,0,1,1,1.
        /// </summary>
        public static void ExportGroupedTable(
            string path,
            string sheetName,
            object[] header,
            IEnumerable<KeyValuePair<object[], List<object[]>>> groups)
        {
            // Rows and levels are built side by side. WorksheetDocument indexes RowLevels by row
            // position, so the two lists must stay the same length.
            List<object[]> rows = new List<object[]> { header };
            // The header row is at level 0. In a grouped sheet, level 0 rows (header and group
            // keys) get the bold header style, and level 1 rows become the collapsible detail.
            List<int> levels = new List<int> { 0 };

            foreach (KeyValuePair<object[], List<object[]>> group in groups)
            {
                rows.Add(group.Key);
                levels.Add(0);

                foreach (object[] row in group.Value)
                {
                    rows.Add(row);
                    levels.Add(1);
                }
            }

            WorkbookSheet sheet = Sheet(sheetName, rows);
            sheet.RowLevels = levels;
            Save(path, new[] { sheet });
        }

        /// <summary>
        /// Writes three status sheets (totals, checks and sections). Every sheet has one row per
        /// version entry with the date, the name, four status counts and the total. Only the totals
        /// sheet gets a line chart, and only when it has data rows.
        /// </summary>
        public static void ExportReports(string path, IEnumerable<VersionSummary> summaries)
        {
            // A null input gives an empty list, so each sheet still has its header row. Sorting by
            // date puts the chart's category axis in time order, and the version name breaks ties
            // for entries on the same date.
            List<VersionSummary> summaryList = (summaries ?? Enumerable.Empty<VersionSummary>())
                .OrderBy(item => item.Date)
                .ThenBy(item => item.VersionName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            WorkbookSheet[] sheets =
            {
                Sheet("Общая", StatusRows(summaryList.Select(item => Tuple.Create(item.Date, NameWithVersion(item, item.Total.Name), item.Total))), -1),
                Sheet("Проверки", StatusRows(summaryList.SelectMany(summary => summary.Tests.Select(item => Tuple.Create(summary.Date, NameWithVersion(summary, item.Name), item)))), -1),
                Sheet("Разделы", StatusRows(summaryList.SelectMany(summary => summary.Sections.Select(item => Tuple.Create(summary.Date, NameWithVersion(summary, item.Name), item)))), -1)
            };

            // A header-only sheet has no data range to plot, so the chart is skipped.
            if (sheets[0].Rows.Count > 1)
            {
                // Column 1 (A, the dates) is the category axis. Columns 3 to 6 (C to F) give one
                // line each for the four status counts. The total in column G is not plotted.
                sheets[0].Chart = ChartSpec.Line(
                    "Динамика статусов коллизий",
                    1,
                    new[] { 3, 4, 5, 6 });
                // ChartSpec.Line starts with LastRow at int.MaxValue, so it is set here to the
                // real last row. With four versions the sheet has 5 rows, and the series read rows
                // 2 to 5, for example 'Общая'!$C$2:$C$5.
                sheets[0].Chart.LastRow = sheets[0].Rows.Count;
            }

            Save(path, sheets);
        }

        /// <summary>
        /// Writes a summary sheet plus six frequency sheets built from the clashes and their
        /// elements, each sheet with a chart.
        /// </summary>
        public static void ExportAnalytics(string path, IEnumerable<ClashItem> clashes)
        {
            List<ClashItem> clashList = (clashes ?? Enumerable.Empty<ClashItem>()).ToList();
            // Each clash adds both of its elements, and null sides are dropped. An element in
            // several clashes is therefore counted once per clash in the element-based sheets.
            // Only the unique-elements summary row removes duplicates.
            List<ClashElement> elements = clashList
                .SelectMany(item => new[] { item.Element1, item.Element2 })
                .Where(item => item != null)
                .ToList();

            WorkbookSheet[] sheets =
            {
                Sheet("Сводка", new[]
                {
                    new object[] { "Показатель", "Количество" },
                    new object[] { "Коллизий", clashList.Count },
                    new object[] { "Активно", clashList.Count(x => x.Status == ClashStatus.Active) },
                    new object[] { "Проанализировано", clashList.Count(x => x.Status == ClashStatus.Checked) },
                    new object[] { "Подтверждено", clashList.Count(x => x.Status == ClashStatus.Approved) },
                    new object[] { "Исправлено", clashList.Count(x => x.Status == ClashStatus.Fixed) },
                    new object[] { "Уникальных элементов", elements.Select(ElementKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() }
                }, -1),
                CountSheet("Разделы", elements.Select(item => Section(item.ModelName))),
                CountSheet("Пересечения разделов", clashList.Select(item =>
                    Pair(Section(item.Element1 == null ? null : item.Element1.ModelName),
                        Section(item.Element2 == null ? null : item.Element2.ModelName)))),
                CountSheet("Уровни", elements.Select(item => string.IsNullOrWhiteSpace(item.Level) ? "<Нет уровня>" : item.Level)),
                CountSheet("Категории", elements.Select(item => string.IsNullOrWhiteSpace(item.Category) ? "<Нет категории>" : item.Category)),
                CountSheet("Пересечения категорий", clashList.Select(item =>
                    Pair(item.Element1 == null ? null : item.Element1.Category,
                        item.Element2 == null ? null : item.Element2.Category))),
                CountSheet("Семейства", elements.Select(Family))
            };

            // The summary table has the header, the total and four status rows before the
            // unique-elements row. The doughnut uses labels in column A and counts in column B
            // from rows 3 to 6, which are the four statuses, so the total and the unique count are
            // not slices.
            if (sheets[0].Rows.Count >= 6)
            {
                sheets[0].Chart = ChartSpec.Doughnut("Статусы коллизий", 1, 2, 3, 6);
            }

            // Sheet positions 1 to 6 follow the order of the array above. Reordering that array
            // means changing these indices too.
            AddRankingChart(sheets[1], "Коллизии по разделам");
            AddRankingChart(sheets[2], "Частые пересечения разделов");
            AddRankingChart(sheets[3], "Коллизии по уровням");
            AddRankingChart(sheets[4], "Коллизии по категориям");
            AddRankingChart(sheets[5], "Частые пересечения категорий");
            AddRankingChart(sheets[6], "Коллизии по семействам");
            Save(path, sheets);
        }

        /// <summary>
        /// Adds a horizontal bar chart of the top entries of a frequency sheet. CountSheet sorts
        /// rows by count, highest first, so rows 2 to 11 are the ten most frequent values. A sheet
        /// with 25 rows is cut at row 11, and a sheet with 4 rows plots rows 2 to 4.
        /// </summary>
        private static void AddRankingChart(WorkbookSheet sheet, string title)
        {
            if (sheet.Rows.Count > 1)
            {
                sheet.Chart = ChartSpec.Bar(
                    title,
                    1,
                    2,
                    2,
                    Math.Min(sheet.Rows.Count, 11));
            }
        }

        /// <summary>
        /// Builds a frequency table: one row per distinct value with its count and its share of all
        /// values. The sheet name is reused as the first column's heading.
        /// </summary>
        private static WorkbookSheet CountSheet(string name, IEnumerable<string> values)
        {
            List<object[]> rows = new List<object[]>
            {
                new object[] { name, "Количество", "Доля" }
            };

            // Blank values are merged into one placeholder group. Grouping ignores case, so
            // "Стены" and "стены" count together under whichever spelling appears first. Ties in
            // count are ordered by key with the default string comparer.
            List<IGrouping<string, string>> grouped = values
                .Select(value => string.IsNullOrWhiteSpace(value) ? "<Нет данных>" : value)
                .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key)
                .ToList();

            // The total is the number of input values, so the shares in column 3 add up to 1. For
            // example, a group of 3 out of 8 stores 0.375, and the percent style shows it as
            // 37.5%.
            int total = grouped.Sum(group => group.Count());
            rows.AddRange(grouped.Select(group => new object[]
            {
                group.Key,
                group.Count(),
                total == 0 ? 0d : (double)group.Count() / total
            }));

            // Column 3 (1-based) is the share column and gets cell style 3, the 0.0% format.
            return Sheet(name, rows, percentColumn: 3);
        }

        /// <summary>
        /// Yields the header first and then one row per entry. The result is produced lazily and is
        /// materialized by Sheet's ToList. The status counts go in columns C to F, which
        /// ExportReports charts by position.
        /// </summary>
        private static IEnumerable<object[]> StatusRows(
            IEnumerable<Tuple<DateTime, string, VersionSummaryEntry>> entries)
        {
            yield return new object[]
            {
                "Дата",
                "Показатель",
                "Активно",
                "Проанализировано",
                "Подтверждено",
                "Исправлено",
                "Всего"
            };

            foreach (Tuple<DateTime, string, VersionSummaryEntry> item in entries)
            {
                yield return new object[]
                {
                    item.Item1,
                    item.Item2,
                    item.Item3.Active,
                    item.Item3.Checked,
                    item.Item3.Approved,
                    item.Item3.Fixed,
                    item.Item3.Count
                };
            }
        }

        /// <summary>
        /// The rows are copied into a new list, and the name is made acceptable for a worksheet
        /// tab. percentColumn is 1-based, and -1 means no column gets the percent style.
        /// </summary>
        private static WorkbookSheet Sheet(string name, IEnumerable<object[]> rows, int percentColumn = -1)
        {
            return new WorkbookSheet(SafeSheetName(name), rows.ToList(), percentColumn);
        }

        /// <summary>
        /// Writes the whole package in dependency order. The package-level parts come first, then
        /// each sheet's worksheet, and after it the four parts of that sheet's chart, if it has
        /// one.
        /// </summary>
        private static void Save(string path, IEnumerable<WorkbookSheet> sheets)
        {
            List<WorkbookSheet> sheetList = sheets.ToList();
            // GetDirectoryName returns an empty string for a bare file name, and the check skips
            // creating a directory in that case.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // ZipFile.Open in Create mode creates a new file and fails if the file already exists,
            // so an older export is removed first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The content-types part declares drawing and chart parts 1 to chartCount, so the
                // count must equal the number of times drawingIndex is incremented below.
                int chartCount = sheetList.Count(sheet => sheet.Chart != null);
                WriteXml(archive, "[Content_Types].xml", ContentTypesDocument(sheetList.Count, chartCount));
                WriteXml(archive, "_rels/.rels", RootRelationshipsDocument());
                WriteXml(archive, "xl/workbook.xml", WorkbookDocument(sheetList));
                WriteXml(archive, "xl/_rels/workbook.xml.rels", WorkbookRelationshipsDocument(sheetList.Count));
                WriteXml(archive, "xl/styles.xml", StylesDocument());
                int drawingIndex = 0;

                for (int index = 0; index < sheetList.Count; index++)
                {
                    int sheetNumber = index + 1;
                    WriteXml(archive, string.Format("xl/worksheets/sheet{0}.xml", sheetNumber),
                        WorksheetDocument(sheetList[index]));

                    if (sheetList[index].Chart != null)
                    {
                        // drawingIndex counts only charted sheets. If sheets 1 and 3 have charts,
                        // sheet 3 gets drawing2 and chart2 rather than drawing3.
                        drawingIndex++;
                        WriteXml(archive,
                            string.Format("xl/worksheets/_rels/sheet{0}.xml.rels", sheetNumber),
                            WorksheetRelationshipsDocument(drawingIndex));
                        WriteXml(archive,
                            string.Format("xl/drawings/drawing{0}.xml", drawingIndex),
                            DrawingDocument(sheetList[index]));
                        WriteXml(archive,
                            string.Format("xl/drawings/_rels/drawing{0}.xml.rels", drawingIndex),
                            DrawingRelationshipsDocument(drawingIndex));
                        WriteXml(archive,
                            string.Format("xl/charts/chart{0}.xml", drawingIndex),
                            ChartDocument(sheetList[index], sheetList[index].Chart));
                    }
                }
            }
        }

        /// <summary>
        /// Lists the content type of every part Save writes. Default entries cover the .rels and
        /// generic .xml extensions, and an Override is added for each typed part by number.
        /// </summary>
        private static XDocument ContentTypesDocument(int sheetCount, int chartCount)
        {
            XElement types = new XElement(ContentTypes + "Types",
                new XElement(ContentTypes + "Default",
                    new XAttribute("Extension", "rels"),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ContentTypes + "Default",
                    new XAttribute("Extension", "xml"),
                    new XAttribute("ContentType", "application/xml")),
                new XElement(ContentTypes + "Override",
                    new XAttribute("PartName", "/xl/workbook.xml"),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(ContentTypes + "Override",
                    new XAttribute("PartName", "/xl/styles.xml"),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")));

            for (int index = 1; index <= sheetCount; index++)
            {
                types.Add(new XElement(ContentTypes + "Override",
                    new XAttribute("PartName", string.Format("/xl/worksheets/sheet{0}.xml", index)),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
            }

            for (int index = 1; index <= chartCount; index++)
            {
                types.Add(new XElement(ContentTypes + "Override",
                    new XAttribute("PartName", string.Format("/xl/drawings/drawing{0}.xml", index)),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.drawing+xml")));
                types.Add(new XElement(ContentTypes + "Override",
                    new XAttribute("PartName", string.Format("/xl/charts/chart{0}.xml", index)),
                    new XAttribute("ContentType",
                        "application/vnd.openxmlformats-officedocument.drawingml.chart+xml")));
            }

            return new XDocument(types);
        }

        internal static XDocument RootRelationshipsDocument()
        {
            return new XDocument(new XElement(PackageRelationships + "Relationships",
                new XElement(PackageRelationships + "Relationship",
                    new XAttribute("Id", "rId1"),
                    new XAttribute("Type",
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    new XAttribute("Target", "xl/workbook.xml"))));
        }

        /// <summary>
        /// Each sheet's sheetId and relationship id rId n use its 1-based position.
        /// WorkbookRelationshipsDocument maps the same rId n to worksheets/sheet n.xml.
        /// </summary>
        private static XDocument WorkbookDocument(IReadOnlyList<WorkbookSheet> sheets)
        {
            XElement sheetElements = new XElement(Main + "sheets");
            for (int index = 0; index < sheets.Count; index++)
            {
                sheetElements.Add(new XElement(Main + "sheet",
                    new XAttribute("name", sheets[index].Name),
                    new XAttribute("sheetId", index + 1),
                    new XAttribute(Relationships + "id", string.Format("rId{0}", index + 1))));
            }

            return new XDocument(new XElement(Main + "workbook",
                new XAttribute(XNamespace.Xmlns + "r", Relationships),
                sheetElements));
        }

        /// <summary>
        /// Sheets take rId1 to rIdN, and the styles part takes rId(N+1) so its id cannot collide
        /// with a sheet's.
        /// </summary>
        private static XDocument WorkbookRelationshipsDocument(int sheetCount)
        {
            XElement relationships = new XElement(PackageRelationships + "Relationships");
            for (int index = 1; index <= sheetCount; index++)
            {
                relationships.Add(new XElement(PackageRelationships + "Relationship",
                    new XAttribute("Id", string.Format("rId{0}", index)),
                    new XAttribute("Type",
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"),
                    new XAttribute("Target", string.Format("worksheets/sheet{0}.xml", index))));
            }

            relationships.Add(new XElement(PackageRelationships + "Relationship",
                new XAttribute("Id", string.Format("rId{0}", sheetCount + 1)),
                new XAttribute("Type",
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"),
                new XAttribute("Target", "styles.xml")));

            return new XDocument(relationships);
        }

        /// <summary>
        /// Style tables are referenced by position, so their order matters. The cellXfs entries are
        /// 0 = default, 1 = bold font on the solid light fill (headers), 2 = date format 164 and 3
        /// = percent format 165. Custom number formats use ids of 164 and above because lower ids
        /// are built-in formats.
        /// </summary>
        private static XDocument StylesDocument()
        {
            return new XDocument(new XElement(Main + "styleSheet",
                new XElement(Main + "numFmts",
                    new XAttribute("count", 2),
                    new XElement(Main + "numFmt",
                        new XAttribute("numFmtId", 164),
                        new XAttribute("formatCode", "dd.mm.yyyy")),
                    new XElement(Main + "numFmt",
                        new XAttribute("numFmtId", 165),
                        new XAttribute("formatCode", "0.0%"))),
                new XElement(Main + "fonts",
                    new XAttribute("count", 2),
                    Font(false),
                    Font(true)),
                new XElement(Main + "fills",
                    new XAttribute("count", 3),
                    new XElement(Main + "fill", new XElement(Main + "patternFill",
                        new XAttribute("patternType", "none"))),
                    new XElement(Main + "fill", new XElement(Main + "patternFill",
                        new XAttribute("patternType", "gray125"))),
                    new XElement(Main + "fill", new XElement(Main + "patternFill",
                        new XAttribute("patternType", "solid"),
                        new XElement(Main + "fgColor", new XAttribute("rgb", "FFEAF2FF")),
                        new XElement(Main + "bgColor", new XAttribute("indexed", 64))))),
                new XElement(Main + "borders",
                    new XAttribute("count", 1),
                    new XElement(Main + "border",
                        new XElement(Main + "left"), new XElement(Main + "right"),
                        new XElement(Main + "top"), new XElement(Main + "bottom"),
                        new XElement(Main + "diagonal"))),
                new XElement(Main + "cellStyleXfs",
                    new XAttribute("count", 1),
                    CellFormat(0, 0, 0)),
                new XElement(Main + "cellXfs",
                    new XAttribute("count", 4),
                    CellFormat(0, 0, 0),
                    CellFormat(1, 2, 0),
                    CellFormat(0, 0, 164),
                    CellFormat(0, 0, 165))));
        }

        /// <summary>
        /// Index 0 in the fonts table is the regular font and index 1 is the bold one used by the
        /// header style.
        /// </summary>
        private static XElement Font(bool bold)
        {
            XElement font = new XElement(Main + "font",
                new XElement(Main + "sz", new XAttribute("val", 11)),
                new XElement(Main + "name", new XAttribute("val", "Calibri")),
                new XElement(Main + "family", new XAttribute("val", 2)));

            if (bold)
            {
                font.AddFirst(new XElement(Main + "b"));
            }

            return font;
        }

        /// <summary>
        /// Builds one cellXfs entry. The apply flags are added only when the fill or number format
        /// differs from the default, so plain cells carry no extra attributes.
        /// </summary>
        private static XElement CellFormat(int fontId, int fillId, int numFmtId)
        {
            XElement format = new XElement(Main + "xf",
                new XAttribute("numFmtId", numFmtId),
                new XAttribute("fontId", fontId),
                new XAttribute("fillId", fillId),
                new XAttribute("borderId", 0),
                new XAttribute("xfId", 0));

            if (fillId != 0)
            {
                format.Add(new XAttribute("applyFill", 1));
            }

            if (numFmtId != 0)
            {
                format.Add(new XAttribute("applyNumberFormat", 1));
            }

            return format;
        }

        /// <summary>
        /// Builds a worksheet with a frozen first row, explicit column widths and the cell data. A
        /// grouped sheet gets outline settings and no autofilter, and a plain sheet gets an
        /// autofilter over its used range. maxColumns comes from the longest row, so ragged rows
        /// are allowed.
        /// </summary>
        private static XDocument WorksheetDocument(WorkbookSheet sheet)
        {
            int maxColumns = sheet.Rows.Count == 0 ? 1 : sheet.Rows.Max(row => row.Length);
            XElement data = new XElement(Main + "sheetData");

            for (int rowIndex = 0; rowIndex < sheet.Rows.Count; rowIndex++)
            {
                XElement row = new XElement(Main + "row",
                    new XAttribute("r", rowIndex + 1));
                // RowLevels is set only by ExportGroupedTable. When it is set, it needs an entry
                // for every row.
                int level = sheet.RowLevels == null ? 0 : sheet.RowLevels[rowIndex];
                if (level > 0)
                {
                    row.Add(new XAttribute("outlineLevel", level));
                }

                for (int column = 0; column < sheet.Rows[rowIndex].Length; column++)
                {
                    // Styles are picked in priority order: row 1 and grouped level-0 rows are bold
                    // headers (1), the percent column gets 3, dates get 2, and everything else
                    // gets 0. A date in the percent column therefore uses the percent format.
                    int style = rowIndex == 0
                        ? 1
                        : sheet.RowLevels != null && level == 0 ? 1
                        : column + 1 == sheet.PercentColumn ? 3
                        : sheet.Rows[rowIndex][column] is DateTime ? 2
                        : 0;
                    row.Add(Cell(sheet.Rows[rowIndex][column],
                        CellReference(column + 1, rowIndex + 1), style));
                }

                data.Add(row);
            }

            // The used range runs from A1 to the widest column and the last row. For example, 7
            // columns and 10 rows give A1:G10, and an empty sheet gives A1:A1.
            string dimension = string.Format("A1:{0}{1}",
                ColumnName(maxColumns), Math.Max(1, sheet.Rows.Count));

            // LINQ to XML ignores null content, so sheetPr and autoFilter appear only in the
            // matching kind of sheet. summaryBelow=0 puts each group's expand control on its key
            // row above the details.
            XElement worksheet = new XElement(Main + "worksheet",
                new XAttribute(XNamespace.Xmlns + "r", Relationships),
                sheet.RowLevels == null ? null : new XElement(Main + "sheetPr",
                    new XElement(Main + "outlinePr", new XAttribute("summaryBelow", 0))),
                new XElement(Main + "sheetViews", new XElement(Main + "sheetView",
                    new XAttribute("workbookViewId", 0),
                    new XElement(Main + "pane",
                        new XAttribute("ySplit", 1),
                        new XAttribute("topLeftCell", "A2"),
                        new XAttribute("activePane", "bottomLeft"),
                        new XAttribute("state", "frozen")))),
                new XElement(Main + "cols",
                    Enumerable.Range(1, maxColumns).Select(index =>
                        new XElement(Main + "col",
                            new XAttribute("min", index),
                            new XAttribute("max", index),
                            new XAttribute("width", ColumnWidth(sheet, index - 1)),
                            new XAttribute("customWidth", 1)))),
                data,
                sheet.RowLevels == null ? new XElement(Main + "autoFilter", new XAttribute("ref", dimension)) : null);

            // The drawing element is appended last because it must follow sheetData and autoFilter
            // in the worksheet's element order. Its rId1 matches the single relationship that
            // WorksheetRelationshipsDocument writes.
            if (sheet.Chart != null)
            {
                worksheet.Add(new XElement(Main + "drawing", new XAttribute(Relationships + "id", "rId1")));
            }

            return new XDocument(worksheet);
        }

        private static XDocument WorksheetRelationshipsDocument(int drawingIndex)
        {
            return new XDocument(new XElement(PackageRelationships + "Relationships",
                new XElement(PackageRelationships + "Relationship",
                    new XAttribute("Id", "rId1"),
                    new XAttribute("Type",
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing"),
                    new XAttribute("Target", string.Format("../drawings/drawing{0}.xml", drawingIndex)))));
        }

        private static XDocument DrawingRelationshipsDocument(int chartIndex)
        {
            return new XDocument(new XElement(PackageRelationships + "Relationships",
                new XElement(PackageRelationships + "Relationship",
                    new XAttribute("Id", "rId1"),
                    new XAttribute("Type",
                        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/chart"),
                    new XAttribute("Target", string.Format("../charts/chart{0}.xml", chartIndex)))));
        }

        /// <summary>
        /// Places one chart to the right of the data. Marker columns are zero-based, so for a
        /// 7-column table (A to G) from is 8, the chart starts at column I, and column H stays
        /// empty. The anchor spans 10 columns and runs from the second to the twenty-first row.
        /// </summary>
        private static XDocument DrawingDocument(WorkbookSheet sheet)
        {
            int from = (sheet.Rows.Count == 0 ? 1 : sheet.Rows.Max(row => row.Length)) + 1;
            return new XDocument(new XElement(SpreadsheetDrawing + "wsDr",
                new XAttribute(XNamespace.Xmlns + "xdr", SpreadsheetDrawing),
                new XAttribute(XNamespace.Xmlns + "a", Drawing),
                new XElement(SpreadsheetDrawing + "twoCellAnchor",
                    Marker("from", from, 1),
                    Marker("to", from + 10, 20),
                    new XElement(SpreadsheetDrawing + "graphicFrame",
                        new XAttribute("macro", ""),
                        new XElement(SpreadsheetDrawing + "nvGraphicFramePr",
                            new XElement(SpreadsheetDrawing + "cNvPr",
                                new XAttribute("id", 2),
                                new XAttribute("name", sheet.Chart.Title)),
                            new XElement(SpreadsheetDrawing + "cNvGraphicFramePr")),
                        new XElement(SpreadsheetDrawing + "xfrm"),
                        new XElement(Drawing + "graphic",
                            new XElement(Drawing + "graphicData",
                                new XAttribute("uri",
                                    "http://schemas.openxmlformats.org/drawingml/2006/chart"),
                                new XElement(Chart + "chart",
                                    new XAttribute(XNamespace.Xmlns + "c", Chart),
                                    new XAttribute(XNamespace.Xmlns + "r", Relationships),
                                    new XAttribute(Relationships + "id", "rId1"))))),
                    new XElement(SpreadsheetDrawing + "clientData"))));
        }

        private static XElement Marker(string name, int column, int row)
        {
            return new XElement(SpreadsheetDrawing + name,
                new XElement(SpreadsheetDrawing + "col", column),
                new XElement(SpreadsheetDrawing + "colOff", 0),
                new XElement(SpreadsheetDrawing + "row", row),
                new XElement(SpreadsheetDrawing + "rowOff", 0));
        }

        /// <summary>
        /// Builds the chart part. A doughnut has a single series and no axes. A line or bar chart
        /// has one series per series column and a category axis plus a value axis, which are linked
        /// to each other and to the plot through matching axis ids.
        /// </summary>
        private static XDocument ChartDocument(WorkbookSheet sheet, ChartSpec spec)
        {
            XElement plot;
            if (spec.Kind == ChartKind.Doughnut)
            {
                plot = new XElement(Chart + "doughnutChart",
                    ValueElement("varyColors", 1),
                    ChartSeries(sheet, spec, 0),
                    ValueElement("holeSize", 58));
            }
            else
            {
                // These ids only need to agree within this one chart part, so every chart can
                // reuse the same pair.
                long categoryAxisId = 48650112;
                long valueAxisId = 48672768;
                string chartName = spec.Kind == ChartKind.Line ? "lineChart" : "barChart";

                // Line charts pass null for the second grouping element, and LINQ to XML drops it.
                // Bar charts get barDir "bar", which draws horizontal bars, and clustered
                // grouping.
                plot = new XElement(Chart + chartName,
                    spec.Kind == ChartKind.Line
                        ? ValueElement("grouping", "standard")
                        : ValueElement("barDir", "bar"),
                    spec.Kind == ChartKind.Line ? null : ValueElement("grouping", "clustered"),
                    spec.SeriesColumns.Select((column, index) => ChartSeries(sheet, spec, index)),
                    ValueElement("axId", categoryAxisId),
                    ValueElement("axId", valueAxisId));

                plot = new XElement(Chart + "plotArea",
                    new XElement(Chart + "layout"),
                    plot,
                    CategoryAxis(categoryAxisId, valueAxisId),
                    ValueAxis(valueAxisId, categoryAxisId));
            }

            if (spec.Kind == ChartKind.Doughnut)
            {
                plot = new XElement(Chart + "plotArea",
                    new XElement(Chart + "layout"),
                    plot);
            }

            // The legend goes to the right of a doughnut and below line and bar charts.
            XElement chart = new XElement(Chart + "chart",
                ChartTitle(spec.Title),
                plot,
                new XElement(Chart + "legend",
                    ValueElement("legendPos", spec.Kind == ChartKind.Doughnut ? "r" : "b"),
                    new XElement(Chart + "layout")),
                ValueElement("plotVisOnly", 1),
                ValueElement("dispBlanksAs", "gap"));

            return new XDocument(new XElement(Chart + "chartSpace",
                new XAttribute(XNamespace.Xmlns + "c", Chart),
                new XAttribute(XNamespace.Xmlns + "a", Drawing),
                new XAttribute(XNamespace.Xmlns + "r", Relationships),
                chart,
                new XElement(Chart + "printSettings",
                    new XElement(Chart + "headerFooter"),
                    new XElement(Chart + "pageMargins",
                        new XAttribute("b", 0.75),
                        new XAttribute("l", 0.7),
                        new XAttribute("r", 0.7),
                        new XAttribute("t", 0.75),
                        new XAttribute("header", 0.3),
                        new XAttribute("footer", 0.3)),
                    new XElement(Chart + "pageSetup"))));
        }

        /// <summary>
        /// Builds one series whose formulas point back into the sheet's own cells. The sheet name
        /// is quoted with its apostrophes doubled. For the totals sheet the category is
        /// 'Общая'!$A$2:$A$5, the values are $C$2:$C$5, and the series name is the header cell
        /// $C$1.
        /// </summary>
        private static XElement ChartSeries(WorkbookSheet sheet, ChartSpec spec, int index)
        {
            int valueColumn = spec.SeriesColumns[index];
            string sheetName = "'" + sheet.Name.Replace("'", "''") + "'";
            string category = string.Format("{0}!${1}${2}:${3}${4}", sheetName,
                ColumnName(spec.CategoryColumn), spec.FirstRow,
                ColumnName(spec.CategoryColumn), spec.LastRow);
            string values = string.Format("{0}!${1}${2}:${3}${4}", sheetName,
                ColumnName(valueColumn), spec.FirstRow,
                ColumnName(valueColumn), spec.LastRow);
            string title = sheetName + "!$" + ColumnName(valueColumn) + "$1";

            XElement series = new XElement(Chart + "ser",
                ValueElement("idx", index),
                ValueElement("order", index),
                new XElement(Chart + "tx",
                    new XElement(Chart + "strRef", new XElement(Chart + "f", title))),
                new XElement(Chart + "cat",
                    new XElement(Chart + (spec.CategoryColumnIsNumeric ? "numRef" : "strRef"),
                        new XElement(Chart + "f", category))),
                new XElement(Chart + "val",
                    new XElement(Chart + "numRef", new XElement(Chart + "f", values))));

            if (spec.Kind == ChartKind.Line)
            {
                // For line charts the marker is inserted right after the series name, where the
                // series element order requires it, and smooth=0 is appended at the end to keep
                // straight segments.
                series.Element(Chart + "tx").AddAfterSelf(new XElement(Chart + "marker",
                    ValueElement("symbol", "circle"), ValueElement("size", 5)));
                series.Add(ValueElement("smooth", 0));
            }

            return series;
        }

        private static XElement CategoryAxis(long axisId, long crossAxisId)
        {
            return new XElement(Chart + "catAx",
                ValueElement("axId", axisId),
                new XElement(Chart + "scaling",
                    ValueElement("orientation", "minMax")),
                ValueElement("delete", 0),
                ValueElement("axPos", "b"),
                ValueElement("tickLblPos", "nextTo"),
                ValueElement("crossAx", crossAxisId),
                ValueElement("crosses", "autoZero"),
                ValueElement("auto", 1),
                ValueElement("lblAlgn", "ctr"),
                ValueElement("lblOffset", 100));
        }

        /// <summary>
        /// The value axis always starts at 0 and labels ticks as whole numbers, independent of the
        /// source cell formats.
        /// </summary>
        private static XElement ValueAxis(long axisId, long crossAxisId)
        {
            return new XElement(Chart + "valAx",
                ValueElement("axId", axisId),
                new XElement(Chart + "scaling",
                    ValueElement("orientation", "minMax"),
                    ValueElement("min", 0)),
                ValueElement("delete", 0),
                ValueElement("axPos", "l"),
                new XElement(Chart + "majorGridlines"),
                new XElement(Chart + "numFmt",
                    new XAttribute("formatCode", "0"), new XAttribute("sourceLinked", 0)),
                ValueElement("tickLblPos", "nextTo"),
                ValueElement("crossAx", crossAxisId),
                ValueElement("crosses", "autoZero"),
                ValueElement("crossBetween", "between"));
        }

        /// <summary>
        /// The title is a single rich-text run. sz is in hundredths of a point, so 1400 is 14 pt
        /// bold.
        /// </summary>
        private static XElement ChartTitle(string title)
        {
            return new XElement(Chart + "title",
                new XElement(Chart + "tx",
                    new XElement(Chart + "rich",
                        new XElement(Drawing + "bodyPr"),
                        new XElement(Drawing + "lstStyle"),
                        new XElement(Drawing + "p",
                            new XElement(Drawing + "r", new XElement(Drawing + "rPr",
                                new XAttribute("lang", "ru-RU"), new XAttribute("sz", 1400), new XAttribute("b", 1)),
                                new XElement(Drawing + "t", title)),
                            new XElement(Drawing + "endParaRPr",
                                new XAttribute("lang", "ru-RU"))))),
                new XElement(Chart + "layout"),
                ValueElement("overlay", 0));
        }

        /// <summary>
        /// Writes a chart-namespace element with a single val attribute. Invariant culture keeps
        /// numbers such as 0.5 written with a dot whatever the machine's locale.
        /// </summary>
        private static XElement ValueElement(string name, object value)
        {
            return new XElement(Chart + name,
                new XAttribute("val", Convert.ToString(value, CultureInfo.InvariantCulture)));
        }
        #region OOXML primitives

        /// <summary>
        /// Dates become OLE Automation serial numbers, which the date style 2 then formats. The
        /// listed numeric types are written as invariant-culture numbers. Any other value,
        /// including bool, becomes inline text through ToString, and null becomes an empty string.
        /// </summary>
        internal static XElement Cell(object value, string reference, int style)
        {
            XElement cell = new XElement(Main + "c",
                new XAttribute("r", reference),
                new XAttribute("s", style));

            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                cell.Add(new XElement(Main + "v",
                    date.ToOADate().ToString(CultureInfo.InvariantCulture)));
            }
            else if (value is byte || value is short || value is int || value is long ||
                     value is float || value is double || value is decimal)
            {
                cell.Add(new XElement(Main + "v",
                    Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else
            {
                // Inline strings avoid a shared-strings part. xml:space="preserve" keeps leading
                // and trailing spaces in the text.
                cell.Add(new XAttribute("t", "inlineStr"),
                    new XElement(Main + "is", new XElement(Main + "t",
                        new XAttribute(XNamespace.Xml + "space", "preserve"),
                        value == null ? "" : value.ToString())));
            }

            return cell;
        }

        /// <summary>
        /// Estimates a width from the longest displayed text in the column, adds 2, and keeps the
        /// result between 10 and 48. For example, "Проанализировано" (16 characters) gives 18, and
        /// a column with no cells falls back to 8, which becomes 10.
        /// </summary>
        private static double ColumnWidth(WorkbookSheet sheet, int columnIndex)
        {
            int width = sheet.Rows.Where(row => columnIndex < row.Length)
                .Select(row => DisplayText(row[columnIndex]).Length)
                .DefaultIfEmpty(8)
                .Max();
            return Math.Max(10d, Math.Min(48d, width + 2d));
        }

        /// <summary>
        /// Dates are measured in the same dd.MM.yyyy form as the date cell format, which is always
        /// 10 characters.
        /// </summary>
        private static string DisplayText(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("dd.MM.yyyy");
            return value == null ? "" : value.ToString();
        }

        internal static string CellReference(int column, int row)
        {
            return ColumnName(column) + row.ToString();
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. For example, 1 is A,
        /// 26 is Z and 28 is AB: 28 becomes 27, 27 % 26 is 1 (B) and 27 / 26 is 1, then 1 becomes 0
        /// (A). Zero or negative input gives an empty string.
        /// </summary>
        private static string ColumnName(int column)
        {
            StringBuilder result = new StringBuilder();
            while (column > 0)
            {
                column--;
                result.Insert(0, (char)('A' + (column % 26)));
                column /= 26;
            }

            return result.ToString();
        }

        /// <summary>
        /// Each entry is opened, fully written and closed before the next one is created, since a
        /// ZipArchive in Create mode allows only one open entry stream at a time. UTF-8 without a
        /// byte-order mark is used, and CloseOutput=false leaves the entry stream for the outer
        /// using to dispose.
        /// </summary>
        internal static void WriteXml(ZipArchive archive, string name, XDocument document)
        {
            using (Stream stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open())
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                CloseOutput = false
            }))
            {
                document.Save(writer);
            }
        }
        #endregion

        #region Data helpers
        /// <summary>
        /// Labels an element by its category and its family, or its type when the family is blank,
        /// as an order-independent pair.
        /// </summary>
        private static string Family(ClashElement item)
        {
            string family = !string.IsNullOrWhiteSpace(item.Family) ? item.Family : item.Type;
            return Pair(item.Category, family);
        }

        /// <summary>
        /// The unique-element count treats the same element id in different models as different
        /// elements.
        /// </summary>
        private static string ElementKey(ClashElement item)
        {
            return string.Format("{0}|{1}", item.ModelName, item.ElementId);
        }

        /// <summary>
        /// Orders the two parts case-insensitively so that the same pair seen from either side
        /// gives one key. For example, Pair("ОВ", "АР") and Pair("АР", "ОВ") both give "АР × ОВ".
        /// Blank parts become the no-data placeholder first.
        /// </summary>
        private static string Pair(string first, string second)
        {
            first = string.IsNullOrWhiteSpace(first) ? "<Нет данных>" : first;
            second = string.IsNullOrWhiteSpace(second) ? "<Нет данных>" : second;
            return StringComparer.OrdinalIgnoreCase.Compare(first, second) <= 0
                ? first + " × " + second
                : second + " × " + first;
        }

        /// <summary>
        /// Finds the section code in a model name. The name is upper-cased, split into letter runs
        /// with optional trailing digits, and the last run whose letters are in the known list is
        /// returned with its digits. For example, "Дом_ОВ2_КР" gives the runs ДОМ, ОВ2 and КР, and
        /// the result is "КР". "АР2" and "АР" stay distinct values.
        /// </summary>
        private static string Section(string model)
        {
            string[] known =
            {
                "АР", "АИ", "АС", "КР", "КЖ", "КМ", "КМД",
                "ОВ", "ОВИК", "ВК", "НВК", "ИТП", "ТС", "ТМ",
                "ЭОМ", "ЭО", "ЭМ", "ЭС", "СС", "СКС", "АПС", "СОУЭ",
                "АУПТ", "ТХ", "ГП"
            };

            // Ё is listed separately because it lies outside the А-Я character range. A null model
            // is treated as empty and gets the undetermined-section placeholder.
            return Regex.Matches((model ?? "").ToUpperInvariant(), "[А-ЯЁA-Z]+[0-9]*")
                .Cast<Match>()
                .Select(match => match.Value)
                .LastOrDefault(value => known.Contains(Regex.Replace(value, "\\d+$", "")))
                ?? "<Раздел не определён>";
        }

        /// <summary>
        /// Replaces characters that worksheet names cannot contain with spaces and cuts the result
        /// to the 31-character limit. A null name becomes "Лист".
        /// </summary>
        internal static string SafeSheetName(string value)
        {
            string safe = Regex.Replace(value ?? "Лист", @"[\\/*?:\[\]]", " ");
            return safe.Length <= 31 ? safe : safe.Substring(0, 31);
        }
        #endregion

        internal static readonly XNamespace Main =
            "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        internal static readonly XNamespace Relationships =
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal static readonly XNamespace PackageRelationships =
            "http://schemas.openxmlformats.org/package/2006/relationships";
        internal static readonly XNamespace ContentTypes =
            "http://schemas.openxmlformats.org/package/2006/content-types";
        private static readonly XNamespace Chart =
            "http://schemas.openxmlformats.org/drawingml/2006/chart";
        internal static readonly XNamespace Drawing =
            "http://schemas.openxmlformats.org/drawingml/2006/main";
        internal static readonly XNamespace SpreadsheetDrawing =
            "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

        /// <summary>
        /// Appends the version part in parentheses when ReportVersionName.PartOf returns a
        /// non-empty string, otherwise returns the name unchanged.
        /// </summary>
        internal static string NameWithVersion(VersionSummary summary, string name)
        {
            string versionPart = ReportVersionName.PartOf(summary.VersionName);
            return versionPart.Length == 0 ? name : name + " (" + versionPart + ")";
        }

        /// <summary>
        /// Holds one worksheet's rows together with its rendering options. Chart and RowLevels are
        /// set after construction by the export methods.
        /// </summary>
        private sealed class WorkbookSheet
        {
            public WorkbookSheet(string name, List<object[]> rows, int percentColumn)
            {
                Name = name;
                Rows = rows;
                PercentColumn = percentColumn;
            }

            public string Name { get; private set; }
            public List<object[]> Rows { get; private set; }
            public int PercentColumn { get; private set; }
            public ChartSpec Chart { get; set; }
            public List<int> RowLevels { get; set; }
        }

        private enum ChartKind
        {
            Line,
            Bar,
            Doughnut
        }

        /// <summary>
        /// Describes one chart by 1-based column numbers and an inclusive 1-based row range.
        /// ChartSeries turns these into absolute cell references.
        /// </summary>
        private sealed class ChartSpec
        {
            private ChartSpec(ChartKind kind, string title, int categoryColumn,
                IEnumerable<int> seriesColumns, int firstRow, int lastRow,
                bool categoryColumnIsNumeric)
            {
                Kind = kind;
                Title = title;
                CategoryColumn = categoryColumn;
                SeriesColumns = seriesColumns.ToArray();
                FirstRow = firstRow;
                LastRow = lastRow;
                CategoryColumnIsNumeric = categoryColumnIsNumeric;
            }

            /// <summary>
            /// Starts plotting at row 2 to skip the header. LastRow is int.MaxValue until the
            /// caller sets it, which is why LastRow has a public setter. The category column is
            /// numeric because it holds date serials.
            /// </summary>
            public static ChartSpec Line(string title, int categoryColumn,
                IEnumerable<int> seriesColumns)
            {
                return new ChartSpec(ChartKind.Line, title, categoryColumn,
                    seriesColumns, 2, int.MaxValue, true);
            }

            public static ChartSpec Doughnut(string title, int categoryColumn,
                int valueColumn, int firstRow, int lastRow)
            {
                return new ChartSpec(ChartKind.Doughnut, title, categoryColumn,
                    new[] { valueColumn }, firstRow, lastRow, false);
            }

            public static ChartSpec Bar(string title, int categoryColumn,
                int valueColumn, int firstRow, int lastRow)
            {
                return new ChartSpec(ChartKind.Bar, title, categoryColumn,
                    new[] { valueColumn }, firstRow, lastRow, false);
            }

            public ChartKind Kind { get; private set; }
            public string Title { get; private set; }
            public int CategoryColumn { get; private set; }
            public int[] SeriesColumns { get; private set; }
            public int FirstRow { get; private set; }
            public int LastRow { get; set; }
            public bool CategoryColumnIsNumeric { get; private set; }
        }
    }
}
