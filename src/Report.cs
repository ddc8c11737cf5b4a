/*
 * Builds one self-contained HTML page from a Project, the CalcResult of the calculation and the
 * Catalog, and writes it to disk; Csv exports any DataTable as CSV. Html appends to a single
 * StringBuilder in reading order: inline styles, a header with the logo embedded as a base64 data
 * URI, the input data as key-value rows, the pole route, messages and warnings, then a numbered
 * section for each result table that is not null. Every text taken from the project or results
 * passes through ValueHelper.Html before it enters the markup. Row renders one key-value line and
 * Table renders a whole DataTable, marking cells whose text starts with certain prefixes in the
 * warning colour.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace SipCalc {
    /// <summary>
    /// Отчёт и выгрузка.
    /// </summary>
    public static class Report {
        public static void Html(string path, Project p, CalcResult r, Catalog db) {
            StringBuilder sb = new StringBuilder();
            // Styles are inline in the head so the page needs no other files; the colours repeat
            // the Theme palette as literals.
            sb.Append("<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>");
            sb.Append(ValueHelper.Html(p.Name));
            sb.Append("</title><style>");
            sb.Append("body{font-family:'Segoe UI',Arial,Helvetica,sans-serif;font-size:12px;margin:0;color:#231f20}");
            sb.Append(".hdr{background:#efefef;color:#59554e;padding:14px 24px;display:flex;align-items:center;gap:18px;border-bottom:4px solid #ff4e00}");
            sb.Append(".hdr img{height:40px}.hdr .t{font-size:18px;font-weight:bold}.hdr .s{color:#7e7b76;font-size:12px}");
            sb.Append(".wrap{padding:8px 24px 24px 24px}");
            sb.Append("h1{font-size:18px;color:#59554e}h2{font-size:14px;margin-top:22px;color:#fff;background:#59554e;padding:5px 8px;border-left:6px solid #ff4e00}");
            sb.Append("table{border-collapse:collapse;margin:6px 0 12px 0}td,th{border:1px solid #d9d8d6;padding:3px 6px;vertical-align:top}");
            sb.Append("th{background:#efefef;color:#59554e}tr:nth-child(even) td{background:#f7f7f6}.warn{color:#a00}.ok{color:#060}");
            sb.Append(".foot{margin-top:28px;padding-top:8px;border-top:2px solid #ff4e00;color:#7e7b76;font-size:11px}");
            sb.Append("@media print{h2{page-break-after:avoid}table{page-break-inside:auto}}");
            sb.Append("</style></head><body>");
            // The logo bytes come from the Theme cache; when the resource is missing the header is
            // written without an image.
            var logo = Theme.LogoBytes();
            sb.Append("<div class=\"hdr\">");
            if (logo != null) sb.Append("<img alt=\"Вендор\" src=\"data:image/png;base64," + Convert.ToBase64String(logo) + "\">");
            sb.Append("<div><div class=\"t\">" + ValueHelper.Html(MainForm.AppName) + " " + MainForm.AppVersion + "</div><div class=\"s\">Разработано " +
                      ValueHelper.Html(Theme.Company) + " • " + Theme.Site + "</div></div></div>");
            sb.Append("<div class=\"wrap\">");
            sb.Append("<h1>Расчёт ВЛ с СИП: " + ValueHelper.Html(p.Name) + "</h1>");
            // The date is the moment the report is generated, not a value stored in the project;
            // the author clause appears only when Author is non-empty.
            sb.Append("<p>Дата: " + DateTime.Now.ToString("dd.MM.yyyy") + (p.Author.Length > 0 ? ". Выполнил: " + ValueHelper.Html(p.Author) : "") + "</p>");
            sb.Append("<h2>1. Исходные данные</h2><table>");
            Row(sb, "Напряжение", p.Voltage + " кВ");
            Row(sb, "Типовой проект", db.AlbumTitle(p.Album));
            Row(sb, "Провод магистрали", p.WireMark);
            Row(sb, "Арматура в спецификации", p.Maker.Length == 0 ? "по типовому проекту" : p.Maker);
            // Any TensionMode other than "clearance" is reported as stress-based, matching the
            // default "stress".
            Row(sb, "Натяжение провода", p.TensionMode == "clearance" ? "минимальное по габариту (запас " + ValueHelper.FormatNumber(p.ClearMargin, 2) + " м)" : "по допускаемым напряжениям");
            // Region numbers are shown in Roman numerals next to the wind pressure and ice
            // thickness that Calc returns for the same region.
            Row(sb, "Район по ветру", ValueHelper.Roman(p.WindRegion) + " (W0 = " + ValueHelper.FormatNumber(Calc.WindPressure(p.WindRegion), 0) + " Па)");
            Row(sb, "Район по гололёду", ValueHelper.Roman(p.IceRegion) + " (b = " + ValueHelper.FormatNumber(Calc.IceThickness(p.IceRegion), 0) + " мм)");
            Row(sb, "Тип местности", p.Terrain);
            Row(sb, "Местность", p.Populated ? "населённая" : "ненаселённая");
            Row(sb, "Температуры, °C", "мин " + ValueHelper.FormatNumber(p.TMin, 0) + ", макс " + ValueHelper.FormatNumber(p.TMax, 0) + ", ср.год. " + ValueHelper.FormatNumber(p.TAvg, 0) + ", при гололёде " + ValueHelper.FormatNumber(p.TIce, 0));
            // Shows HminEff, so a zero Hmin appears as the built-in clearance rather than as 0.
            Row(sb, "Мин. расстояние до земли", ValueHelper.FormatNumber(p.HminEff, 1) + " м");
            Row(sb, "Вводы", p.InputWire + ", средняя длина " + ValueHelper.FormatNumber(p.InputLen, 0) + " м");
            Row(sb, "cos φ / Kодн / ΔUдоп", ValueHelper.FormatNumber(p.CosPhi, 2) + " / " + ValueHelper.FormatNumber(p.Kodn, 2) + " / " + ValueHelper.FormatNumber(p.DUmax, 1) + "%");
            sb.Append("</table>");
            sb.Append("<h2>2. Трасса</h2>");
            // The route table uses column captions as headings because its column names are short
            // keys; the result tables below use ColumnName.
            Table(sb, p.PoleTable, true);
            sb.Append("<h2>3. Итоги и замечания</h2><ul>");
            foreach (string s in r.Msg) sb.Append("<li>" + ValueHelper.Html(s) + "</li>");
            sb.Append("</ul>");
            // Warnings are listed in the red warn class; an empty list prints an explicit
            // no-remarks line instead.
            if (r.Warn.Count == 0) sb.Append("<p class=\"ok\">Замечаний нет.</p>");
            else { sb.Append("<ul class=\"warn\">"); foreach (string s in r.Warn) sb.Append("<li>" + ValueHelper.Html(s) + "</li>"); sb.Append("</ul>"); }
            // Each result section is emitted only when its table exists, but section numbers are
            // fixed, so a null table leaves a gap in the numbering.
            if (r.Loads != null) { sb.Append("<h2>4. Удельные нагрузки на провод (ПУЭ гл. 2.5)</h2>"); Table(sb, r.Loads, false); }
            if (r.Sections != null) { sb.Append("<h2>5. Механический расчёт анкерных участков</h2>"); Table(sb, r.Sections, false); }
            if (r.Spans != null) { sb.Append("<h2>6. Стрелы провеса и габарит</h2>"); Table(sb, r.Spans, false); }
            if (r.Mount != null) { sb.Append("<h2>7. Монтажная таблица</h2>"); Table(sb, r.Mount, false); }
            if (r.PoleChk != null) { sb.Append("<h2>8. Нагрузки на опоры</h2>"); Table(sb, r.PoleChk, false); }
            if (r.Elec != null) { sb.Append("<h2>9. Электрический расчёт</h2>"); Table(sb, r.Elec, false); }
            if (r.Spec != null) { sb.Append("<h2>10. Спецификация</h2>"); Table(sb, r.Spec, false); }
            // The closing note on standards and assumptions is fixed text and does not depend on
            // the inputs.
            sb.Append("<p style=\"color:#555;margin-top:24px\">Расчёт выполнен по ПУЭ 7-го изд. (гл. 2.4, 2.5) с нормативной гололёдной нагрузкой, как в монтажных таблицах типовых проектов; ");
            sb.Append("местность принята ровной, высота подвеса - по типу опоры. Состав узлов и расчётные пролёты взяты из справочников программы по выбранному альбому, ");
            sb.Append("перед выпуском документации сверьте их с альбомом и каталогом поставщика.</p>");
            sb.Append("<div class=\"foot\">Отчёт сформирован программой " + ValueHelper.Html(MainForm.AppName) + " " + MainForm.AppVersion + ". Разработчик - " +
                      ValueHelper.Html(Theme.Company) + ", " + Theme.SiteUrl + "</div>");
            sb.Append("</div></body></html>");
            // UTF-8 with a byte-order mark, matching the charset declared in the head.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Both key and value are HTML-escaped, so text with '&lt;' or '&amp;' shows literally.
        /// </summary>
        static void Row(StringBuilder sb, string k, string v) {
            sb.Append("<tr><th style=\"text-align:left\">" + ValueHelper.Html(k) + "</th><td>" + ValueHelper.Html(v) + "</td></tr>");
        }

        /// <summary>
        /// useCaption picks the heading text: Caption for the pole table, ColumnName for calculated
        /// tables.
        /// </summary>
        static void Table(StringBuilder sb, DataTable t, bool useCaption) {
            sb.Append("<table><tr>");
            foreach (DataColumn c in t.Columns) sb.Append("<th>" + ValueHelper.Html(useCaption ? c.Caption : c.ColumnName) + "</th>");
            sb.Append("</tr>");
            foreach (DataRow r in t.Rows) {
                // Rows marked deleted but not yet accepted are skipped, because reading a deleted
                // row's values throws.
                if (r.RowState == DataRowState.Deleted) continue;
                sb.Append("<tr>");
                foreach (DataColumn c in t.Columns) {
                    string s = ValueHelper.ToText(r[c]);
                    string cls = "";
                    // Highlighting depends only on the cell text starting with one of these
                    // prefixes, so a flagged result must keep that word at the very start; a cell
                    // beginning "МАЛ" gets the warn class, while one where "МАЛ" comes later does
                    // not.
                    if (s.StartsWith("ПРЕВЫШ") || s.StartsWith("МАЛ") || s.StartsWith("ТОК") || s.StartsWith("ΔU >")) cls = " class=\"warn\"";
                    sb.Append("<td" + cls + ">" + ValueHelper.Html(s) + "</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</table>");
        }

        /// <summary>
        /// Thin wrapper so callers export through Report; the CSV layout is whatever
        /// ValueHelper.WriteCsv writes.
        /// </summary>
        public static void Csv(string path, DataTable t) { ValueHelper.WriteCsv(t, path); }
    }
}
