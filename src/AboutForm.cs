/*
 * Shows a small fixed dialog with the program's name and version, the developer and its site, and
 * the data folder the catalog was loaded from, laid out in rows like GostForm, with an OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SipCalc
{
    /// <summary>Диалог "О программе".</summary>
    public class AboutForm : Form
    {
        public AboutForm(string dataDir)
        {
            Text = "О программе";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 210);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;

            int y = 14;
            Row(MainForm.AppName + " " + MainForm.AppVersion, ref y).Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            y += 10;
            Row("Расчёт ВЛИ 0,4 кВ и ВЛЗ 6-20 кВ с СИП по типовым проектам", ref y);
            Row("Разработчик: " + Theme.Company + ", " + Theme.Site, ref y);
            Row("Папка справочников:", ref y);
            Row(dataDir, ref y).ForeColor = Theme.DarkSoft;

            Button ok = new Button();
            ok.Text = "OK"; ok.Tag = "primary"; ok.Size = new Size(120, 32);
            ok.Location = new Point(ClientSize.Width - 136, ClientSize.Height - 48);
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            AcceptButton = ok; CancelButton = ok;

            Theme.Apply(this);
        }

        private Label Row(string text, ref int y)
        {
            Label l = new Label(); l.Text = text; l.Location = new Point(16, y); l.AutoSize = true;
            Controls.Add(l);
            y += 26;
            return l;
        }
    }
}
