/*
 * Matches fittings markings against the analogue table. Each row there is one product with a cell
 * per maker column listed in Makers, and each cell holds variants separated by « / ». Every
 * comparison goes through Norm, so Cyrillic look-alike letters, spaces and hyphens don't block a
 * match. Variants splits a cell and CellHas compares its variants exactly. Find, Best and Search
 * locate rows, Substitute picks a target maker's variant for a supplier's marking, and FoundAs and
 * MakersOf describe a hit. Usage looks the row's markings up in db.Nodes and groups the result by
 * album.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace SipCalc {

    /// <summary>Аналоги опор и поиск изделия по базе.</summary>
    public static class Analogs {

        /// <summary>
        /// Column names of the analogue table that Find, Search and Usage read, so each must exist
        /// in db.Analogs; the order also sets which maker FoundAs reports first and the order of
        /// names from MakersOf.
        /// </summary>
        public static readonly string[] Makers = { "СКАТ", "НИЛЕД", "ВК", "МЗВА", "ТЭМЗ", "ENSTO", "SICAME" };

        /// <summary>Уточнить запрос: маркировка с лишней «R» на конце ищется как изделие ENSTO без неё.</summary>
        public static string Resolve(Catalog db, string query) {
            string q = query.Trim();
            // With no table loaded, or a query shorter than three characters, the query only comes
            // back trimmed.
            if (db.Analogs == null || q.Length < 3) return q;
            // An exact hit in any maker column wins, so the R-trimming below is tried only for
            // markings not found as typed.
            if (Find(db, q, "") != null) return q;
            if (Norm(q).EndsWith("R")) {
                // The cut marking is checked in one maker column only; e.g. «ABC12R» becomes
                // «ABC12» if that column holds it, otherwise the query is returned unchanged.
                string cut = q.Substring(0, q.Length - 1).TrimEnd();
                if (Find(db, cut, "ENSTO") != null) return cut;
            }
            return q;
        }

        // ===================================================================
        // Нормализация маркировки и варианта в одну распознаваемую форму
        // ===================================================================

        public static string Norm(string s) {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char ch0 in s.ToUpperInvariant()) {
                char ch = ch0;
                // After upper-casing, Cyrillic letters shaped like Latin ones are replaced by
                // those Latin letters, so «А350» typed in Cyrillic equals «A350» typed in Latin.
                int i = "АВСЕНКМОРТХУ".IndexOf(ch); if (i >= 0) ch = "ABCEHKMOPTXY"[i];
                // Spaces, non-breaking spaces, hyphens and ® are dropped, so «A350-0.8» normalizes
                // to «A3500.8».
                if (ch == ' ' || ch == '-' || ch == '\u00A0' || ch == '®') continue;
                // Backslash becomes slash, so either separator compares equal.
                if (ch == '\\') ch = '/';
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Варианты в ячейке базы: «А350 / А350-0.8 / А350-11.8».</summary>
        public static List<string> Variants(string cell) {
            var res = new List<string>();
            if (cell == null) return res;
            // Only the spaced separator « / » splits, so a slash inside a marking such as «A/B»
            // stays part of one variant.
            foreach (string p in cell.Split(new[] { " / " }, StringSplitOptions.None)) {
                string t = p.Trim();
                // Empty parts and a lone hyphen are skipped, so a cell of «-» yields an empty
                // list.
                if (t.Length == 0 || t == "-") continue;
                res.Add(t);
            }
            return res;
        }

        /// <summary>Входит ли маркировка в ячейку (точное, по нормализованным вариантам).</summary>
        public static bool CellHas(string cell, string mark) {
            string nm = Norm(mark);
            // An empty or separator-only marking never matches, even against an empty cell.
            if (nm.Length == 0) return false;
            foreach (string v in Variants(cell))
                if (Norm(v) == nm) return true;
            return false;
        }

        // ===================================================================
        // Поиск по базе аналогов
        // ===================================================================

        /// <summary>Строка аналогов, в одноимённой ячейке которой стоит mark (строго, или по любой).</summary>
        public static DataRow Find(Catalog db, string mark, string maker) {
            if (db.Analogs == null) return null;
            foreach (DataRow r in db.Analogs.Rows) {
                // A maker outside Makers, including the empty string, searches every maker column;
                // rows are scanned in table order and the first matching row is returned.
                if (maker.Length > 0 && Array.IndexOf(Makers, maker) >= 0) {
                    if (CellHas(ValueHelper.ToText(r[maker]), mark)) return r;
                } else {
                    foreach (string m in Makers) if (CellHas(ValueHelper.ToText(r[m]), mark)) return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Ищет замену изделия supplier → target. mark — строка варианта, как написана у заказчика.
        /// </summary>
        static DataRow Best(Catalog db, string mark, string supplier, string target) {
            // As in Find, a missing table gives no row.
            if (db.Analogs == null) return null;
            // The first row holding the marking in the supplier column is kept as a fallback for
            // when no row also lists the same marking under the target maker.
            DataRow fallback = null;
            string nm = Norm(mark);
            foreach (DataRow r in db.Analogs.Rows) {
                if (!CellHas(ValueHelper.ToText(r[supplier]), mark)) continue;
                if (fallback == null) fallback = r;
                // A row whose target cell repeats the very marking is preferred, so a part both
                // makers sell under one name keeps that spelling.
                foreach (string v in Variants(ValueHelper.ToText(r[target])))
                    if (Norm(v) == nm) return r;
            }
            return fallback;
        }

        /// <summary>Вернуть: нашли аналог и что поставить.</summary>
        public static bool Substitute(Catalog db, string mark, string supplier, string target,
                                      out string newMark, out string note) {
            newMark = mark; note = "";
            // Nothing is swapped when no target is chosen or the target is the supplier itself;
            // newMark stays the original mark.
            if (target.Length == 0 || target == supplier) return false;
            if (Array.IndexOf(Makers, supplier) < 0) return false;
            DataRow r = Best(db, mark, supplier, target);
            // If the supplier column doesn't hold the marking, any maker column is tried, so a
            // marking filed under another maker still finds its row.
            if (r == null) r = Find(db, mark, "");
            if (r == null) { note = "аналог " + target + " не найден в таблице аналогов"; return false; }
            var targets = Variants(ValueHelper.ToText(r[target]));
            // An empty or «-» target cell means the target maker has no analogue, so the original
            // mark is kept.
            if (targets.Count == 0) { note = "у " + target + " нет аналога, оставлено " + supplier; return false; }
            // варианты, пригодные к подстановке: без сложного усиления (С5.7+580...)
            newMark = targets[0];
            // The first variant without «+» is chosen, and the first variant is kept when all
            // contain one; e.g. «C5.7+580 / C5.7» gives «C5.7».
            foreach (string v in targets) if (v.IndexOf('+') < 0) { newMark = v; break; }
            // The note names the replaced part and lists the whole target cell only when there was
            // more than one variant.
            note = "аналог " + supplier + " " + mark +
                (targets.Count > 1 ? "; варианты: " + ValueHelper.ToText(r[target]) : "");
            return true;
        }

        /// <summary>Поиск по запросу в колонках производителей базы аналогов.</summary>
        public static List<DataRow> Search(Catalog db, string query, out bool exact) {
            var res = new List<DataRow>();
            exact = false;
            string q = query;
            // Only the text before the first comma is searched; a comma at index 0 stays part of
            // the query.
            int comma = q.IndexOf(','); if (comma > 0) q = q.Substring(0, comma);
            string nq = Norm(q);
            if (nq.Length == 0 || db.Analogs == null) return res;
            // The first pass collects rows with an exact normalized match in any maker column,
            // adding each row once.
            foreach (DataRow r in db.Analogs.Rows)
                foreach (string m in Makers)
                    if (CellHas(ValueHelper.ToText(r[m]), q))
                        if (!res.Contains(r)) res.Add(r);
            // Exact hits end the search and set exact, so partial matches are never mixed in.
            if (res.Count > 0) { exact = true; return res; }
            if (nq.Length < 2) return res;
            foreach (DataRow r in db.Analogs.Rows) {
                bool hit = false;
                foreach (string m in Makers)
                    foreach (string v in Variants(ValueHelper.ToText(r[m]))) {
                        string nv = Norm(v);
                        // In the partial pass a variant containing the query counts, and so does a
                        // query containing a variant of at least three characters; e.g. query
                        // «A35» hits «A350-0.8».
                        if (nv.Contains(nq) || (nv.Length >= 3 && nq.Contains(nv))) hit = true;
                    }
                if (hit && !res.Contains(r)) res.Add(r);
                // Collection stops once 15 rows are gathered.
                if (res.Count >= 15) break;
            }
            return res;
        }

        /// <summary>Какой вариант совпал в строке: «В160-2 (ENSTO)».</summary>
        public static string FoundAs(DataRow r, string query) {
            string nq = Norm(query);
            // Returns the first variant, in Makers order, that contains the query or is contained
            // in it, tagged with its maker; the «Изделие» column is used when none matches.
            foreach (string m in Makers)
                foreach (string v in Variants(ValueHelper.ToText(r[m])))
                    if (Norm(v).Contains(nq) || nq.Contains(Norm(v)))
                        return v + " (" + m + ")";
            return ValueHelper.ToText(r["Изделие"]);
        }

        public static string MakersOf(List<DataRow> rows, string query) {
            // Collects, without repeats and in order of first appearance, the maker columns in
            // which the query matches exactly in any of the rows.
            var mk = new List<string>();
            foreach (DataRow r in rows)
                foreach (string m in Makers)
                    if (CellHas(ValueHelper.ToText(r[m]), query)) if (!mk.Contains(m)) mk.Add(m);
            return string.Join(", ", mk.ToArray());
        }

        /// <summary>
        /// Где это изделие идёт по справочнику узлов типовых проектов.
        /// </summary>
        public static string Usage(Catalog db, DataRow analogRow) {
            var keys = new List<string>();
            // Every variant of every maker in the row becomes a key, so a node listed under any
            // maker's marking is found.
            foreach (string m in Makers)
                foreach (string v in Variants(ValueHelper.ToText(analogRow[m])))
                    keys.Add(Norm(v));
            var byAlbum = new Dictionary<string, List<string>>();
            var albums = new List<string>();
            foreach (DataRow r in db.Nodes.Rows) {
                string marka = Norm(ValueHelper.ToText(r["Марка"]));
                // A node's normalized «Марка» must equal a key exactly; partial matches are not
                // counted.
                if (!keys.Contains(marka)) continue;
                string alb = ValueHelper.ToText(r["Альбом"]), type = ValueHelper.ToText(r["Опора"]);
                // The albums list keeps albums in the order they first appear in the node table,
                // and that order is used for output.
                if (!byAlbum.ContainsKey(alb)) { byAlbum[alb] = new List<string>(); albums.Add(alb); }
                string line = type + " (" + ValueHelper.ToText(r["Марка"]) + ")";
                // A repeated pole-and-marking line within one album is listed once.
                if (!byAlbum[alb].Contains(line)) byAlbum[alb].Add(line);
            }
            if (albums.Count == 0)
                return "В справочнике узлов типовых проектов эти изделия не используются.";
            var sb = new StringBuilder();
            foreach (string alb in albums) {
                // Each album is printed as its title from db.AlbumTitle, then an indented,
                // comma-separated list of «pole type (marking)» entries on the next line.
                sb.Append(db.AlbumTitle(alb));
                sb.Append(":\r\n    ");
                sb.Append(string.Join(", ", byAlbum[alb].ToArray()));
                sb.Append("\r\n");
            }
            return sb.ToString();
        }
    }
}
