/*
 * Drives MainForm through its controls and menus, and through reflection its private fields and
 * methods, checking each user task from the generated start route to exit. xUnit builds the class
 * anew for each test, so every test gets a freshly shown form. Dialogs answers the modal boxes
 * that some actions open, so no person has to click. The reflection helpers rely on MainForm's
 * private member names, such as prj, db, last and the control fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SipCalc.Tests
{
    /// <summary>Drives MainForm as a user does; needs a display (xvfb-run).</summary>
    public class UiTests : IDisposable
    {
        /// <summary>
        /// Each test has its own form, so no state carries over between tests.
        /// </summary>
        readonly MainForm f = new MainForm();

        /// <summary>
        /// DoEvents lets the pending window messages run after Show, before a test reads the
        /// controls.
        /// </summary>
        public UiTests() { f.Show(); Application.DoEvents(); }

        public void Dispose() { f.Dispose(); }

        /// <summary>
        /// Searches depth-first: each child is tested, then its own children, then the next
        /// sibling. The first match wins, and null means none was found.
        /// </summary>
        public static T Find<T>(Control root, Func<T, bool> ok) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                var t = c as T;
                if (t != null && ok(t)) return t;
                var d = Find(c, ok);
                if (d != null) return d;
            }
            return null;
        }

        /// <summary>
        /// Reads a private instance field of MainForm by name; a wrong name makes GetField return
        /// null and this call throw.
        /// </summary>
        T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }
        /// <summary>
        /// Invokes a private method; Type.EmptyTypes selects the overload without parameters.
        /// </summary>
        void Call(string method) { typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(f, null); }
        void Click(string text) { Find<Button>(f, b => b.Text == text).PerformClick(); }
        /// <summary>
        /// Only the items directly under each top menu are searched; an unknown text throws
        /// ArgumentException, so a renamed item fails the test.
        /// </summary>
        void Menu(string text)
        {
            foreach (ToolStripMenuItem top in f.MainMenuStrip.Items)
                foreach (ToolStripItem it in top.DropDownItems)
                    if (it.Text == text) { it.PerformClick(); return; }
            throw new ArgumentException(text);
        }
        DataTable Poles { get { return Get<Project>("prj").PoleTable; } }
        /// <summary>
        /// Deleted rows are skipped because reading their fields throws.
        /// </summary>
        IEnumerable<string> Col(string name) { return Poles.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Select(r => (string)r[name]); }

        /// <summary>Runs the action and answers Yes to every message box it opens, returning their captions.</summary>
        static List<string> Dialogs(Action act)
        {
            var seen = new List<string>();
            // This Windows Forms timer ticks on the UI thread. While act is blocked in a modal
            // box, that box's message loop still delivers the ticks every 100 ms.
            var t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                // Every open form except MainForm is recorded and closed by setting DialogResult
                // to Yes. ToList copies the forms first, because closing them changes OpenForms.
                foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => !(x is MainForm)).ToList()) { seen.Add(d.Text); d.DialogResult = DialogResult.Yes; }
            };
            t.Start();
            act();
            // Disposing the timer stops it once act has returned.
            t.Dispose();
            return seen;
        }

        [Fact]
        public void Job1_StartsWithGeneratedRouteAndLogo()
        {
            Assert.Equal(Enumerable.Range(1, 11).Select(i => i.ToString()), Col("N"));
            // Distinct keeps the types in first-seen order. Appending the anchor type and taking
            // three passes only if the distinct types are exactly А23к then П23.
            Assert.Equal(new[] { "А23к", "П23", "А23к" }, Col("Type").Distinct().Concat(new[] { "А23к" }).Take(3));
            Assert.NotNull(Find<PictureBox>(f, p => true).Image);
            Assert.Equal(11, Poles.Rows.Count);
        }

        [Fact]
        public void Job2_NewLineReplacesTheProject()
        {
            Get<TextBox>("tName").Text = "Старая";
            Poles.Rows.RemoveAt(0);
            // The new line brings back the default name and the 11-pole route after one pole was
            // removed.
            Menu("Новая линия");
            Assert.Equal(11, Poles.Rows.Count);
            Assert.Equal("Новая линия", Get<TextBox>("tName").Text);
        }

        [Fact]
        public void Job4_OpenedProjectComesBackToTheControls()
        {
            var p = Helpers.Route(35, "А23к", "УП23", "А23к");
            p.Name = "Открытая"; p.Maker = "МЗВА"; p.IceRegion = 4; p.Terrain = "C"; p.TAvg = 7; p.InputWire = "СИП-4 4х25";
            var path = Helpers.TempFile(".sipr");
            p.Save(path);
            // The loaded project replaces the form's own, and ProjectToUi copies it into the
            // controls.
            typeof(MainForm).GetField("prj", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, Project.Load(path));
            Call("ProjectToUi");
            Assert.Equal("Открытая", Get<TextBox>("tName").Text);
            Assert.Equal("МЗВА", Get<ComboBox>("cMaker").SelectedItem);
            // Ice region 4 shows as the Roman numeral IV.
            Assert.Equal("IV", Get<ComboBox>("cIce").SelectedItem);
            // UiToProject reads the controls back, so every value must survive the trip through
            // the UI.
            Call("UiToProject");
            var q = Get<Project>("prj");
            Assert.Equal(new object[] { "МЗВА", 4, "C", 7.0, "СИП-4 4х25" }, new object[] { q.Maker, q.IceRegion, q.Terrain, q.TAvg, q.InputWire });
            Assert.Equal(new[] { "А23к", "УП23", "А23к" }, Col("Type"));
        }

        [Fact]
        public void Job5_VoltageRefillsAlbumsWiresAndPoleTypes()
        {
            // Setting the voltage refills the album list, selects the album's first wire and
            // refills the pole type column.
            Get<ComboBox>("cVoltage").SelectedItem = "10";
            Assert.Equal(new object[] { "СТО-СИП3-Н" }, Get<ComboBox>("cAlbum").Items.Cast<object>());
            Assert.Equal("СИП-3 1х35-20", Get<ComboBox>("cWire").SelectedItem);
            Assert.Contains("Пж20-1", Get<DataGridViewComboBoxColumn>("colType").Items.Cast<string>());
            Get<ComboBox>("cVoltage").SelectedItem = "0.4";
            // The input wire is set before the album changes and must still be at index 3
            // afterwards.
            Get<ComboBox>("cInputWire").SelectedIndex = 3;
            Get<ComboBox>("cAlbum").SelectedItem = "СКАТ-СИП4";
            Assert.StartsWith("СИП-4", (string)Get<ComboBox>("cWire").SelectedItem);
            Assert.Contains("К3к", Get<DataGridViewComboBoxColumn>("colType").Items.Cast<string>());
            Assert.Equal(6, Get<ComboBox>("cInputWire").Items.Count);
            Assert.Equal(3, Get<ComboBox>("cInputWire").SelectedIndex);
        }

        [Fact]
        public void Job6_QuickRouteFromLengthSpanAndAnchors()
        {
            Get<TextBox>("gLen").Text = "410";
            Get<TextBox>("gAnchor").Text = "5";
            // 410 m gives 12 poles and 11 spans of 410 / 11 ≈ 37.27, shown as "37.3". An anchor
            // value of 5 puts anchor types on rows 5 and 10 besides the ends. One message box
            // captioned with the program name is answered.
            Assert.Equal(new[] { MainForm.AppName }, Dialogs(() => Click("Создать трассу")));
            Assert.Equal(12, Poles.Rows.Count);
            Assert.Equal("37.3", Poles.Rows[0]["Span"]);
            Assert.Equal(new[] { "А23к", "А23", "А23", "А23к" }, new[] { 0, 5, 10, 11 }.Select(i => (string)Poles.Rows[i]["Type"]));
            // With an empty length another message box appears and the 12 poles remain.
            Get<TextBox>("gLen").Text = "";
            Assert.Equal(new[] { MainForm.AppName }, Dialogs(() => Click("Создать трассу")));
            Assert.Equal(12, Poles.Rows.Count);
        }

        [Fact]
        public void Job7_EditTheRoute()
        {
            var g = Get<DataGridView>("dgvPoles");
            Click("Добавить опору");
            Assert.Equal("12", Poles.Rows[11]["N"]);
            Assert.Equal("П23", Poles.Rows[11]["Type"]);
            // The current cell in row 2 sets where the insert goes; the new pole gets the
            // intermediate type and the route is renumbered 1 to 13.
            g.CurrentCell = g[0, 2];
            Click("Вставить перед");
            Assert.Equal(13, Poles.Rows.Count);
            Assert.Equal("П23", Poles.Rows[2]["Type"]);
            Assert.Equal(Enumerable.Range(1, 13).Select(i => i.ToString()), Col("N"));
            g.ClearSelection();
            // Cells selected in two different rows delete both rows, taking 13 poles down to 11.
            g[0, 0].Selected = true; g[1, 1].Selected = true;
            Click("Удалить");
            Assert.Equal(11, Poles.Rows.Count);
            Click("Перенумеровать");
            Assert.Equal(Enumerable.Range(1, 11).Select(i => i.ToString()), Col("N"));
        }

        [Fact]
        public void Job8_CalculateShowsSummaryAndTables()
        {
            Menu("Рассчитать");
            var text = Get<TextBox>("tSummary").Text;
            Assert.Contains("• Опор: 11, длина трассы 400 м, анкерных участков: 1.", text);
            Assert.Contains("Замечаний нет.", text);
            // After calculation the second tab is selected and the spec grid is bound to data.
            Assert.Equal(1, Get<TabControl>("tabs").SelectedIndex);
            Assert.NotNull(Get<DataGridView>("dgvSpec").DataSource);
            // Removing a wire column that the calculation reads makes it fail: a message box
            // appears and the last result is cleared.
            Get<Catalog>("db").Wires.Columns.Remove("Iдоп_А");
            Assert.Equal(new[] { MainForm.AppName }, Dialogs(() => Menu("Рассчитать")));
            Assert.Null(Get<CalcResult>("last"));
        }

        [Fact]
        public void Job14_AnalogSearchShowsBrandOthersNearAndMissing()
        {
            var box = Get<TextBox>("tSearch");
            var rt = Get<RichTextBox>("rtAnalog");
            Get<TabControl>("tabs").SelectedTab = Get<TabPage>("tabAnalogs");
            // Each search sets the box text and clicks the brand button, then returns what the
            // rich text box shows.
            Func<string, string> search = q => { box.Text = q; Click("Подобрать аналог WELDEVAN"); return rt.Text; };
            var exact = search("SO253");
            Assert.Contains("Аналог WELDEVAN:  CAS 1500 / CAS 1500.1 / CAS 1500.2", exact);
            Assert.Contains("А23 (CAS 1500)", exact);
            var other = search("DN-35 Rpi");
            Assert.Contains("Аналога в номенклатуре WELDEVAN нет.", other);
            Assert.Contains("МЗВА:  ODS 35-70", other);
            Assert.StartsWith("Точного совпадения для «ES 15» нет.", search("ES 15"));
            Assert.StartsWith("«QWERTY 9» не найдено", search("QWERTY 9"));

            Menu("Рассчитать");
            var spec = Get<DataGridView>("dgvSpec");
            int row = spec.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Марка / тип"].Value == "ES 1500").Index;
            // OnCellDoubleClick is protected, so reflection stands in for the double-click. The
            // mark must land in the search box and the analog tab must open.
            typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(spec, new object[] { new DataGridViewCellEventArgs(0, row) });
            Assert.Equal("ES 1500", box.Text);
            Assert.Equal(Get<TabPage>("tabAnalogs"), Get<TabControl>("tabs").SelectedTab);
        }

        [Fact]
        public void Job15_MakerChoiceReachesTheSpec()
        {
            var maker = Get<ComboBox>("cMaker");
            // The brand entry is stored in the project under the catalog maker name checked below,
            // and with that maker no fitting is replaced.
            maker.SelectedItem = "WELDEVAN";
            Menu("Рассчитать");
            Assert.Equal("СКАТ", Get<Project>("prj").Maker);
            Assert.Contains("приведена к производителю СКАТ: заменено позиций 0.", Get<TextBox>("tSummary").Text);
            maker.SelectedItem = "НИЛЕД";
            Menu("Рассчитать");
            // Another maker replaces at least one fitting, so the count is no longer 0.
            Assert.DoesNotContain("заменено позиций 0.", Get<TextBox>("tSummary").Text);
            Assert.Contains("CE 25.150", Get<DataGridView>("dgvSpec").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Марка / тип"].Value));
        }

        [Fact]
        public void Job17_AboutShowsTheDataFolder()
        {
            var dir = Get<Catalog>("db").Dir;
            // The dialog is constructed but never shown; its labels exist as soon as the
            // constructor has run.
            using (var a = new AboutForm(dir))
            {
                Assert.NotNull(Find<Label>(a, l => l.Text == dir));
                Assert.NotNull(Find<Label>(a, l => l.Text == MainForm.AppName + " " + MainForm.AppVersion));
            }
            // The user guide item opens one message box captioned with the program name.
            Assert.Equal(new[] { MainForm.AppName }, Dialogs(() => Menu("Руководство пользователя")));
        }

        [Fact]
        public void Job18_ExitClosesTheWindow()
        {
            // Exit must leave the form disposed; the fixture's Dispose then runs on an already
            // disposed form, which Control allows.
            Menu("Выход");
            Assert.True(f.IsDisposed);
        }
    }
}
