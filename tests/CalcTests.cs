/*
 * Runs Calc.Run on routes built with Helpers.Route and checks what it reports: messages, warnings,
 * faulty poles and spans, section splitting, the tension mode, album span limits and specification
 * quantities. Faulty input shows up as warnings. An unknown wire leaves the result without a
 * section table.
 */
using System.Linq;
using Xunit;
using static SipCalc.Tests.Helpers;

namespace SipCalc.Tests
{
    public class CalcTests
    {
        static readonly Catalog Db = NewCatalog();

        /// <summary>
        /// Eleven poles with an anchor type at each end and 40 m spans; ten spans give the 400 m
        /// total asserted below.
        /// </summary>
        static Project Line11() { return Route(40, "А23к", "П23", "П23", "П23", "П23", "П23", "П23", "П23", "П23", "П23", "А23к"); }

        [Fact]
        public void Job8_CalculatesDefaultRoute()
        {
            var r = Calc.Run(Line11(), Db);
            Assert.Equal(400, r.TotalLen);
            Assert.Contains("Опор: 11, длина трассы 400 м, анкерных участков: 1.", r.Msg);
            // Of the eleven poles, the asserted repeated groundings are on poles 6 and 11.
            Assert.Contains("Повторные заземления (2 шт.) на опорах: 6, 11.", r.Msg);
            Assert.Empty(r.Warn);
            Assert.Equal(1, r.Sections.Rows.Count);
            Assert.Equal(9, r.Mount.Rows.Count);
            Assert.Equal(11, r.PoleChk.Rows.Count);
            Assert.Equal(10, r.Elec.Rows.Count);
            Assert.Equal("411", Row(r.Spec, "Марка / тип", "СИП-2 3х70+1х95")["Кол-во"]);
            Assert.Equal("13", Row(r.Spec, "Марка / тип", "СВ95-3")["Кол-во"]);
        }

        [Fact]
        public void AnchorPolesSplitSections()
        {
            // The anchor type on pole 4 ends one section and starts the next, so both sections
            // name pole 4.
            var r = Calc.Run(Route(40, "А23к", "П23", "П23", "А23", "П23", "А23к"), Db);
            Assert.Equal(new[] { "1 - 4", "4 - 6" }, r.Sections.Rows.Cast<System.Data.DataRow>().Select(x => (string)x[0]));
        }

        [Fact]
        public void RouteFaultsAreWarned()
        {
            var p = Route(40, "П23", "XYZ", "П23");
            // Clearing the span in the second row gives the warning for pole 2; the last row has
            // no span anyway, by Route's rule.
            p.PoleTable.Rows[1]["Span"] = "";
            var r = Calc.Run(p, Db);
            Assert.Contains(r.Warn, w => w.Contains("тип «XYZ» не найден"));
            Assert.Contains(r.Warn, w => w.StartsWith("Опора 1 стоит на конце линии"));
            Assert.Contains("Опора 2: не задан пролёт до следующей опоры.", r.Warn);

            p.WireMark = "нет такого";
            // An unknown wire mark leaves Sections unset, and a one-pole route gives the
            // minimum-pole warning.
            Assert.Null(Calc.Run(p, Db).Sections);
            Assert.Contains("Нужно минимум две опоры.", Calc.Run(Route(40, "А23к"), Db).Warn);
        }

        [Fact]
        public void OverloadedPoleAndVoltageDropAreFlagged()
        {
            // The 60° angle overloads pole 2, which is row 1 of PoleChk. The longer 150 m spans
            // and the load of 100 at the far end push the voltage drop past the 5% named in the
            // Elec table.
            var p = Route(150, "А23к", "П23", "А23к");
            p.PoleTable.Rows[1]["Angle"] = "60";
            p.PoleTable.Rows[2]["Load"] = "100";
            var r = Calc.Run(p, Db);
            Assert.Contains(r.Warn, w => w.StartsWith("Опора 2: угол 60° больше допустимого"));
            Assert.Contains("2", r.BadPoles);
            Assert.StartsWith("ПРЕВЫШЕНИЕ", (string)r.PoleChk.Rows[1]["Итог"]);
            Assert.Contains(r.Warn, w => w.StartsWith("Потеря напряжения в конце линии"));
            Assert.StartsWith("ΔU > 5.0%", (string)r.Elec.Rows[1]["Итог"]);
        }

        [Fact]
        public void ClearanceModeLowersTheStress()
        {
            var p = Line11();
            var stress = Calc.Run(p, Db);
            p.TensionMode = "clearance";
            var clr = Calc.Run(p, Db);
            Assert.Equal("по габариту", clr.Sections.Rows[0]["Исходный режим"]);
            // Column 4 of the section table holds the stress that is compared between the two
            // runs.
            Assert.True(ValueHelper.ToDouble(clr.Sections.Rows[0][4]) < ValueHelper.ToDouble(stress.Sections.Rows[0][4]));
        }

        [Fact]
        public void AlbumSpanLimitIsChecked()
        {
            var p = Route(40, "А23к", "П23", "А23к");
            // With this wire, ice region III and Hmin of 1, the album allows 35 m, so the 40 m
            // span 1-2 is flagged and listed in BadSpans as "1".
            p.WireMark = "СИП-2 3х50+1х54,6";
            p.IceRegion = 3; p.Hmin = 1;
            var r = Calc.Run(p, Db);
            Assert.Equal("ПРЕВЫШЕНИЕ пролёта", r.Spans.Rows[0]["Итог"]);
            Assert.Contains("Пролёт 1-2: 40.0 м больше расчётного по альбому 35 м.", r.Warn);
            Assert.Contains("1", r.BadSpans);
        }

        [Fact]
        public void InputsAndPopulatedQuantitiesFollowTheRules()
        {
            var p = Route(40, "А23к", "П23", "А23к");
            p.PoleTable.Rows[1]["Inputs"] = "2";
            var r = Calc.Run(p, Db);
            Assert.Equal("51", Row(r.Spec, "Марка / тип", "СИП-4 2х16")["Кол-во"]);
            Assert.Equal("4", Row(r.Spec, "Марка / тип", "PA 2/25")["Кол-во"]);
            Assert.Equal("4", Row(r.Spec, "Марка / тип", "P 635")["Кол-во"]);

            // A 10 kV route on the 6-20 kV album; turning Populated off changes the asserted count
            // from 6 to 3.
            var z = Route(50, "Аж20-1к", "Пж20-1", "Аж20-1к");
            z.Voltage = "10"; z.Album = "СТО-СИП3-Н"; z.WireMark = "СИП-3 1х70-20";
            Assert.Equal("6", Row(Calc.Run(z, Db).Spec, "Марка / тип", "СВ70")["Кол-во"]);
            z.Populated = false;
            Assert.Equal("3", Row(Calc.Run(z, Db).Spec, "Марка / тип", "СВ70")["Кол-во"]);
        }

        [Fact]
        public void Job15_MakerReplacesFittingsByAnalogs()
        {
            var p = Line11();
            p.Maker = "НИЛЕД";
            var r = Calc.Run(p, Db);
            // Row returns null when no spec row carries the mark, so this shows that the original
            // fitting was replaced.
            Assert.Null(Row(r.Spec, "Марка / тип", "CE 16-150"));
            Assert.Contains(r.Msg, m => m.StartsWith("Арматура в спецификации приведена к производителю НИЛЕД: заменено позиций "));
            Assert.Equal("НИЛЕД", Row(r.Spec, "Марка / тип", "CE 25.150")["Поставщик"]);
        }
    }
}
