/*
 * Factories for the tests: catalogs in new temp folders, routes with equal spans, and lookup of a
 * table row by a column's text.
 */
using System.Data;
using System.IO;
using System.Linq;

namespace SipCalc.Tests
{
    static class Helpers
    {
        public static Catalog NewCatalog(out string dir)
        {
            // The temp path has no extension and does not exist yet, so each Catalog gets a fresh
            // folder.
            dir = TempFile("");
            return new Catalog(dir);
        }

        public static Catalog NewCatalog() { string d; return NewCatalog(out d); }

        /// <summary>A route of the given pole types with equal spans.</summary>
        public static Project Route(double span, params string[] types)
        {
            var p = new Project();
            for (int i = 0; i < types.Length; i++)
                p.PoleTable.Rows.Add((i + 1).ToString(), types[i], i < types.Length - 1 ? span.ToString(ValueHelper.Culture) : "", "0", "0", "0", "", "", "", "");
            return p;
        }

        public static DataRow Row(DataTable t, string col, string value)
        {
            // Returns null when no row matches, which some tests assert on purpose.
            return t.Rows.Cast<DataRow>().FirstOrDefault(r => ValueHelper.ToText(r[col]) == value);
        }

        public static string TempFile(string ext) { return Path.Combine(Path.GetTempPath(), "sipcalc-" + Path.GetRandomFileName() + ext); }
    }
}
