/*
 * Shows a fixed-size dialog with one labelled row per stamp field plus a stage drop-down, each
 * filled from the current values of the given project. A shared y offset lays the rows out from
 * top to bottom. Field advances it by 30 pixels per row; the stage row advances it by hand. Only
 * the OK button calls Save, which copies the trimmed values back into the same Project object
 * before the dialog closes, so Cancel leaves the project unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SipCalc
{
    /// <summary>
    /// Диалог "Оформление по ГОСТ" - титульный лист и основная надпись (штамп).
    /// Сведения вводятся один раз, сохраняются в проекте.
    /// </summary>
    public class GostForm : Form
    {
        /// <summary>
        /// The project is edited in place, so the caller sees Save's changes in its own object.
        /// </summary>
        private readonly Project p;
        private TextBox tOrg, tCust, tObj, tCode, tCity, tYear;
        private TextBox tDev, tChk, tNorm, tGip, tChief;
        private ComboBox cStage;

        public GostForm(Project prj)
        {
            p = prj;
            Text = "Оформление по ГОСТ - титульный лист и основная надпись";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 520);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;

            int y = 14;
            Label note = new Label();
            note.Text = "Данные сохраняются в файле проекта (.sipr). Пустые поля останутся пустыми в штампе.";
            note.AutoSize = true; note.ForeColor = Theme.DarkSoft;
            note.Location = new Point(16, y); Controls.Add(note);
            y += 28;

            tOrg = Field("Организация-исполнитель", p.GOrg, ref y);
            tCust = Field("Заказчик", p.GCustomer, ref y);
            // Falls back to the project name when no object name is stored. GObject's Length is
            // read directly, so GObject must not be null here.
            tObj = Field("Наименование объекта", p.GObject.Length > 0 ? p.GObject : p.Name, ref y);
            tCode = Field("Шифр (обозначение комплекта)", p.GCode, ref y);

            // Стадия + город + год
            Label lS = new Label(); lS.Text = "Стадия"; lS.Location = new Point(16, y + 3); lS.AutoSize = true;
            Controls.Add(lS);
            cStage = new ComboBox(); cStage.DropDownStyle = ComboBoxStyle.DropDownList;
            cStage.Items.AddRange(new object[] { "Р - рабочая документация", "П - проектная документация" });
            // Any stored stage other than "П", including an empty one, selects working
            // documentation at index 0.
            cStage.SelectedIndex = (p.GStage == "П") ? 1 : 0;
            cStage.Location = new Point(230, y); cStage.Width = 370;
            Controls.Add(cStage);
            // The stage row is not built by Field, so y is advanced here by hand.
            y += 32;
            tCity = Field("Город", p.GCity, ref y);
            // An empty stored year shows the current year. It reaches the project only if OK is
            // pressed.
            tYear = Field("Год", p.GYear.Length > 0 ? p.GYear : DateTime.Now.Year.ToString(), ref y);

            // Extra gap that sets the signers' block apart from the details above it.
            y += 6;
            tDev = Field("Разработал", p.Author, ref y);
            tChk = Field("Проверил", p.GCheck, ref y);
            tNorm = Field("Нормоконтроль", p.GNorm, ref y);
            tGip = Field("ГИП", p.ProjectLead, ref y);
            tChief = Field("Главный инженер (титульный лист)", p.GChief, ref y);

            Button ok = new Button();
            ok.Text = "Сформировать"; ok.Tag = "primary"; ok.Size = new Size(150, 32);
            // Buttons are placed from the bottom-right corner. With a 620x520 client area, OK sits
            // at (290, 472) and Cancel at (454, 472), leaving a 14-pixel gap between them.
            ok.Location = new Point(ClientSize.Width - 330, ClientSize.Height - 48);
            // Save runs before DialogResult is set, so the project already holds the new values
            // when the dialog returns OK.
            ok.Click += delegate { Save(); DialogResult = DialogResult.OK; Close(); };
            Button cancel = new Button();
            cancel.Text = "Отмена"; cancel.Size = new Size(150, 32);
            cancel.Location = new Point(ClientSize.Width - 166, ClientSize.Height - 48);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            // Called last, so every control already exists when it runs.
            Theme.Apply(this);
        }

        /// <summary>
        /// Adds a label and a 370-wide box at x=230 on the current row. A null value becomes empty
        /// text, and y grows by 30 through ref so the next row stacks below.
        /// </summary>
        private TextBox Field(string label, string value, ref int y)
        {
            Label l = new Label(); l.Text = label; l.Location = new Point(16, y + 3); l.AutoSize = true;
            Controls.Add(l);
            TextBox t = new TextBox(); t.Text = value ?? ""; t.Location = new Point(230, y); t.Width = 370;
            Controls.Add(t);
            y += 30;
            return t;
        }

        private void Save()
        {
            p.GOrg = tOrg.Text.Trim();
            p.GCustomer = tCust.Text.Trim();
            p.GObject = tObj.Text.Trim();
            p.GCode = tCode.Text.Trim();
            // Stored as a single letter, mirroring the mapping used when the dialog opens.
            p.GStage = (cStage.SelectedIndex == 1) ? "П" : "Р";
            p.GCity = tCity.Text.Trim();
            p.GYear = tYear.Text.Trim();
            p.Author = tDev.Text.Trim();
            p.GCheck = tChk.Text.Trim();
            p.GNorm = tNorm.Text.Trim();
            p.ProjectLead = tGip.Text.Trim();
            p.GChief = tChief.Text.Trim();
        }
    }
}
