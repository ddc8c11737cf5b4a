/*
 * Main window of the line designer: it collects route, climate and wire inputs into a Project,
 * runs Calc.Run against the Catalog, and shows each result table in its own read-only grid.
 * ProjectToUi pushes the project into the controls and UiToProject reads them back, so every save,
 * calculation and export starts by calling UiToProject. The pole grid is bound straight to
 * prj.PoleTable, so route edits go into the project's table at once. The selectors cascade:
 * voltage refills the album list, and the album refills the wire lists and the pole-type column.
 * The loadingUi flag stops that cascade while a project is being loaded, and every report or
 * export command runs the calculation again before it writes anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SipCalc
{
    /// <summary>
    /// Single top-level form that owns the catalog, the open project and the latest calculation
    /// result, and routes every menu and button command through its own methods.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shown in the window title, the header panel and the caption of every message box.
        /// </summary>
        public const string AppName = "СИП-Расчёт";
        public const string AppVersion = "2.3";

        /// <summary>
        /// Reference tables loaded from the folder chosen by DataDir; the album, wire, pole and
        /// analog lookups all read from it.
        /// </summary>
        Catalog db;
        /// <summary>
        /// Project being edited; replaced as a whole by NewProject and OpenProject, which then
        /// rebind the pole grid to its PoleTable.
        /// </summary>
        Project prj = new Project();
        /// <summary>
        /// Result of the last successful calculation; a failed calculation and ClearResults set it
        /// to null, and the report and export commands check it before writing.
        /// </summary>
        CalcResult last;
        /// <summary>
        /// Path of the project file; null until the project is saved or opened, which makes Save
        /// behave like Save As.
        /// </summary>
        string prjPath;

        // UI
        TextBox tName, tAuthor, tTMin, tTMax, tTAvg, tTIce, tHmin, tReserve, tLoop, tInputLen, tKwInput, tKodn, tCos, tDU, tGround, tMargin;
        /// <summary>
        /// Drop-down lists use DropDownList style, so their values can only come from the items
        /// filled in by code.
        /// </summary>
        ComboBox cVoltage, cAlbum, cWire, cWind, cIce, cTerrain, cInputWire, cTension, cMaker;
        TextBox tSearch;
        RichTextBox rtAnalog;
        TabPage tabAnalogs;
        Label lAlbum;
        CheckBox chPopulated;
        TextBox gLen, gSpan, gAnchor;
        /// <summary>
        /// Result grids are filled only by RunCalc; dgvPoles is editable and bound to the project,
        /// and dgvDb is bound to the selected catalog table.
        /// </summary>
        DataGridView dgvPoles, dgvLoads, dgvSections, dgvSpans, dgvMount, dgvPoleChk, dgvElec, dgvSpec, dgvDb;
        /// <summary>
        /// Pole-type column of the route grid; FillPoleTypes rebuilds its items whenever the album
        /// or the route changes.
        /// </summary>
        DataGridViewComboBoxColumn colType;
        TextBox tSummary;
        ComboBox cDb;
        TabControl tabs;
        ToolStripStatusLabel status;
        /// <summary>
        /// True while ProjectToUi is filling controls; the change handlers check it so they don't
        /// refill lists and overwrite the selections being restored.
        /// </summary>
        bool loadingUi;

        /// <summary>
        /// Order matters: the catalog must exist before BuildUi, because the analog and catalog
        /// tabs read it while they are built, and NewProject needs the finished controls to fill.
        /// </summary>
        public MainForm()
        {
            Text = AppName;
            Width = 1280; Height = 820;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            KeyPreview = true;
            BackColor = Color.White;
            // Theme.AppIcon may return null, in which case the form keeps its default icon.
            Icon ic = Theme.AppIcon();
            if (ic != null) Icon = ic;

            // A failure here has no handler, so a catalog that can't be loaded stops the form from
            // opening.
            db = new Catalog(DataDir());
            BuildUi();
            NewProject();
        }

        /// <summary>
        /// Chooses the data folder: the folder beside the executable if it can be written to,
        /// otherwise a fixed subfolder under the user's roaming application data.
        /// </summary>
        static string DataDir()
        {
            // Path of the data folder next to the executable.
            string d = Path.Combine(Application.StartupPath, "data");
            // Write access is tested by creating the folder and writing and deleting a small file;
            // any exception, such as a read-only install folder, leads to the fallback path.
            try { Directory.CreateDirectory(d); string t = Path.Combine(d, ".write_test"); File.WriteAllText(t, "1"); File.Delete(t); return d; }
            catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SIP-Raschet", "data"); }
        }

        // ---------------- layout ----------------

        void BuildUi()
        {
            // menu
            MenuStrip ms = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("Файл");
            // Each menu item is built by Mi, which sets a shortcut only when one is given.
            fileMenu.DropDownItems.Add(Mi("Новая линия", Keys.Control | Keys.N, delegate { NewProject(); }));
            fileMenu.DropDownItems.Add(Mi("Открыть...", Keys.Control | Keys.O, delegate { OpenProject(); }));
            fileMenu.DropDownItems.Add(Mi("Сохранить", Keys.Control | Keys.S, delegate { SaveProject(false); }));
            fileMenu.DropDownItems.Add(Mi("Сохранить как...", Keys.None, delegate { SaveProject(true); }));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(Mi("Выход", Keys.None, delegate { Close(); }));

            ToolStripMenuItem calcMenu = new ToolStripMenuItem("Расчёт");
            // F5 runs the calculation and switches to the summary tab.
            calcMenu.DropDownItems.Add(Mi("Рассчитать", Keys.F5, delegate { RunCalc(); }));
            // Report, spec and GOST commands each run the calculation again first, so their output
            // always matches the current inputs.
            calcMenu.DropDownItems.Add(Mi("Отчёт (HTML)...", Keys.Control | Keys.R, delegate { MakeReport(); }));
            calcMenu.DropDownItems.Add(Mi("Спецификация в Excel (CSV)...", Keys.Control | Keys.E, delegate { ExportSpec(); }));
            calcMenu.DropDownItems.Add(Mi("Проект по ГОСТ на А4 (титул, расчёты, спецификация)...", Keys.Control | Keys.G, delegate { MakeGost(); }));

            ToolStripMenuItem mapMenu = new ToolStripMenuItem("Карта");
            // Both the menu and the buttons on the route tab call the same import and export
            // methods.
            mapMenu.DropDownItems.Add(Mi("Импорт трассы (Конструктор Яндекс Карт, KML, GPX, CSV)...", Keys.Control | Keys.I, delegate { ImportRoute(); }));
            mapMenu.DropDownItems.Add(Mi("Экспорт опор на карту (GeoJSON / KML)...", Keys.Control | Keys.K, delegate { ExportMap(); }));
            mapMenu.DropDownItems.Add(new ToolStripSeparator());
            // Opens the online map constructor in the default browser through the shell.
            mapMenu.DropDownItems.Add(Mi("Открыть Конструктор карт Яндекса", Keys.None, delegate { System.Diagnostics.Process.Start("https://yandex.ru/map-constructor/"); }));

            ToolStripMenuItem helpMenu = new ToolStripMenuItem("Справка");
            helpMenu.DropDownItems.Add(Mi("Руководство пользователя", Keys.F1, delegate { ShowHelp(); }));
            helpMenu.DropDownItems.Add(Mi("Краткая справка (установка, ошибки)", Keys.None, delegate { OpenDoc("Справка.txt"); }));
            // The about dialog is given the data folder path and is disposed when it closes.
            helpMenu.DropDownItems.Add(Mi("О программе", Keys.None, delegate { using (AboutForm f = new AboutForm(db.Dir)) f.ShowDialog(this); }));
            helpMenu.DropDownItems.Add(Mi("Сайт ООО «WELDEVAN»", Keys.None, delegate { System.Diagnostics.Process.Start("https://beldelio.example/"); }));

            ms.Items.Add(fileMenu); ms.Items.Add(calcMenu); ms.Items.Add(mapMenu); ms.Items.Add(helpMenu);
            // The menu and status strips use the same ThemeColorTable for their renderer.
            ms.Renderer = new ToolStripProfessionalRenderer(new ThemeColorTable());
            ms.BackColor = Theme.Dark;
            // Top-level menu text is set to white to stand out on the dark menu background.
            foreach (ToolStripItem it in ms.Items) it.ForeColor = Color.White;

            StatusStrip strip = new StatusStrip();
            strip.Renderer = new ToolStripProfessionalRenderer(new ThemeColorTable());
            status = new ToolStripStatusLabel("Готово"); strip.Items.Add(status);

            // Tab order is relied on elsewhere: RunCalc selects index 1 (summary) and ExportSpec
            // selects index 5 (spec), so inserting a tab shifts those targets.
            tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.TabPages.Add(BuildInputTab());
            tabs.TabPages.Add(BuildSummaryTab());
            tabs.TabPages.Add(BuildMechTab());
            tabs.TabPages.Add(GridTab("Нагрузки на опоры", out dgvPoleChk));
            tabs.TabPages.Add(GridTab("Электрический расчёт", out dgvElec));
            tabs.TabPages.Add(BuildSpecTab());
            tabs.TabPages.Add(BuildAnalogTab());
            tabs.TabPages.Add(BuildDbTab());

            Panel head = Theme.Header(AppName, "Расчёт ВЛИ 0,4 кВ и ВЛЗ 6-20 кВ с СИП по типовым проектам  •  линейная арматура WELDEVAN");
            // Docked controls added later are laid out first, so the menu docks outermost at the
            // top, the status strip at the bottom, the header below the menu, and the tabs fill
            // the rest.
            Controls.Add(tabs);
            Controls.Add(head);
            Controls.Add(strip);
            Controls.Add(ms);
            MainMenuStrip = ms;
            // Theme.Apply runs last so that it reaches every control created above.
            Theme.Apply(this);
        }

        /// <summary>
        /// Builds a menu item whose click handler is the given delegate; Keys.None leaves it
        /// without a shortcut.
        /// </summary>
        static ToolStripMenuItem Mi(string text, Keys keys, EventHandler h)
        {
            ToolStripMenuItem it = new ToolStripMenuItem(text, null, h);
            if (keys != Keys.None) it.ShortcutKeys = keys;
            return it;
        }

        // ---------------- вкладка исходных данных ----------------

        TabPage BuildInputTab()
        {
            // Input tab: the parameter fields sit in a scrolling left panel, and the route toolbar
            // and pole grid sit on the right.
            TabPage tp = new TabPage("Исходные данные");
            // Size is set before SplitterDistance in the initializer so that the 340 px distance
            // fits inside the control when it is assigned; otherwise the default small size would
            // reject it. The left panel stays fixed when the window is resized.
            SplitContainer sc = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1200, 700), FixedPanel = FixedPanel.Panel1, SplitterDistance = 340 };
            tp.Controls.Add(sc);

            Panel left = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            sc.Panel1.Controls.Add(left);
            // Running vertical position; every AddText or AddCombo call places its row at y and
            // moves it down 27 px.
            int y = 8;
            tName = AddText(left, "Название линии", ref y);
            tAuthor = AddText(left, "Выполнил", ref y);
            cVoltage = AddCombo(left, "Напряжение, кВ", ref y, new string[] { "0.4", "6", "10", "20" });
            // A voltage change cascades to the album list, then to the wire lists and pole types,
            // through OnVoltageChanged.
            cVoltage.SelectedIndexChanged += delegate { OnVoltageChanged(); };
            // Filled later by FillAlbums according to the voltage class.
            cAlbum = AddCombo(left, "Типовой проект (альбом)", ref y, new string[0]);
            cAlbum.DropDownWidth = 520;
            cAlbum.SelectedIndexChanged += delegate { OnAlbumChanged(); };
            // Shows the title of the selected album, set by OnAlbumChanged and ProjectToUi.
            lAlbum = new Label { Location = new Point(8, y), Size = new Size(312, 30), ForeColor = Color.DimGray };
            left.Controls.Add(lAlbum); y += 32;
            cWire = AddCombo(left, "Провод магистрали", ref y, new string[0]);
            cWind = AddCombo(left, "Район по ветру", ref y, new string[] { "I", "II", "III", "IV", "V", "VI", "VII" });
            cIce = AddCombo(left, "Район по гололёду", ref y, new string[] { "I", "II", "III", "IV", "V", "VI", "VII" });
            // Index 0, 1 and 2 map to terrain codes A, B and C in UiToProject and ProjectToUi.
            cTerrain = AddCombo(left, "Тип местности (ПУЭ 2.5.6)", ref y, new string[] { "A - открытая", "B - городская, лес", "C - плотная застройка" });
            chPopulated = new CheckBox { Text = "Населённая местность", Location = new Point(8, y), Width = 300 };
            left.Controls.Add(chPopulated); y += 28;
            tTMin = AddText(left, "t мин, °C", ref y);
            tTMax = AddText(left, "t макс, °C", ref y);
            tTAvg = AddText(left, "t среднегодовая, °C", ref y);
            tTIce = AddText(left, "t при гололёде, °C", ref y);
            tHmin = AddText(left, "Мин. габарит до земли, м (0 - по ПУЭ)", ref y);
            // Index 1 is stored as "clearance" and index 0 as "stress".
            cTension = AddCombo(left, "Натяжение провода", ref y, new string[] { "по допускаемым напряжениям", "минимальное по габариту" });
            cTension.DropDownWidth = 240;
            tMargin = AddText(left, "Запас по габариту, м", ref y);
            // Index 0 means the album's own fittings and is stored as an empty Maker; the other
            // entries follow Analogs.Makers in order and are stored as that column key.
            cMaker = AddCombo(left, "Арматура в спецификации", ref y,
                new string[] { "по типовому проекту", "WELDEVAN", "НИЛЕД", "ВК", "МЗВА", "ТЭМЗ", "ENSTO", "SICAME" });
            cMaker.DropDownWidth = 200;
            tReserve = AddText(left, "Запас провода, %", ref y);
            tLoop = AddText(left, "Петли на анкерную опору, м", ref y);
            cInputWire = AddCombo(left, "Провод вводов", ref y, new string[0]);
            tInputLen = AddText(left, "Средняя длина ввода, м", ref y);
            tKwInput = AddText(left, "Нагрузка на ввод, кВт", ref y);
            tKodn = AddText(left, "Коэфф. одновременности", ref y);
            tCos = AddText(left, "cos φ", ref y);
            tDU = AddText(left, "Допустимая ΔU, %", ref y);
            tGround = AddText(left, "Шаг повторных заземлений, м", ref y);

            // правая панель: опоры
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 96 };
            // Horizontal cursor for the first toolbar row; SmallText and the button code move it
            // right.
            int bx = 8;
            Label lb = new Label { Text = "Быстрое создание трассы:", AutoSize = true, Location = new Point(bx, 8) };
            bar.Controls.Add(lb);
            // Quick-route parameters with defaults 400 m length, 40 m span and an anchor every 10
            // spans; ImportRoute also reads the anchor interval from here.
            gLen = SmallText(bar, "Длина, м", ref bx, 30, "400");
            gSpan = SmallText(bar, "Пролёт, м", ref bx, 30, "40");
            gAnchor = SmallText(bar, "Анкер через, пролётов", ref bx, 30, "10");
            Button bGen = Btn(bar, "Создать трассу", bx, 28, 120); bGen.Click += delegate { GenerateRoute(); }; bx += 130;
            Button bImp = Btn(bar, "Импорт с карты...", bx, 28, 130); bImp.Click += delegate { ImportRoute(); }; bx += 136;
            Button bExp = Btn(bar, "Экспорт на карту...", bx, 28, 130); bExp.Click += delegate { ExportMap(); };
            int bx2 = 8;
            // -1 makes AddPole append at the end of the route.
            Button bAdd = Btn(bar, "Добавить опору", bx2, 62, 120); bAdd.Click += delegate { AddPole(-1); }; bx2 += 126;
            Button bIns = Btn(bar, "Вставить перед", bx2, 62, 120); bIns.Click += delegate { InsertPole(); }; bx2 += 126;
            Button bDel = Btn(bar, "Удалить", bx2, 62, 90); bDel.Click += delegate { DeletePoles(); }; bx2 += 96;
            Button bNum = Btn(bar, "Перенумеровать", bx2, 62, 120); bNum.Click += delegate { Renumber(); }; bx2 += 126;
            Button bRun = Btn(bar, "Рассчитать (F5)", bx2, 62, 130); bRun.Click += delegate { RunCalc(); }; bRun.Font = new Font(Font, FontStyle.Bold); bRun.Tag = "primary";
            bx2 += 136;
            Label lp = new Label { Text = "Тип опоры - шифр по выбранному альбому (состав - вкладка «Справочники» → Опоры). Пролёт - до следующей опоры.", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(bx2, 66) };
            bar.Controls.Add(lp);

            // Route grid: columns are created by hand and bound by DataPropertyName to the
            // PoleTable columns of the same name.
            dgvPoles = new DataGridView();
            dgvPoles.Dock = DockStyle.Fill;
            dgvPoles.AutoGenerateColumns = false;
            // The blank new-row placeholder this allows is why DeletePoles ignores row indices
            // past the end of the table.
            dgvPoles.AllowUserToAddRows = true;
            dgvPoles.RowHeadersWidth = 30;
            // Bad cell values, such as a pole type not in the column's item list, are dropped
            // silently instead of raising the grid's error dialog.
            dgvPoles.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            // GenerateRoute and ImportRoute add rows positionally with ten values in this column
            // order: N, Type, Span, Angle, Inputs, Load, Note, Lat, Lon, Z.
            dgvPoles.Columns.Add(TextCol("N", "№", 50));
            colType = new DataGridViewComboBoxColumn();
            colType.DataPropertyName = "Type"; colType.HeaderText = "Тип опоры"; colType.Width = 110; colType.FlatStyle = FlatStyle.Flat;
            dgvPoles.Columns.Add(colType);
            // Span is the distance to the next pole, so the last pole's span is left empty.
            dgvPoles.Columns.Add(TextCol("Span", "Пролёт до след., м", 110));
            dgvPoles.Columns.Add(TextCol("Angle", "Угол поворота, °", 100));
            dgvPoles.Columns.Add(TextCol("Inputs", "Вводов, шт", 80));
            dgvPoles.Columns.Add(TextCol("Load", "Нагрузка, кВт", 90));
            DataGridViewTextBoxColumn cNote = TextCol("Note", "Примечание", 250); cNote.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvPoles.Columns.Add(cNote);
            dgvPoles.Columns.Add(TextCol("Lat", "Широта", 90));
            dgvPoles.Columns.Add(TextCol("Lon", "Долгота", 90));
            dgvPoles.Columns.Add(TextCol("Z", "Отметка, м", 70));

            sc.Panel2.Controls.Add(dgvPoles);
            sc.Panel2.Controls.Add(bar);
            return tp;
        }

        /// <summary>
        /// Sorting is turned off so that clicking a header can't reorder the poles, since row order
        /// is route order.
        /// </summary>
        static DataGridViewTextBoxColumn TextCol(string prop, string header, int width)
        {
            return new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };
        }

        /// <summary>
        /// Adds a label-and-box row at the current y: the label is at x 8 and the box at x 210, 110
        /// px wide.
        /// </summary>
        TextBox AddText(Panel p, string label, ref int y)
        {
            Label l = new Label { Text = label, Location = new Point(8, y + 3), Width = 200 };
            TextBox t = new TextBox { Location = new Point(210, y), Width = 110 };
            p.Controls.Add(l); p.Controls.Add(t);
            y += 27;
            return t;
        }

        /// <summary>
        /// Same layout as AddText, but with a read-only drop-down list filled from items.
        /// </summary>
        ComboBox AddCombo(Panel p, string label, ref int y, string[] items)
        {
            Label l = new Label { Text = label, Location = new Point(8, y + 3), Width = 200 };
            ComboBox c = new ComboBox { Location = new Point(210, y), Width = 110, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 220 };
            foreach (string s in items) c.Items.Add(s);
            p.Controls.Add(l); p.Controls.Add(c);
            y += 27;
            return c;
        }

        /// <summary>
        /// Places a label and a 50 px box on one toolbar row. The box starts just past the measured
        /// label width, and x then moves on by that width plus 60. For example, a 60 px label gives
        /// w = 64, the box at x + 64, and the next item at x + 124.
        /// </summary>
        TextBox SmallText(Panel p, string label, ref int x, int y, string def)
        {
            Label l = new Label { Text = label, AutoSize = true, Location = new Point(x, y + 3) };
            p.Controls.Add(l);
            int w = TextRenderer.MeasureText(label, Font).Width + 4;
            TextBox t = new TextBox { Location = new Point(x + w, y), Width = 50, Text = def };
            p.Controls.Add(t);
            x += w + 60;
            return t;
        }

        /// <summary>
        /// Places a 26 px high button at fixed coordinates inside the parent.
        /// </summary>
        static Button Btn(Control parent, string text, int x, int y, int w)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Width = w, Height = 26 };
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Shared setup for the result grids: read-only, no new-row placeholder, columns sized to
        /// content, and headers included when cells are copied.
        /// </summary>
        static DataGridView ResultGrid()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.RowHeadersVisible = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            g.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            g.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // Colors are applied after each binding, because setting DataSource rebuilds the rows
            // and their styles.
            g.DataBindingComplete += delegate(object s, DataGridViewBindingCompleteEventArgs e) { Colorize((DataGridView)s); };
            return g;
        }

        /// <summary>
        /// Colors status cells by their text: cells starting with the excess, too-small, current or
        /// voltage-drop prefixes turn red, an exact "OK" turns green, and a load-transfer note
        /// turns orange. The match is on the start of the text, so the calculation's status strings
        /// must keep these openings.
        /// </summary>
        static void Colorize(DataGridView g)
        {
            foreach (DataGridViewRow row in g.Rows)
                foreach (DataGridViewCell cell in row.Cells)
                {
                    string v = cell.Value == null ? "" : cell.Value.ToString();
                    if (v.StartsWith("ПРЕВЫШ") || v.StartsWith("МАЛ") || v.StartsWith("ТОК") || v.StartsWith("ΔU >")) cell.Style.ForeColor = Color.Firebrick;
                    else if (v == "OK") cell.Style.ForeColor = Color.DarkGreen;
                    else if (v.StartsWith("Нагрузку воспринимает")) cell.Style.ForeColor = Color.DarkOrange;
                }
        }

        /// <summary>
        /// Wraps a new result grid in a tab page and returns the grid through the out parameter, so
        /// the caller's field is set in the same call.
        /// </summary>
        TabPage GridTab(string title, out DataGridView g)
        {
            TabPage tp = new TabPage(title);
            g = ResultGrid();
            tp.Controls.Add(g);
            return tp;
        }

        TabPage BuildSummaryTab()
        {
            TabPage tp = new TabPage("Итоги");
            tSummary = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font("Consolas", 10f), WordWrap = true };
            tp.Controls.Add(tSummary);
            return tp;
        }

        /// <summary>
        /// Mechanics results are split into four sub-tabs, each with its own grid field.
        /// </summary>
        TabPage BuildMechTab()
        {
            TabPage tp = new TabPage("Механический расчёт");
            TabControl sub = new TabControl { Dock = DockStyle.Fill };
            sub.TabPages.Add(GridTab("Анкерные участки", out dgvSections));
            sub.TabPages.Add(GridTab("Стрелы провеса и габарит", out dgvSpans));
            sub.TabPages.Add(GridTab("Монтажная таблица", out dgvMount));
            sub.TabPages.Add(GridTab("Удельные нагрузки", out dgvLoads));
            tp.Controls.Add(sub);
            return tp;
        }

        /// <summary>
        /// Spec tab: save and report buttons above the spec grid, and a double-click that jumps to
        /// the analog search.
        /// </summary>
        TabPage BuildSpecTab()
        {
            TabPage tp = new TabPage("Спецификация");
            dgvSpec = ResultGrid();
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 36 };
            Button b = Btn(bar, "Сохранить для Excel (CSV)...", 8, 5, 200); b.Click += delegate { ExportSpec(); };
            Button b2 = Btn(bar, "Отчёт целиком (HTML)...", 214, 5, 180); b2.Click += delegate { MakeReport(); };
            Button b3 = Btn(bar, "Проект по ГОСТ (А4)...", 400, 5, 180); b3.Click += delegate { MakeGost(); }; b3.Tag = "primary";
            Label lh = new Label { Text = "Двойной щелчок по позиции - аналоги этого изделия у других производителей.", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(590, 10) };
            bar.Controls.Add(lh);
            dgvSpec.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Header clicks give row -1, and the mark column exists only once a spec table
                // with that column name is bound.
                if (e.RowIndex < 0 || dgvSpec.Columns["Марка / тип"] == null) return;
                object m = dgvSpec.Rows[e.RowIndex].Cells["Марка / тип"].Value;
                // An empty mark ends up showing the search hint, because DoAnalogSearch treats
                // empty input that way.
                ShowAnalogs(m == null ? "" : m.ToString());
            };
            tp.Controls.Add(dgvSpec);
            tp.Controls.Add(bar);
            return tp;
        }

        // ---------------- подбор аналогов арматуры ----------------

        TabPage BuildAnalogTab()
        {
            tabAnalogs = new TabPage("Подбор аналогов");
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Pale };
            Label lh = new Label { Text = "Марка изделия любого производителя (НИЛЕД, ВК, МЗВА, ТЭМЗ, ENSTO/ЭНЕРВИК, SICAME):", AutoSize = true, Location = new Point(16, 12), ForeColor = Theme.Dark };
            bar.Controls.Add(lh);
            tSearch = new TextBox { Location = new Point(16, 36), Width = 460, Font = new Font("Segoe UI", 13f) };
            tSearch.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            tSearch.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // Enter runs the search; SuppressKeyPress keeps the key from reaching the single-line
            // box.
            tSearch.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoAnalogSearch(); } };
            bar.Controls.Add(tSearch);
            Button b = Btn(bar, "Подобрать аналог WELDEVAN", 488, 36, 200); b.Height = 32; b.Tag = "primary";
            b.Click += delegate { DoAnalogSearch(); };
            Label hint = new Label { Text = "Enter - подобрать. Можно вводить с пробелами и без, кириллицей или латиницей (РА 1500 = PA1500).", AutoSize = true, ForeColor = Theme.DarkSoft, Location = new Point(700, 44) };
            bar.Controls.Add(hint);

            rtAnalog = new RichTextBox();
            rtAnalog.Dock = DockStyle.Fill;
            rtAnalog.ReadOnly = true;
            rtAnalog.BorderStyle = BorderStyle.None;
            rtAnalog.BackColor = Color.White;
            rtAnalog.Font = new Font("Segoe UI", 10.5f);
            rtAnalog.DetectUrls = false;
            Panel wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 10), BackColor = Color.White };
            wrap.Controls.Add(rtAnalog);
            tabAnalogs.Controls.Add(wrap);
            tabAnalogs.Controls.Add(bar);
            // Needs db.Analogs to be loaded already, which the constructor ensures by creating the
            // catalog before BuildUi.
            RefreshAnalogSuggest();
            AnalogHint();
            return tabAnalogs;
        }

        /// <summary>
        /// Builds the autocomplete list from every maker column of every analog row, expanding each
        /// cell into marks with Analogs.Variants and adding each distinct mark once.
        /// </summary>
        void RefreshAnalogSuggest()
        {
            AutoCompleteStringCollection col = new AutoCompleteStringCollection();
            List<string> seen = new List<string>();
            foreach (DataRow r in db.Analogs.Rows)
                foreach (string h in Analogs.Makers)
                    foreach (string m in Analogs.Variants(ValueHelper.ToText(r[h])))
                        if (!seen.Contains(m)) { seen.Add(m); col.Add(m); }
            tSearch.AutoCompleteCustomSource = col;
        }

        /// <summary>
        /// Appends text with its own color, weight and size: the selection is moved to the end with
        /// zero length, so the formatting applies only to the new text.
        /// </summary>
        void Put(string text, Color color, bool bold, float size)
        {
            rtAnalog.SelectionStart = rtAnalog.TextLength;
            rtAnalog.SelectionLength = 0;
            rtAnalog.SelectionColor = color;
            rtAnalog.SelectionFont = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            rtAnalog.AppendText(text);
        }

        /// <summary>
        /// Placeholder text shown when the query is empty or the tab is first built.
        /// </summary>
        void AnalogHint()
        {
            rtAnalog.Clear();
            Put("Введите марку изделия другого производителя - программа подберёт аналог из номенклатуры ООО «WELDEVAN».\n", Theme.Dark, false, 11f);
            Put("Если у WELDEVAN такого изделия нет, будут показаны аналоги НИЛЕД, ВК, МЗВА, ТЭМЗ, ENSTO и SICAME.\n\n", Theme.DarkSoft, false, 10f);
            Put("Таблица соответствия ведётся на вкладке «Справочники» → Аналоги арматуры.", Theme.DarkSoft, false, 9f);
        }

        /// <summary>
        /// Runs the lookup and writes one of three outputs: not found, a list of near matches, or
        /// the exact match with the preferred-maker column's marks, falling back to other makers'
        /// marks when that column is empty.
        /// </summary>
        void DoAnalogSearch()
        {
            string q = tSearch.Text.Trim();
            if (q.Length == 0) { AnalogHint(); return; }
            // The trimmed query is replaced by whatever Analogs.Resolve returns, and that resolved
            // text is what gets searched and shown.
            q = Analogs.Resolve(db, q);
            bool exact;
            List<DataRow> rows = Analogs.Search(db, q, out exact);
            rtAnalog.Clear();
            if (rows.Count == 0)
            {
                Put("«" + q + "» не найдено в таблице аналогов.\n\n", Theme.Dark, true, 13f);
                Put("Проверьте написание марки или добавьте соответствие на вкладке «Справочники» → Аналоги арматуры.", Theme.DarkSoft, false, 10f);
                return;
            }
            // Near matches: each row shows the name it was found under and its preferred-maker
            // mark, or a note that there is none; the user is asked to refine the query.
            if (!exact)
            {
                Put("Точного совпадения для «" + q + "» нет. Похожие изделия:\n\n", Theme.Dark, true, 12f);
                foreach (DataRow r in rows)
                {
                    string sk = ValueHelper.ToText(r["СКАТ"]);
                    Put("  " + Analogs.FoundAs(r, q) + "  ", Theme.Dark, true, 10.5f);
                    Put("- " + ValueHelper.ToText(r["Изделие"]) + "  →  ", Theme.DarkSoft, false, 10f);
                    // A Variants count of zero is used here as the test for an empty cell.
                    if (Analogs.Variants(sk).Count > 0) Put("WELDEVAN: " + sk + "\n", Theme.Accent, true, 10.5f);
                    else Put("у WELDEVAN нет аналога\n", Theme.DarkSoft, false, 10f);
                }
                Put("\nУточните марку и нажмите Enter.", Theme.DarkSoft, false, 9.5f);
                return;
            }
            // найдено точно: собираем марку WELDEVAN по всем производителям
            List<string> beldelio = new List<string>();
            // Collects each distinct non-empty mark from the preferred-maker column, in row order.
            foreach (DataRow r in rows)
            {
                string sk = ValueHelper.ToText(r["СКАТ"]);
                if (Analogs.Variants(sk).Count > 0 && !beldelio.Contains(sk)) beldelio.Add(sk);
            }
            DataRow first = rows[0];
            Put(q + "  ", Theme.Dark, true, 14f);
            // Heading: the resolved query, the makers whose cells hold it, and the first row's
            // product name and parameters.
            Put("(" + Analogs.MakersOf(rows, q) + ")\n", Theme.DarkSoft, false, 10f);
            Put(ValueHelper.ToText(first["Изделие"]) + (ValueHelper.ToText(first["Параметры"]).Length > 0 ? ", " + ValueHelper.ToText(first["Параметры"]) : "") + "\n\n", Theme.DarkSoft, false, 10.5f);
            if (beldelio.Count > 0)
            {
                foreach (DataRow r in rows)
                {
                    string sk = ValueHelper.ToText(r["СКАТ"]);
                    if (Analogs.Variants(sk).Count == 0 || !beldelio.Contains(sk)) continue;
                    // Removing the mark after printing it means each mark gets one block, taken
                    // from the first row that carries it, even when several rows share it.
                    beldelio.Remove(sk);
                    Put("Аналог WELDEVAN:  ", Theme.Dark, true, 13f);
                    Put(sk + "\n", Theme.Accent, true, 16f);
                    string pr = ValueHelper.ToText(r["Параметры"]);
                    Put(ValueHelper.ToText(r["Изделие"]) + (pr.Length > 0 ? ", " + pr : "") + "\n", Theme.Dark, false, 10.5f);
                    Put("Источник: " + ValueHelper.ToText(r["Источник"]) + "\n\n", Theme.DarkSoft, false, 9f);
                }
            }
            else
            {
                Put("Аналога в номенклатуре WELDEVAN нет.\n\n", Theme.Dark, true, 13f);
                Put("Аналоги других производителей:\n", Theme.Dark, true, 11f);
                List<string> other = new List<string>();
                foreach (DataRow r in rows)
                    foreach (string mk in Analogs.Makers)
                    {
                        // The preferred-maker column is skipped here because its emptiness is what
                        // led to this branch.
                        if (mk == "СКАТ") continue;
                        string cell = ValueHelper.ToText(r[mk]);
                        if (Analogs.Variants(cell).Count == 0) continue;
                        // The cell that holds the searched mark itself is skipped, so the query is
                        // not offered as its own analog.
                        if (Analogs.CellHas(cell, q)) continue;
                        string key = mk + ":  " + cell;
                        // Rows often repeat the same maker and mark, so each pair is printed once.
                        if (other.Contains(key)) continue;
                        other.Add(key);
                        Put("  " + mk + ":  ", Theme.Dark, true, 11f);
                        Put(cell + "\n", Theme.Accent, true, 12f);
                    }
                Put("\nПри замене сверьте параметры изделия по каталогу производителя.", Theme.DarkSoft, false, 9.5f);
                return;
            }
            // Usage in the albums is shown only for the first matched row, and only when a
            // preferred-maker mark was found.
            Put("Применение в типовых проектах программы:\n", Theme.Dark, true, 10f);
            Put(Analogs.Usage(db, first), Theme.DarkSoft, false, 9.5f);
        }

        /// <summary>
        /// Called from a spec row double-click: switches to the analog tab, fills the query and
        /// searches.
        /// </summary>
        void ShowAnalogs(string mark)
        {
            tabs.SelectedTab = tabAnalogs;
            tSearch.Text = mark;
            DoAnalogSearch();
        }

        /// <summary>
        /// Catalog editor: a selector of catalog files, the bound grid, and save, restore and
        /// open-folder buttons.
        /// </summary>
        TabPage BuildDbTab()
        {
            TabPage tp = new TabPage("Справочники");
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 36 };
            cDb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Catalog.Titles and Catalog.Files are parallel arrays, so list index i names file i;
            // CurrentDbTable depends on the same order.
            for (int i = 0; i < Catalog.Files.Length; i++) cDb.Items.Add(Catalog.Titles[i] + " (" + Catalog.Files[i] + ")");
            cDb.Location = new Point(8, 7); cDb.Width = 220; cDb.DropDownWidth = 300;
            cDb.SelectedIndexChanged += delegate { BindDb(); };
            bar.Controls.Add(cDb);
            Button bSave = Btn(bar, "Сохранить", 236, 5, 100); bSave.Click += delegate { SaveDb(); };
            Button bRes = Btn(bar, "Восстановить исходный", 342, 5, 160); bRes.Click += delegate { RestoreDb(); };
            // Opens the data folder in Windows Explorer.
            Button bOpen = Btn(bar, "Открыть папку", 508, 5, 110); bOpen.Click += delegate { System.Diagnostics.Process.Start("explorer.exe", db.Dir); };
            Label lh = new Label { Text = "Числа можно писать с запятой. Узлы подбираются по альбому, шифру опоры, типу провода, числу жил, напряжению и диапазону S.", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(626, 10) };
            bar.Controls.Add(lh);
            dgvDb = new DataGridView();
            dgvDb.Dock = DockStyle.Fill;
            dgvDb.DataBindingComplete += delegate { dgvDb.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells); };
            // Invalid edits, such as text in a numeric column, are dropped silently instead of
            // raising the grid's dialog.
            dgvDb.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            tp.Controls.Add(dgvDb);
            tp.Controls.Add(bar);
            // Set last so that the resulting BindDb call runs only after dgvDb exists.
            cDb.SelectedIndex = 0;
            return tp;
        }

        /// <summary>
        /// With nothing selected, index 0 is used, so a table is always returned.
        /// </summary>
        DataTable CurrentDbTable()
        {
            int i = cDb.SelectedIndex < 0 ? 0 : cDb.SelectedIndex;
            return db.ByFile(Catalog.Files[i]);
        }

        /// <summary>
        /// The source is cleared before rebinding so the grid regenerates its columns for the new
        /// table; sorting is then turned off so the grid keeps the table's row order.
        /// </summary>
        void BindDb()
        {
            dgvDb.DataSource = null;
            dgvDb.DataSource = CurrentDbTable();
            foreach (DataGridViewColumn c in dgvDb.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        /// <summary>
        /// Commits the cell being edited, writes the table through the catalog, and marks the rows
        /// unchanged only if the write succeeded.
        /// </summary>
        void SaveDb()
        {
            dgvDb.EndEdit();
            DataTable t = CurrentDbTable();
            try
            {
                db.Save(t);
                t.AcceptChanges();
                // Albums, wires and pole codes may have changed, so every dependent list is
                // refilled while its current selection is kept where possible.
                RefreshLists();
                // Autocomplete is rebuilt only when the analog table was the one saved.
                if (t == db.Analogs) RefreshAnalogSuggest();
                status.Text = "Справочник сохранён: " + t.TableName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось сохранить: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, has the catalog reset the table by name, then rebinds and
        /// refreshes every list that depends on catalog data.
        /// </summary>
        void RestoreDb()
        {
            DataTable t = CurrentDbTable();
            if (MessageBox.Show("Вернуть справочник " + t.TableName + " к исходному? Текущий файл будет сохранён с расширением .bak.", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            db.RestoreDefaults(t.TableName);
            BindDb();
            RefreshLists();
            RefreshAnalogSuggest();
        }

        /// <summary>
        /// Refills the album, wire and pole-type lists from the catalog and reselects the previous
        /// values, or the first item when a previous value is gone.
        /// </summary>
        void RefreshLists()
        {
            string curAlbum = CurAlbum();
            object curWire = cWire.SelectedItem, curIn = cInputWire.SelectedItem;
            FillAlbums(); SelectOr(cAlbum, curAlbum);
            FillWireLists(); SelectOr(cWire, curWire); SelectOr(cInputWire, curIn);
            FillPoleTypes();
        }

        /// <summary>
        /// Empty string when no album is selected; the catalog lookups receive it as is.
        /// </summary>
        string CurAlbum() { return cAlbum.SelectedItem as string ?? ""; }

        /// <summary>
        /// Album codes are taken for the voltage class from Catalog.Cls, with 0.4 kV assumed when
        /// no voltage is selected.
        /// </summary>
        void FillAlbums()
        {
            cAlbum.Items.Clear();
            string vc = Catalog.Cls(cVoltage.SelectedItem as string ?? "0.4");
            foreach (string a in db.AlbumCodes(vc)) cAlbum.Items.Add(a);
        }

        /// <summary>
        /// The album title label is always updated; during loading the rest is skipped because
        /// ProjectToUi fills the wire and pole lists itself.
        /// </summary>
        void OnAlbumChanged()
        {
            lAlbum.Text = db.AlbumTitle(CurAlbum());
            if (loadingUi) return;
            object curWire = cWire.SelectedItem, curIn = cInputWire.SelectedItem;
            FillWireLists();
            SelectOr(cWire, curWire); SelectOr(cInputWire, curIn);
            FillPoleTypes();
        }

        // ---------------- проект: создание, загрузка, сохранение ----------------

        void NewProject()
        {
            prj = new Project();
            prjPath = null;
            ProjectToUi();
            GenerateRoute();
            ClearResults();
            UpdateTitle();
        }

        /// <summary>
        /// Loads a project file; if loading fails, prj and prjPath stay as they were and only an
        /// error box is shown.
        /// </summary>
        void OpenProject()
        {
            OpenFileDialog d = new OpenFileDialog { Filter = "Проект СИП-Расчёт (*.sipr)|*.sipr|Все файлы (*.*)|*.*" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                prj = Project.Load(d.FileName);
                prjPath = d.FileName;
                ProjectToUi();
                ClearResults();
                UpdateTitle();
                status.Text = "Открыт: " + d.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть файл: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// UiToProject runs first so that the file matches the screen. A file dialog is shown for
        /// Save As or when there is no path yet, and cancelling it saves nothing.
        /// </summary>
        void SaveProject(bool askName)
        {
            UiToProject();
            if (askName || prjPath == null)
            {
                SaveFileDialog d = new SaveFileDialog { Filter = "Проект СИП-Расчёт (*.sipr)|*.sipr", FileName = SafeName(prj.Name) + ".sipr" };
                if (d.ShowDialog(this) != DialogResult.OK) return;
                prjPath = d.FileName;
            }
            try
            {
                prj.Save(prjPath);
                UpdateTitle();
                status.Text = "Сохранено: " + prjPath;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось сохранить: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces every character not allowed in file names with '_', so a name like "ВЛ 1/2"
        /// becomes "ВЛ 1_2"; an empty name gets a fixed default.
        /// </summary>
        static string SafeName(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Length == 0 ? "линия" : s;
        }

        /// <summary>
        /// Title shows the project name and, once there is a path, the file name in brackets.
        /// </summary>
        void UpdateTitle()
        {
            Text = "WELDEVAN | " + AppName + " - " + prj.Name + (prjPath != null ? " [" + Path.GetFileName(prjPath) + "]" : "");
        }

        /// <summary>
        /// Trunk wire marks depend on the album, while service-drop marks come from the whole
        /// catalog.
        /// </summary>
        void FillWireLists()
        {
            cWire.Items.Clear();
            foreach (string m in db.WireMarks(CurAlbum())) cWire.Items.Add(m);
            cInputWire.Items.Clear();
            foreach (string m in db.InputWireMarks()) cInputWire.Items.Add(m);
        }

        /// <summary>
        /// Pole-type items come from the album. Types already used in the route but missing from
        /// the album are added too, so those cells keep displaying instead of failing.
        /// </summary>
        void FillPoleTypes()
        {
            colType.Items.Clear();
            List<string> codes = db.PoleCodes(CurAlbum());
            foreach (string c in codes) colType.Items.Add(c);
            // типы, встречающиеся в трассе, но отсутствующие в альбоме, тоже добавим
            foreach (DataRow r in prj.PoleTable.Rows)
            {
                // Deleted rows are skipped because reading a field of a deleted DataRow throws.
                if (r.RowState == DataRowState.Deleted) continue;
                string t = ValueHelper.ToText(r["Type"]);
                if (t.Length > 0 && !colType.Items.Contains(t)) colType.Items.Add(t);
            }
        }

        /// <summary>
        /// Keeps the value if the list offers it, otherwise picks the first item; an empty list
        /// stays unselected.
        /// </summary>
        static void SelectOr(ComboBox c, object value)
        {
            if (value != null && c.Items.Contains(value)) c.SelectedItem = value;
            else if (c.Items.Count > 0) c.SelectedIndex = 0;
        }

        // ---------------- проект <-> интерфейс ----------------

        void ProjectToUi()
        {
            loadingUi = true;
            tName.Text = prj.Name;
            tAuthor.Text = prj.Author;
            SelectOr(cVoltage, prj.Voltage);
            FillAlbums();
            SelectOr(cAlbum, prj.Album);
            lAlbum.Text = db.AlbumTitle(CurAlbum());
            FillWireLists();
            SelectOr(cWire, prj.WireMark);
            SelectOr(cInputWire, prj.InputWire);
            cWind.SelectedIndex = Math.Max(0, Math.Min(6, prj.WindRegion - 1));
            cIce.SelectedIndex = Math.Max(0, Math.Min(6, prj.IceRegion - 1));
            // Any code other than A or C is shown as B.
            cTerrain.SelectedIndex = prj.Terrain == "A" ? 0 : prj.Terrain == "C" ? 2 : 1;
            chPopulated.Checked = prj.Populated;
            tTMin.Text = ValueHelper.FormatNumber(prj.TMin, 0); tTMax.Text = ValueHelper.FormatNumber(prj.TMax, 0); tTAvg.Text = ValueHelper.FormatNumber(prj.TAvg, 0); tTIce.Text = ValueHelper.FormatNumber(prj.TIce, 0);
            tHmin.Text = ValueHelper.FormatNumber(prj.Hmin, 1);
            cTension.SelectedIndex = prj.TensionMode == "clearance" ? 1 : 0;
            // An empty Maker, or one that is not an Analogs.Makers key, means index 0.
            cMaker.SelectedIndex = Array.IndexOf(Analogs.Makers, prj.Maker) + 1;
            tMargin.Text = ValueHelper.FormatNumber(prj.ClearMargin, 2);
            tReserve.Text = ValueHelper.FormatNumber(prj.ReservePct, 1);
            tLoop.Text = ValueHelper.FormatNumber(prj.LoopPerAnchor, 1);
            tInputLen.Text = ValueHelper.FormatNumber(prj.InputLen, 0);
            tKwInput.Text = ValueHelper.FormatNumber(prj.KwPerInput, 1);
            tKodn.Text = ValueHelper.FormatNumber(prj.Kodn, 2);
            tCos.Text = ValueHelper.FormatNumber(prj.CosPhi, 2);
            tDU.Text = ValueHelper.FormatNumber(prj.DUmax, 1);
            tGround.Text = ValueHelper.FormatNumber(prj.GroundStep, 0);
            // The grid is unbound before FillPoleTypes and rebound after it, so the type column
            // already holds every used code when the cells are bound.
            dgvPoles.DataSource = null;
            FillPoleTypes();
            dgvPoles.DataSource = prj.PoleTable;
            loadingUi = false;
        }

        /// <summary>
        /// Reads the controls back into prj. Text boxes are parsed with fallbacks, so an unreadable
        /// field silently takes its default: for example, an unreadable t min becomes -40 and cos φ
        /// becomes 0.95.
        /// </summary>
        void UiToProject()
        {
            // Both commits are needed so that a cell still being edited reaches the DataTable
            // before it is saved or calculated.
            dgvPoles.EndEdit();
            BindingContext[prj.PoleTable].EndCurrentEdit();
            prj.Name = tName.Text.Trim();
            prj.Author = tAuthor.Text.Trim();
            prj.Voltage = cVoltage.SelectedItem as string ?? "0.4";
            prj.Album = CurAlbum();
            prj.TensionMode = cTension.SelectedIndex == 1 ? "clearance" : "stress";
            // The first entry stands for the album's own fittings and is stored as an empty
            // string.
            prj.Maker = cMaker.SelectedIndex <= 0 ? "" : Analogs.Makers[cMaker.SelectedIndex - 1];
            prj.ClearMargin = ValueHelper.ToDouble(tMargin.Text, 0.2);
            prj.WireMark = cWire.SelectedItem as string ?? "";
            prj.InputWire = cInputWire.SelectedItem as string ?? "";
            prj.WindRegion = cWind.SelectedIndex + 1;
            prj.IceRegion = cIce.SelectedIndex + 1;
            prj.Terrain = cTerrain.SelectedIndex == 0 ? "A" : cTerrain.SelectedIndex == 2 ? "C" : "B";
            prj.Populated = chPopulated.Checked;
            prj.TMin = ValueHelper.ToDouble(tTMin.Text, -40); prj.TMax = ValueHelper.ToDouble(tTMax.Text, 40); prj.TAvg = ValueHelper.ToDouble(tTAvg.Text, 5); prj.TIce = ValueHelper.ToDouble(tTIce.Text, -5);
            prj.Hmin = ValueHelper.ToDouble(tHmin.Text, 0);
            prj.ReservePct = ValueHelper.ToDouble(tReserve.Text, 2);
            prj.LoopPerAnchor = ValueHelper.ToDouble(tLoop.Text, 1.5);
            prj.InputLen = ValueHelper.ToDouble(tInputLen.Text, 25);
            prj.KwPerInput = ValueHelper.ToDouble(tKwInput.Text, 0);
            prj.Kodn = ValueHelper.ToDouble(tKodn.Text, 1);
            prj.CosPhi = ValueHelper.ToDouble(tCos.Text, 0.95);
            prj.DUmax = ValueHelper.ToDouble(tDU.Text, 5);
            prj.GroundStep = ValueHelper.ToDouble(tGround.Text, 200);
            UpdateTitle();
        }

        /// <summary>
        /// Keeps the album if the new voltage class still offers it and refills the dependent
        /// lists. The service-drop wire is reselected from the project's stored value, not from the
        /// combo's current choice.
        /// </summary>
        void OnVoltageChanged()
        {
            if (loadingUi) return;
            string curAlbum = CurAlbum();
            FillAlbums(); SelectOr(cAlbum, curAlbum);
            OnAlbumChanged();
            SelectOr(cInputWire, prj.InputWire);
        }

        // ---------------- трасса: быстрое создание и правка ----------------

        // шифр опоры выбранного альбома под назначение
        string Code(string purpose)
        {
            string c = db.DefaultPole(CurAlbum(), purpose);
            if (c.Length == 0 && purpose == "К") c = db.DefaultPole(CurAlbum(), "А");
            if (c.Length == 0 && purpose == "ПУ") c = db.DefaultPole(CurAlbum(), "УА");
            if (c.Length == 0) c = db.DefaultPole(CurAlbum(), "П");
            return c;
        }

        /// <summary>
        /// Replaces the route with n evenly spaced poles: dead-end poles at both ends, an anchor
        /// code at every index that is a multiple of the interval, and intermediate codes
        /// elsewhere.
        /// </summary>
        void GenerateRoute()
        {
            double len = ValueHelper.ToDouble(gLen.Text, 0), span = ValueHelper.ToDouble(gSpan.Text, 40);
            // The interval is at least 1, so the modulo below never divides by zero.
            int every = Math.Max(1, ValueHelper.ToInt(gAnchor.Text, 10));
            if (len <= 0 || span <= 0) { MessageBox.Show("Укажите длину трассы и пролёт.", AppName); return; }
            // The confirmation is shown only when a route exists and the form is visible and not
            // loading, so startup builds the route without a prompt.
            if (prj.PoleTable.Rows.Count > 0 && !loadingUi && Visible &&
                MessageBox.Show("Заменить текущую трассу новой?", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // n = ceil(len / span) + 1 and the span is spread evenly. For 400 m at 40 m this gives
            // 11 poles at 40.0 m; for 410 m it gives 12 poles at 37.3 m. The 1e-9 keeps a quotient
            // that should be whole but lands just above it from adding an extra pole.
            int n = (int)Math.Ceiling(len / span - 1e-9) + 1;
            double s = len / (n - 1);
            dgvPoles.DataSource = null;
            prj.PoleTable.Rows.Clear();
            for (int i = 0; i < n; i++)
            {
                string t;
                // The end test comes first, so with an interval of 10 and 11 poles, index 10
                // becomes a dead-end pole, not an anchor.
                if (i == 0 || i == n - 1) t = Code("К");
                else if (i % every == 0) t = Code("А");
                else t = Code("П");
                // Values follow the pole-table column order; the last pole gets an empty span
                // because nothing follows it.
                prj.PoleTable.Rows.Add((i + 1).ToString(), t, i < n - 1 ? ValueHelper.FormatNumber(s, 1) : "", "0", "0", "0", "", "", "", "");
            }
            dgvPoles.DataSource = prj.PoleTable;
            FillPoleTypes();
            status.Text = "Создано опор: " + n + ", пролёт " + ValueHelper.FormatNumber(s, 1) + " м";
        }

        /// <summary>
        /// Adds an intermediate pole with the quick-route span. Its number is the count plus one
        /// wherever it lands, so an insertion needs Renumber afterwards.
        /// </summary>
        void AddPole(int at)
        {
            DataRow r = prj.PoleTable.NewRow();
            r["N"] = (prj.PoleTable.Rows.Count + 1).ToString();
            r["Type"] = Code("П"); r["Span"] = gSpan.Text; r["Angle"] = "0"; r["Inputs"] = "0"; r["Load"] = "0";
            // An index out of range, including -1 or the new-row placeholder, appends at the end.
            if (at < 0 || at >= prj.PoleTable.Rows.Count) prj.PoleTable.Rows.Add(r);
            else prj.PoleTable.Rows.InsertAt(r, at);
            FillPoleTypes();
        }

        /// <summary>
        /// Inserts before the current row and renumbers; with no current cell the pole is appended.
        /// </summary>
        void InsertPole()
        {
            int at = dgvPoles.CurrentCell != null ? dgvPoles.CurrentCell.RowIndex : -1;
            AddPole(at);
            Renumber();
        }

        /// <summary>
        /// Removes every row that has a selected cell. Indices are removed in descending order so
        /// that each removal does not shift the rows still waiting, for example rows 5 and then 2.
        /// Numbers are not reset.
        /// </summary>
        void DeletePoles()
        {
            List<int> rows = new List<int>();
            foreach (DataGridViewCell c in dgvPoles.SelectedCells)
                if (!rows.Contains(c.RowIndex) && c.RowIndex < prj.PoleTable.Rows.Count) rows.Add(c.RowIndex);
            rows.Sort();
            rows.Reverse();
            foreach (int i in rows) prj.PoleTable.Rows.RemoveAt(i);
        }

        /// <summary>
        /// Numbers the poles 1, 2, 3 and so on in table order, after committing any cell being
        /// edited.
        /// </summary>
        void Renumber()
        {
            dgvPoles.EndEdit();
            int i = 1;
            foreach (DataRow r in prj.PoleTable.Rows)
                if (r.RowState != DataRowState.Deleted) r["N"] = (i++).ToString();
        }

        /// <summary>
        /// Drops the last result and unbinds all result grids, so no stale results sit beside a
        /// changed route.
        /// </summary>
        void ClearResults()
        {
            last = null;
            tSummary.Text = "Нажмите «Рассчитать» (F5).";
            DataGridView[] gs = new DataGridView[] { dgvLoads, dgvSections, dgvSpans, dgvMount, dgvPoleChk, dgvElec, dgvSpec };
            foreach (DataGridView g in gs) g.DataSource = null;
        }

        // ---------------- расчёт и результаты ----------------

        void RunCalc() { RunCalc(true); }

        /// <summary>
        /// Copies the inputs into prj, runs the calculation and binds each result table to its
        /// grid. A failure is reported and the method returns before any grid is touched.
        /// show=false keeps the current tab, which ExportMap uses.
        /// </summary>
        void RunCalc(bool show)
        {
            UiToProject();
            try { last = Calc.Run(prj, db); }
            catch (Exception ex) { last = null; MessageBox.Show("Ошибка расчёта: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            dgvLoads.DataSource = last.Loads;
            dgvSections.DataSource = last.Sections;
            dgvSpans.DataSource = last.Spans;
            dgvMount.DataSource = last.Mount;
            dgvPoleChk.DataSource = last.PoleChk;
            dgvElec.DataSource = last.Elec;
            dgvSpec.DataSource = last.Spec;

            // Summary text: a heading line, one bullet per calculation message, then the warnings
            // with their count, or a line saying there are none.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(prj.Name + " - " + prj.Voltage + " кВ, " + prj.WireMark);
            sb.AppendLine();
            foreach (string m in last.Msg) sb.AppendLine("• " + m);
            sb.AppendLine();
            if (last.Warn.Count == 0) sb.AppendLine("Замечаний нет.");
            else
            {
                sb.AppendLine("ЗАМЕЧАНИЯ (" + last.Warn.Count + "):");
                foreach (string w in last.Warn) sb.AppendLine("! " + w);
            }
            tSummary.Text = sb.ToString();
            if (show) tabs.SelectedIndex = 1;
            status.Text = last.Warn.Count == 0 ? "Расчёт выполнен, замечаний нет" : "Расчёт выполнен, замечаний: " + last.Warn.Count;
        }

        /// <summary>
        /// The report is written from the fresh result and opened with the shell's default handler
        /// for .html files.
        /// </summary>
        void MakeReport()
        {
            RunCalc();
            if (last == null) return;
            SaveFileDialog d = new SaveFileDialog { Filter = "Отчёт HTML (*.html)|*.html", FileName = SafeName(prj.Name) + " - расчёт.html" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                Report.Html(d.FileName, prj, last, db);
                System.Diagnostics.Process.Start(d.FileName);
            }
            catch (Exception ex) { MessageBox.Show("Не удалось сохранить отчёт: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// GostForm edits prj directly. The author box is then synced from prj.Author, because the
        /// next UiToProject would otherwise overwrite the value entered in the dialog.
        /// </summary>
        void MakeGost()
        {
            RunCalc();
            if (last == null) return;
            using (GostForm gf = new GostForm(prj))
                if (gf.ShowDialog(this) != DialogResult.OK) return;
            tAuthor.Text = prj.Author;
            // The suggested file name starts with the document code when one is set.
            SaveFileDialog d = new SaveFileDialog { Filter = "Документ для печати на А4 (*.html)|*.html", FileName = SafeName((prj.GCode.Length > 0 ? prj.GCode + " " : "") + prj.Name) + " - ГОСТ.html" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                GostDoc.Write(d.FileName, prj, last, db);
                System.Diagnostics.Process.Start(d.FileName);
                status.Text = "Документ по ГОСТ сохранён. Печать или PDF - Ctrl+P в браузере, поля «Нет», масштаб 100%.";
            }
            catch (Exception ex) { MessageBox.Show("Не удалось сохранить документ: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Writes the bill of materials as CSV and then shows the spec tab, index 5.
        /// </summary>
        void ExportSpec()
        {
            RunCalc();
            if (last == null || last.Spec == null) return;
            SaveFileDialog d = new SaveFileDialog { Filter = "CSV для Excel (*.csv)|*.csv", FileName = SafeName(prj.Name) + " - спецификация.csv" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                Report.Csv(d.FileName, last.Spec);
                status.Text = "Спецификация сохранена: " + d.FileName;
                tabs.SelectedIndex = 5;
            }
            catch (Exception ex) { MessageBox.Show("Не удалось сохранить: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // ---------------- обмен с картой ----------------

        void ImportRoute()
        {
            OpenFileDialog d = new OpenFileDialog
            {
                Title = "Импорт трассы",
                Filter = "Карты (*.geojson;*.json;*.kml;*.gpx;*.csv)|*.geojson;*.json;*.kml;*.gpx;*.csv|Все файлы (*.*)|*.*"
            };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            List<GeoPt> pts; string note;
            // Geo.Read also returns a note about what it found, which is shown in the final
            // message.
            try { pts = Geo.Read(d.FileName, out note); }
            catch (Exception ex) { MessageBox.Show("Не удалось прочитать файл: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // Fewer than two points can't form a span, so the import stops before changing the
            // route.
            if (pts.Count < 2) { MessageBox.Show("В файле не найдено опор (нужно минимум 2 метки или линия трассы).", AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (prj.PoleTable.Rows.Count > 0 && MessageBox.Show("Заменить текущую трассу опорами из файла (" + pts.Count + " шт.)?", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string album = CurAlbum();
            // Codes are resolved once through the same fallback chain that GenerateRoute uses.
            string cP = Code("П"), cPU = Code("ПУ"), cA = Code("А"), cUA = Code("УА"), cK = Code("К");
            // Turn limits: above the intermediate code's maximum angle a pole becomes an angle
            // pole, and above the angle pole's maximum it becomes an angle anchor.
            double lim1 = db.PoleAngleMax(album, cP), lim2 = db.PoleAngleMax(album, cPU);
            int every = Math.Max(1, ValueHelper.ToInt(gAnchor.Text, 10));
            int n = pts.Count;
            dgvPoles.DataSource = null;
            prj.PoleTable.Rows.Clear();
            // предыдущая анкерная опора задаётся начальным концом, чтобы анкеры шли не чаще установленного интервала
            int sinceAnchor = 0;
            for (int i = 0; i < n; i++)
            {
                double span = i < n - 1 ? Geo.Dist(pts[i], pts[i + 1]) : 0;
                // End points have no turn angle and are taken as 0.
                double turn = i > 0 && i < n - 1 ? Geo.Turn(pts[i - 1], pts[i], pts[i + 1]) : 0;
                string t;
                // Checks run in order: ends first, then the larger angle limit, then the smaller,
                // then anchor spacing. An angle pole therefore never yields to an interval anchor.
                if (i == 0 || i == n - 1) t = cK;
                else if (turn > lim2) t = cUA;
                else if (turn > lim1) t = cPU;
                else if (sinceAnchor >= every) t = cA;
                else t = cP;
                DataRow poleRow = db.FindPole(album, t);
                string purp = poleRow == null ? "" : ValueHelper.ToText(poleRow["Назначение"]);
                // The counter restarts at 1 after any pole whose catalog purpose counts as an
                // anchor and otherwise grows by one. With an interval of 10 and an anchor-type end
                // pole, index 9 raises the counter to 10 and index 10 becomes an anchor.
                sinceAnchor = Calc.IsAnchorPurpose(purp) ? 1 : sinceAnchor + 1;
                string note2 = pts[i].Name;
                // The note joins the point's name and description with " - " when both are
                // present.
                if (pts[i].Desc.Length > 0) note2 = note2.Length > 0 ? note2 + " - " + pts[i].Desc : pts[i].Desc;
                prj.PoleTable.Rows.Add(
                    (i + 1).ToString(), t,
                    i < n - 1 ? ValueHelper.FormatNumber(span, 1) : "",
                    ValueHelper.FormatNumber(turn, 0), "0", "0",
                    note2,
                    pts[i].Lat.ToString("0.0000000", ValueHelper.Culture),
                    pts[i].Lon.ToString("0.0000000", ValueHelper.Culture),
                    pts[i].HasZ ? ValueHelper.FormatNumber(pts[i].Elevation, 2) : "");
            }
            dgvPoles.DataSource = prj.PoleTable;
            FillPoleTypes();
            ClearResults();
            // Route length is the sum of the point-to-point distances, the same ones used for the
            // spans.
            double total = 0; for (int i = 0; i < n - 1; i++) total += Geo.Dist(pts[i], pts[i + 1]);
            status.Text = "Импортировано опор: " + n + ", длина трассы " + ValueHelper.FormatNumber(total, 0) + " м";
            MessageBox.Show(note + "\n\nДлина трассы: " + ValueHelper.FormatNumber(total, 0) + " м. Пролёты и углы поворота рассчитаны по координатам, типы опор предложены автоматически (концевые, угловые по углу поворота, анкерные через " + every + " пролётов). Проверьте таблицу, укажите вводы и нагрузки, затем нажмите F5.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Exports the poles with their calculation status. The export needs at least one live pole
        /// with both latitude and longitude; the calculation runs silently first so the file can
        /// mark poles with warnings.
        /// </summary>
        void ExportMap()
        {
            UiToProject();
            bool coords = false;
            foreach (DataRow r in prj.PoleTable.Rows)
                if (r.RowState != DataRowState.Deleted && ValueHelper.ToText(r["Lat"]).Length > 0 && ValueHelper.ToText(r["Lon"]).Length > 0) { coords = true; break; }
            if (!coords)
            {
                MessageBox.Show("У опор нет координат. Сначала импортируйте трассу с карты или впишите широту и долготу в таблицу опор.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RunCalc(false);
            SaveFileDialog d = new SaveFileDialog
            {
                Title = "Экспорт опор на карту",
                Filter = "GeoJSON для Конструктора карт Яндекса (*.geojson)|*.geojson|KML для Google Earth и Яндекс Карт (*.kml)|*.kml",
                FileName = SafeName(prj.Name) + " - опоры"
            };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // FilterIndex is 1-based, so 2 selects KML and anything else GeoJSON; both writers
                // return the number of poles written.
                int cnt = d.FilterIndex == 2 ? Geo.ExportKml(d.FileName, prj, db, last) : Geo.ExportGeoJson(d.FileName, prj, db, last);
                status.Text = "На карту выгружено опор: " + cnt + " - " + d.FileName;
                MessageBox.Show("Выгружено опор: " + cnt + ".\n\nВ Конструкторе карт Яндекса: Импорт → выберите файл. Синие метки - промежуточные опоры, оранжевые - анкерные, красные - опоры и пролёты с замечаниями расчёта.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Не удалось сохранить: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Opens a file from the program folder with its associated application and returns false,
        /// after a warning, if the file is missing or can't be opened.
        /// </summary>
        bool OpenDoc(string name)
        {
            string p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            if (!System.IO.File.Exists(p))
            {
                MessageBox.Show("Файл «" + name + "» не найден в папке программы:\n" + AppDomain.CurrentDomain.BaseDirectory,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            try { System.Diagnostics.Process.Start(p); return true; }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть «" + name + "»: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Prefers the HTML guide in the program folder and falls back to a short built-in outline
        /// of the workflow.
        /// </summary>
        void ShowHelp()
        {
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Руководство пользователя.html")))
            {
                OpenDoc("Руководство пользователя.html");
                return;
            }
            MessageBox.Show(
                "1. Слева задайте напряжение, типовой проект (альбом), провод, климатические районы и местность.\n" +
                "2. Справа создайте трассу кнопкой «Создать трассу» или заполните таблицу опор вручную: тип опоры, пролёт до следующей опоры, угол поворота трассы, число вводов, нагрузку.\n" +
                "3. Нажмите F5. Результаты - на вкладках «Итоги», «Механический расчёт», «Нагрузки на опоры», «Электрический расчёт», «Спецификация».\n" +
                "4. Отчёт целиком: меню Расчёт → Отчёт (HTML). Его можно распечатать или открыть в Word.\n" +
                "5. Марки арматуры, опоры и провода правятся на вкладке «Справочники» (файлы CSV в папке data).\n" +
                "6. Трассу можно нарисовать в Конструкторе карт Яндекса (метки опор или линия), экспортировать в GeoJSON/KML/CSV и загрузить через меню Карта → Импорт. Результат выгружается обратно через Карта → Экспорт.\n\n" +
                "Анкерный участок - между соседними опорами типов А, УА, К, ОА. Тяжение считается по приведённому пролёту участка.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
