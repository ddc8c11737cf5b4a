/*
 * Checks the analog lookup on the default catalog. A mark is normalized and resolved, then
 * searched exactly or by nearness. The hits give maker lists, labels and the album poles that use
 * them. Substitute maps a mark from a source maker to a target maker, or says in its note why it
 * cannot.
 */
using Xunit;
using static SipCalc.Tests.Helpers;

namespace SipCalc.Tests
{
    public class AnalogsTests
    {
        /// <summary>
        /// One catalog in a fresh temp folder serves the whole class; only the last test builds a
        /// second one, because it clears that catalog's analog table.
        /// </summary>
        static readonly Catalog Db = NewCatalog();

        [Fact]
        public void Job14_ExactSearchGivesMakersAndUsage()
        {
            bool exact;
            // Resolve runs first, so Search gets the mark as the catalog spells it.
            var q = Analogs.Resolve(Db, "SO253");
            var rows = Analogs.Search(Db, q, out exact);
            Assert.True(exact);
            Assert.Equal("CAS 1500 / CAS 1500.1 / CAS 1500.2", rows[0]["СКАТ"]);
            Assert.Equal("ENSTO", Analogs.MakersOf(rows, q));
            Assert.Equal("SO253 (ENSTO)", Analogs.FoundAs(rows[0], q));
            var usage = Analogs.Usage(Db, rows[0]);
            Assert.StartsWith(Db.AlbumTitle("СКАТ-СИП2") + ":", usage);
            Assert.Contains("А23 (CAS 1500)", usage);
        }

        [Fact]
        public void MarksMatchAcrossAlphabetsSpacesAndSuffix()
        {
            bool exact;
            // Look-alike Cyrillic letters become Latin ones, and the hyphen and the space are
            // dropped.
            Assert.Equal("PA1500", Analogs.Norm("РА-1 500"));
            Assert.NotEmpty(Analogs.Search(Db, "ра 1500", out exact));
            Assert.True(exact);
            // A trailing R is cut only when the shorter mark exists; an unknown mark ending in R
            // is only trimmed of spaces.
            Assert.Equal("SO253", Analogs.Resolve(Db, "SO253R"));
            Assert.Equal("XYZR", Analogs.Resolve(Db, " XYZR "));
            Assert.Equal(new[] { "A350", "A350-0.8" }, Analogs.Variants("A350 / A350-0.8 / -"));
            Assert.False(Analogs.CellHas("-", "-"));
        }

        [Fact]
        public void NearAndMissingMarks()
        {
            bool exact;
            var near = Analogs.Search(Db, "ES 15", out exact);
            Assert.False(exact);
            Assert.InRange(near.Count, 1, 15);
            Assert.Empty(Analogs.Search(Db, "QWERTY 9", out exact));
            // Text after the comma is ignored, so this search counts as exact.
            Analogs.Search(Db, "ES 1500, 12 кН", out exact);
            Assert.True(exact);
        }

        [Fact]
        public void SubstitutePicksTargetVariantOrExplains()
        {
            string mark, note;
            Assert.True(Analogs.Substitute(Db, "PA 1000", "СКАТ", "НИЛЕД", out mark, out note));
            Assert.Equal("DN 35", mark);
            Assert.Equal("аналог СКАТ PA 1000", note);
            Assert.False(Analogs.Substitute(Db, "PA 1000", "СКАТ", "СКАТ", out mark, out note));
            Assert.False(Analogs.Substitute(Db, "ZZZ 1", "СКАТ", "ВК", out mark, out note));
            Assert.Equal("аналог ВК не найден в таблице аналогов", note);
            Assert.False(Analogs.Substitute(Db, "DN-35 Rpi", "НИЛЕД", "СКАТ", out mark, out note));
            Assert.Equal("у СКАТ нет аналога, оставлено НИЛЕД", note);
            Assert.Equal("DN-35 Rpi", mark);
            var empty = NewCatalog();
            empty.Analogs = null;
            // Without an analog table the result is still false, with the same note as for an
            // unknown mark.
            Assert.False(Analogs.Substitute(empty, "PA 1000", "СКАТ", "НИЛЕД", out mark, out note));
            Assert.Equal("аналог НИЛЕД не найден в таблице аналогов", note);
        }
    }
}
