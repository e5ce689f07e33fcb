/*
 * Builds one self-contained HTML page from a list of clashes: a title, count tiles, a clickable
 * list, then one card per clash. A group overview card is inserted wherever a run of clashes from
 * the same group begins. Build marks those run starts in an array indexed like the clash list, and
 * both the list pass and the card pass read that array, so the list links (#gN, #cN) match the
 * card ids. Pictures are read from disk, scaled and embedded as base64 JPEG data URIs, so the page
 * needs no companion files. Colours come from the palette through CSS variables, and every text
 * value passes through E for HTML encoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Media.Imaging;
using Evdefen.UI;

namespace Evdefen.Commands.Collisions
{
    // Самодостаточный отчёт для заказчика: фото коллизий встроены в страницу,
    // цвета те же, что и на экране.
    static class ClashHtmlExport
    {
        /// <summary>
        /// Width in pixels at which pictures are decoded. BitmapImage keeps the aspect ratio when
        /// only the width is set, so this caps how large each embedded picture gets.
        /// </summary>
        const int ImageWidth = 640;

        // Группа выводится одним общим видом перед первой коллизией своего отрезка
        // в порядке отчёта.
        public static string Build(IList<ClashItem> clashes, ClashExportInfo info, Func<ClashItem, ClashActivity> lastComment, Func<ClashItem, ClashExportGroup> groupOf)
        {
            // Заголовок группы ставится там, где начинается её отрезок:
            // группа коллизии отличается от группы предыдущей.
            var groups = new ClashExportGroup[clashes.Count];
            // The group of the preceding clash is tracked even when it is null, so a clash without
            // a group breaks a run. For example, groups A, A, null, A give headers at index 0 and
            // at index 3.
            ClashExportGroup previous = null;
            for (var index = 0; index < clashes.Count; index++)
            {
                var group = groupOf != null ? groupOf(clashes[index]) : null;
                // Groups are compared by reference, so groupOf must return the same instance for
                // every clash of one group. Equal but distinct objects would each start a new
                // header.
                if (group != null && !ReferenceEquals(group, previous))
                {
                    groups[index] = group;
                }
                previous = group;
            }

            var html = new StringBuilder();
            html.Append("<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>").Append(E(info.Title)).Append("</title><style>").Append(CssFor(EvdefenPalette.Current)).Append("</style></head><body><div class=\"page\">");

            html.Append("<h1>").Append(E(info.Title)).Append("</h1><div class=\"sub\">").Append(E(Subtitle(info))).Append("</div>");

            // These counts cover the whole passed list, regardless of grouping. One clash is never
            // counted as both fresh and old, because ShowAge excludes new clashes.
            var active = clashes.Count(x => x.Status == ClashStatus.Active);
            var fresh = clashes.Count(x => x.IsNew);
            var old = clashes.Count(x => x.IsOld);
            html.Append("<div class=\"kpis\">")
                .Append(Kpi("Активных", active, Hex(ClashPalette.ActiveForeground)))
                .Append(Kpi("Новых с прошлой версии", fresh, EvdefenPalette.Hex(EvdefenPalette.Primary)))
                .Append(Kpi("Старше " + ClashItem.AgeAlertDays + " дн.", old, Hex(ClashPalette.ActiveForeground)))
                .Append(Kpi("Всего в выгрузке", clashes.Count, Hex(ClashPalette.Text)))
                .Append("</div>");

            // Список открывается сразу: заказчик видит номера и статусы без прокрутки.
            html.Append("<div class=\"card\"><b>Список</b><table class=\"list\"><tr><th>Коллизия</th><th>Тест</th><th>Оси</th><th>Назначено</th><th>Статус</th></tr>");
            for (var index = 0; index < clashes.Count; index++)
            {
                var c = clashes[index];
                if (groups[index] != null)
                {
                    // The group row links to the anchor index+1, which is the position of the
                    // group's first clash and not a running group counter. AppendGroup writes the
                    // same anchor in the second loop.
                    html.Append("<tr class=\"grp\"><td colspan=\"5\"><a href=\"#g").Append(index + 1).Append("\">Группа «").Append(E(groups[index].Name)).Append("»</a> <span class=\"muted\">· ").Append(groups[index].Count).Append(" в выгрузке</span></td></tr>");
                }
                // The number is the clash's 1-based position in the list. AppendCard reuses the
                // same number as the card id, so the link lands on that card.
                html.Append("<tr><td>").Append(index + 1).Append(". <a href=\"#c").Append(index + 1).Append("\">").Append(E(c.Name)).Append("</a>").Append(Badge(c)).Append("</td><td>").Append(E(c.TestName)).Append("</td><td>").Append(E(c.GridLocation)).Append("</td><td>").Append(E(c.AssignedDepartment)).Append("</td><td>").Append(Pill(c.Status, c.StatusText)).Append("</td></tr>");
            }
            html.Append("</table></div>");

            // Second pass over the same indices: a group card is written immediately before the
            // card of the clash that opens its run, so the card order mirrors the list above.
            for (var index = 0; index < clashes.Count; index++)
            {
                if (groups[index] != null)
                {
                    AppendGroup(html, groups[index], index + 1);
                }
                // lastComment is optional. Without the delegate, every card shows the "no
                // comments" placeholder.
                AppendCard(html, clashes[index], index + 1, lastComment != null ? lastComment(clashes[index]) : null);
            }

            html.Append("<div class=\"footer\">").Append(E(EvdefenProduct.Name)).Append(" · менеджер коллизий</div></div></body></html>");
            return html.ToString();
        }

        static void AppendGroup(StringBuilder html, ClashExportGroup group, int anchor)
        {
            // A null result means the file is missing or could not be decoded, and a placeholder
            // block replaces the img tag.
            var image = ImageData(group.ImagePath);
            // The count shown is group.Count as supplied by the caller. It is not recomputed from
            // the clashes in this run.
            html.Append("<div class=\"card group\" id=\"g").Append(anchor).Append("\"><div class=\"head\"><div><b class=\"name\">Группа «").Append(E(group.Name)).Append("»</b><div class=\"muted\">")
                .Append(E(Join(" · ", group.Test, "общий вид · коллизий в выгрузке: " + group.Count)))
                .Append("</div></div></div>")
                .Append(image == null ? "<div class=\"noimg wide\">Нет изображения</div>" : "<img class=\"wide\" src=\"" + image + "\">")
                .Append("</div>");
        }

        static void AppendCard(StringBuilder html, ClashItem c, int number, ClashActivity comment)
        {
            // Card header: the number and name, then the new or age badge, then the test and group
            // names with blank parts dropped. The status pill is placed on the right by the flex
            // layout of .head.
            html.Append("<div class=\"card clash\" id=\"c").Append(number).Append("\"><div class=\"head\"><div><b class=\"name\">").Append(number).Append(". ").Append(E(c.Name)).Append("</b>").Append(Badge(c)).Append("<div class=\"muted\">")
                .Append(E(Join(" · ", c.TestName, c.GroupName)))
                .Append("</div></div>").Append(Pill(c.Status, c.StatusText)).Append("</div><div class=\"body\">");

            var image = ImageData(c.ImagePath);
            html.Append("<div class=\"pics\">").Append(image == null ? "<div class=\"noimg\">Нет изображения</div>" : "<img src=\"" + image + "\">");
            html.Append("</div>");

            // Element 1 and element 2 are shown side by side. Row prints a dash for any null
            // value, including when an element itself is null, through the ?. operator.
            html.Append("<div class=\"info\"><table><tr><th></th><th class=\"el\">ЭЛЕМЕНТ 1</th><th class=\"el\">ЭЛЕМЕНТ 2</th></tr>")
                .Append(Row("Модель", c.Element1?.ModelName, c.Element2?.ModelName))
                .Append(Row("Категория", c.Element1?.Category, c.Element2?.Category))
                .Append(Row("Семейство", c.Element1?.Family, c.Element2?.Family))
                .Append(Row("Тип", c.Element1?.Type, c.Element2?.Type))
                .Append("<tr><td class=\"muted\">ID</td><td><b>").Append(Id(c.Element1)).Append("</b></td><td><b>").Append(Id(c.Element2)).Append("</b></td></tr></table>");

            // Fact returns an empty string for blank values, so missing facts vanish instead of
            // showing empty labels. The detection date is written day.month.year with the
            // invariant culture.
            html.Append("<div class=\"facts\">")
                .Append(Fact("Оси", c.GridLocation))
                .Append(Fact("Уровень", c.LayerSummary))
                .Append(Fact("Назначено", c.AssignedDepartment))
                .Append(Fact("Найдена", c.DetectedAt?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)))
                .Append(Fact("Точка", c.ClashPointText))
                .Append("</div>");

            // When a comment exists, its date, time and author go in one muted line and its text
            // on the next, both encoded. The three closing divs end the info block, the body and
            // the card.
            html.Append("<div class=\"comment\">").Append(comment == null ? "<span class=\"muted\">Комментариев нет</span>" : "<span class=\"muted\">" + E(comment.CreatedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " · " + comment.Author) + "</span><br>" + E(comment.Text)).Append("</div>")
                .Append("</div></div></div>");
        }

        static string ImageData(string path)
        {
            // Returns null without any decoding when the path is blank or no file exists there.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not kept open after
                // this method returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = ImageWidth;
                bitmap.EndInit();

                // The source is re-encoded as JPEG whatever its original format, so every data URI
                // below uses the image/jpeg type.
                var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is UnauthorizedAccessException || ex is FileFormatException)
            {
                // File, format and access failures fall back to the placeholder, the same as a
                // missing file.
                return null;
            }
        }

        internal static string Subtitle(ClashExportInfo info)
        {
            // Parts are joined with " · " and blank ones are dropped. The version part appears
            // only when Version is non-blank, with the previous version date appended as
            // year.month.day. The export time is always present and is taken from the local clock
            // when this runs.
            return Join(" · ",
                Prefix("Проект ", info.Project),
                string.IsNullOrWhiteSpace(info.Version) ? null : "версия " + info.Version + (info.PreviousVersion != null ? " (прошлая — " + info.PreviousVersion.Value.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture) + ")" : ""),
                Prefix("фильтры: ", info.Filters),
                "выгружено " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
        }

        static string Badge(ClashItem c)
        {
            // A new clash gets only the "new" badge and never an age. Otherwise the age badge
            // appears only when ShowAge holds.
            if (c.IsNew)
            {
                return "<span class=\"badge new\">Новая</span>";
            }
            if (!c.ShowAge)
            {
                return "";
            }
            // The colour follows AgeLevel: 2 uses the Active colours, 1 the Approved colours, and
            // 0 a neutral divider and muted pair. For example, with AgeAlertDays at 30, an age of
            // 20 days gives level 1.
            var style = c.AgeLevel == 2 ? Colors(ClashPalette.ActiveBackground, ClashPalette.ActiveForeground) : c.AgeLevel == 1 ? Colors(ClashPalette.ApprovedBackground, ClashPalette.ApprovedForeground) : "background:" + EvdefenPalette.Hex(EvdefenPalette.Divider) + ";color:" + EvdefenPalette.Hex(EvdefenPalette.Muted);
            return "<span class=\"badge\" style=\"" + style + "\">" + E(c.AgeText) + "</span>";
        }

        static string Pill(ClashStatus status, string text)
        {
            // Background, text and dot colours all come from ClashPalette by status. Any status
            // other than Fixed, Approved or Checked gets the Active colours.
            return "<span class=\"pill\" style=\"" + Colors(ClashPalette.BackgroundOf(status), ClashPalette.ForegroundOf(status)) + "\"><i style=\"background:" + Hex(ClashPalette.AccentOf(status)) + "\"></i>" + E(text) + "</span>";
        }

        static string Kpi(string label, int value, string color)
        {
            // color must already be a CSS colour string, such as the output of Hex. The integer
            // value is written without formatting.
            return "<div class=\"kpi\"><span>" + E(label) + "</span><b style=\"color:" + color + "\">" + value + "</b></div>";
        }

        static string Row(string label, string first, string second)
        {
            return "<tr><td class=\"muted\">" + E(label) + "</td><td>" + E(first ?? "—") + "</td><td>" + E(second ?? "—") + "</td></tr>";
        }

        static string Fact(string label, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : "<span><span class=\"muted\">" + E(label) + "</span> " + E(value) + "</span>";
        }

        static string Id(ClashElement element)
        {
            return element != null && element.ElementId > 0 ? element.ElementId.ToString(CultureInfo.InvariantCulture) : "—";
        }

        static string Colors(System.Windows.Media.SolidColorBrush background, System.Windows.Media.SolidColorBrush foreground)
        {
            return "background:" + Hex(background) + ";color:" + Hex(foreground);
        }

        static string Hex(System.Windows.Media.SolidColorBrush brush)
        {
            // Alpha is dropped, so a translucent brush is written as an opaque colour. For
            // example, R=255, G=0, B=16 gives "#FF0010".
            return "#" + brush.Color.R.ToString("X2") + brush.Color.G.ToString("X2") + brush.Color.B.ToString("X2");
        }

        static string Prefix(string prefix, string value)
        {
            // Returns null for a blank value, so Join then drops the whole part, label included.
            return string.IsNullOrWhiteSpace(value) ? null : prefix + value;
        }

        static string Join(string separator, params string[] parts)
        {
            // Null and whitespace parts are filtered out before joining, so no doubled or trailing
            // separators appear.
            return string.Join(separator, parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        static string E(string value)
        {
            // Null becomes empty, and &, <, > and quotes are encoded, so values can sit in element
            // text and in double-quoted attributes without breaking the markup.
            return WebUtility.HtmlEncode(value ?? "");
        }

        // Цвета экрана и HTML собираются из одной таблицы EvdefenPalette — отчёт заказчику
        // выглядит так же, как окно, нарисованное этими же цветами.
        // Для печати подставляется светлая тема.
        static string CssFor(EvdefenPaletteTheme t)
        {
            // Finds the non-dark theme with the current theme's Id, or else the first theme in the
            // list. It is used only inside the print media block.
            var light = EvdefenPalette.Themes.FirstOrDefault(x => !x.IsDark && x.Id == t.Id) ?? EvdefenPalette.Themes[0];
            string Vars(EvdefenPaletteTheme x)
            {
                return "--text:" + EvdefenPalette.Hex(x.Text) + ";--muted:" + EvdefenPalette.Hex(x.Muted) + ";--border:" + EvdefenPalette.Hex(x.Edge) + ";--soft:" + EvdefenPalette.Hex(x.Panel) + ";--primary:" + EvdefenPalette.Hex(x.Primary) + ";--bg:" + EvdefenPalette.Hex(x.Window) + ";--card:" + EvdefenPalette.Hex(x.Surface) + ";--accent:" + EvdefenPalette.Hex(x.AccentSelected) + ";--divider:" + EvdefenPalette.Hex(x.Divider) + ";";
            }
            var css = Css;
            // «Квадратные углы» распространяются и на отчёт.
            if (EvdefenPalette.SquareCorners)
            {
                // Every border-radius given in pixels becomes 0. The dots' 50% radius does not
                // match the pattern and stays round.
                css = System.Text.RegularExpressions.Regex.Replace(css, @"border-radius:\d+px", "border-radius:0");
            }
            // Screen variables come first, and the print block redefines the same names after the
            // stylesheet, so when printing the later :root values win.
            return ":root{" + Vars(t) + "}" + css + "@media print{:root{" + Vars(light) + "}}";
        }

        // Все цвета — только через переменные: экранный и печатный варианты одного отчёта
        // различаются ровно одним блоком :root.
        const string Css =
@"
body{margin:0;background:var(--bg);font:13px 'Segoe UI',Arial,sans-serif;color:var(--text)}
.page{max-width:1000px;margin:24px auto;padding:0 16px}
h1{font-size:22px;margin:0}.sub{color:var(--muted);margin-top:4px}
.card{background:var(--card);border:1px solid var(--border);border-radius:9px;padding:16px;margin-top:14px}
.kpis{display:flex;gap:10px;margin-top:14px}.kpi{flex:1;background:var(--card);border:1px solid var(--border);border-radius:9px;padding:12px 14px}
.kpi span{color:var(--muted);font-size:12px}.kpi b{display:block;font-size:24px;margin-top:4px}
.pill{display:inline-flex;align-items:center;gap:6px;padding:2px 10px;border-radius:12px;font-size:11px;font-weight:600;white-space:nowrap}
.pill i{width:7px;height:7px;border-radius:50%;display:inline-block}
.badge{display:inline-block;padding:0 6px;border-radius:8px;font-size:10px;font-weight:600;margin-left:6px;vertical-align:1px}
.badge.new{background:var(--accent);color:var(--primary)}
table{width:100%;border-collapse:collapse}th{background:var(--soft);color:var(--muted);font-size:11px;text-align:left;padding:7px 10px;border-bottom:1px solid var(--divider)}
td{padding:7px 10px;border-bottom:1px solid var(--divider);vertical-align:top}
.list{margin-top:8px}.list a{color:var(--text);text-decoration:none}.list a:hover{color:var(--primary)}
.muted{color:var(--muted);font-size:11px}.el{color:var(--primary)}
.head{display:flex;justify-content:space-between;align-items:center;gap:12px}.name{font-size:15px}
.body{display:flex;gap:16px;margin-top:12px}
.pics{width:320px;flex:none}.pics img,.noimg{display:block;width:320px;height:320px;object-fit:contain;background:var(--soft);border-radius:7px}
.group{border-left:4px solid var(--primary)}.group .wide{display:block;width:100%;height:420px;object-fit:contain;background:var(--soft);border-radius:7px;margin-top:12px}
.list .grp td{background:var(--soft);font-weight:600}.list .grp a{color:var(--primary)}
.noimg{display:flex;align-items:center;justify-content:center;color:var(--muted)}
.info{flex:1;min-width:0}.facts{display:flex;flex-wrap:wrap;gap:6px 16px;margin-top:10px}
.comment{margin-top:10px;padding:8px 10px;background:var(--soft);border-radius:7px}
.footer{color:var(--muted);font-size:11px;text-align:center;margin:20px 0}
@media print{body{background:var(--bg)}.page{margin:0;max-width:none}.card,.kpi{break-inside:avoid}.clash,.group{break-inside:avoid}.group{break-after:avoid}}
";
    }
}
