/*
 * Conversions shared by every part of the program: cell values to text and numbers (a decimal
 * comma reads like a point), numbers to text in the same culture, HTML escaping, table
 * interpolation, Roman region numbers, and the semicolon-separated CSV that the catalog files and
 * the pole table of a project file use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

namespace SipCalc {
    public static class ValueHelper {
        /// <summary>Culture of every number the program writes and reads back.</summary>
        public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        public static string ToText(object v) {
            return v == null || v == DBNull.Value ? "" : v.ToString();
        }

        public static double ToDouble(object v) { return ToDouble(v, 0); }

        public static double ToDouble(object v, double fallback) {
            double d;
            string s = ToText(v).Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, Culture, out d) ? d : fallback;
        }

        public static int ToInt(object v, int fallback) {
            double d = ToDouble(v, double.NaN);
            return double.IsNaN(d) ? fallback : (int)Math.Round(d);
        }

        public static string FormatNumber(double v, int decimals) {
            return v.ToString("F" + decimals, Culture);
        }

        public static string Html(string s) {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>Linear interpolation in a table; outside it the end values hold.</summary>
        public static double Interp(double x, double[] xs, double[] ys) {
            if (x <= xs[0]) return ys[0];
            for (int i = 1; i < xs.Length; i++)
                if (x <= xs[i]) return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
            return ys[ys.Length - 1];
        }

        static readonly string[] Romans = { "I", "II", "III", "IV", "V", "VI", "VII" };
        public static string Roman(int n) { return n >= 1 && n <= Romans.Length ? Romans[n - 1] : n.ToString(); }

        /// <summary>Fields of one line; a double-quoted field may hold the delimiter and doubled quotes.</summary>
        public static List<string> SplitCsv(string line, char delimiter) {
            List<string> r = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++) {
                char c = line[i];
                if (quoted) {
                    if (c != '"') sb.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == delimiter) { r.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(c);
            }
            r.Add(sb.ToString());
            return r;
        }

        /// <summary>Lines from..to-1: the first gives the column names, the rest are text rows.</summary>
        public static DataTable CsvToTable(string[] lines, int from, int to) {
            DataTable t = new DataTable();
            if (from >= to) return t;
            foreach (string h in SplitCsv(lines[from], ';')) t.Columns.Add(h, typeof(string));
            for (int i = from + 1; i < to; i++) {
                if (lines[i].Trim().Length == 0) continue;
                List<string> v = SplitCsv(lines[i], ';');
                DataRow r = t.NewRow();
                for (int k = 0; k < v.Count && k < t.Columns.Count; k++) r[k] = v[k];
                t.Rows.Add(r);
            }
            return t;
        }

        public static DataTable ReadCsv(string path) {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            return CsvToTable(lines, 0, lines.Length);
        }

        static string Field(string s) {
            return s.IndexOf(';') >= 0 || s.IndexOf('"') >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        public static List<string> TableToCsvLines(DataTable t) {
            List<string> lines = new List<string>();
            List<string> f = new List<string>();
            foreach (DataColumn c in t.Columns) f.Add(Field(c.ColumnName));
            lines.Add(string.Join(";", f.ToArray()));
            foreach (DataRow r in t.Rows) {
                if (r.RowState == DataRowState.Deleted) continue;
                f.Clear();
                foreach (DataColumn c in t.Columns) f.Add(Field(ToText(r[c])));
                lines.Add(string.Join(";", f.ToArray()));
            }
            return lines;
        }

        public static void WriteCsv(DataTable t, string path) {
            File.WriteAllLines(path, TableToCsvLines(t), new UTF8Encoding(true));
        }
    }
}
