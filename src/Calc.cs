/*
 * Runs the whole line calculation from a project and a catalog. Run reads the poles, splits the
 * route into anchor sections at every anchor pole, works out climatic loads and a reduced span for
 * each section, and picks each section's governing wire stress through the state equation. From
 * those stresses it fills the load, stress, span clearance and stringing sag tables, then
 * PoleLoads, Electric and Spec add the pole check, voltage loss and bill of materials. Every
 * output goes into one CalcResult, whose Warn and Msg lists gather notes for the designer. Spec
 * needs TotalLen and the pole Anchor flags that Run sets earlier, so it has to be called after
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace SipCalc
{
    /// <summary>Расчёт линии с самонесущими изолированными проводами: нагрузки, напряжения, габариты, опоры, потери, спецификация.</summary>
    public static class Calc
    {
        /// <summary>
        /// Indexed by climatic region 1..7, one entry per region; WindPressure clamps the region
        /// before it reads this table.
        /// </summary>
        static readonly double[] W0Tab = { 400, 500, 650, 800, 1000, 1250, 1500 };
        static readonly double[] IceTab = { 10, 15, 20, 25, 30, 35, 40 };
        /// <summary>
        /// AwX/AwY form a curve of coefficients against wind pressure, read through
        /// ValueHelper.Interp for the plain wind case and again for wind on iced wire.
        /// </summary>
        static readonly double[] AwX = { 200, 240, 280, 300, 320, 360, 400, 500, 580 };
        static readonly double[] AwY = { 1.00, 0.94, 0.88, 0.85, 0.83, 0.80, 0.76, 0.71, 0.70 };
        /// <summary>
        /// KlX/KlY give a coefficient against span length (the section's reduced span); it falls
        /// from 1.2 at 50 m to 1.0 at 250 m.
        /// </summary>
        static readonly double[] KlX = { 50, 100, 150, 250 };
        static readonly double[] KlY = { 1.2, 1.1, 1.05, 1.0 };

        /// <summary>
        /// Only these four purpose codes count as anchors by type. Run and ReadPoles also force the
        /// first and last poles to be anchors whatever their code.
        /// </summary>
        public static bool IsAnchorPurpose(string p)
        {
            return p == "А" || p == "УА" || p == "К" || p == "ОА";
        }

        /// <summary>
        /// Unknown codes are returned unchanged, so the pole check table still shows whatever the
        /// catalog holds.
        /// </summary>
        public static string PurposeName(string p)
        {
            switch (p)
            {
                case "П": return "промежуточная";
                case "ПУ": return "промежуточная угловая";
                case "А": return "анкерная";
                case "УА": return "угловая анкерная";
                case "К": return "концевая";
                case "ОА": return "ответвительная анкерная";
                case "ПО": return "промежуточная ответвительная";
                default: return p;
            }
        }

        /// <summary>
        /// A catalog node row applies when its album is "*" or equal, its pole target matches
        /// exactly, its wire type and core count are "*" or equal, the voltage is in its list, and
        /// the section lies in the half-open range [S_мин, S_макс). An empty or unparsable bound
        /// becomes 0 or 9999.
        /// </summary>
        static bool Match(DataRow r, string target, RuleCtx c)
        {
            var alb = ValueHelper.ToText(r["Альбом"]);
            if (alb != "*" && alb != c.Album) return false;
            if (ValueHelper.ToText(r["Опора"]) != target) return false;
            var wp = ValueHelper.ToText(r["Тип_провода"]);
            if (wp != "*" && wp != c.WireType) return false;
            var wj = ValueHelper.ToText(r["Жил"]);
            // An empty core field is treated like "*", so the row matches any core count.
            if (wj != "*" && wj.Length > 0 && ValueHelper.ToInt(wj, 0) != c.Cores) return false;
            if (!ListHas(ValueHelper.ToText(r["Напряжение"]), c.Voltage)) return false;
            var min = ValueHelper.ToDouble(r["S_мин"], 0); var max = ValueHelper.ToDouble(r["S_макс"], 9999);
            return c.S >= min && c.S < max;
        }
        /// <summary>
        /// An empty list or "*" matches any item. Otherwise each comma-separated entry is trimmed
        /// and compared exactly, so "0.4, 10" contains "10".
        /// </summary>
        static bool ListHas(string list, string item)
        {
            if (list == "*" || list.Length == 0) return true;
            foreach (var s in list.Split(','))
                if (s.Trim() == item) return true;
            return false;
        }
        /// <summary>
        /// Turns the quantity text of a rule into a number. Plain numbers parse directly, and
        /// unparsable text gives 0, which AddItem then drops.
        /// </summary>
        static double Qty(string qs, RuleCtx c)
        {
            qs = qs.Trim().ToUpperInvariant();
            // формулы: ЖИЛ - по числу жил всего провода, ЖИЛМ - по числу жил несущих
            if (qs == "ЖИЛ") return c.Cores;
            if (qs == "ЖИЛМ") return c.MainCores;
            // The form "first(next)" picks between two quantities. For "2(3)", Populated gives 3,
            // otherwise 2. If the part in brackets doesn't parse, it falls back to first. k > 0
            // means a leading bracket is not read as this form.
            int k = qs.IndexOf('(');
            if (k > 0 && qs.EndsWith(")"))
            {
                double first = ValueHelper.ToDouble(qs.Substring(0, k), 0), next = ValueHelper.ToDouble(qs.Substring(k + 1, qs.Length - k - 2), first);
                return c.Populated ? next : first;
            }
            return ValueHelper.ToDouble(qs, 0);
        }
        /// <summary>
        /// Holds the matching and quantity context for one wire. It also gathers, across every
        /// ApplyRules call that uses it, how many marks were swapped to Maker (Replaced) and which
        /// marks had no analog (NoAnalog, without duplicates).
        /// </summary>
        class RuleCtx
        {
            public string Album, Voltage, WireType;
            public double S;
            public int Cores, MainCores;
            public string Maker = "";
            public bool Populated; public int Replaced;
            public List<string> NoAnalog = new List<string>();
        }

        /// <summary>
        /// Order keeps the insertion position, so the final sort stays stable inside each group.
        /// </summary>
        sealed class SpecItem
        {
            public string Group, Name, Mark, Unit, Supplier, Note;
            public double Qty; public int Order;
        }

        /// <summary>
        /// Merges lines that share group, name, mark, unit and supplier by adding their quantities.
        /// The note of the first occurrence is kept. Zero or negative quantities are never added.
        /// </summary>
        static void AddItem(List<SpecItem> list, Dictionary<string, SpecItem> map, string group, string name, string mark, string unit, double qty, string supplier, string note)
        {
            if (qty <= 0) return;
            var key = group + "|" + name + "|" + mark + "|" + unit + "|" + supplier;
            SpecItem it;
            if (map.TryGetValue(key, out it)) { it.Qty += qty; return; }
            it = new SpecItem { Order = list.Count, Group = group, Name = name, Mark = mark, Unit = unit, Qty = qty, Supplier = supplier, Note = note };
            map[key] = it; list.Add(it);
        }

        /// <summary>
        /// Adds every matching catalog node row for the target, with its quantity multiplied by
        /// times (pole or input count). It returns the number of matching rows, which Spec uses to
        /// detect pole types that have no recipe. Zero times adds nothing and returns 0.
        /// </summary>
        static int ApplyRules(List<SpecItem> list, Dictionary<string, SpecItem> map, Catalog db, string target, RuleCtx c, double times, string group)
        {
            if (times <= 0) return 0;
            int hits = 0;
            foreach (DataRow r in db.Nodes.Rows)
            {
                if (!Match(r, target, c)) continue;
                var qty = Qty(ValueHelper.ToText(r["Кол"]), c);
                var mark = ValueHelper.ToText(r["Марка"]); var sup = ValueHelper.ToText(r["Поставщик"]); var note = ValueHelper.ToText(r["Примечание"]);
                // A mark is swapped only when a maker is chosen, the row's supplier is a different
                // maker found in Analogs.Makers, and the quantity is positive. When Substitute
                // reports success, the mark, supplier and note are replaced; otherwise the mark is
                // recorded once in NoAnalog.
                if (c.Maker.Length > 0 && c.Maker != sup && Array.IndexOf(Analogs.Makers, sup) >= 0 && qty * times > 0)
                {
                    string nm, note2;
                    if (Analogs.Substitute(db, mark, sup, c.Maker, out nm, out note2)) { mark = nm; sup = c.Maker; note = note2; c.Replaced++; }
                    else if (!c.NoAnalog.Contains(mark)) c.NoAnalog.Add(mark);
                }
                AddItem(list, map, group, ValueHelper.ToText(r["Наименование"]), mark, ValueHelper.ToText(r["Ед"]), qty * times, sup, note);
                hits++;
            }
            return hits;
        }

        /// <summary>
        /// Regions are clamped to 1..7 before the lookup: region 9 reads the last entry, 1500, and
        /// region 0 reads the first, 400.
        /// </summary>
        public static double WindPressure(int region) { return W0Tab[Math.Max(1, Math.Min(7, region)) - 1]; }
        public static double IceThickness(int region) { return IceTab[Math.Max(1, Math.Min(7, region)) - 1]; }
        /// <summary>
        /// Only "A" and "C" are recognised; any other terrain code, including "B", gets 0.65.
        /// </summary>
        public static double TerrainCoefficient(string terrain) { return terrain == "A" ? 1.0 : terrain == "C" ? 0.4 : 0.65; }

        /// <summary>
        /// Builds the load set for one anchor section. G1 is wire weight, G2 is ice, G3 is both
        /// together, G4 is wind on bare wire, G5 is wind on iced wire, G6 is weight with wind, and
        /// G7 is ice weight with wind on ice; G6 and G7 add the vertical and horizontal parts as
        /// vectors. l is the reduced span.
        /// </summary>
        public static LoadSet Loads(WireInfo w, Project p, double l, double h)
        {
            var L = new LoadSet();
            var d = w.Diameter;
            L.G1 = w.Mass * 9.81 / 1000.0;
            L.Bice = IceThickness(p.IceRegion);
            L.G2 = Math.PI * IceThickness(p.IceRegion) * (d + IceThickness(p.IceRegion)) * 0.0009 * 9.81;
            L.G3 = L.G1 + L.G2;
            var kl = ValueHelper.Interp(l, KlX, KlY);
            var kw = TerrainCoefficient(p.Terrain);
            var gf = 1.1;
            L.W0 = WindPressure(p.WindRegion);
            var cw = ValueHelper.Interp(L.W0, AwX, AwY);
            // The drag factor is chosen by diameter: 1.1 from 20 mm up, 1.2 below. The iced case
            // on the next lines always uses 1.2.
            var kd = d >= 20 ? 1.1 : 1.2;
            L.G4 = cw * kl * kw * kd * L.W0 * d * 0.001 * gf;    // Н/м
            // Wind with ice is a quarter of the base pressure, but never less than 200: for W0 =
            // 400 it is 200, for W0 = 1000 it is 250.
            L.Wice = Math.Max(0.25 * L.W0, 200);
            var cwi = ValueHelper.Interp(L.Wice, AwX, AwY);
            // The wind area uses the iced diameter, d plus the ice thickness on each side.
            L.G5 = cwi * kl * kw * 1.2 * L.Wice * (d + 2.0 * IceThickness(p.IceRegion)) * 0.001 * gf;
            L.G6 = Math.Sqrt(L.G1 * L.G1 + L.G4 * L.G4);
            L.G7 = Math.Sqrt(L.G3 * L.G3 + L.G5 * L.G5);
            return L;
        }

        // === состояния провода: уравнение состояния ===========================

        /// <summary>Решение кубического уравнения состояния провода для натяжения S1.</summary>
        public static double State(double s1, double g1, double t1, double g2, double t2, WireInfo w, double l)
        {
            // Given stress s1 under specific load g1 at temperature t1, solves σ³ − a·σ² − b = 0
            // for the stress under g2 at t2. Every sag and regime stress in this class comes from
            // this call.
            var E = w.ElasticModulus;
            var a = s1 - E * g1 * g1 * l * l / (24.0 * s1 * s1) - w.Alpha * E * (t2 - t1);
            var b = E * g2 * g2 * l * l / 24.0;
            // The bracket always contains the root. At lo, f is about −b, which is negative. At
            // hi, m is at least the cube root of b and m − a is more than that cube root, so m²(m
            // − a) is more than b. The 200 halvings shrink the interval far below any reported
            // precision.
            var lo = 1e-6; var hi = Math.Abs(a) + Math.Pow(b, 1.0 / 3.0) + 1000;
            for (int i = 0; i < 200; i++)
            {
                var m = (lo + hi) / 2.0;
                var f = m * m * m - a * m * m - b;
                if (f > 0) hi = m; else lo = m;
            }
            return (lo + hi) / 2.0;
        }

        // === чтение опор и проверка условий применения ===

        public static List<PoleData> ReadPoles(Project p, Catalog db, List<string> warn)
        {
            var list = new List<PoleData>();
            int k = 0;
            foreach (DataRow r in p.PoleTable.Rows)
            {
                // Deleted rows are skipped, so Idx and the default names count only the rows that
                // are kept.
                if (r.RowState == DataRowState.Deleted) continue;
                var pd = new PoleData();
                pd.Idx = k++;
                // A blank pole number becomes the 1-based position, so the third kept row is named
                // "3".
                pd.PoleName = ValueHelper.ToText(r["N"]); if (pd.PoleName.Length == 0) pd.PoleName = (pd.Idx + 1).ToString();
                pd.Type = ValueHelper.ToText(r["Type"]);
                pd.Span = ValueHelper.ToDouble(r["Span"]);
                pd.Angle = Math.Abs(ValueHelper.ToDouble(r["Angle"]));
                pd.Inputs = ValueHelper.ToInt(r["Inputs"], 0);
                pd.Load = ValueHelper.ToDouble(r["Load"]);
                pd.Note = ValueHelper.ToText(r["Note"]);
                var row = db.FindPole(p.Album, pd.Type);
                pd.Row = row;
                if (row == null)
                {
                    warn.Add("Опора " + pd.PoleName + ": тип «" + pd.Type + "» не найден в альбоме «" + p.Album + "», принята промежуточная.");
                    // If the pole type is not in the album, the pole is treated as an intermediate
                    // pole with fixed height, moment, stand count and angle limit, so the
                    // calculation still runs.
                    pd.Purpose = "П"; pd.Height = 7; pd.Mallow = 20; pd.Stands = 1; pd.Struts = 0; pd.AngleMax = 5; pd.Stand = "?";
                }
                else
                {
                    pd.Purpose = ValueHelper.ToText(row["Назначение"]);
                    pd.Stand = ValueHelper.ToText(row["Стойка"]);
                    pd.Stands = ValueHelper.ToInt(row["Стоек_шт"], 1);
                    pd.Struts = ValueHelper.ToInt(row["Подкосов_шт"], 0);
                    pd.Height = ValueHelper.ToDouble(row["Высота_подвеса_м"], 7);
                    pd.AngleMax = ValueHelper.ToDouble(row["Угол_макс_град"], 5);
                    var st = db.FindStand(pd.Stand);
                    // When the stand is missing from the catalog, a 20 kN·m allowed moment is
                    // assumed and a warning is added. The same value is used when the Mx field is
                    // empty.
                    if (st == null) { pd.Mallow = 20; warn.Add("Стойка «" + pd.Stand + "» не найдена в справочнике стоек, принят момент 20 кН·м."); }
                    else pd.Mallow = ValueHelper.ToDouble(st["Mx_кНм"], 20);
                }
                list.Add(pd);
            }
            for (int j = 0; j < list.Count; j++)
            {
                // The end poles are always anchors, so the section split in Run starts and ends on
                // a pole and covers every span.
                list[j].Anchor = IsAnchorPurpose(list[j].Purpose) || j == 0 || j == list.Count - 1;
                if (j == 0 || j == list.Count - 1)
                    if (!IsAnchorPurpose(list[j].Purpose)) warn.Add("Опора " + list[j].PoleName + " стоит на конце линии, но её тип «" + list[j].Type + "» не анкерный. Обычно ставят концевую.");
                if (j < list.Count - 1 && list[j].Span <= 0) warn.Add("Опора " + list[j].PoleName + ": не задан пролёт до следующей опоры.");
                // End poles ("К") are exempt from the angle limit. The 1e-6 keeps an angle exactly
                // at the limit from being flagged.
                if (list[j].Angle > list[j].AngleMax + 1e-6 && list[j].Purpose != "К") warn.Add("Опора " + list[j].PoleName + ": угол " + ValueHelper.FormatNumber(list[j].Angle, 0) + "° больше допустимого для типа «" + list[j].Type + "» (" + ValueHelper.FormatNumber(list[j].AngleMax, 0) + "°).");
            }
            return list;
        }

        /// <summary>
        /// Entry point of the calculation. A missing wire returns at once with only a warning, and
        /// so do fewer than two poles. Otherwise all result tables are filled in a fixed order,
        /// because later steps read the section stresses and TotalLen set by earlier ones.
        /// </summary>
        public static CalcResult Run(Project p, Catalog db)
        {
            var R = new CalcResult();
            var w = db.FindWire(p.WireMark);
            if (w == null) { R.Warn.Add("Провод «" + p.WireMark + "» не найден в справочнике."); return R; }
            if (w.WireClass != p.VoltageClass) R.Warn.Add("Провод «" + w.Mark + "» относится к классу " + w.WireClass + " кВ, а линия - " + p.Voltage + " кВ.");
            var albRow = db.FindAlbum(p.Album);
            if (albRow == null) R.Warn.Add("Альбом «" + p.Album + "» не найден в справочнике альбомов.");
            else
            {
                // An empty album limit counts as 7, so the region check passes for every region.
                if (p.WindRegion > ValueHelper.ToInt(albRow["Ветер_макс"], 7)) R.Warn.Add("Район по ветру " + ValueHelper.Roman(p.WindRegion) + " вне области применения альбома (до " + ValueHelper.Roman(ValueHelper.ToInt(albRow["Ветер_макс"], 7)) + ").");
                if (p.IceRegion > ValueHelper.ToInt(albRow["Гололёд_макс"], 7)) R.Warn.Add("Район по гололёду " + ValueHelper.Roman(p.IceRegion) + " вне области применения альбома (до " + ValueHelper.Roman(ValueHelper.ToInt(albRow["Гололёд_макс"], 7)) + ").");
            }
            var poles = ReadPoles(p, db, R.Warn);
            R.PoleCount = poles.Count;
            if (poles.Count < 2) { R.Warn.Add("Нужно минимум две опоры."); return R; }
            // TotalLen sums the spans of every pole except the last, whose span leads nowhere.
            for (int i = 0; i < poles.Count - 1; i++) R.TotalLen += poles[i].Span;
            var secs = new List<SectionData>();
            int start = 0;
            // A section ends at each anchor pole, and the next one starts there. For poles
            // A–P–P–A–P–K the sections are 0–3 and 3–5.
            for (int end = 1; end < poles.Count; end++)
            {
                if (!poles[end].Anchor) continue;
                var s = new SectionData { From = start, To = end };
                double len = 0, sum = 0, sumH = 0; int cnt = 0;
                // The reduced span is sqrt(Σl³/Σl). For spans 40 and 60 m that is sqrt(280000/100)
                // ≈ 52.9 m. Spans under 1 m count as 1 m, which keeps the divisor above zero.
                for (int i = start; i < end; i++) { var le = Math.Max(poles[i].Span, 1); len += le; sum += le * le * le; }
                // The mean hanging height covers both end poles of the section and is passed to
                // Loads as h.
                for (int i = start; i <= end; i++) { sumH += poles[i].Height; cnt++; }
                s.Len = len; s.ReducedLength = Math.Sqrt(sum / len);
                s.Loading = Loads(w, p, s.ReducedLength, sumH / cnt);
                SolveSection(s, w, p, poles);
                secs.Add(s);
                start = end;
            }

            // --- таблица нагрузок ---
            R.Loads = new DataTable("loads");
            foreach (var x in new[] { "Участок", "Lпр, м", "g1 вес, Н/м", "g2 гололёд, Н/м", "g4 ветер, Н/м", "g5 ветер при гол., Н/м", "g7 суммарная, Н/м", "bэ, мм" })
                R.Loads.Columns.Add(x);
            foreach (var s in secs) R.Loads.Rows.Add(poles[s.From].PoleName + "-" + poles[s.To].PoleName, ValueHelper.FormatNumber(s.ReducedLength, 1), ValueHelper.FormatNumber(s.Loading.G1, 2), ValueHelper.FormatNumber(s.Loading.G2, 2), ValueHelper.FormatNumber(s.Loading.G4, 2), ValueHelper.FormatNumber(s.Loading.G5, 2), ValueHelper.FormatNumber(s.Loading.G7, 2), ValueHelper.FormatNumber(s.Loading.Bice, 1));

            // --- напряжения в проводе ---
            R.Sections = new DataTable("sections");
            foreach (var x in new[] { "Анкерный участок", "Длина, м", "Lпр, м", "Исходный режим", "σ гол.+ветер, МПа", "σ tмин, МПа", "σ tср, МПа", "Tмакс, кН", "σдоп / σср.доп, МПа", "Итог" })
                R.Sections.Columns.Add(x);
            foreach (var s in secs)
            {
                // Tension is stress times the wire's Smech, divided by 1000 to give kN for the
                // table.
                var Tmax = s.SMaxLoad * w.Smech / 1000.0;
                // Each stress may exceed its limit by 0.1% and still pass; above that the row
                // reads ПРЕВЫШЕНИЕ and a warning is added.
                var ok = s.SMaxLoad <= w.SigMax * 1.001 && s.SMin <= w.SigMax * 1.001 && s.SAvg <= w.AverageStress * 1.001;
                R.Sections.Rows.Add(poles[s.From].PoleName + " - " + poles[s.To].PoleName, ValueHelper.FormatNumber(s.Len, 0), ValueHelper.FormatNumber(s.ReducedLength, 1), s.Gov, ValueHelper.FormatNumber(s.SMaxLoad, 1), ValueHelper.FormatNumber(s.SMin, 1), ValueHelper.FormatNumber(s.SAvg, 1), ValueHelper.FormatNumber(Tmax, 2), ValueHelper.FormatNumber(w.SigMax, 0) + " / " + ValueHelper.FormatNumber(w.AverageStress, 0), ok ? "OK" : "ПРЕВЫШЕНИЕ");
                if (!ok) R.Warn.Add("Участок " + poles[s.From].PoleName + "-" + poles[s.To].PoleName + ": напряжение в проводе выше допускаемого.");
            }

            // --- габарит по пролётам и подбор высоты ---
            string terrain = p.Terrain == "C" ? "B" : p.Terrain;
            // The span limit tables are looked up with terrain "C" mapped to "B" (set just above);
            // the climate summary still shows the project's own terrain.
            R.Spans = new DataTable("spans");
            foreach (var x in new[] { "Пролёт", "Длина, м", "Lрасч по альбому, м", "f гололёд, м", "f +tмакс, м", "f макс, м", "Hподвеса, м", "Габарит, м", "Hмин, м", "Итог" })
                R.Spans.Columns.Add(x);
            bool tableMiss = false;
            foreach (var s in secs)
            {
                // fI and fM are stresses, not sags. One is for ice without wind at the ice
                // temperature, the other for bare wire at the highest temperature; both start from
                // the section's governing stress. The sag in each span is then g·l²/(8σ).
                var fI = State(s.SMaxLoad, s.Loading.G7 / w.Smech, p.TIce, s.Loading.G3 / w.Smech, p.TIce, w, s.ReducedLength);
                var fM = State(s.SMaxLoad, s.Loading.G7 / w.Smech, p.TIce, s.Loading.G1 / w.Smech, p.TMax, w, s.ReducedLength);
                for (int i = s.From; i < s.To; i++)
                {
                    var le = poles[i].Span;
                    var fIce = s.Loading.G3 / w.Smech * le * le / (8.0 * fI);
                    var fMax = s.Loading.G1 / w.Smech * le * le / (8.0 * fM);
                    var f = Math.Max(fIce, fMax);
                    // Clearance uses the lower of the two suspension heights and the larger of the
                    // two sags.
                    var h = Math.Min(poles[i].Height, poles[i + 1].Height);
                    var clr = h - f;
                    // SpanLimit returns 0 when no table applies. Next to an anchor pole, the
                    // smaller positive limit of the intermediate and anchor tables is used.
                    var lim = db.SpanLimit(p.Album, "П", w, terrain, p.WindRegion, p.IceRegion);

                    if (poles[i].Anchor || poles[i + 1].Anchor)
                    {
                        var lim2 = db.SpanLimit(p.Album, "А", w, terrain, p.WindRegion, p.IceRegion);
                        if (lim2 > 0) { if (lim == 0 || lim2 < lim) lim = lim2; }
                    }
                    if (lim == 0) tableMiss = true;
                    var okClr = clr >= p.HminEff - 1e-6;
                    // With no table limit, span length is not checked, and tableMiss adds a single
                    // note after the loop.
                    var okLen = lim == 0 || le <= lim + 1e-6;
                    // When both checks fail, the row shows only the clearance failure, but both
                    // warnings are still added.
                    var gov = okClr && okLen ? "OK" : !okClr ? "МАЛ ГАБАРИТ" : "ПРЕВЫШЕНИЕ пролёта";
                    R.Spans.Rows.Add(poles[i].PoleName + " - " + poles[i + 1].PoleName, ValueHelper.FormatNumber(le, 1), lim > 0 ? ValueHelper.FormatNumber(lim, 0) : "-", ValueHelper.FormatNumber(fIce, 2), ValueHelper.FormatNumber(fMax, 2), ValueHelper.FormatNumber(f, 2), ValueHelper.FormatNumber(h, 2), ValueHelper.FormatNumber(clr, 2), ValueHelper.FormatNumber(p.HminEff, 1), gov);

                    if (!okClr) R.Warn.Add("Пролёт " + poles[i].PoleName + "-" + poles[i + 1].PoleName + ": габарит " + ValueHelper.FormatNumber(clr, 2) + " м меньше " + ValueHelper.FormatNumber(p.HminEff, 1) + " м. Уменьшите пролёт или возьмите переходную опору.");
                    if (!okLen) R.Warn.Add("Пролёт " + poles[i].PoleName + "-" + poles[i + 1].PoleName + ": " + ValueHelper.FormatNumber(le, 1) + " м больше расчётного по альбому " + ValueHelper.FormatNumber(lim, 0) + " м.");
                    if (!okClr || !okLen) R.BadSpans.Add(poles[i].PoleName);
                }
            }
            if (tableMiss) R.Msg.Add("Для части пролётов в альбоме нет таблицы расчётных пролётов (провод или район вне таблиц) - проверены только габарит и напряжения.");

            // --- таблица монтажных стрел ---
            R.Mount = new DataTable("mount");
            foreach (var x in new[] { "Участок", "t, °C", "σ, МПа", "Тяжение, кН", "Стрела в Lпр, м", "Lпр, м" })
                R.Mount.Columns.Add(x);
            // For each section there are nine rows, from −40 to +40 °C in 10 °C steps. Each gives
            // the bare-wire stress, tension and sag at the reduced span.
            foreach (var s in secs)
                for (int t = -40; t <= 40; t += 10)
                {
                    var sg = State(s.SMaxLoad, s.Loading.G7 / w.Smech, p.TIce, s.Loading.G1 / w.Smech, t, w, s.ReducedLength);
                    var f = s.Loading.G1 / w.Smech * s.ReducedLength * s.ReducedLength / (8.0 * sg);
                    R.Mount.Rows.Add(poles[s.From].PoleName + " - " + poles[s.To].PoleName, t.ToString(), ValueHelper.FormatNumber(sg, 1), ValueHelper.FormatNumber(sg * w.Smech / 1000.0, 2), ValueHelper.FormatNumber(f, 2), ValueHelper.FormatNumber(s.ReducedLength, 1));
                }

            PoleLoads(R, poles, secs, w);
            Electric(R, p, poles, w);
            Spec(R, p, poles, w, db);
            // Inserted at positions 0–2 so the album, route and climate summary come before the
            // notes that PoleLoads, Electric and Spec have already added.
            R.Msg.Insert(0, "Альбом: " + db.AlbumTitle(p.Album) + ".");
            R.Msg.Insert(1, "Опор: " + poles.Count + ", длина трассы " + ValueHelper.FormatNumber(R.TotalLen, 0) + " м, анкерных участков: " + secs.Count + ".");
            R.Msg.Insert(2, "Климат: ветер " + ValueHelper.Roman(p.WindRegion) + " (W0 = " + ValueHelper.FormatNumber(WindPressure(p.WindRegion), 0) + " Па), гололёд " + ValueHelper.Roman(p.IceRegion) + " (b = " + ValueHelper.FormatNumber(IceThickness(p.IceRegion), 0) + " мм), местность " + p.Terrain + ". Натяжение: " + (p.TensionMode == "clearance" ? "минимальное по габариту." : "по допускаемым напряжениям."));
            return R;
        }

        /// <summary>Состояния провода для напряжения S1 при расчётной (максимальной) нагрузке.</summary>
        static void Derive(SectionData s, WireInfo w, Project p, double sMaxLoad)
        {
            var l = s.ReducedLength;
            var g7 = s.Loading.G7 / w.Smech; var g1 = s.Loading.G1 / w.Smech; var g6 = s.Loading.G6 / w.Smech;
            s.SMaxLoad = sMaxLoad;
            s.SMin = State(sMaxLoad, g7, p.TIce, g1, p.TMin, w, l);
            s.SAvg = State(sMaxLoad, g7, p.TIce, g1, p.TAvg, w, l);
            s.SWind = State(sMaxLoad, g7, p.TIce, g6, p.TIce, w, l);
        }
        /// <summary>Выбор исходного режима участка по допускаемым напряжениям; при натяжении
        /// по габариту - наименьшее напряжение, при котором габарит ещё обеспечен.</summary>
        static void SolveSection(SectionData s, WireInfo w, Project p, List<PoleData> poles)
        {
            var l = s.ReducedLength;
            var g7 = s.Loading.G7 / w.Smech; var g1 = s.Loading.G1 / w.Smech;
            var g = new[] { g7, g1, g1 };
            var t = new[] { p.TIce, p.TMin, p.TAvg };
            var lim = new[] { w.SigMax, w.SigMax, w.AverageStress };
            var name = new[] { "гололёд + ветер", "t мин", "t ср.год." };

            int gov = -1;
            double[] best = null; double bestExc = double.MaxValue;
            for (int known = 0; known < 3; known++)
            {
                var sigs = new double[3];
                double exc = 0;
                for (int x = 0; x < 3; x++)
                {
                    sigs[x] = x == known ? lim[known]
                        : State(lim[known], g[known], t[known], g[x], t[x], w, l);
                    // The excess is the largest ratio of stress to limit, minus one. The known
                    // regime adds 0, so exc never goes below zero.
                    exc = Math.Max(exc, sigs[x] / lim[x] - 1.0);
                }
                if (exc <= 1e-6) { gov = known; best = sigs; break; }
                if (exc < bestExc) { bestExc = exc; gov = known; best = sigs; }
            }
            Derive(s, w, p, best[0]);
            s.Gov = name[gov];

            // Clearance mode then lowers the stress as far as the clearance allows. If even the
            // stress from the limits fails SagOk, that stress is kept and the regime name is
            // marked as failing clearance.
            if (p.TensionMode != "clearance") return;
            double sByLimits = best[0];
            if (!SagOk(s, w, p, poles, sByLimits)) { s.Gov += " (габарит не обеспечен)"; return; }
            // Bisection between 1 and the stress from the limits; hi always passes SagOk, so the
            // final hi is a stress that keeps clearance. It assumes SagOk switches from false to
            // true only once in this range.
            double lo = 1.0, hi = sByLimits;
            for (int i = 0; i < 60; i++)
            {
                var m = (lo + hi) / 2.0;
                if (SagOk(s, w, p, poles, m)) hi = m; else lo = m;
            }
            Derive(s, w, p, hi);
            s.Gov = "по габариту";
        }

        /// <summary>
        /// True when every span of the section keeps a clearance of at least HminEff plus
        /// ClearMargin, with the larger sag of ice and highest temperature. The span table in Run
        /// checks against HminEff alone.
        /// </summary>
        static bool SagOk(SectionData s, WireInfo w, Project p, List<PoleData> poles, double sMaxLoad)
        {
            var l = s.ReducedLength;
            var fI = State(sMaxLoad, s.Loading.G7 / w.Smech, p.TIce, s.Loading.G3 / w.Smech, p.TIce, w, l);
            var fM = State(sMaxLoad, s.Loading.G7 / w.Smech, p.TIce, s.Loading.G1 / w.Smech, p.TMax, w, l);
            for (int i = s.From; i < s.To; i++)
            {
                var le = poles[i].Span;
                var f = Math.Max(s.Loading.G3 / w.Smech * le * le / (8.0 * fI),
                                 s.Loading.G1 / w.Smech * le * le / (8.0 * fM));
                var h = Math.Min(poles[i].Height, poles[i + 1].Height);
                if (h - f < p.HminEff + p.ClearMargin) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the section whose pole range holds span spanIdx (From ≤ spanIdx &lt; To); null
        /// if none does.
        /// </summary>
        static SectionData SecOfSpan(List<SectionData> secs, int spanIdx)
        {
            foreach (var s in secs) if (spanIdx >= s.From && spanIdx < s.To) return s;
            return null;
        }

        /// <summary>Расчётные тяжения на левую, правую и боковую стороны опоры и проверка по моменту.</summary>
        static void PoleLoads(CalcResult R, List<PoleData> poles, List<SectionData> secs, WireInfo w)
        {
            R.PoleChk = new DataTable("polechk");
            foreach (var x in new[] { "№", "Тип", "Назначение", "Стойка", "Угол, °", "Tлев, кН", "Tправ, кН", "Ветер, кН", "F расч., кН", "M расч., кН·м", "Mдоп стойки, кН·м", "Обрыв: M, кН·м", "Итог" })
                R.PoleChk.Columns.Add(x);
            // Every tension and moment is multiplied by the number of wires, which is at least 1.
            int nph = Math.Max(1, w.WiresInLine);
            for (int k = 0; k < poles.Count; k++)
            {
                var pl = poles[k];
                // The end poles have a zero span on their open side, so the first pole sees only
                // T2 and the last only T1.
                double l1 = k > 0 ? poles[k - 1].Span : 0;
                double l2 = k < poles.Count - 1 ? pl.Span : 0;
                var s1 = k > 0 ? SecOfSpan(secs, k - 1) : null;
                var s2 = k < poles.Count - 1 ? SecOfSpan(secs, k) : null;
                double T1 = s1 != null ? s1.SMaxLoad * w.Smech : 0;
                double T2 = s2 != null ? s2.SMaxLoad * w.Smech : 0;
                double gw1 = s1 != null ? s1.Loading.G5 : 0;
                double gw2 = s2 != null ? s2.Loading.G5 : 0;
                // Wind load on the pole is half of each neighbouring span's wind on iced wire.
                var Tw = (gw1 * l1 + gw2 * l2) / 2.0;
                double a = pl.Angle * Math.PI / 180;
                // The two tensions are added as vectors with the angle of turn. At 0° with T1 = T2
                // they cancel. At a 90° turn the result is sqrt(T1² + T2²).
                double rx = -T1 + T2 * Math.Cos(a), ry = T2 * Math.Sin(a);
                double Tang = Math.Sqrt(rx * rx + ry * ry);
                double F = Tang + Tw;
                // Branch poles also take the larger line tension at right angles, added as a
                // vector sum.
                if (pl.Purpose == "ОА" || pl.Purpose == "ПО") { double Tbr = Math.Max(T1, T2); F = Math.Sqrt(F * F + Tbr * Tbr); }
                F *= nph;
                double m = F * pl.Height / 1000.0;
                // Anchor poles are also checked with the larger tension acting alone, the case of
                // a broken wire on the other side. Other poles show "-" for this check.
                double mBr = pl.Anchor ? Math.Max(T1, T2) * nph * pl.Height / 1000.0 : 0;
                bool ok = m <= pl.Mallow && mBr <= pl.Mallow;
                string note;
                if (ok) note = "OK";
                else if (pl.Struts > 0) note = "Нагрузку воспринимает подкос: проверить закрепление по альбому";
                else { note = "ПРЕВЫШЕНИЕ: нужна опора с подкосом или более мощная стойка"; R.Warn.Add("Опора " + pl.PoleName + ": расчётный момент " + ValueHelper.FormatNumber(Math.Max(m, mBr), 1) + " кН·м больше допустимого " + ValueHelper.FormatNumber(pl.Mallow, 1) + " кН·м (" + pl.Stand + ")."); R.BadPoles.Add(pl.PoleName); }
                R.PoleChk.Rows.Add(pl.PoleName, pl.Type, PurposeName(pl.Purpose), pl.Stand, ValueHelper.FormatNumber(pl.Angle, 0), ValueHelper.FormatNumber(T1 / 1000.0 * nph, 2), ValueHelper.FormatNumber(T2 / 1000.0 * nph, 2), ValueHelper.FormatNumber(Tw / 1000.0 * nph, 2), ValueHelper.FormatNumber(F / 1000.0, 2), ValueHelper.FormatNumber(m, 1), ValueHelper.FormatNumber(pl.Mallow, 1), pl.Anchor ? ValueHelper.FormatNumber(mBr, 1) : "-", note);
            }
        }

        // === потеря напряжения и мощности ===

        /// <summary>Потеря напряжения и мощности по участкам линии от начала к концу.</summary>
        static void Electric(CalcResult R, Project p, List<PoleData> poles, WireInfo w)
        {
            R.Elec = new DataTable("elec");
            foreach (var x in new[] { "Участок", "L, м", "P, кВт", "I, А", "Iдоп, А", "ΔU участка, %", "ΔU от начала, %", "ΔP, кВт", "Итог" })
                R.Elec.Columns.Add(x);
            double u = p.UnomKv;
            // The power factor is clamped to 0.1..1 to keep tg finite; cos 0.9 gives tg ≈ 0.484.
            double cos = Math.Max(0.1, Math.Min(1.0, p.CosPhi));
            double tg = Math.Sqrt(1.0 - cos * cos) / cos;
            double duSum = 0, dpSum = 0;
            for (int k = 0; k < poles.Count - 1; k++)
            {
                double P = 0;
                // Each pole adds its own load plus KwPerInput for each input, and the sum is
                // scaled by Kodn.
                for (int j = k + 1; j < poles.Count; j++) P += poles[j].Load + poles[j].Inputs * p.KwPerInput;
                P *= p.Kodn;
                double Q = P * tg;
                double len = poles[k].Span / 1000.0;
                double r = w.Resistance * len, xl = w.Reactance * len;
                // With P in kW, R in ohms and U in kV, PR/U² is a fraction times 0.001, so the
                // factor 0.1 turns it into percent.
                double du = (P * r + Q * xl) / (u * u) * 0.1;
                duSum += du;
                double S = Math.Sqrt(P * P + Q * Q);
                double I = S / (Math.Sqrt(3.0) * u);
                double dp = 3.0 * I * I * r / 1000.0;
                dpSum += dp;
                // A wire with Iadm ≤ 0 skips the current check. The voltage check uses the running
                // total, so once one span fails, every later span fails too.
                bool okI = I <= w.Iadm || w.Iadm <= 0;
                bool okU = duSum <= p.DUmax + 1e-9;
                var note = okI && okU ? "OK" : !okI ? "ТОК > Iдоп" : "ΔU > " + ValueHelper.FormatNumber(p.DUmax, 1) + "%";
                R.Elec.Rows.Add(poles[k].PoleName + " - " + poles[k + 1].PoleName, ValueHelper.FormatNumber(poles[k].Span, 0), ValueHelper.FormatNumber(P, 1), ValueHelper.FormatNumber(I, 1), ValueHelper.FormatNumber(w.Iadm, 0), ValueHelper.FormatNumber(du, 2), ValueHelper.FormatNumber(duSum, 2), ValueHelper.FormatNumber(dp, 3), note);
            }
            R.DUend = duSum;
            if (duSum > p.DUmax) R.Warn.Add("Потеря напряжения в конце линии " + ValueHelper.FormatNumber(duSum, 2) + "% больше " + ValueHelper.FormatNumber(p.DUmax, 1) + "%. Увеличьте сечение или разделите нагрузку.");
            R.Msg.Add("Потеря напряжения в конце линии: " + ValueHelper.FormatNumber(duSum, 2) + "%, потери мощности: " + ValueHelper.FormatNumber(dpSum, 2) + " кВт.");
        }

        // === спецификация ===

        /// <summary>Список материалов: опоры, весь провод с запасом, арматура по рецептам из справочника.</summary>
        static void Spec(CalcResult R, Project p, List<PoleData> poles, WireInfo w, Catalog db)
        {
            var list = new List<SpecItem>(); var map = new Dictionary<string, SpecItem>();
            int anchors = 0; foreach (var pl in poles) if (pl.Anchor) anchors++;

            var ctx = new RuleCtx { Album = p.Album, Voltage = p.Voltage,
                WireType = w.Type, S = w.SelectedSection, Cores = w.Cores, MainCores = w.Cores,
                Populated = p.Populated, Maker = p.Maker };

            // Wire length equals route length plus reserve, plus one loop per anchor pole, times
            // the number of wires. Example: 1000 m, 5%, 4 anchors, 1 m loops, 1 wire gives 1054 m.
            double wire = (R.TotalLen * (1 + p.ReservePct / 100.0) + anchors * p.LoopPerAnchor) * Math.Max(1, w.WiresInLine);
            AddItem(list, map, "1. Провода", "Провод самонесущий изолированный (ГОСТ 31946-2012)", w.Mark, "м", Math.Ceiling(wire), "", "С запасом " + ValueHelper.FormatNumber(p.ReservePct, 1) + "% и петлями");
            int inputs = 0; foreach (var pl in poles) inputs += pl.Inputs;
            var wi = db.FindWire(p.InputWire);
            RuleCtx ctxIn = null;
            if (inputs > 0 && wi == null) R.Warn.Add("Провод ввода «" + p.InputWire + "» не найден в справочнике.");
            else if (inputs > 0)
            {
                double iw = inputs * p.InputLen * (1 + p.ReservePct / 100.0);
                AddItem(list, map, "1. Провода", "Провод самонесущий изолированный для вводов (ГОСТ 31946-2012)", wi.Mark, "м", Math.Ceiling(iw), "", inputs + " вводов по " + ValueHelper.FormatNumber(p.InputLen, 0) + " м");
                // Input rules use the input wire's type, section and cores, but MainCores comes
                // from the main line, so "ЖИЛМ" counts the line's cores.
                ctxIn = new RuleCtx { Album = p.Album, Voltage = p.Voltage,
                    WireType = wi.Type, S = wi.PhaseS, Cores = wi.Cores, MainCores = w.Cores,
                    Populated = p.Populated, Maker = p.Maker };
            }

            // --- опоры и арматура ---
            var stands = new Dictionary<string, int>(); var stList = new List<string>();
            var noTypeRule = new List<string>();
            foreach (var pl in poles)
            {
                if (!stands.ContainsKey(pl.Stand)) { stands[pl.Stand] = 0; stList.Add(pl.Stand); }
                stands[pl.Stand] += pl.Stands;
                // Each pole applies the rules for its own type and then the "*" rules, which are
                // added once for every pole. Only rules for the type count toward hits.
                int hits = ApplyRules(list, map, db, pl.Type, ctx, 1, "3. Линейная арматура и узлы опор");
                ApplyRules(list, map, db, "*", ctx, 1, "3. Линейная арматура и узлы опор");
                if (hits == 0 && !noTypeRule.Contains(pl.Type)) noTypeRule.Add(pl.Type);
                if (pl.Inputs > 0 && ctxIn != null) ApplyRules(list, map, db, "ВВОД", ctxIn, pl.Inputs, "4. Вводы в здания");
            }
            foreach (var s in stList) AddItem(list, map, "2. Опоры", "Стойка железобетонная вибрированная (ТУ 5863-007-00113557-94)", s, "шт", stands[s], "ГОСТ", "Основные стойки и подкосы");
            foreach (var t in noTypeRule)
                R.Warn.Add("Для опоры «" + t + "» в справочнике узлов нет состава для провода " + w.Mark + " - арматура этой опоры в спецификацию не вошла.");

            // --- повторные заземления ---
            var grPoles = new List<string>();
            // since holds the distance along the route from the last grounded pole.
            double since = 0;
            for (int k = 0; k < poles.Count; k++)
            {
                if (k > 0) since += poles[k - 1].Span;
                bool gr = false;
                // The last pole and branch poles are always grounded, and so is the first pole
                // reached once since covers GroundStep; the first pole is never grounded. With 40
                // m spans and a 200 m step, pole 5 (index 5) is grounded and the count starts
                // again.
                if (k == poles.Count - 1) gr = true;                    // концевая
                if (poles[k].Purpose == "ОА" || poles[k].Purpose == "ПО") gr = true; // ответвительные
                if (p.GroundStep > 0 && since >= p.GroundStep - 1e-6) gr = true;
                if (k == 0) gr = false;
                if (gr) { grPoles.Add(poles[k].PoleName); since = 0; }
            }
            // Grounding rules are multiplied by the number of grounded poles; with none, nothing
            // is added. Surge arresters are added once for the whole line.
            ApplyRules(list, map, db, "ЗАЗЕМЛ", ctx, grPoles.Count, "5. Заземление и защита от перенапряжений");
            if (grPoles.Count > 0) R.Msg.Add("Повторные заземления (" + grPoles.Count + " шт.) на опорах: " + string.Join(", ", grPoles.ToArray()) + ".");
            ApplyRules(list, map, db, "ОПН", ctx, 1, "5. Заземление и защита от перенапряжений");

            // --- производитель арматуры: замена на аналоги ---
            if (p.Maker.Length > 0)
            {
                var miss = new List<string>(ctx.NoAnalog);
                if (ctxIn != null) foreach (var m in ctxIn.NoAnalog) if (!miss.Contains(m)) miss.Add(m);
                R.Msg.Add("Арматура в спецификации приведена к производителю " + p.Maker + ": заменено позиций " + (ctx.Replaced + (ctxIn != null ? ctxIn.Replaced : 0)) + ".");
                if (miss.Count > 0) R.Warn.Add("Нет аналога " + p.Maker + " для: " + string.Join(", ", miss.ToArray()) + " - оставлены изделия по альбому.");
            }

            R.Spec = new DataTable("spec");
            foreach (var x in new[] { "Поз.", "Раздел", "Наименование", "Марка / тип", "Ед.", "Кол-во", "Поставщик", "Примечание" })
                R.Spec.Columns.Add(x);
            // Group names start with their section number, so the ordinal sort puts them in order
            // 1–5. Insertion order is kept inside each group.
            list.Sort(delegate(SpecItem a, SpecItem b) { int c = string.CompareOrdinal(a.Group, b.Group); return c != 0 ? c : a.Order.CompareTo(b.Order); });
            int i = 1;
            foreach (var it in list)
            {
                // Items in metres are rounded up to whole metres. Other items show two decimals
                // only when the quantity is fractional.
                var n = it.Unit == "м" ? ValueHelper.FormatNumber(Math.Ceiling(it.Qty), 0) : ValueHelper.FormatNumber(it.Qty, it.Qty == Math.Floor(it.Qty) ? 0 : 2);
                R.Spec.Rows.Add(i.ToString(), it.Group, it.Name, it.Mark, it.Unit, n, it.Supplier, it.Note);
                i++;
            }
        }
    }
}
