using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using static Evdefen.Commands.Collisions.ExcelXmlExportService;

namespace Evdefen.Commands.Collisions
{
    // Книга Excel для смежников: строка на коллизию с картинкой и цветным статусом,
    // над группой — строка с её общим видом; листы «Сводка по тестам» и «Комментарии».
    // Части книги пишутся вручную, как в ExcelXmlExportService.
    static class ClashXlsxExport
    {
        // Styles of xl/styles.xml: 0 plain, 1 bold header, 2 date, 3 wrapped text, 4 group row,
        // 5..8 the statuses in ClashStatusValues order.
        const int HeaderStyle = 1, DateStyle = 2, WrapStyle = 3, GroupStyle = 4, StatusStyle = 5;
        /// <summary>
        /// 1-based column of "Изображение". Drawing markers are zero-based, so the anchor starts at
        /// PictureColumn - 1.
        /// </summary>
        const int PictureColumn = 3;
        // The clash sheet has the title in row 1, the export details in row 2 and the header in row 3.
        const int HeaderRow = 3;

        /// <summary>
        /// Widths, the fixed style positions 8 and 9 (Статус, Найдена) and the last wrapped column
        /// all depend on this order and count of 22 columns.
        /// </summary>
        static readonly string[] Columns =
        {
            "№", "Коллизия", "Изображение", "Тест", "Группа", "Оси", "Уровень", "Назначено", "Статус", "Найдена", "Точка",
            "Модель 1", "Категория 1", "Семейство 1", "Тип 1", "ID 1",
            "Модель 2", "Категория 2", "Семейство 2", "Тип 2", "ID 2", "Последний комментарий"
        };

        /// <summary>
        /// One width per entry of Columns, in the same order.
        /// </summary>
        static readonly double[] Widths = { 6, 28, 32, 24, 20, 16, 16, 18, 18, 17, 24, 24, 18, 22, 22, 11, 24, 18, 22, 22, 11, 40 };

        public static void Write(string path, IList<ClashItem> clashes, ClashExportInfo info, Func<ClashItem, IList<ClashActivity>> allComments, Func<ClashItem, ClashExportGroup> groupOf)
        {
            // Статусы окрашены так же, как на экране: фон и текст из ClashPalette.
            Write(path, clashes, info, allComments, groupOf, ClashStatusValues.All
                .Select(status => Tuple.Create(Argb(ClashPalette.BackgroundOf(status).Color), Argb(ClashPalette.ForegroundOf(status).Color)))
                .ToList());
        }

        /// <summary>
        /// Writes the workbook with the given ARGB background and text colour of each status, in
        /// ClashStatusValues order.
        /// </summary>
        internal static void Write(string path, IList<ClashItem> clashes, ClashExportInfo info, Func<ClashItem, IList<ClashActivity>> allComments, Func<ClashItem, ClashExportGroup> groupOf, IList<Tuple<string, string>> statusColors)
        {
            // Rows 1 and 2 hold the title and subtitle in column B, and the third row is the
            // Columns array itself. HeaderRow and FrozenRows rely on the header staying third.
            var rows = new List<object[]>
            {
                new object[] { null, info.Title },
                new object[] { null, ClashHtmlExport.Subtitle(info) },
                Columns
            };
            // Styles run parallel to rows, one array per row. WorksheetDocument indexes Styles by
            // row, so every rows.Add below is paired with a styles.Add.
            var styles = new List<int[]> { new[] { 0, HeaderStyle }, new int[0], Columns.Select(x => HeaderStyle).ToArray() };
            // The picture of a row: the index of the row (0-based) and the image file.
            var pictures = new List<Tuple<int, string>>();
            ClashExportGroup previous = null;
            for (var index = 0; index < clashes.Count; index++)
            {
                var c = clashes[index];
                // With no comment source, rows get an empty last column and the comment sheet has
                // only its header.
                var comments = allComments != null ? allComments(c) : null;
                // Как в HTML: общий вид группы — перед первой коллизией её отрезка.
                var group = groupOf != null ? groupOf(c) : null;
                // ReferenceEquals starts a new segment each time the group object changes. Groups
                // A, A, B, A give group rows before the 1st, 3rd and 4th clash, so A gets two
                // group rows. A null group resets previous, so the same group after an ungrouped
                // clash is headed again.
                if (group != null && !ReferenceEquals(group, previous))
                {
                    // The picture's row index is rows.Count taken before the row is added, so it
                    // is the zero-based index of the row written next. Calling AddPicture after
                    // rows.Add would anchor the picture one row too low.
                    AddPicture(pictures, rows.Count, group.ImagePath);
                    // Test and group name sit in the Тест and Группа columns (D and E), so
                    // filtering by test or group keeps the group row with its clashes.
                    rows.Add(new object[] { null, "Группа «" + group.Name + "» · общий вид · коллизий в выгрузке: " + group.Count, null, group.Test, group.Name });
                    styles.Add(Enumerable.Repeat(GroupStyle, Columns.Length).ToArray());
                }
                previous = group;

                AddPicture(pictures, rows.Count, c.ImagePath);
                // The last comment in the order allComments returns, shown as date, author and
                // text on two lines in the wrapped last column.
                var last = comments != null ? comments.LastOrDefault() : null;
                rows.Add(new object[]
                {
                    index + 1, c.Name, null, c.TestName, c.GroupName, c.GridLocation, c.LayerSummary, c.AssignedDepartment, c.StatusText,
                    c.DetectedAt, c.ClashPointText,
                    c.Element1?.ModelName, c.Element1?.Category, c.Element1?.Family, c.Element1?.Type, Id(c.Element1),
                    c.Element2?.ModelName, c.Element2?.Category, c.Element2?.Family, c.Element2?.Type, Id(c.Element2),
                    last == null ? null : last.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + last.Author + "\n" + last.Text
                });
                var style = new int[Columns.Length];
                // Style 5 plus the status index gives the coloured status cell. This works only
                // because StylesDocument writes one cellXfs entry per statusColors entry in
                // ClashStatusValues order, starting at index 5.
                style[8] = StatusStyle + ClashStatusValues.All.IndexOf(c.Status);
                style[9] = DateStyle;
                style[Columns.Length - 1] = WrapStyle;
                styles.Add(style);
            }

            // Save reads pictures only from sheets[0] and always names its parts sheet1 and
            // drawing1, so the clash sheet must stay first in this array.
            var sheets = new[]
            {
                new ClashSheet { Name = "Коллизии", Rows = rows, Styles = styles, Widths = Widths, FrozenRows = HeaderRow, Pictures = pictures },
                SummarySheet(clashes),
                CommentSheet(clashes, allComments)
            };
            Save(path, sheets, statusColors);
        }

        /// <summary>
        /// Row indices in the list are zero-based and become 1-based sheet rows in
        /// WorksheetDocument.
        /// </summary>
        static void AddPicture(List<Tuple<int, string>> pictures, int row, string imagePath)
        {
            // A clash without a picture file keeps an empty picture cell.
            if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
            {
                pictures.Add(Tuple.Create(row, imagePath));
            }
        }

        static object Id(ClashElement element)
        {
            // A positive id stays a number cell. A missing element or a non-positive id shows a
            // dash as text.
            return element != null && element.ElementId > 0 ? (object)element.ElementId : "—";
        }

        static ClashSheet SummarySheet(IList<ClashItem> clashes)
        {
            var header = new object[] { "Тест", "Активно", "Проанализировано", "Подтверждено", "Исправлено", "Всего" };
            var rows = new List<object[]> { header };
            // Tests keep the order in which they first appear in the export.
            foreach (var test in clashes.GroupBy(x => x.TestName ?? ""))
            {
                rows.Add(CountRow(test.Key, test));
            }
            // Totals are taken over the whole list, so each column equals the sum of the test rows
            // above it.
            rows.Add(CountRow("Итого", clashes));
            // The header and the "Итого" row are bold, and the test rows are plain. With no
            // clashes the sheet still has the header and a zero "Итого" row.
            var styles = rows.Select((row, index) => index == 0 || index == rows.Count - 1 ? row.Select(x => HeaderStyle).ToArray() : new int[0]).ToList();
            return new ClashSheet { Name = "Сводка по тестам", Rows = rows, Styles = styles, Widths = new double[] { 40, 12, 18, 14, 12, 10 }, FrozenRows = 1 };
        }

        static object[] CountRow(string name, IEnumerable<ClashItem> clashes)
        {
            // Materialised once so the five counts do not re-enumerate a group.
            var list = clashes.ToList();
            return new object[]
            {
                name,
                list.Count(x => x.Status == ClashStatus.Active),
                list.Count(x => x.Status == ClashStatus.Checked),
                list.Count(x => x.Status == ClashStatus.Approved),
                list.Count(x => x.Status == ClashStatus.Fixed),
                list.Count
            };
        }

        static ClashSheet CommentSheet(IList<ClashItem> clashes, Func<ClashItem, IList<ClashActivity>> allComments)
        {
            var rows = new List<object[]> { new object[] { "№", "Коллизия", "Тест", "Дата", "Автор", "Комментарий" } };
            var styles = new List<int[]> { rows[0].Select(x => HeaderStyle).ToArray() };
            // № is index + 1, the same number the clash has on the first sheet.
            for (var index = 0; index < clashes.Count; index++)
            {
                var comments = allComments != null ? allComments(clashes[index]) : null;
                foreach (var comment in comments ?? Enumerable.Empty<ClashActivity>())
                {
                    rows.Add(new object[] { index + 1, clashes[index].Name, clashes[index].TestName, comment.CreatedAt, comment.Author, comment.Text });
                    // Column 4 holds the date in the date-time style, and the comment text wraps.
                    styles.Add(new[] { 0, 0, 0, DateStyle, 0, WrapStyle });
                }
            }
            return new ClashSheet { Name = "Комментарии", Rows = rows, Styles = styles, Widths = new double[] { 6, 28, 24, 17, 28, 60 }, FrozenRows = 1 };
        }

        static void Save(string path, IList<ClashSheet> sheets, IList<Tuple<string, string>> statusColors)
        {
            // Same order as in ExcelXmlExportService.Save: ZipFile.Open in Create mode fails on an
            // existing file, and a bare file name has no directory to create.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            var pictures = sheets[0].Pictures;
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The content types need the picture list to declare one media type per image
                // extension.
                WriteXml(archive, "[Content_Types].xml", ContentTypesDocument(sheets.Count, pictures));
                WriteXml(archive, "_rels/.rels", RootRelationshipsDocument());
                WriteXml(archive, "xl/workbook.xml", new XDocument(new XElement(Main + "workbook",
                    new XAttribute(XNamespace.Xmlns + "r", Relationships),
                    new XElement(Main + "sheets", sheets.Select((sheet, index) => new XElement(Main + "sheet",
                        new XAttribute("name", SafeSheetName(sheet.Name)),
                        new XAttribute("sheetId", index + 1),
                        new XAttribute(Relationships + "id", "rId" + (index + 1))))))));
                // Sheets take rId1..rIdN, styles rIdN+1.
                WriteXml(archive, "xl/_rels/workbook.xml.rels", Relations(
                    sheets.Select((sheet, index) => Relation(index + 1, "worksheet", "worksheets/sheet" + (index + 1) + ".xml"))
                        .Concat(new[] { Relation(sheets.Count + 1, "styles", "styles.xml") })));
                WriteXml(archive, "xl/styles.xml", StylesDocument(statusColors));
                for (var index = 0; index < sheets.Count; index++)
                {
                    WriteXml(archive, "xl/worksheets/sheet" + (index + 1) + ".xml", WorksheetDocument(sheets[index]));
                }

                if (pictures != null && pictures.Count > 0)
                {
                    // Only the clash sheet has pictures: its drawing1 holds one anchor per picture,
                    // the picture files are copied as they are into xl/media.
                    WriteXml(archive, "xl/worksheets/_rels/sheet1.xml.rels", Relations(new[] { Relation(1, "drawing", "../drawings/drawing1.xml") }));
                    WriteXml(archive, "xl/drawings/drawing1.xml", DrawingDocument(pictures));
                    WriteXml(archive, "xl/drawings/_rels/drawing1.xml.rels", Relations(
                        pictures.Select((picture, index) => Relation(index + 1, "image", "../media/" + MediaName(picture.Item2, index)))));
                    for (var index = 0; index < pictures.Count; index++)
                    {
                        // The image file is read only now, when the archive entry is created, and
                        // is stored byte for byte.
                        archive.CreateEntryFromFile(pictures[index].Item2, "xl/media/" + MediaName(pictures[index].Item2, index));
                    }
                }
            }
        }

        /// <summary>
        /// Media files are named by position, so two source files with the same name cannot
        /// collide. The extension is lower-cased to match the Default entries in
        /// ContentTypesDocument, so "Shot.PNG" at index 0 becomes "image1.png".
        /// </summary>
        static string MediaName(string imagePath, int index)
        {
            return "image" + (index + 1) + Path.GetExtension(imagePath).ToLowerInvariant();
        }

        static XDocument ContentTypesDocument(int sheetCount, List<Tuple<int, string>> pictures)
        {
            // Each distinct lower-cased extension gets one Default entry. Anything other than png,
            // gif or bmp is declared as image/jpeg.
            var types = new XElement(ContentTypes + "Types",
                Default("rels", "application/vnd.openxmlformats-package.relationships+xml"),
                Default("xml", "application/xml"),
                (pictures ?? new List<Tuple<int, string>>())
                    .Select(picture => Path.GetExtension(picture.Item2).TrimStart('.').ToLowerInvariant())
                    .Distinct()
                    .Select(extension => Default(extension, extension == "png" ? "image/png" : extension == "gif" ? "image/gif" : extension == "bmp" ? "image/bmp" : "image/jpeg")),
                Override("/xl/workbook.xml", "spreadsheetml.sheet.main+xml"),
                Override("/xl/styles.xml", "spreadsheetml.styles+xml"),
                Enumerable.Range(1, sheetCount).Select(index => Override("/xl/worksheets/sheet" + index + ".xml", "spreadsheetml.worksheet+xml")));
            // Must use the same condition as Save, which writes drawing1.xml only when there are
            // pictures.
            if (pictures != null && pictures.Count > 0)
            {
                types.Add(Override("/xl/drawings/drawing1.xml", "drawing+xml"));
            }
            return new XDocument(types);
        }

        static XElement Default(string extension, string contentType)
        {
            return new XElement(ContentTypes + "Default", new XAttribute("Extension", extension), new XAttribute("ContentType", contentType));
        }

        static XElement Override(string part, string contentType)
        {
            return new XElement(ContentTypes + "Override", new XAttribute("PartName", part),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument." + contentType));
        }

        static XDocument Relations(IEnumerable<XElement> relations)
        {
            return new XDocument(new XElement(PackageRelationships + "Relationships", relations));
        }

        static XElement Relation(int id, string type, string target)
        {
            return new XElement(PackageRelationships + "Relationship",
                new XAttribute("Id", "rId" + id),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + type),
                new XAttribute("Target", target));
        }

        /// <summary>
        /// The cellXfs order is the style number. Style 0 is plain, 1 the bold header on fill 2, 2
        /// the date-time format 164, 3 wrapped text, 4 the group row (same look as the header), and
        /// 5+i status i. Status i uses font 2+i and fill 3+i, because fonts 0-1 and fills 0-2 come
        /// first. Fills 0 and 1 are the two entries Excel reserves.
        /// </summary>
        static XDocument StylesDocument(IList<Tuple<string, string>> statuses)
        {
            return new XDocument(new XElement(Main + "styleSheet",
                new XElement(Main + "numFmts", new XAttribute("count", 1),
                    new XElement(Main + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "dd.mm.yyyy hh:mm"))),
                new XElement(Main + "fonts", new XAttribute("count", 2 + statuses.Count),
                    Font(false, null),
                    Font(true, null),
                    statuses.Select(colors => Font(true, colors.Item2))),
                new XElement(Main + "fills", new XAttribute("count", 3 + statuses.Count),
                    new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "none"))),
                    new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "gray125"))),
                    Fill("FFEAF2FF"),
                    statuses.Select(colors => Fill(colors.Item1))),
                new XElement(Main + "borders", new XAttribute("count", 1),
                    new XElement(Main + "border",
                        new XElement(Main + "left"), new XElement(Main + "right"),
                        new XElement(Main + "top"), new XElement(Main + "bottom"),
                        new XElement(Main + "diagonal"))),
                new XElement(Main + "cellStyleXfs", new XAttribute("count", 1), Format(0, 0, 0, false)),
                new XElement(Main + "cellXfs", new XAttribute("count", StatusStyle + statuses.Count),
                    Format(0, 0, 0, false),
                    Format(1, 2, 0, true),
                    Format(0, 0, 164, false),
                    Format(0, 0, 0, true),
                    Format(1, 2, 0, true),
                    statuses.Select((colors, index) => Format(2 + index, 3 + index, 0, false)))));
        }

        /// <summary>
        /// Alpha is dropped and written as FF, so every status colour is opaque. R 255, G 128, B 0
        /// gives "FFFF8000".
        /// </summary>
        static string Argb(System.Windows.Media.Color color)
        {
            return "FF" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        static XElement Font(bool bold, string argb)
        {
            return new XElement(Main + "font",
                bold ? new XElement(Main + "b") : null,
                new XElement(Main + "sz", new XAttribute("val", 11)),
                argb == null ? null : new XElement(Main + "color", new XAttribute("rgb", argb)),
                new XElement(Main + "name", new XAttribute("val", "Calibri")),
                new XElement(Main + "family", new XAttribute("val", 2)));
        }

        static XElement Fill(string argb)
        {
            return new XElement(Main + "fill", new XElement(Main + "patternFill",
                new XAttribute("patternType", "solid"),
                new XElement(Main + "fgColor", new XAttribute("rgb", argb)),
                new XElement(Main + "bgColor", new XAttribute("indexed", 64))));
        }

        /// <summary>
        /// Every cell is top-aligned. applyAlignment and wrapText are added only for wrapped
        /// styles.
        /// </summary>
        static XElement Format(int fontId, int fillId, int numFmtId, bool wrap)
        {
            return new XElement(Main + "xf",
                new XAttribute("numFmtId", numFmtId),
                new XAttribute("fontId", fontId),
                new XAttribute("fillId", fillId),
                new XAttribute("borderId", 0),
                new XAttribute("xfId", 0),
                fillId != 0 ? new XAttribute("applyFill", 1) : null,
                numFmtId != 0 ? new XAttribute("applyNumberFormat", 1) : null,
                wrap ? new XAttribute("applyAlignment", 1) : null,
                new XElement(Main + "alignment", new XAttribute("vertical", "top"), wrap ? new XAttribute("wrapText", 1) : null));
        }

        static XDocument WorksheetDocument(ClashSheet sheet)
        {
            var pictureRows = new HashSet<int>((sheet.Pictures ?? new List<Tuple<int, string>>()).Select(picture => picture.Item1));
            var data = new XElement(Main + "sheetData");
            for (var rowIndex = 0; rowIndex < sheet.Rows.Count; rowIndex++)
            {
                // A row with a picture is 120 pt high, so the picture fills its cell.
                var row = new XElement(Main + "row", new XAttribute("r", rowIndex + 1),
                    pictureRows.Contains(rowIndex) ? new XAttribute("ht", 120) : null,
                    pictureRows.Contains(rowIndex) ? new XAttribute("customHeight", 1) : null);
                // Styles must hold an entry for every row index. A row's array may be shorter than
                // the row, and cells past its end get style 0.
                var styles = sheet.Styles[rowIndex];
                for (var column = 0; column < sheet.Rows[rowIndex].Length; column++)
                {
                    row.Add(Cell(sheet.Rows[rowIndex][column], CellReference(column + 1, rowIndex + 1), column < styles.Length ? styles[column] : 0));
                }
                data.Add(row);
            }

            // Max needs at least one row. Every ClashSheet built here starts with a header row.
            var lastColumn = sheet.Rows.Max(row => row.Length);
            return new XDocument(new XElement(Main + "worksheet",
                new XAttribute(XNamespace.Xmlns + "r", Relationships),
                new XElement(Main + "sheetViews", new XElement(Main + "sheetView",
                    new XAttribute("workbookViewId", 0),
                    new XElement(Main + "pane",
                        new XAttribute("ySplit", sheet.FrozenRows),
                        new XAttribute("topLeftCell", "A" + (sheet.FrozenRows + 1)),
                        new XAttribute("activePane", "bottomLeft"),
                        new XAttribute("state", "frozen")))),
                new XElement(Main + "cols", sheet.Widths.Select((width, index) => new XElement(Main + "col",
                    new XAttribute("min", index + 1),
                    new XAttribute("max", index + 1),
                    new XAttribute("width", width),
                    new XAttribute("customWidth", 1)))),
                data,
                // The filter covers the header row and everything below it.
                new XElement(Main + "autoFilter", new XAttribute("ref",
                    CellReference(1, sheet.FrozenRows) + ":" + CellReference(lastColumn, Math.Max(sheet.FrozenRows, sheet.Rows.Count)))),
                pictureRows.Count > 0 ? new XElement(Main + "drawing", new XAttribute(Relationships + "id", "rId1")) : null));
        }

        /// <summary>
        /// Each picture spans exactly one cell, column C of its row: from (2, row) to (3, row + 1)
        /// in zero-based grid terms. Picture i embeds rId(i+1), which drawing1.xml.rels maps to
        /// image(i+1).
        /// </summary>
        static XDocument DrawingDocument(List<Tuple<int, string>> pictures)
        {
            return new XDocument(new XElement(SpreadsheetDrawing + "wsDr",
                new XAttribute(XNamespace.Xmlns + "xdr", SpreadsheetDrawing),
                new XAttribute(XNamespace.Xmlns + "a", Drawing),
                new XAttribute(XNamespace.Xmlns + "r", Relationships),
                pictures.Select((picture, index) => new XElement(SpreadsheetDrawing + "twoCellAnchor",
                    new XAttribute("editAs", "oneCell"),
                    Marker("from", PictureColumn - 1, picture.Item1),
                    Marker("to", PictureColumn, picture.Item1 + 1),
                    new XElement(SpreadsheetDrawing + "pic",
                        new XElement(SpreadsheetDrawing + "nvPicPr",
                            new XElement(SpreadsheetDrawing + "cNvPr", new XAttribute("id", index + 2), new XAttribute("name", "Изображение " + (index + 1))),
                            new XElement(SpreadsheetDrawing + "cNvPicPr")),
                        new XElement(SpreadsheetDrawing + "blipFill",
                            new XElement(Drawing + "blip", new XAttribute(Relationships + "embed", "rId" + (index + 1))),
                            new XElement(Drawing + "stretch", new XElement(Drawing + "fillRect"))),
                        new XElement(SpreadsheetDrawing + "spPr",
                            new XElement(Drawing + "prstGeom", new XAttribute("prst", "rect"), new XElement(Drawing + "avLst")))),
                    new XElement(SpreadsheetDrawing + "clientData")))));
        }

        static XElement Marker(string name, int column, int row)
        {
            return new XElement(SpreadsheetDrawing + name,
                new XElement(SpreadsheetDrawing + "col", column),
                new XElement(SpreadsheetDrawing + "colOff", 0),
                new XElement(SpreadsheetDrawing + "row", row),
                new XElement(SpreadsheetDrawing + "rowOff", 0));
        }

        /// <summary>
        /// Rows and Styles are parallel lists. FrozenRows is also the header row the autofilter
        /// starts from. Pictures is set only on the clash sheet.
        /// </summary>
        sealed class ClashSheet
        {
            public string Name { get; set; }
            public List<object[]> Rows { get; set; }
            /// <summary>
            /// One style array per row; cells past its end use the plain style.
            /// </summary>
            public List<int[]> Styles { get; set; }
            public double[] Widths { get; set; }
            public int FrozenRows { get; set; }
            public List<Tuple<int, string>> Pictures { get; set; }
        }
    }
}
