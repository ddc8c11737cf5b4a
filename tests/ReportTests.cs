/*
 * Writes the HTML report, the specification CSV and the GOST document from one calculated
 * three-pole route. It checks escaping and headings, the layout of the CSV for Excel, and that the
 * title-block form stores its fields in the project before GostDoc.Write reads them.
 */
using System.IO;
using System.Text;
using Xunit;
using static SipCalc.Tests.Helpers;

namespace SipCalc.Tests
{
    public class ReportTests
    {
        static readonly Catalog Db = NewCatalog();

        /// <summary>
        /// The 60° angle on pole 2 produces a warning and an excess, and the &lt;, &gt; and &amp;
        /// in the name test HTML escaping.
        /// </summary>
        static Project Line(out CalcResult r)
        {
            var p = Route(40, "А23к", "П23", "А23к");
            p.Name = "ВЛ <ТП-1> & дом";
            p.PoleTable.Rows[1]["Angle"] = "60";
            r = Calc.Run(p, Db);
            return p;
        }

        [Fact]
        public void Job9_HtmlReportHoldsEveryTable()
        {
            CalcResult r;
            var p = Line(out r);
            var path = TempFile(".html");
            Report.Html(path, p, r, Db);
            var html = File.ReadAllText(path);
            Assert.Contains("<title>ВЛ &lt;ТП-1&gt; &amp; дом</title>", html);
            // The chart is embedded as a base64 PNG, so the report is a single file.
            Assert.Contains("data:image/png;base64,", html);
            foreach (var h in new[] { "2. Трасса", "4. Удельные", "5. Механический", "6. Стрелы", "7. Монтажная", "8. Нагрузки", "9. Электрический", "10. Спецификация" })
                Assert.Contains("<h2>" + h, html);
            Assert.Contains("<th>Пролёт до след., м</th>", html);
            Assert.Contains("<td class=\"warn\">ПРЕВЫШЕНИЕ", html);
            Assert.Contains("<ul class=\"warn\"><li>Опора 2: угол 60°", html);
        }

        [Fact]
        public void Job10_SpecCsvForExcel()
        {
            CalcResult r;
            Line(out r);
            var path = TempFile(".csv");
            Report.Csv(path, r.Spec);
            var bytes = File.ReadAllBytes(path);
            // 0xEF opens the UTF-8 byte order mark, by which Excel recognizes the Cyrillic text as
            // UTF-8.
            Assert.Equal(0xEF, bytes[0]);
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            Assert.Equal("Поз.;Раздел;Наименование;Марка / тип;Ед.;Кол-во;Поставщик;Примечание", lines[0]);
            // One header line plus one line for each spec row.
            Assert.Equal(r.Spec.Rows.Count + 1, lines.Length);
            Assert.StartsWith("1;1. Провода;", lines[1]);
        }

        [Fact]
        public void Job11_GostDocumentFromTitleBlock()
        {
            CalcResult r;
            var p = Line(out r);
            using (var f = new GostForm(p))
            {
                f.Show();
                // On the new form the first empty text box is the organization field, and combo
                // index 1 selects stage "П".
                UiTests.Find<System.Windows.Forms.TextBox>(f, t => t.Text == "").Text = "ООО «Проект»";
                UiTests.Find<System.Windows.Forms.ComboBox>(f, c => true).SelectedIndex = 1;
                // Clicking the button writes the fields back into the project, which the asserts
                // after the using block check.
                UiTests.Find<System.Windows.Forms.Button>(f, b => b.Text == "Сформировать").PerformClick();
            }
            Assert.Equal("ООО «Проект»", p.GOrg);
            Assert.Equal("П", p.GStage);
            p.GCode = "12-34";
            var path = TempFile(".html");
            GostDoc.Write(path, p, r, Db);
            var html = File.ReadAllText(path);
            Assert.Contains("<div class=\"org\">ООО «Проект»</div>", html);
            Assert.Contains("ПРОЕКТНАЯ ДОКУМЕНТАЦИЯ", html);
            // The document code gets the suffix ".РР" after the code set on the project.
            Assert.Contains("data-code=\"12-34.РР\"", html);
            Assert.Contains("<td><u>Провода</u></td>", html);
            Assert.Contains("<td>ООО «Примерлайн»</td>", html);
            // The route has no coordinates, and the document has no latitude column.
            Assert.DoesNotContain("<th>Широта</th>", html);
            // Two 40 m spans give 80 m over 3 poles.
            Assert.Contains("Длина линии / количество опор</td><td>80 м / 3 шт.", html);
        }
    }
}
