/*
 * Saves and loads project files. Every edited field must come back through Project.Load, bad or
 * missing values fall back to defaults, and HminEff follows voltage, populated area and an
 * explicit Hmin.
 */
using System.IO;
using Xunit;
using static SipCalc.Tests.Helpers;

namespace SipCalc.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void Job3And4_SaveAndLoadRoundTrip()
        {
            var p = Route(37.5, "А23к", "П23", "А23к");
            p.Name = "ВЛ-0,4 кВ от ТП-12"; p.Maker = "НИЛЕД"; p.TensionMode = "clearance"; p.ClearMargin = 0.35;
            p.WindRegion = 3; p.Populated = false; p.TMin = -45.5; p.CosPhi = 0.925;
            // The line break in the organization name comes back as two spaces, as asserted below.
            p.GOrg = "ООО «Проект»\r\nотдел 2"; p.ProjectLead = "Петров"; p.GStage = "П";
            // A semicolon and quotes in a pole note test the CSV quoting of the pole table.
            p.PoleTable.Rows[1]["Note"] = "у дома; \"угол\"";
            var path = TempFile(".sipr");
            p.Save(path);
            var q = Project.Load(path);
            Assert.Equal(p.Name, q.Name);
            Assert.Equal("НИЛЕД", q.Maker);
            Assert.Equal("clearance", q.TensionMode);
            Assert.Equal(0.35, q.ClearMargin);
            Assert.Equal(3, q.WindRegion);
            Assert.False(q.Populated);
            Assert.Equal(-45.5, q.TMin);
            Assert.Equal(0.925, q.CosPhi);
            Assert.Equal("ООО «Проект»  отдел 2", q.GOrg);
            Assert.Equal("Петров", q.ProjectLead);
            Assert.Equal("П", q.GStage);
            Assert.Equal(3, q.PoleTable.Rows.Count);
            Assert.Equal("у дома; \"угол\"", q.PoleTable.Rows[1]["Note"]);
            Assert.Equal("37.5", q.PoleTable.Rows[0]["Span"]);
        }

        [Fact]
        public void LoadFallsBackOnBadNumbersAndMissingPoles()
        {
            var path = TempFile(".sipr");
            // "abc" falls back to 40 and "0,8" reads as 0.8. An empty WindRegion gives 2, the GGip
            // key fills ProjectLead and Unknown is ignored. With no pole lines the pole table is
            // empty.
            File.WriteAllText(path, "#SIPCALC 2\nTMax=abc\nKodn=0,8\nWindRegion=\nGGip=Иванов\nUnknown=1\n");
            var q = Project.Load(path);
            Assert.Equal(40, q.TMax);
            Assert.Equal(0.8, q.Kodn);
            Assert.Equal(2, q.WindRegion);
            Assert.Equal("Иванов", q.ProjectLead);
            Assert.Equal(0, q.PoleTable.Rows.Count);
        }

        [Fact]
        public void MinimumClearanceFollowsVoltageAndPlace()
        {
            var p = new Project();
            // The default is 6.0 m, 5.0 m outside populated areas at 0.4 kV, and 6.0 m there again
            // at 10 kV. A set Hmin of 7.5 overrides them all.
            Assert.Equal(6.0, p.HminEff);
            p.Populated = false; Assert.Equal(5.0, p.HminEff);
            p.Voltage = "10"; Assert.Equal(6.0, p.HminEff);
            p.Hmin = 7.5; Assert.Equal(7.5, p.HminEff);
        }
    }
}
