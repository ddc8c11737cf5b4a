/*
 * Converts between map files and pole lists. Read picks a parser by file extension, and each
 * parser returns a route line and separate marks as GeoPt lists. Read then decides whether poles
 * come from the line's vertices or from the marks, and in what order. Dist, Bearing and Turn
 * measure spans and turning angles on those points over a spherical Earth. For export, Collect
 * turns the project's pole table into ExpPole records with coordinates, a marker kind and a text
 * description, which ExportKml and ExportGeoJson write out as hand-built strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SipCalc
{
    /// <summary>Точка трассы/метки с координатами (WGS84)</summary>
    public class GeoPt
    {
        public double Lat;
        public double Lon;
        public double Elevation;
        public bool HasZ;
        public string Name = "";
        public string Desc = "";
        /// <summary>Номер опоры, найденный в подписи/номере точки (если есть)</summary>
        public int Num = -1;
    }

    /// <summary>
    /// Работа с геоданными: чтение трассы/меток из KML/GeoJSON/GPX/CSV и запись
    /// расчётной трассы для просмотра на картах.
    /// Сторонних библиотек нет - формат GeoJSON/KML разбирается регулярными выражениями.
    /// </summary>
    public static class Geo
    {
        /// <summary>
        /// Mean Earth radius in metres; all distances assume a sphere of this radius.
        /// </summary>
        const double Rearth = 6371008.8;

        /// <summary>Расстояние между точками, м</summary>
        public static double Dist(GeoPt a, GeoPt b)
        {
            // Haversine formula: h is the squared half-chord between the points, and the distance
            // is the central angle times the radius.
            double f1 = a.Lat * Math.PI / 180, f2 = b.Lat * Math.PI / 180;
            double df = f2 - f1, dl = (b.Lon - a.Lon) * Math.PI / 180;
            double h = Math.Sin(df / 2) * Math.Sin(df / 2) + Math.Cos(f1) * Math.Cos(f2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
            // Rounding can push sqrt(h) slightly above 1 for nearly opposite points, which would
            // make Asin return NaN; the Min clamps it.
            return 2 * Rearth * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        /// <summary>Азимут из a в b, градусы (-180..180)</summary>
        public static double Bearing(GeoPt a, GeoPt b)
        {
            // Initial great-circle bearing, where 0 is north, 90 is east and -90 is west. Atan2
            // keeps the result in -180..180 with the correct quadrant.
            double f1 = a.Lat * Math.PI / 180, f2 = b.Lat * Math.PI / 180;
            double dl = (b.Lon - a.Lon) * Math.PI / 180;
            double y = Math.Sin(dl) * Math.Cos(f2);
            double x = Math.Cos(f1) * Math.Sin(f2) - Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dl);
            return Math.Atan2(y, x) * 180.0 / Math.PI;
        }

        /// <summary>Угол поворота трассы в точке b при проходе a→b→c, градусы (0..180)</summary>
        public static double Turn(GeoPt a, GeoPt b, GeoPt c)
        {
            // Outgoing minus incoming bearing, wrapped into -180..180 so that crossing north
            // counts as a small turn. For example, incoming 170 and outgoing -170 give -340, and
            // adding 360 gives 20 degrees.
            double t = Bearing(b, c) - Bearing(a, b);
            while (t > 180) t -= 360;
            while (t < -180) t += 360;
            // Abs drops the left/right direction; a straight run gives 0 and a full reversal gives
            // 180.
            return Math.Abs(t);
        }

        /// <summary>Прочитать вершины линии трассы и/или метки опор</summary>
        public static List<GeoPt> Read(string path, out string info)
        {
            // The whole file is read as UTF-8. The parsers can throw on malformed numbers, and the
            // exception passes to the caller.
            string text = File.ReadAllText(path, Encoding.UTF8);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            List<GeoPt> line, points;
            // Dispatch is by extension; any other extension is parsed as GeoJSON. CSV yields only
            // marks, never a line.
            if (ext == ".gpx") ReadGpx(text, out line, out points);
            else if (ext == ".kml") ReadKml(text, out line, out points);
            else if (ext == ".csv" || ext == ".txt") { line = new List<GeoPt>(); points = ReadCsv(text); }
            else ReadGeoJson(text, out line, out points);

            // A drawn line with at least two vertices takes priority: its vertices become poles in
            // drawing order, and marks only supply labels. A line with a single vertex is ignored.
            if (line.Count >= 2)
            {
                // Every mark within 3 m of a vertex copies its name and description onto it; when
                // several marks are that close, the last one in file order wins. Elevation is
                // copied only when the vertex has none.
                info = "Опоры взяты по вершинам линии (" + line.Count + " точек).";
                // подпись метки, совпавшей с вершиной, отдаём вершине
                foreach (var l in line)
                    foreach (var p in points)
                        if (Dist(l, p) < 3) { l.Name = p.Name; l.Desc = p.Desc; if (p.HasZ && !l.HasZ) { l.Elevation = p.Elevation; l.HasZ = true; } }
                return line;
            }
            // Marks are sorted by number only if every mark has one; a single unnumbered mark
            // keeps file order for all of them. An empty list counts as not numbered.
            bool allNum = points.Count > 0;
            foreach (var p in points) if (p.Num < 0) allNum = false;
            if (allNum)
            {
                // List.Sort is not stable, so marks that share a number have no guaranteed order
                // between them.
                points.Sort(delegate (GeoPt a, GeoPt b) { return a.Num.CompareTo(b.Num); });
                info = "Опоры взяты по меткам в порядке их номеров (" + points.Count + " шт.).";
            }
            else
                info = "Опоры взяты по меткам в порядке их следования в файле (" + points.Count +
                    " шт.). Если порядок неверный - пронумеруйте метки (1, 2, 3...) или нарисуйте линию трассы.";
            // The list is empty when the file has neither a usable line nor any marks.
            return points;
        }

        /// <summary>
        /// Parses with the invariant culture, so the dot is the decimal separator on any locale;
        /// bad text throws FormatException.
        /// </summary>
        static double Num(string s) { return double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>Число из подписи/номера точки (для упорядочивания опор)</summary>
        static int NumFromLabel(string name)
        {
            // Takes the first run of digits: "Опора 12а" gives 12 and "ТП-3 оп.5" gives 3. No
            // digits, or a run too long for int, gives -1.
            Match m = Regex.Match(name ?? "", "\\d+");
            if (!m.Success) return -1;
            int n; return int.TryParse(m.Value, out n) ? n : -1;
        }

        static string Unescape(string s) { return Regex.Unescape(s); }  // \uXXXX и т.п.

        /// <summary>Значение строкового поля из объекта GeoJSON</summary>
        static string JsonStr(string obj, string key)
        {
            // Finds the first "key": "…" pair anywhere in the fragment, at any nesting depth; the
            // group allows escaped quotes inside the value. A missing key gives an empty string.
            Match m = Regex.Match(obj, "\"" + key + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            return m.Success ? Unescape(m.Groups[1].Value) : "";
        }

        /// <summary>
        /// Each tag becomes a space, so "a&lt;br&gt;b" reads "a b"; null gives an empty string.
        /// </summary>
        static string StripTags(string s) { return Regex.Replace(s ?? "", "<[^>]+>", " ").Trim(); }

        /// <summary>Фрагмент coordinates: от первой открывающей скобки до парной закрывающей</summary>
        static string Bracket(string s, int from)
        {
            int a = s.IndexOf('[', from);
            if (a < 0) return "";
            // Counts depth: for "[[1,2],[3,4]]" the depth goes 1,2,1,2,1,0, and the whole outer
            // array is returned. No bracket, or no matching close, yields an empty string.
            int d = 0;
            for (int i = a; i < s.Length; i++)
            {
                if (s[i] == '[') d++;
                else if (s[i] == ']') { d--; if (d == 0) return s.Substring(a, i - a + 1); }
            }
            return "";
        }

        /// <summary>Разбор GeoJSON (формат Яндекс.Карт): Features с LineString (трасса) и Point (метки)</summary>
        public static void ReadGeoJson(string text, out List<GeoPt> line, out List<GeoPt> points)
        {
            line = new List<GeoPt>();
            points = new List<GeoPt>();
            // Each Feature marker starts a slice that runs to the next marker, so one feature's
            // geometry and properties are read together. The closing quote in the pattern keeps
            // "FeatureCollection" from matching.
            MatchCollection feats = Regex.Matches(text, "\"type\"\\s*:\\s*\"Feature\"");
            for (int f = 0; f < feats.Count; f++)
            {
                int start = feats[f].Index + feats[f].Length;
                int end = f + 1 < feats.Count ? feats[f + 1].Index : text.Length;
                string obj = text.Substring(start, end - start);
                // Only the first geometry type in the slice counts; features of other kinds, such
                // as polygons, are skipped.
                Match gt = Regex.Match(obj, "\"type\"\\s*:\\s*\"(Point|LineString|MultiPoint)\"");
                Match co = Regex.Match(obj, "\"coordinates\"\\s*:");
                if (!gt.Success || !co.Success) continue;
                string coords = Bracket(obj, co.Index + co.Length);
                // Matches the innermost [x, y] or [x, y, z] arrays, so a Point, a MultiPoint and a
                // LineString all reduce to a flat list of positions.
                MatchCollection pairs = Regex.Matches(coords, "\\[\\s*(-?[0-9.eE+]+)\\s*,\\s*(-?[0-9.eE+]+)(\\s*,\\s*(-?[0-9.eE+]+))?\\s*\\]");
                // The caption takes priority over the name; the description has its HTML tags
                // removed.
                string name = JsonStr(obj, "iconCaption");
                if (name.Length == 0) name = JsonStr(obj, "name");
                string desc = StripTags(JsonStr(obj, "description"));
                if (gt.Groups[1].Value == "LineString")
                {
                    // Only the first LineString becomes the route, and its vertices get no labels
                    // here.
                    if (line.Count <= 0) foreach (Match p in pairs) line.Add(Pt(p, "", ""));
                }
                else
                    foreach (Match p in pairs)
                    {
                        GeoPt g = Pt(p, name, desc);
                        // All positions of a MultiPoint share one label and therefore one number.
                        g.Num = NumFromLabel(name.Length > 0 ? name : desc);
                        points.Add(g);
                    }
            }
        }

        static GeoPt Pt(Match n, string name, string desc)
        {
            GeoPt g = new GeoPt();
            // [долгота, широта, высота?]
            g.Lon = Num(n.Groups[1].Value);
            g.Lat = Num(n.Groups[2].Value);
            // Group 4 is the optional third value. Any value here, even zero, counts as a height,
            // unlike in KmlCoords.
            if (n.Groups[4].Success && n.Groups[4].Value.Length > 0) { g.Elevation = Num(n.Groups[4].Value); g.HasZ = true; }
            g.Name = name;
            g.Desc = desc;
            return g;
        }

        /// <summary>Координаты KML: пары "долгота,широта[,высота]" через пробел</summary>
        static List<GeoPt> KmlCoords(string s)
        {
            List<GeoPt> list = new List<GeoPt>();
            // Tokens are whitespace-separated tuples. A token with fewer than two comma parts is
            // skipped, and an empty string yields an empty list.
            foreach (string tok in Regex.Split(s.Trim(), "\\s+"))
            {
                string[] v = tok.Split(',');
                if (v.Length >= 2)
                {
                    GeoPt g = new GeoPt();
                    g.Lon = Num(v[0]);
                    g.Lat = Num(v[1]);
                    // A height of exactly zero is treated as absent, so the ",0" that ExportKml
                    // writes reads back with no elevation.
                    if (v.Length > 2 && v[2].Trim().Length > 0) { g.Elevation = Num(v[2]); g.HasZ = Math.Abs(g.Elevation) > 1e-9; }
                    list.Add(g);
                }
            }
            return list;
        }

        /// <summary>Разбор KML: Placemark с LineString или Point</summary>
        public static void ReadKml(string text, out List<GeoPt> line, out List<GeoPt> points)
        {
            line = new List<GeoPt>();
            points = new List<GeoPt>();
            // The lazy match takes each Placemark only up to its own closing tag.
            foreach (Match pm in Regex.Matches(text, "<Placemark[\\s\\S]*?</Placemark>"))
            {
                string o = pm.Value;
                Match nm = Regex.Match(o, "<name>([\\s\\S]*?)</name>");
                Match ds = Regex.Match(o, "<description>([\\s\\S]*?)</description>");
                // CDATA markers are removed before tags are stripped, so HTML inside CDATA becomes
                // plain text.
                string name = nm.Success ? StripTags(nm.Groups[1].Value.Replace("<![CDATA[", "").Replace("]]>", "")) : "";
                string desc = ds.Success ? StripTags(ds.Groups[1].Value.Replace("<![CDATA[", "").Replace("]]>", "")) : "";
                Match ls = Regex.Match(o, "<LineString>[\\s\\S]*?<coordinates>([\\s\\S]*?)</coordinates>");
                // A Placemark holding a LineString is used only as the route. Only the first such
                // line is kept, and later lines are ignored.
                if (ls.Success) { if (line.Count == 0) line = KmlCoords(ls.Groups[1].Value); continue; }
                Match pt = Regex.Match(o, "<Point>[\\s\\S]*?<coordinates>([\\s\\S]*?)</coordinates>");
                if (pt.Success)
                {
                    List<GeoPt> l = KmlCoords(pt.Groups[1].Value);
                    // Only the first position of a Point is used. Its number comes from the name,
                    // or from the description when the name is empty.
                    if (l.Count > 0) { l[0].Name = name; l[0].Desc = desc; l[0].Num = NumFromLabel(name.Length > 0 ? name : desc); points.Add(l[0]); }
                }
            }
        }

        /// <summary>Разбор GPX: wpt (метки опор), trkpt/rtept (трасса). lat, lon, ele, name</summary>
        public static void ReadGpx(string text, out List<GeoPt> line, out List<GeoPt> points)
        {
            line = new List<GeoPt>();
            points = new List<GeoPt>();
            // The first alternative matches an element with a body, and the backreference makes
            // the closing tag carry the same name. The second alternative matches a self-closing
            // element. Groups 1-3 belong to the first alternative and groups 4-5 to the second.
            MatchCollection els = Regex.Matches(text, "<(wpt|rtept|trkpt)\\b([^>]*)(?<!/)>([\\s\\S]*?)</\\1>|<(wpt|rtept|trkpt)\\b([^>]*)/>");
            foreach (Match m in els)
            {
                string tag = m.Groups[1].Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : m.Groups[4].Value;
                // Groups of the alternative that did not match are empty strings, so concatenating
                // them picks whichever side matched.
                string attrs = m.Groups[2].Value + m.Groups[5].Value, body = m.Groups[3].Value;
                Match la = Regex.Match(attrs, "lat\\s*=\\s*\"([^\"]+)\""), lo = Regex.Match(attrs, "lon\\s*=\\s*\"([^\"]+)\"");
                if (!la.Success || !lo.Success) continue;
                GeoPt g = new GeoPt();
                g.Lat = Num(la.Groups[1].Value);
                g.Lon = Num(lo.Groups[1].Value);
                Match el = Regex.Match(body, "<ele>([^<]+)</ele>");
                // Elevation and name come only from the body, so self-closing elements have
                // neither.
                if (el.Success) { g.Elevation = Num(el.Groups[1].Value); g.HasZ = true; }
                Match nm = Regex.Match(body, "<name>([\\s\\S]*?)</name>");
                if (nm.Success) g.Name = StripTags(nm.Groups[1].Value);
                g.Num = NumFromLabel(g.Name);
                // Waypoints become marks. Route and track points all join one line in document
                // order, so several tracks are concatenated.
                if (tag == "wpt") points.Add(g); else line.Add(g);
            }
        }

        /// <summary>CSV/TSV с колонками широта, долгота и необязательными описание/подпись/номер</summary>
        public static List<GeoPt> ReadCsv(string text)
        {
            List<GeoPt> list = new List<GeoPt>();
            string[] rows = text.Replace("\r", "").Split('\n');
            if (rows.Length == 0) return list;
            // The delimiter is guessed from the header row only: tab first, then semicolon,
            // otherwise comma.
            char d = rows[0].IndexOf('\t') >= 0 ? '\t' : (rows[0].IndexOf(';') >= 0 ? ';' : ',');
            List<string> head = ValueHelper.SplitCsv(rows[0], d);
            int iLat = -1, iLon = -1, iNote = -1, iName = -1, iNum = -1, i;
            for (i = 0; i < head.Count; i++)
            {
                string h = head[i].Trim().ToLowerInvariant();
                // Headers match by Russian word prefix or by exact English name, after trimming
                // and lowering case.
                if (h.StartsWith("широт") || h == "lat" || h == "latitude") iLat = i;
                else if (h.StartsWith("долгот") || h == "lon" || h == "lng" || h == "longitude") iLon = i;
                else if (h.StartsWith("описан") || h == "description") iNote = i;
                else if (h.StartsWith("подпис") || h == "name") iName = i;
                else if (h.StartsWith("номер")) iNum = i;
            }
            int from = 1;
            // Without both coordinate headers, the first row is treated as data, with latitude in
            // column 0 and longitude in column 1.
            if (iLat < 0 || iLon < 0) { iLat = 0; iLon = 1; from = 0; }
            for (int r = from; r < rows.Length; r++)
            {
                if (rows[r].Trim().Length == 0) continue;
                List<string> v = ValueHelper.SplitCsv(rows[r], d);
                double la, lo;
                // Rows too short for the coordinate columns, or with coordinates that do not
                // parse, are skipped silently.
                if (v.Count <= Math.Max(iLat, iLon)) continue;
                // A decimal comma becomes a dot, so "55,75" in a tab- or semicolon-separated file
                // parses as 55.75.
                if (!double.TryParse(v[iLat].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out la)) continue;
                if (!double.TryParse(v[iLon].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out lo)) continue;
                GeoPt g = new GeoPt();
                g.Lat = la; g.Lon = lo;
                if (iName >= 0 && iName < v.Count) g.Name = v[iName].Trim();
                if (iNote >= 0 && iNote < v.Count) g.Desc = v[iNote].Trim();
                if (iNum >= 0 && iNum < v.Count) g.Num = ValueHelper.ToInt(v[iNum], -1);
                // When the number column is absent or yields a negative value, the number falls
                // back to the first digits of the name.
                if (g.Num < 0) g.Num = NumFromLabel(g.Name);
                list.Add(g);
            }
            return list;
        }

        // ---------------- запись ----------------

        static string X(string s) { return ValueHelper.Html(s); }
        /// <summary>
        /// Seven decimals with a dot separator on any locale; 1e-7 degrees is roughly a centimetre.
        /// </summary>
        static string C(double v) { return v.ToString("0.0000000", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Escapes quotes and backslashes, turns newlines into \n and drops carriage returns, for
        /// text placed inside JSON string literals; null gives an empty string.
        /// </summary>
        static string Js(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\""); else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n"); else if (c != '\r') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Per-pole export record. Bad outranks Anchor when a marker style or colour is chosen.
        /// </summary>
        class ExpPole
        {
            public string PoleNumber;
            public string Type;
            public string Desc;
            public double Lat, Lon;
            public bool Anchor;
            public bool Bad;
        }

        /// <summary>
        /// Walks the pole table in row order, so the exported poles and the route line follow that
        /// order.
        /// </summary>
        static List<ExpPole> Collect(Project p, Catalog db, CalcResult r, out int skipped)
        {
            List<ExpPole> list = new List<ExpPole>();
            skipped = 0;
            DataTable dt = p.PoleTable;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                // The values of a deleted row cannot be read, so such rows are passed over.
                if (row.RowState == DataRowState.Deleted) continue;
                double lat = ValueHelper.ToDouble(row["Lat"], double.NaN), lon = ValueHelper.ToDouble(row["Lon"], double.NaN);
                // Missing coordinates, or exactly 0,0, count as unplaced; such rows are only added
                // to skipped.
                if (double.IsNaN(lat) || double.IsNaN(lon) || (lat == 0 && lon == 0)) { skipped++; continue; }
                ExpPole e = new ExpPole();
                e.PoleNumber = ValueHelper.ToText(row["N"]);
                e.Type = ValueHelper.ToText(row["Type"]);
                e.Lat = lat;
                e.Lon = lon;
                // Looks the pole up in the catalog by the project's album and the pole type. No
                // match leaves the purpose empty and omits the name/post part from the
                // description.
                DataRow pr = db.FindPole(p.Album, e.Type);
                string purpose = pr == null ? "" : ValueHelper.ToText(pr["Назначение"]);
                e.Anchor = Calc.IsAnchorPurpose(purpose);
                // A pole is flagged when the calculation result lists its number among the bad
                // poles or bad spans; without a result, nothing is flagged.
                e.Bad = r != null && (r.BadPoles.Contains(e.PoleNumber) || r.BadSpans.Contains(e.PoleNumber));
                StringBuilder sb = new StringBuilder();
                sb.Append("Опора " + e.PoleNumber + ", " + e.Type);
                if (pr != null) sb.Append(" (" + ValueHelper.ToText(pr["Наименование"]) + ", " + ValueHelper.ToText(pr["Стойка"]) + ")");
                double span = ValueHelper.ToDouble(row["Span"]);
                if (span > 0) sb.Append(". Пролёт до след.: " + ValueHelper.FormatNumber(span, 1) + " м");
                double ang = ValueHelper.ToDouble(row["Angle"]);
                // Angles up to 0.5 degrees are treated as straight and omitted.
                if (ang > 0.5) sb.Append(". Угол: " + ValueHelper.FormatNumber(ang, 0) + "°");
                int inp = ValueHelper.ToInt(row["Inputs"], 0);
                if (inp > 0) sb.Append(". Вводов: " + inp);
                string note = ValueHelper.ToText(row["Note"]);
                if (note.Length > 0) sb.Append(". " + note);
                if (e.Bad) sb.Append(". ЕСТЬ ЗАМЕЧАНИЯ РАСЧЁТА");
                // Parts are joined with ". ", giving, for example, "Опора 3, П10. Вводов: 2. ЕСТЬ
                // ЗАМЕЧАНИЯ РАСЧЁТА".
                e.Desc = sb.ToString();
                list.Add(e);
            }
            return list;
        }

        /// <summary>Записать KML: линия трассы + метки опор с описанием</summary>
        public static int ExportKml(string path, Project p, Catalog db, CalcResult r)
        {
            int skipped;
            List<ExpPole> list = Collect(p, db, r, out skipped);
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>\n");
            sb.Append("<name>" + X(p.Name) + "</name>\n");
            sb.Append("<Style id=\"pp\"><IconStyle><color>ffd18b1e</color><scale>0.8</scale></IconStyle></Style>\n");
            sb.Append("<Style id=\"pa\"><IconStyle><color>ff0080ff</color><scale>1.0</scale></IconStyle></Style>\n");
            sb.Append("<Style id=\"pbad\"><IconStyle><color>ff0000ff</color><scale>1.1</scale></IconStyle></Style>\n");
            sb.Append("<Style id=\"ln\"><LineStyle><color>ffd18b1e</color><width>3</width></LineStyle></Style>\n");
            // The route line is written only for two or more poles; it passes through them in
            // table order with height 0.
            if (list.Count >= 2)
            {
                sb.Append("<Placemark><name>" + X(p.Name) + "</name><styleUrl>#ln</styleUrl><LineString><tessellate>1</tessellate><coordinates>");
                foreach (ExpPole e in list) sb.Append(C(e.Lon) + "," + C(e.Lat) + ",0 ");
                sb.Append("</coordinates></LineString></Placemark>\n");
            }
            foreach (ExpPole e in list)
            {
                sb.Append("<Placemark><name>" + X(e.PoleNumber + " " + e.Type) + "</name><description>" + X(e.Desc) + "</description>");
                // Uses the style ids defined above: pbad for flagged poles, pa for anchor poles
                // and pp for the rest.
                sb.Append("<styleUrl>#" + (e.Bad ? "pbad" : (e.Anchor ? "pa" : "pp")) + "</styleUrl>");
                sb.Append("<Point><coordinates>" + C(e.Lon) + "," + C(e.Lat) + ",0</coordinates></Point></Placemark>\n");
            }
            sb.Append("</Document></kml>\n");
            // Writes UTF-8 without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            // Returns the number of poles written, not counting skipped rows.
            return list.Count;
        }

        /// <summary>Записать GeoJSON (Яндекс.Карты): линия трассы + метки опор</summary>
        public static int ExportGeoJson(string path, Project p, Catalog db, CalcResult r)
        {
            int skipped;
            List<ExpPole> list = Collect(p, db, r, out skipped);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"type\":\"FeatureCollection\",\"metadata\":{\"name\":\"" + Js(p.Name) + "\",\"creator\":\"" + Js("СИП-Расчёт") + "\"},\"features\":[\n");
            // id numbers the features from 0. It also shows whether anything has been written yet,
            // which decides whether a separating comma is needed.
            int id = 0;
            if (list.Count >= 2)
            {
                sb.Append("{\"type\":\"Feature\",\"id\":" + id + ",\"geometry\":{\"type\":\"LineString\",\"coordinates\":[");
                for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(","); sb.Append("[" + C(list[i].Lon) + "," + C(list[i].Lat) + "]"); }
                sb.Append("]},\"properties\":{\"description\":\"" + Js(p.Name) + "\",\"stroke\":\"#1e98ff\",\"stroke-width\":\"4\",\"stroke-opacity\":0.9}}");
                id++;
            }
            foreach (ExpPole e in list)
            {
                // Without a line, the first point has id 0 and gets no leading comma; every later
                // feature does.
                if (id > 0) sb.Append(",\n");
                string color = e.Bad ? "#ed4543" : (e.Anchor ? "#ff931e" : "#1e98ff");
                sb.Append("{\"type\":\"Feature\",\"id\":" + id + ",\"geometry\":{\"type\":\"Point\",\"coordinates\":[" + C(e.Lon) + "," + C(e.Lat) + "]},");
                // iconCaption and description are the keys ReadGeoJson reads. An exported file
                // therefore reads back with the same labels, and each pole's number comes from the
                // first digits of its caption.
                sb.Append("\"properties\":{\"description\":\"" + Js(e.Desc) + "\",\"iconCaption\":\"" + Js(e.PoleNumber + " " + e.Type) + "\",\"marker-color\":\"" + color + "\"}}");
                id++;
            }
            sb.Append("\n]}\n");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return list.Count;
        }
    }
}
