/*
 * Builds one self-contained HTML document from a project, its calculation results and the catalog,
 * and writes it to disk. The document holds a title page, the volume contents, a calculation note
 * and an equipment specification. Write puts the title page straight into the visible #out
 * container. Every other section goes into a hidden #src container as a .part div, whose data
 * attributes carry the stamp fields. Small helpers append headings, paragraphs and numbered tables
 * to the shared StringBuilder, passing one table counter by reference. On load the embedded script
 * lays each part onto framed, stamped A4 sheets, numbers them, fills the sheet counts in the
 * contents and then removes #src.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace SipCalc
{
    /// <summary>
    /// Документ по ГОСТ Р 21.101-2020: титульный лист, содержание тома, расчёты и спецификация.
    /// Единый HTML-файл на листах A4: каждый .sheet печатается на отдельной странице (@page), рамка с полем подшивки
    /// 20 мм слева и 5 мм с остальных сторон, основной штамп формы 5 на первом листе раздела и формы 6 на последующих.
    /// Каждая таблица попадает в скрытый исходник, который сценарий делит по листам
    /// (с повторением шапки записью «Продолжение таблицы N»).
    /// </summary>
    public static class GostDoc
    {
        private const string Css =
            "\n@page p{size:210mm 297mm;margin:0}\n@page l{size:297mm 210mm;margin:0}\n" +
            "html,body{margin:0;padding:0}\n" +
            "body{background:#8c8c8c;font-family:'GOST type A','GOST Type A','ISOCPEUR',Arial,Helvetica,sans-serif;" +
            "color:#000;font-size:12pt}\n" +
            ".bar{background:#59554e;color:#fff;font:13px 'Segoe UI',Arial,sans-serif;padding:8px 14px;border-bottom:3px solid #ff4e00}\n" +
            "#src{position:absolute;left:-5000mm;top:0;width:262mm}\n" +
            ".sheet{position:relative;background:#fff;margin:8mm auto;box-shadow:0 1mm 4mm rgba(0,0,0,.4);" +
            "overflow:hidden;break-after:page;page-break-after:always}\n" +
            ".sheet.p{width:210mm;height:297mm;page:p}\n.sheet.l{width:297mm;height:210mm;page:l}\n" +
            ".sheet:last-child{break-after:auto;page-break-after:auto}\n" +
            ".frame{position:absolute;left:20mm;top:5mm;right:5mm;bottom:5mm;border:.6mm solid #000}\n" +
            ".cnt{position:absolute;left:25mm;top:10mm;overflow:hidden}\n" +
            ".p .cnt{width:175mm}.l .cnt{width:262mm}\n" +
            ".p .cnt.f5{height:237mm}.p .cnt.f6{height:262mm}\n" +
            ".l .cnt.f5{height:150mm}.l .cnt.f6{height:175mm}\n" +
            "h2{font-size:13pt;font-weight:bold;margin:0 0 3mm 0;padding-top:2mm}\n" +
            "p{margin:0 0 2mm 0;text-indent:12.5mm;text-align:justify;line-height:1.3}\n" +
            "p.cap,p.li,p.cont,p.small{text-indent:0}\n" +
            "p.cap{margin:2mm 0 1mm 0}\np.cont{margin:0 0 1mm 0;font-style:italic}\n" +
            "p.small{font-size:9pt;color:#333;margin-top:4mm}\n" +
            "table.t{border-collapse:collapse;width:100%;table-layout:fixed;margin:0 0 3mm 0}\n" +
            "table.t th,table.t td{border:.3mm solid #000;padding:.6mm 1mm;vertical-align:top;" +
            "overflow-wrap:break-word;word-wrap:break-word}\n" +
            "table.t th{font-weight:normal;text-align:center;vertical-align:middle}\n" +
            "table.d{font-size:8.5pt}table.d td{text-align:center}\n" +
            "table.kv{font-size:10.5pt}\n" +
            "table.toc{font-size:11pt}table.toc td{height:8mm;vertical-align:middle}\n" +
            "table.spec{font-size:9.5pt}\n" +
            "table.spec tr.sh th{height:15mm;font-size:8pt;padding:.4mm}\n" +
            "table.spec tr.nums th{height:4.5mm;padding:0}\n" +
            "table.spec td{height:8mm;vertical-align:middle}\n" +
            "table.spec td.c{text-align:center}table.spec td.nt{font-size:8pt}\n" +
            "table.spec tr.sec td{text-align:center}\n" +
            "td.w{font-weight:bold}\n" +
            // основной штамп, прижат к правому нижнему краю рамки
            ".st{position:absolute;right:5mm;bottom:5mm;width:185mm;border-collapse:collapse;" +
            "table-layout:fixed;font-size:7.5pt;background:#fff}\n" +
            ".st td{border:.3mm solid #000;padding:0 .6mm;height:5mm;line-height:4.6mm;" +
            "overflow:hidden;white-space:nowrap;text-align:center}\n.st td.l{text-align:left}\n" +
            ".st{outline:.6mm solid #000}\n" +
            ".st td.big{font-size:12pt;white-space:normal;line-height:1.15}\n" +
            ".st td.nm{font-size:9pt;white-space:normal;line-height:1.2;vertical-align:middle}\n" +
            ".st td.org{font-size:8pt;white-space:normal;line-height:1.15}\n" +
            // колонка подшивки слева от рамки
            ".bind{position:absolute;left:8mm;bottom:5mm;width:12mm;height:85mm;border:.6mm solid #000;border-right:none}\n" +
            ".bind div{position:absolute;left:0;width:12mm;border-top:.3mm solid #000}\n" +
            ".bind span{position:absolute;left:0;bottom:0;width:5mm;height:100%;border-right:.3mm solid #000;" +
            "writing-mode:vertical-rl;transform:rotate(180deg);font-size:7pt;text-align:center;line-height:5mm}\n" +
            // титульный лист
            ".title .tl{position:absolute;left:25mm;top:10mm;width:175mm;height:277mm;text-align:center}\n" +
            ".title .org{margin-top:8mm;font-size:13pt}\n" +
            ".title .cust{margin-top:6mm;font-size:12pt}\n" +
            ".title .obj{margin-top:45mm;font-size:16pt;font-weight:bold;padding:0 10mm}\n" +
            ".title .stg{margin-top:22mm;font-size:16pt;letter-spacing:.5mm}\n" +
            ".title .dn{margin-top:10mm;font-size:14pt;padding:0 10mm}\n" +
            ".title .dn2{margin-top:4mm;font-size:13pt}\n" +
            ".title .cd{margin-top:12mm;font-size:16pt;font-weight:bold}\n" +
            ".title .sig{margin:34mm auto 0 auto;font-size:12pt;border-collapse:collapse}\n" +
            ".title .sig td{padding:4mm 2mm 0 2mm;text-align:left}\n" +
            ".title .sig td.ln{width:40mm;border-bottom:.3mm solid #000}\n" +
            ".title .city{position:absolute;bottom:4mm;width:100%;font-size:12pt}\n" +
            "@media print{body{background:#fff}.noprint{display:none}.sheet{margin:0;box-shadow:none}}\n";

        /// <summary>
        /// Layout script: flow(part) moves the part's children, in order, into the current sheet's
        /// content box. over() reports overflow when scrollHeight exceeds clientHeight by more than
        /// 1 px. A block that overflows a non-empty sheet moves to a new sheet. Before that,
        /// carry() brings the trailing class-h headings along, but never empties the old sheet.
        /// Tables are rebuilt as shells of cloned colgroup and thead and filled row by row. On
        /// overflow, the row and any trailing class-sec rows go into a new shell on the next sheet.
        /// A continuation line precedes that shell when the table has data-n and the earlier shell
        /// kept rows.
        /// </summary>
        private const string Js =
            "\n(function(){\nvar out=document.getElementById('out');\n" +
            "function el(t,c,h){var e=document.createElement(t);if(c)e.className=c;if(h!=null)e.innerHTML=h;return e;}\n" +
            "function esc(s){return (s||'').replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');}\n" +
            "function stamp5(d){\n" +
            " var cols=[7,10,10,10,15,10,70,15,15,20],cg='<colgroup>';\n" +
            " for(var i=0;i<cols.length;i++)cg+='<col style=\"width:'+cols[i]+'mm\">';cg+='</colgroup>';\n" +
            " var e6='<td></td><td></td><td></td><td></td><td></td><td></td>';\n" +
            " function role(r,n){return '<td colspan=\"2\" class=\"l\">'+r+'</td><td colspan=\"2\" class=\"l\">'+esc(n)+'</td><td></td><td></td>';}\n" +
            " return '<table class=\"st f5\">'+cg+\n" +
            " '<tr>'+e6+'<td colspan=\"4\" rowspan=\"3\" class=\"big\">'+esc(d.code)+'</td></tr>'+\n" +
            " '<tr>'+e6+'</tr>'+\n" +
            " '<tr><td>Изм.</td><td>Кол.уч</td><td>Лист</td><td>№док.</td><td>Подп.</td><td>Дата</td></tr>'+\n" +
            " '<tr>'+role('Разраб.',d.dev)+'<td rowspan=\"5\" class=\"nm\">'+esc(d.obj)+'<br><br>'+esc(d.name)+'</td><td>Стадия</td><td>Лист</td><td>Листов</td></tr>'+\n" +
            " '<tr>'+role('Пров.',d.chk)+'<td>'+esc(d.stage)+'</td><td class=\"sn\"></td><td class=\"sc\"></td></tr>'+\n" +
            " '<tr>'+role('','')+'<td colspan=\"3\" rowspan=\"3\" class=\"org\">'+esc(d.org)+'</td></tr>'+\n" +
            " '<tr>'+role('Н.контр.',d.norm)+'</tr>'+\n" +
            " '<tr>'+role('ГИП',d.gip)+'</tr></table>';\n}\n" +
            "function stamp6(d){\n" +
            " var cols=[7,10,10,10,15,10,113,10],cg='<colgroup>';\n" +
            " for(var i=0;i<cols.length;i++)cg+='<col style=\"width:'+cols[i]+'mm\">';cg+='</colgroup>';\n" +
            " var e6='<td></td><td></td><td></td><td></td><td></td><td></td>';\n" +
            " return '<table class=\"st f6\">'+cg+\n" +
            " '<tr>'+e6+'<td rowspan=\"3\" class=\"big\">'+esc(d.code)+'</td><td>Лист</td></tr>'+\n" +
            " '<tr>'+e6+'<td rowspan=\"2\" class=\"sn\" style=\"font-size:10pt\"></td></tr>'+\n" +
            " '<tr><td>Изм.</td><td>Кол.уч</td><td>Лист</td><td>№док.</td><td>Подп.</td><td>Дата</td></tr></table>';\n}\n" +
            "function bind(){\n" +
            " return '<div class=\"bind\"><div style=\"bottom:0;height:25mm;border-top:none\"><span>Инв. № подл.</span></div>'+\n" +
            " '<div style=\"bottom:25mm;height:35mm\"><span>Подп. и дата</span></div>'+\n" +
            " '<div style=\"bottom:60mm;height:25mm\"><span>Взам. инв. №</span></div></div>';\n}\n" +
            "function sheet(part,first){\n" +
            " var d=part.dataset,s=el('div','sheet '+d.o);\n" +
            " s.innerHTML='<div class=\"frame\"></div>'+bind()+(first?stamp5(d):stamp6(d));\n" +
            " var c=el('div','cnt '+(first?'f5':'f6'));s.appendChild(c);out.appendChild(s);\n" +
            " part._sheets.push(s);return c;\n}\n" +
            "function over(c){return c.scrollHeight>c.clientHeight+1;}\n" +
            "function isHead(e){return e&&e.classList&&e.classList.contains('h');}\n" +
            "function flow(part){\n" +
            " part._sheets=[];var c=sheet(part,true);\n" +
            " var blocks=[].slice.call(part.children);\n" +
            " function next(){c=sheet(part,false);return c;}\n" +
            " function carry(){ // перенос висячих заголовков на новый лист\n" +
            "  var moved=[];while(c.lastElementChild&&isHead(c.lastElementChild)&&c.children.length>1){moved.unshift(c.lastElementChild);c.removeChild(c.lastElementChild);}\n" +
            "  next();for(var i=0;i<moved.length;i++)c.appendChild(moved[i]);\n }\n" +
            " for(var b=0;b<blocks.length;b++){\n" +
            "  var blk=blocks[b];\n" +
            "  if(blk.tagName==='TABLE'){\n" +
            "   var head=blk.tHead,rows=[].slice.call(blk.tBodies[0].rows),n=blk.getAttribute('data-n');\n" +
            "   var cg=blk.querySelector('colgroup');\n" +
            "   function shell(){var t=blk.cloneNode(false);if(cg)t.appendChild(cg.cloneNode(true));t.appendChild(head.cloneNode(true));var tb=document.createElement('tbody');t.appendChild(tb);c.appendChild(t);return tb;}\n" +
            "   var tb=shell();\n" +
            "   if(over(c)){c.removeChild(tb.parentNode);carry();tb=shell();}\n" +
            "   for(var i=0;i<rows.length;i++){\n" +
            "    tb.appendChild(rows[i]);\n" +
            "    if(over(c)&&tb.rows.length>0){\n" +
            "     tb.removeChild(rows[i]);\n" +
            "     var keep=[];while(tb.rows.length>0&&tb.rows[tb.rows.length-1].classList.contains('sec')){keep.unshift(tb.rows[tb.rows.length-1]);tb.removeChild(tb.rows[tb.rows.length-1]);}\n" +
            "     if(tb.rows.length===0){c.removeChild(tb.parentNode);carry();}else next();\n" +
            "     if(n&&tb.rows.length>0)c.appendChild(el('p','cont','Продолжение таблицы '+n));\n" +
            "     tb=shell();for(var k=0;k<keep.length;k++)tb.appendChild(keep[k]);tb.appendChild(rows[i]);\n" +
            "    }\n   }\n" +
            "  }else{\n" +
            "   c.appendChild(blk);\n" +
            "   if(over(c)&&c.children.length>1){c.removeChild(blk);carry();c.appendChild(blk);}\n" +
            "  }\n }\n" +
            " var n=part._sheets.length;\n" +
            " for(var j=0;j<n;j++){var sn=part._sheets[j].querySelector('.sn');if(sn)sn.textContent=String(j+1);}\n" +
            " var sc=part._sheets[0].querySelector('.sc');if(sc)sc.textContent=String(n);\n" +
            " return n;\n}\n" +
            "var parts=[].slice.call(document.querySelectorAll('#src .part')),cnt={};\n" +
            "for(var i=0;i<parts.length;i++)cnt[parts[i].id]=flow(parts[i]);\n" +
            "var cells=document.querySelectorAll('[data-cnt]');\n" +
            "for(var j=0;j<cells.length;j++){var v=cnt[cells[j].getAttribute('data-cnt')];if(v)cells[j].textContent=v+' л.';}\n" +
            "var src=document.getElementById('src');src.parentNode.removeChild(src);\n" +
            "})();\n";

        /// <summary>
        /// Maps a few maker codes to the name printed in the supplier column. "ГОСТ" gives an empty
        /// string, so standard-made items show no manufacturer. Any other value, including an empty
        /// one, is returned unchanged. Used for the fittings line of the input table and for every
        /// specification row.
        /// </summary>
        public static string Supplier(string s)
        {
            switch (s)
            {
                case "СКАТ": return "ООО «Примерлайн»";
                case "ТЭМЗ": return "ООО «ТЭМЗ»";
                case "ENSTO": return "ENSTO (ЭНЕРВИК)";
                case "ГОСТ": return "";                 // изделия по ГОСТ — без завода-изготовителя
                default: return s;
            }
        }

        /// <summary>
        /// Escapes through ValueHelper.Html after turning null into an empty string, so unset
        /// project fields can be passed directly.
        /// </summary>
        private static string H(string s) { return ValueHelper.Html(s ?? ""); }
        /// <summary>
        /// Returns the trimmed value, or def when the value is null or only whitespace; e.g. "
        /// 12-34 " gives "12-34", while "   " gives def.
        /// </summary>
        private static string Or(string v, string def) { return v == null || v.Trim().Length == 0 ? def : v.Trim(); }

        /// <summary>
        /// Only the exact string "0.4" selects the insulated self-supporting wire title. Any other
        /// voltage string is inserted as written, e.g. "10" gives the covered-wire title with "10
        /// кВ".
        /// </summary>
        public static string DocTitle(Project p)
        {
            return p.Voltage == "0.4"
                ? "Воздушная линия 0,4 кВ с самонесущим изолированным проводом"
                : "Воздушная линия " + p.Voltage + " кВ с защищённым проводом";
        }

        public static void Write(string path, Project p, CalcResult r, Catalog db)
        {
            // Blank fields fall back to a placeholder cipher, the project name as object, the
            // current year and stage "Р". The cipher is the root of every designation: the
            // contents gets "-С", the calculation part ".РР" and the specification ".СО".
            string shifr = Or(p.GCode, "Шифр");
            string objName = Or(p.GObject, p.Name);
            string year = Or(p.GYear, DateTime.Now.Year.ToString());
            string stage = Or(p.GStage, "Р");
            string kind = p.Voltage == "0.4" ? "ВЛИ 0,4 кВ" : "ВЛЗ " + p.Voltage + " кВ";
            string tomPr = shifr + ".РР";
            string tomSo = shifr + ".СО";

            // All markup is built in memory and written only at the end, so an exception in any
            // step leaves no file written at path.
            StringBuilder sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>");
            sb.Append(H(shifr + " " + p.Name));
            sb.Append("</title><style>");
            sb.Append(Css);
            sb.Append("</style></head><body>");
            // The hint bar has class noprint, which the print media rule hides, so it appears only
            // on screen.
            sb.Append("<div class=\"noprint bar\">Документ на листах А4 по ГОСТ Р 21.101-2020. Печать: Ctrl+P → принтер «Сохранить как PDF» или бумажный, ");
            sb.Append("поля - «Нет», масштаб - 100%, без колонтитулов. Рекомендуется Chrome или Edge.</div>");
            // #out receives finished sheets. The title page is placed here directly, so it never
            // passes through the script's flow. It gets a frame only, with no stamp, binding
            // column or sheet number.
            sb.Append("<div id=\"out\">");

            // титульный лист
            sb.Append("<div class=\"sheet p title\"><div class=\"frame\"></div><div class=\"tl\">");
            sb.Append("<div class=\"org\">" + H(Or(p.GOrg, "Наименование организации-исполнителя")) + "</div>");
            // The customer line is omitted when the field is blank after trimming.
            if (p.GCustomer.Trim().Length > 0) sb.Append("<div class=\"cust\">Заказчик: " + H(p.GCustomer) + "</div>");
            sb.Append("<div class=\"obj\">" + H(objName) + "</div>");
            // Stage "П" prints the design-documentation heading. Any other stage, including the
            // default "Р", prints the working-documentation heading.
            sb.Append("<div class=\"stg\">" + (stage == "П" ? "ПРОЕКТНАЯ" : "РАБОЧАЯ") + " ДОКУМЕНТАЦИЯ</div>");
            sb.Append("<div class=\"dn\">" + H(DocTitle(p)) + "</div>");
            sb.Append("<div class=\"dn2\">Расчёты. Спецификация оборудования, изделий и материалов</div>");
            sb.Append("<div class=\"cd\">" + H(shifr) + "</div>");
            sb.Append("<table class=\"sig\">");
            sb.Append("<tr><td>Главный инженер</td><td class=\"ln\"></td><td>" + H(p.GChief) + "</td></tr>");
            sb.Append("<tr><td>Главный инженер проекта</td><td class=\"ln\"></td><td>" + H(p.ProjectLead) + "</td></tr>");
            sb.Append("</table>");
            // City and year share one line; with an empty city only the year remains.
            sb.Append("<div class=\"city\">" + H((p.GCity.Trim().Length > 0 ? p.GCity.Trim() + " " : "") + year) + "</div>");
            sb.Append("</div></div>");

            sb.Append("</div>");                             // #out
            // #src holds the parts in the order toc, pz, so. The script flows them in document
            // order, so their sheets follow the title page in that order.
            sb.Append("<div id=\"src\">");                   // исходник для раскладки по листам

            string tPr = "Расчёты " + kind;
            string tSo = "Спецификация оборудования, изделий и материалов";
            // The contents part is portrait and lists itself as its first row, so its own sheet
            // count also appears in the table.
            sb.Append(PartOpen("toc", "p", shifr + "-С", objName, "Содержание тома", stage, p));
            sb.Append("<table class=\"t toc\"><colgroup><col style=\"width:60mm\"><col><col style=\"width:30mm\"></colgroup>");
            sb.Append("<thead><tr><th>Обозначение</th><th>Наименование</th><th>Примечание</th></tr></thead><tbody>");
            // Each data-cnt cell names a part id. After all parts are flowed, the script writes
            // that part's sheet count followed by "л." into the cell. An unknown id or a zero
            // count leaves the cell empty.
            sb.Append("<tr><td>" + H(shifr + "-С") + "</td><td>Содержание тома</td><td data-cnt=\"toc\"></td></tr>");
            sb.Append("<tr><td>" + H(tomPr) + "</td><td>" + H(tPr) + "</td><td data-cnt=\"pz\"></td></tr>");
            sb.Append("<tr><td>" + H(tomSo) + "</td><td>" + H(tSo) + "</td><td data-cnt=\"so\"></td></tr>");
            sb.Append("</tbody></table></div>");

            // tn is shared by reference with KvTable and DTable, so table numbers run in emission
            // order. Null result tables are skipped without using a number. For example, the input
            // table is 1 and the route table 2; if Loads is null, the sections table becomes 3
            // instead of 4.
            sb.Append(PartOpen("pz", "p", tomPr, objName, tPr, stage, p));
            int tn = 0;
            Hd(sb, "Расчётно-пояснительная записка");
            Par(sb, "Настоящий документ содержит механический и электрический расчёт " + kind +
                " «" + p.Name + "» и спецификацию оборудования, изделий и материалов. Расчёт выполнен по ПУЭ 7-го издания (гл. 2.4, 2.5) " +
                "с применением типового проекта: " + db.AlbumTitle(p.Album) + ".");
            // The input data is a flat array of alternating parameter and value strings, read
            // pairwise by KvTable. Only here is the voltage's decimal point replaced with a comma.
            // Wind pressure and ice thickness are computed by Calc from the region numbers.
            KvTable(sb, ref tn, "Исходные данные", new string[]
            {
                "Напряжение линии", p.Voltage.Replace('.', ',') + " кВ",
                "Типовой проект", db.AlbumTitle(p.Album),
                "Провод магистрали", p.WireMark,
                "Провод вводов", p.InputWire + ", средняя длина " + ValueHelper.FormatNumber(p.InputLen, 0) + " м",
                "Линейная арматура", p.Maker.Length == 0 ? "по типовому проекту" : Supplier(p.Maker),
                "Натяжение провода", p.TensionMode == "clearance"
                    ? "минимальное по габариту (запас " + ValueHelper.FormatNumber(p.ClearMargin, 2) + " м)"
                    : "по допускаемым напряжениям",
                "Район по ветру", ValueHelper.Roman(p.WindRegion) + " (W0 = " + ValueHelper.FormatNumber(Calc.WindPressure(p.WindRegion), 0) + " Па)",
                "Район по гололёду", ValueHelper.Roman(p.IceRegion) + " (b = " + ValueHelper.FormatNumber(Calc.IceThickness(p.IceRegion), 0) + " мм)",
                "Тип местности", p.Terrain + (p.Populated ? ", населённая местность" : ", ненаселённая местность"),
                "Температура воздуха, °C", "минимальная " + ValueHelper.FormatNumber(p.TMin, 0) + ", максимальная " + ValueHelper.FormatNumber(p.TMax, 0) +
                    ", среднегодовая " + ValueHelper.FormatNumber(p.TAvg, 0) + ", при гололёде " + ValueHelper.FormatNumber(p.TIce, 0),
                "Наименьшее расстояние до земли", ValueHelper.FormatNumber(p.HminEff, 1) + " м",
                "cos φ / коэффициент одновременности / ΔUдоп", ValueHelper.FormatNumber(p.CosPhi, 2) + " / " + ValueHelper.FormatNumber(p.Kodn, 2) + " / " + ValueHelper.FormatNumber(p.DUmax, 1) + " %",
                "Длина линии / количество опор", ValueHelper.FormatNumber(r.TotalLen, 0) + " м / " + r.PoleCount + " шт.",
            });
            // An empty class-h heading is emitted between table groups. Because it counts as a
            // heading, carry() moves it along with whatever follows it, instead of leaving it
            // stranded at the foot of a sheet.
            Hd(sb, "");
            // The route table uses column captions rather than column names. Optional columns that
            // are blank throughout, and rows that are fully blank, are removed first.
            DTable(sb, ref tn, "Опоры и пролёты", RouteTable(p.PoleTable), true);
            Hd(sb, "");
            if (r.Loads != null) DTable(sb, ref tn, "Удельные нагрузки на провод", r.Loads, false);
            if (r.Sections != null) DTable(sb, ref tn, "Напряжения в проводе по анкерным участкам", r.Sections, false);
            if (r.Spans != null) DTable(sb, ref tn, "Стрелы провеса и габарит до земли", r.Spans, false);
            if (r.Mount != null) DTable(sb, ref tn, "Монтажная таблица", r.Mount, false);
            Hd(sb, "");
            if (r.PoleChk != null) DTable(sb, ref tn, "Проверка опор", r.PoleChk, false);
            Hd(sb, "");
            if (r.Elec != null) DTable(sb, ref tn, "Токи, потери напряжения и мощности", r.Elec, false);
            Hd(sb, "");
            // Messages come first as dash items. Then follows either the no-remarks sentence, or a
            // lead-in paragraph with each warning as its own item.
            foreach (string m in r.Msg) Li(sb, m);
            if (r.Warn.Count == 0) Par(sb, "Замечаний по результатам расчёта нет.");
            else
            {
                Par(sb, "Замечания, требующие решения до выпуска документации:");
                foreach (string w in r.Warn) Li(sb, w);
            }
            Par(sb, "Местность принята ровной, высота подвеса провода - по типу опоры. Состав узлов и расчётные пролёты приняты по " +
                "справочникам программы для выбранного альбома; перед выпуском документации сверьте их с альбомом и каталогом поставщика.");
            // The program name and version come from MainForm constants.
            sb.Append("<p class=\"small\">Расчёт выполнен в программе " + H(MainForm.AppName + " " + MainForm.AppVersion) + " (" + H("ООО «Примерлайн»") + ").</p>");
            sb.Append("</div>");

            // The specification is landscape. Its nine column widths total 260 mm, within the 262
            // mm landscape content width. Both header rows, including the 1–9 numbering row, sit
            // in thead, so the script repeats them on every continuation sheet.
            sb.Append(PartOpen("so", "l", tomSo, objName, tSo, stage, p));
            sb.Append("<table class=\"t spec\"><colgroup>");
            foreach (int w in new int[] { 12, 80, 42, 18, 30, 16, 16, 16, 30 })
                sb.Append("<col style=\"width:" + w + "mm\">");
            sb.Append("</colgroup><thead><tr class=\"sh\"><th>Поз.</th><th>Наименование и техническая характеристика</th>");
            sb.Append("<th>Тип, марка оборудования. Обозначение документа</th><th>Код продукции</th><th>Завод-изготовитель</th>");
            sb.Append("<th>Единица изме&shy;рения</th><th>Коли&shy;чество</th><th>Масса единицы, кг</th><th>Приме&shy;чание</th></tr>");
            sb.Append("<tr class=\"nums\"><th>1</th><th>2</th><th>3</th><th>4</th><th>5</th><th>6</th><th>7</th><th>8</th><th>9</th></tr></thead><tbody>");
            if (r.Spec != null)
            {
                // sec tracks the current section. A header row is emitted whenever "Раздел"
                // differs from the previous row, so rows must arrive grouped by section, or the
                // same header appears again. Positions count on across sections, and header rows
                // take no number.
                string sec = null;
                int pos = 1;
                foreach (DataRow row in r.Spec.Rows)
                {
                    string s = ValueHelper.ToText(row["Раздел"]);
                    if (s != sec)
                    {
                        sec = s;
                        string title = s;
                        // Strips a short leading number only when ". " starts at index 1–3. For
                        // example, "2. Опоры" has dot = 1 and yields "Опоры"; ". " at index 0 or
                        // later than 3 keeps the title whole. The sec class lets the script carry
                        // this header to the next sheet together with the first row of its
                        // section.
                        int dot = title.IndexOf(". ");
                        if (dot > 0 && dot < 4) title = title.Substring(dot + 2);
                        sb.Append("<tr class=\"sec\"><td></td><td><u>" + H(title) + "</u></td><td></td><td></td><td></td><td></td><td></td><td></td><td></td></tr>");
                    }
                    // The product-code and unit-mass columns are written empty; only position,
                    // name, type, supplier, unit, quantity and note are filled from the row.
                    sb.Append("<tr><td class=\"c\">" + pos + "</td><td>" + H(ValueHelper.ToText(row["Наименование"])) + "</td><td>" + H(ValueHelper.ToText(row["Марка / тип"])) +
                        "</td><td></td><td>" + H(Supplier(ValueHelper.ToText(row["Поставщик"]))) + "</td><td class=\"c\">" + H(ValueHelper.ToText(row["Ед."])) +
                        "</td><td class=\"c\">" + H(ValueHelper.ToText(row["Кол-во"])) + "</td><td></td><td class=\"nt\">" + H(ValueHelper.ToText(row["Примечание"])) + "</td></tr>");
                    pos++;
                }
            }
            sb.Append("</tbody></table></div>");
            sb.Append("</div>");                 // #src
            sb.Append("<script>");
            sb.Append(Js);
            sb.Append("</script></body></html>");
            // UTF8Encoding(true) writes a byte order mark in addition to the meta charset
            // declaration.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Opens a .part div that the caller must close. The script reads these attributes through
        /// dataset: o chooses the sheet orientation class, and the rest fill the stamps. Values
        /// escaped here are decoded by dataset and escaped again by esc() before going into
        /// innerHTML. The script writes each sheet's number into its stamp's .sn cell, and the
        /// total into the .sc cell of the first sheet only.
        /// </summary>
        private static string PartOpen(string id, string orient, string designation, string obj, string name, string stage, Project p)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<div class=\"part\" id=\"" + id + "\" data-o=\"" + orient + "\"");
            sb.Append(" data-code=\"" + H(designation) + "\" data-obj=\"" + H(obj) + "\" data-name=\"" + H(name) + "\" data-stage=\"" + H(stage) + "\"");
            sb.Append(" data-org=\"" + H(p.GOrg) + "\" data-dev=\"" + H(p.Author) + "\" data-chk=\"" + H(p.GCheck) + "\"");
            sb.Append(" data-norm=\"" + H(p.GNorm) + "\" data-gip=\"" + H(p.ProjectLead) + "\">");
            return sb.ToString();
        }

        /// <summary>
        /// Headings carry class h, so the script's carry() moves them onto the next sheet when the
        /// block after them does not fit.
        /// </summary>
        private static void Hd(StringBuilder sb, string t) { sb.Append("<h2 class=\"h\">" + H(t) + "</h2>"); }
        private static void Par(StringBuilder sb, string t) { sb.Append("<p>" + H(t) + "</p>"); }
        private static void Li(StringBuilder sb, string t) { sb.Append("<p class=\"li\">– " + H(t) + "</p>"); }

        /// <summary>
        /// The caption paragraph also carries class h, so it travels with its table. data-n lets
        /// the script repeat the same number in the continuation line. The loop stops at the last
        /// complete pair, so an odd trailing key is dropped.
        /// </summary>
        private static void KvTable(StringBuilder sb, ref int tn, string cap, string[] kv)
        {
            tn++;
            sb.Append("<p class=\"cap h\">Таблица " + tn + " – " + H(cap) + "</p>");
            sb.Append("<table class=\"t kv\" data-n=\"" + tn + "\"><colgroup><col style=\"width:62mm\"><col></colgroup>");
            sb.Append("<thead><tr><th>Параметр</th><th>Значение</th></tr></thead><tbody>");
            for (int i = 0; i + 1 < kv.Length; i += 2)
                sb.Append("<tr><td>" + H(kv[i]) + "</td><td>" + H(kv[i + 1]) + "</td></tr>");
            sb.Append("</tbody></table>");
        }

        /// <summary>
        /// Headers come from captions or column names, as useCaption chooses. Cells whose text
        /// starts with one of the listed warning prefixes get class w, which makes them bold.
        /// Deleted rows are skipped, because reading a deleted DataRow's current values throws.
        /// </summary>
        private static void DTable(StringBuilder sb, ref int tn, string cap, DataTable t, bool useCaption)
        {
            tn++;
            sb.Append("<p class=\"cap h\">Таблица " + tn + " – " + H(cap) + "</p>");
            sb.Append("<table class=\"t d\" data-n=\"" + tn + "\"><thead><tr>");
            foreach (DataColumn c in t.Columns)
                sb.Append("<th>" + H(useCaption ? c.Caption : c.ColumnName) + "</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (DataRow row in t.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                sb.Append("<tr>");
                foreach (DataColumn c in t.Columns)
                {
                    string s = ValueHelper.ToText(row[c]);
                    string bad = s.StartsWith("ПРЕВЫШ") || s.StartsWith("МАЛ") || s.StartsWith("ТОК") || s.StartsWith("ΔU >") ? " class=\"w\"" : "";
                    sb.Append("<td" + bad + ">" + H(s) + "</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
        }

        /// <summary>
        /// Works on a copy, so the project's pole table is left untouched. Each optional column
        /// that exists but is blank in every live row is removed. Then rows that are blank in all
        /// remaining columns are removed, iterating from the end so RemoveAt does not shift rows
        /// not yet visited. Deleted rows are skipped in both passes.
        /// </summary>
        private static DataTable RouteTable(DataTable src)
        {
            DataTable route = src.Copy();
            string[] opt = { "Lat", "Lon", "Z", "Load", "Note" };
            for (int k = 0; k < opt.Length; k++)
            {
                string col = opt[k];
                if (!route.Columns.Contains(col)) continue;
                bool any = false;
                foreach (DataRow row in route.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    if (ValueHelper.ToText(row[col]).Trim().Length > 0) { any = true; break; }
                }
                if (!any) route.Columns.Remove(col);
            }
            for (int i = route.Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = route.Rows[i];
                if (row.RowState == DataRowState.Deleted) continue;
                bool empty = true;
                foreach (DataColumn c in route.Columns)
                    if (ValueHelper.ToText(row[c]).Trim().Length > 0) { empty = false; break; }
                if (empty) route.Rows.RemoveAt(i);
            }
            return route;
        }
    }
}
