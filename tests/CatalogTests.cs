/*
 * Builds catalogs in fresh temp folders and checks the data files on disk. A new folder gets
 * default tables. Outdated files are reset with a backup when version.txt is older. Edits are
 * saved and can be reset. Lookups filter albums, wires, pole types and span limits by voltage
 * class and album.
 */
using System.IO;
using System.Linq;
using Xunit;
using static SipCalc.Tests.Helpers;

namespace SipCalc.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void Job1_NewFolderGetsDefaultTables()
        {
            string dir;
            var db = NewCatalog(out dir);
            foreach (var f in Catalog.Files) Assert.True(File.Exists(Path.Combine(dir, f)), f);
            Assert.Equal(Catalog.DataVersion, File.ReadAllText(Path.Combine(dir, "version.txt")));
            Assert.Equal(3, db.Albums.Rows.Count);
            // The first three bytes are the UTF-8 byte order mark, which WriteCsv writes through
            // new UTF8Encoding(true).
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(dir, "poles.csv")).Take(3));
            foreach (var m in Analogs.Makers) Assert.True(db.Analogs.Columns.Contains(m), m);
        }

        [Fact]
        public void UpgradeResetsOutdatedFilesWithBackup()
        {
            string dir;
            NewCatalog(out dir);
            // An older version number and files in the old layouts set up the upgrade that the
            // next constructor call performs.
            File.WriteAllText(Path.Combine(dir, "version.txt"), "2.2.0");
            File.WriteAllText(Path.Combine(dir, "wires.csv"), "Марка;Тип\nX;Y\n");
            File.WriteAllText(Path.Combine(dir, "poles.csv"), "Код;Назначение\nП1;П\n");
            File.WriteAllText(Path.Combine(dir, "analogs.csv"), "Группа;Изделие;СКАТ\nА;Б;В\n");
            // This stands table has a single row and still has it after the upgrade, so this file
            // is kept rather than reset.
            File.WriteAllText(Path.Combine(dir, "stands.csv"), "Марка;Mx_кНм\nС1;5\n");
            var db = new Catalog(dir);
            Assert.True(File.Exists(Path.Combine(dir, "wires.csv.до_2.3.0.bak")));
            Assert.True(File.Exists(Path.Combine(dir, "poles.csv.v1.bak")));
            Assert.NotNull(db.FindWire("СИП-2 3х70+1х95"));
            Assert.Equal("П23", db.DefaultPole("СКАТ-СИП2", "П"));
            Assert.Equal(1, db.Stands.Rows.Count);
            Assert.Equal(Catalog.DataVersion, File.ReadAllText(Path.Combine(dir, "version.txt")));

            // Writing the old analog layout again and calling Reload shows that each maker column
            // missing from the file is filled with "-".
            File.WriteAllText(Path.Combine(dir, "analogs.csv"), "Группа;Изделие;СКАТ\nА;Б;В\n");
            db.Reload();
            Assert.Equal("-", db.Analogs.Rows[0]["ENSTO"]);
        }

        [Fact]
        public void Job16_SaveThenRestoreDefaults()
        {
            string dir;
            var db = NewCatalog(out dir);
            var t = db.ByFile("stands.csv");
            // The semicolon forces the writer to quote the field, so reading the file back through
            // a new Catalog checks the quoting both ways.
            Row(t, "Марка", "СВ95-3")["Mx_кНм"] = "33; усилен";
            db.Save(t);
            Assert.Equal("33; усилен", Row(new Catalog(dir).Stands, "Марка", "СВ95-3")["Mx_кНм"]);
            db.RestoreDefaults("stands.csv");
            Assert.Equal("30", Row(db.Stands, "Марка", "СВ95-3")["Mx_кНм"]);
            // After RestoreDefaults exactly one backup of stands.csv is left in the folder.
            Assert.Single(Directory.GetFiles(dir, "stands.csv.*.bak"));
            // ByFile matches the file name case-sensitively and returns null for any other
            // spelling.
            Assert.Null(db.ByFile("STANDS.csv"));
        }

        [Fact]
        public void Job5_LookupsByVoltageAndAlbum()
        {
            var db = NewCatalog();
            Assert.Equal(new[] { "СКАТ-СИП2", "СКАТ-СИП4" }, db.AlbumCodes(Catalog.Cls("0.4")));
            Assert.Equal(new[] { "СТО-СИП3-Н" }, db.AlbumCodes(Catalog.Cls("6")));
            Assert.Equal(8, db.WireMarks("СТО-СИП3-Н").Count);
            Assert.All(db.WireMarks("СКАТ-СИП4"), m => Assert.StartsWith("СИП-4", m));
            Assert.Equal(6, db.InputWireMarks().Count);
            Assert.Equal(4, db.PoleCodes("СТО-СИП3-Н").Count);
            Assert.Equal("", db.DefaultPole("СТО-СИП3-Н", "ПУ"));
        }

        [Fact]
        public void WireTensionCapAndSpanLimits()
        {
            var db = NewCatalog();
            // The cap for the 95 mm² wire is 7000 / 95, about 73.68, compared to six decimals; the
            // 35 mm² wire gives 114.
            Assert.Equal(7000 / 95.0, db.FindWire("СИП-3 1х95-20").SigMax, 6);
            Assert.Equal(114, db.FindWire("СИП-3 1х35-20").SigMax);
            var w = db.FindWire("СИП-3 1х70-20");
            Assert.Equal(60, db.SpanLimit("СТО-СИП3-Н", "П", w, "B", 4, 1));
            Assert.Equal(80, db.SpanLimit("СТО-СИП3-Н", "А", w, "B", 4, 1));
            // Ice region 5 gives 0 where region 4 gave 60 for the same wire and pole kind.
            Assert.Equal(0, db.SpanLimit("СТО-СИП3-Н", "П", w, "B", 5, 1));
            Assert.Equal(39, db.SpanLimit("СКАТ-СИП2", "П", db.FindWire("СИП-2 3х95+1х70"), "B", 3, 1));
        }
    }
}
