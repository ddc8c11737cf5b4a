/*
 * Holds every input of one line design in a Project object and round-trips it through a UTF-8 text
 * file. Save writes a header line, then one key=value line per setting with numbers formatted by
 * ValueHelper, then the title-block fields in GKeys order, then a [POLES] marker followed by the
 * pole table as CSV lines. Load reads key=value pairs until that marker, falling back to each
 * field's default when a number does not parse and passing unknown keys to GSet. It then rebuilds
 * the pole table by column position into the fixed columns of NewPoleTable, whose cells all hold
 * text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace SipCalc {
    /// <summary>
    /// Исходные данные расчёта линии с СИП.
    /// </summary>
    public class Project {
        public string Name = "Новая линия";
        public string Voltage = "0.4";            // "0.4" или номинал в кВ
        public string Album = "СКАТ-СИП2";        // группа каталога типовых проектов
        public string TensionMode = "stress";     // stress - по допускаемым напряжениям, clearance - минимальное по габариту
        public double ClearMargin = 0.2;          // запас габарита при минимальном натяжении, м
        public string Maker = "";                 // арматура в спецификации (пусто - по типовому проекту)
        public string WireMark = "СИП-2 3х70+1х95";
        public int WindRegion = 2;                // район по ветру
        public int IceRegion = 2;                 // район по гололёду
        public string Terrain = "B";              // тип местности
        public bool Populated = true;             // населённая местность
        public double TMin = -40;
        public double TMax = 40;
        public double TAvg = 5;                   // среднегодовая
        public double TIce = -5;
        public double ReservePct = 2.0;           // запас, %
        public double Hmin = 0;                   // минимально допустимое расстояние до земли, м (0 - по ПУЭ)
        public double LoopPerAnchor = 1.5;        // запас провода у анкерной опоры, м
        public string InputWire = "СИП-4 2х16";   // стандартный ввод в здание
        public double InputLen = 25;              // средняя длина ввода, м
        public double KwPerInput = 0;             // нагрузка одного ввода, кВт
        public double Kodn = 1.0;                 // коэффициент одновременности
        public double CosPhi = 0.95;
        public double DUmax = 5.0;                // доп. потеря напряжения, %
        public double GroundStep = 200;
        public string Author = "";                // разработчик
        public DataTable PoleTable;

        // реквизиты основной надписи
        public string GOrg = "";                  // организация (предприятие)
        public string GCustomer = "";             // заказчик
        public string GObject = "";               // объект
        public string GCode = "";                 // шифр проекта
        public string GStage = "Р";               // стадия
        public string GCity = "";                 // город
        public string GYear = "";                 // год
        public string GCheck = "";                // Пров Ф.И.О.
        public string GNorm = "";                 // Н. контр. Ф.И.О.
        public string ProjectLead = "";           // ГИП Ф.И.О.
        public string GChief = "";                // Гл. спец. Ф.И.О.
        /// <summary>
        /// Keys used in the file for the title-block fields; GGet and GSet map each key to its
        /// field, and the key "GGip" maps to ProjectLead, so renaming that field must not change
        /// the key or older files stop filling it.
        /// </summary>
        static readonly string[] GKeys = new string[] {
            "GOrg", "GCustomer", "GObject", "GCode", "GStage", "GCity", "GYear", "GCheck", "GNorm", "GGip", "GChief"};
        /// <summary>
        /// Returns an empty string for any key not in the switch, so Save never writes a null
        /// value.
        /// </summary>
        string GGet(string k) { switch (k) {
            case "GOrg": return GOrg; case "GCustomer": return GCustomer; case "GObject": return GObject; case "GCode": return GCode;
            case "GStage": return GStage; case "GCity": return GCity; case "GYear": return GYear; case "GCheck": return GCheck;
            case "GNorm": return GNorm; case "GGip": return ProjectLead; case "GChief": return GChief; } return ""; }
        /// <summary>
        /// Returns false for a key it does not know; Load ignores that result, so unrecognised keys
        /// in a file have no effect.
        /// </summary>
        bool GSet(string k, string v) { switch (k) {
            case "GOrg": GOrg = v; return true; case "GCustomer": GCustomer = v; return true; case "GObject": GObject = v; return true; case "GCode": GCode = v; return true;
            case "GStage": GStage = v; return true; case "GCity": GCity = v; return true; case "GYear": GYear = v; return true; case "GCheck": GCheck = v; return true;
            case "GNorm": GNorm = v; return true; case "GGip": ProjectLead = v; return true; case "GChief": GChief = v; return true; }
            return false; }

        /// <summary>
        /// Every new project starts with an empty pole table of the standard columns, so PoleTable
        /// is not null after construction.
        /// </summary>
        public Project() { PoleTable = NewPoleTable(); }

        /// <summary>
        /// Builds the fixed ten-column pole table; every column is a string, Caption holds the
        /// heading shown in the grid and the report, and this column order is what Load relies on
        /// when it copies rows by index.
        /// </summary>
        public static DataTable NewPoleTable() {
            DataTable t = new DataTable("poles");
            t.Columns.Add("N", typeof(string)).Caption = "№";
            t.Columns.Add("Type", typeof(string)).Caption = "Тип";
            t.Columns.Add("Span", typeof(string)).Caption = "Пролёт до след., м";
            t.Columns.Add("Angle", typeof(string)).Caption = "Угол, °";
            t.Columns.Add("Inputs", typeof(string)).Caption = "Вводов";
            t.Columns.Add("Load", typeof(string)).Caption = "Нагрузка, кВт";
            t.Columns.Add("Note", typeof(string)).Caption = "Примечание";
            // Latitude, longitude and elevation come last, so a file with only the first seven
            // columns still loads and leaves these cells unset.
            t.Columns.Add("Lat", typeof(string)).Caption = "Широта";
            t.Columns.Add("Lon", typeof(string)).Caption = "Долгота";
            t.Columns.Add("Z", typeof(string)).Caption = "Отметка, м";
            return t;
        }

        /// <summary>Фактическое напряжение номинала, кВ.</summary>
        public double UnomKv { get { return Voltage == "0.4" ? 0.38 : ValueHelper.ToDouble(Voltage, 10); } }

        public string VoltageClass { get { return Catalog.Cls(Voltage); } }

        /// <summary>Действующий минимальный просвет, м: заданный или по ПУЭ.</summary>
        public double HminEff {
            // A positive Hmin wins; zero or a negative value falls back to built-in clearances:
            // 6.0 m populated or 5.0 m unpopulated for 0.4 kV, 7.0 m or 6.0 m for any other
            // voltage. Example: Hmin = 0, Voltage "10", Populated false gives 6.0.
            get {
                if (Hmin > 0) return Hmin;
                if (Voltage == "0.4") return (Populated ? 6.0 : 5.0);
                return (Populated ? 7.0 : 6.0);
            }
        }

        public void Save(string path) {
            List<string> lines = new List<string>();
            // Format marker line; it has no '=', so Load skips it like any other line without a
            // key.
            lines.Add("#SIPCALC 2");
            lines.Add("Name=" + Name);
            lines.Add("Author=" + Author);
            lines.Add("Voltage=" + Voltage);
            lines.Add("Album=" + Album);
            lines.Add("TensionMode=" + TensionMode);
            lines.Add("ClearMargin=" + ValueHelper.FormatNumber(ClearMargin, 2));
            lines.Add("Maker=" + Maker);
            lines.Add("WireMark=" + WireMark);
            lines.Add("WindRegion=" + WindRegion);
            lines.Add("IceRegion=" + IceRegion);
            lines.Add("Terrain=" + Terrain);
            // Stored as "1" or "0"; Load treats only "1" as true.
            lines.Add("Populated=" + (Populated ? "1" : "0"));
            lines.Add("TMin=" + ValueHelper.FormatNumber(TMin, 1));
            lines.Add("TMax=" + ValueHelper.FormatNumber(TMax, 1));
            lines.Add("TAvg=" + ValueHelper.FormatNumber(TAvg, 1));
            lines.Add("TIce=" + ValueHelper.FormatNumber(TIce, 1));
            lines.Add("Hmin=" + ValueHelper.FormatNumber(Hmin, 2));
            lines.Add("ReservePct=" + ValueHelper.FormatNumber(ReservePct, 2));
            lines.Add("LoopPerAnchor=" + ValueHelper.FormatNumber(LoopPerAnchor, 2));
            lines.Add("InputWire=" + InputWire);
            lines.Add("InputLen=" + ValueHelper.FormatNumber(InputLen, 1));
            lines.Add("KwPerInput=" + ValueHelper.FormatNumber(KwPerInput, 2));
            lines.Add("Kodn=" + ValueHelper.FormatNumber(Kodn, 3));
            lines.Add("CosPhi=" + ValueHelper.FormatNumber(CosPhi, 3));
            lines.Add("DUmax=" + ValueHelper.FormatNumber(DUmax, 2));
            lines.Add("GroundStep=" + ValueHelper.FormatNumber(GroundStep, 1));
            // Line breaks in title-block values become spaces because each setting must fill
            // exactly one line; a newline would split the value and its tail would be read as a
            // separate line.
            foreach (string gk in GKeys) lines.Add(gk + "=" + GGet(gk).Replace("\r", " ").Replace("\n", " "));
            // Ends the key=value part; everything after this line is parsed as CSV.
            lines.Add("[POLES]");
            lines.AddRange(ValueHelper.TableToCsvLines(PoleTable));
            // UTF-8 with a byte-order mark so Cyrillic text survives; Load reads the file back as
            // UTF-8.
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(true));
        }

        public static Project Load(string path) {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            Project p = new Project();
            // Stays -1 when no [POLES] marker is found, and the empty pole table from the
            // constructor is kept.
            int polesAt = -1;
            for (int i = 0; i < lines.Length; i++) {
                string ln = lines[i];
                // The marker is matched after trimming, and scanning stops here so CSV rows that
                // contain '=' are never taken as settings.
                if (ln.Trim() == "[POLES]") { polesAt = i + 1; break; }
                int e = ln.IndexOf('=');
                // Skips lines without '=' and lines starting with it, which covers the header line
                // and blank lines.
                if (e <= 0) continue;
                string k = ln.Substring(0, e).Trim();
                // Only the first '=' splits the line, so values may contain '='; both sides are
                // trimmed, so leading or trailing spaces in a saved value are lost.
                string v = ln.Substring(e + 1).Trim();
                switch (k) {
                    case "Name": p.Name = v; break;
                    case "Author": p.Author = v; break;
                    case "Voltage": p.Voltage = v; break;
                    case "WireMark": p.WireMark = v; break;
                    case "Album": p.Album = v; break;
                    case "TensionMode": p.TensionMode = v; break;
                    case "ClearMargin": p.ClearMargin = ValueHelper.ToDouble(v, 0.2); break;
                    case "Maker": p.Maker = v; break;
                    case "WindRegion": p.WindRegion = ValueHelper.ToInt(v, 2); break;
                    case "IceRegion": p.IceRegion = ValueHelper.ToInt(v, 2); break;
                    case "Terrain": p.Terrain = v; break;
                    case "Populated": p.Populated = (v == "1"); break;
                    case "TMin": p.TMin = ValueHelper.ToDouble(v, -40); break;
                    case "TMax": p.TMax = ValueHelper.ToDouble(v, 40); break;
                    case "TAvg": p.TAvg = ValueHelper.ToDouble(v, 5); break;
                    case "TIce": p.TIce = ValueHelper.ToDouble(v, -5); break;
                    case "Hmin": p.Hmin = ValueHelper.ToDouble(v, 0); break;
                    case "ReservePct": p.ReservePct = ValueHelper.ToDouble(v, 2); break;
                    case "LoopPerAnchor": p.LoopPerAnchor = ValueHelper.ToDouble(v, 1.5); break;
                    case "InputWire": p.InputWire = v; break;
                    case "InputLen": p.InputLen = ValueHelper.ToDouble(v, 25); break;
                    case "KwPerInput": p.KwPerInput = ValueHelper.ToDouble(v, 0); break;
                    case "Kodn": p.Kodn = ValueHelper.ToDouble(v, 1.0); break;
                    case "CosPhi": p.CosPhi = ValueHelper.ToDouble(v, 0.95); break;
                    case "DUmax": p.DUmax = ValueHelper.ToDouble(v, 5); break;
                    case "GroundStep": p.GroundStep = ValueHelper.ToDouble(v, 200); break;
                    default: p.GSet(k, v); break;
                }
            }
            if (polesAt > 0) {
                // Parses from the line after the marker to the end of the file.
                DataTable t = ValueHelper.CsvToTable(lines, polesAt, lines.Length);
                // Rows are copied into a fresh standard table by position, not by name, so the
                // loaded table always has the standard columns and captions; extra CSV columns are
                // dropped and missing ones stay unset.
                DataTable np = NewPoleTable();
                foreach (DataRow r in t.Rows) {
                    DataRow nr = np.NewRow();
                    for (int i = 0; i < np.Columns.Count && i < t.Columns.Count; i++) nr[i] = r[i];
                    np.Rows.Add(nr);
                }
                p.PoleTable = np;
            }
            return p;
        }
    }
}
