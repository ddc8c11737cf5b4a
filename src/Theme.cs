/*
 * Holds the application's palette and branding and applies them to Windows Forms controls. Apply
 * walks a control tree recursively and restyles each button, grid and tab control it finds; tab
 * controls switch to owner drawing, with DrawTab painting each tab. The logo is read once from an
 * embedded resource and cached as bytes, which both the HTML report and the Header panel use.
 * Header builds the top banner of a form, and ThemeColorTable supplies the same colours to menu and
 * status strips through a ProfessionalColorTable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SipCalc {
    /// <summary>
    /// Фирменный стиль: тёмно-серый #59554e, светлый серый #efefef,
    /// оранжевый #ff4e00, шрифт Segoe UI.
    /// </summary>
    public static class Theme {
        /// <summary>
        /// Palette shared by the controls here and the menu colour table; the report CSS repeats
        /// these as hex literals, so changing a colour here does not change the report.
        /// </summary>
        public static readonly Color Dark = Color.FromArgb(89, 85, 78);
        public static readonly Color DarkMid = Color.FromArgb(110, 106, 99);
        public static readonly Color DarkSoft = Color.FromArgb(126, 123, 118);
        public static readonly Color Pale = Color.FromArgb(239, 239, 239);
        /// <summary>
        /// Accent marks primary buttons, the selected tab's underline, the header strips and the
        /// link colour.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(255, 78, 0);
        public static readonly Color AccentDark = Color.FromArgb(217, 66, 0);
        public static readonly Color AccentPale = Color.FromArgb(255, 225, 211);
        public static readonly Color Grid = Color.FromArgb(217, 216, 214);
        public static readonly Color AltRow = Color.FromArgb(247, 247, 246);
        public static readonly Color Text = Color.FromArgb(51, 48, 44);
        /// <summary>
        /// Name and site shown in the header link and the report footer; SiteUrl is the address the
        /// link opens.
        /// </summary>
        public const string Company = "ООО «Вендор»";
        public const string Site = "vendor.example";
        public const string SiteUrl = "https://vendor.example/";

        /// <summary>
        /// Cache for the logo bytes; it stays null while the resource cannot be read, so each call
        /// repeats the lookup.
        /// </summary>
        static byte[] logoBytes;
        public static byte[] LogoBytes() {
            if (logoBytes != null) return logoBytes;
            try {
                // The resource name is the default namespace plus the file name; if it does not
                // match, the stream is null and no logo is shown.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SipCalc.logo.png")) {
                    if (s == null) return null;
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    logoBytes = ms.ToArray();
                }
            } catch { logoBytes = null; }
            return logoBytes;
        }

        public static Image Logo() {
            byte[] b = LogoBytes();
            if (b == null) return null;
            // Copies into a new Bitmap because GDI+ needs the source stream open for the life of
            // an image loaded from it; the copy lets the stream and the temporary image be
            // disposed here.
            using (MemoryStream ms = new MemoryStream(b)) using (Image img = Image.FromStream(ms)) return new Bitmap(img);
        }

        public static Icon AppIcon() {
            // Takes the icon associated with the running executable; any failure yields null.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; }
        }

        /// <summary>Рекурсивно окрасить кнопки, сетки и вкладки в фирменную палитру.</summary>
        public static void Apply(Control root) {
            // Visits the direct children at each level and then recurses, so controls nested in
            // panels and tab pages are styled too.
            foreach (Control c in root.Controls) {
                Button b = c as Button;
                // A button whose Tag is the string "primary" gets the accent colour; any other
                // Tag, null included, gets the dark style.
                if (b != null) StyleButton(b, "primary".Equals(b.Tag));
                DataGridView g = c as DataGridView;
                if (g != null) StyleGrid(g);
                TabControl t = c as TabControl;
                if (t != null) StyleTabs(t);
                // Labels are recoloured only while they still have the system default text colour,
                // so a label given its own colour keeps it.
                if (c is Label && c.ForeColor == SystemColors.ControlText) c.ForeColor = Text;
                Apply(c);
            }
        }

        public static void StyleButton(Button b, bool primary) {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = primary ? Accent : Dark;
            b.ForeColor = Color.White;
            // Hover and pressed colours are one shade darker than the base, accent for primary
            // buttons and grey for the rest.
            b.FlatAppearance.MouseOverBackColor = primary ? AccentDark : DarkMid;
            b.FlatAppearance.MouseDownBackColor = primary ? AccentDark : DarkSoft;
            b.Cursor = Cursors.Hand;
        }

        public static void StyleGrid(DataGridView g) {
            // Header colours set below take effect only once visual styles are turned off for
            // headers.
            g.EnableHeadersVisualStyles = false;
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Grid;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            g.ColumnHeadersDefaultCellStyle.BackColor = Dark;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Dark;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            g.RowHeadersDefaultCellStyle.BackColor = Pale;
            g.RowHeadersDefaultCellStyle.SelectionBackColor = Accent;
            // Selected cells use the pale accent with normal text colour instead of the system
            // highlight.
            g.DefaultCellStyle.SelectionBackColor = AccentPale;
            g.DefaultCellStyle.SelectionForeColor = Text;
            g.DefaultCellStyle.ForeColor = Text;
            g.AlternatingRowsDefaultCellStyle.BackColor = AltRow;
        }

        public static void StyleTabs(TabControl t) {
            // Owner drawing hands tab painting to DrawTab; Padding widens each tab around its
            // text.
            t.DrawMode = TabDrawMode.OwnerDrawFixed;
            t.SizeMode = TabSizeMode.Normal;
            t.Padding = new Point(14, 6);
            // The handler is static and takes the control from sender, so one method serves every
            // styled tab control.
            t.DrawItem += DrawTab;
        }

        static void DrawTab(object sender, DrawItemEventArgs e) {
            TabControl t = (TabControl)sender;
            // e.Index is the tab being painted, which may differ from the selected one.
            TabPage pg = t.TabPages[e.Index];
            bool sel = (e.Index == t.SelectedIndex);
            Rectangle r = e.Bounds;
            // Selected tab: dark fill with a 3-pixel accent stripe along its bottom edge and white
            // text; other tabs: pale fill with dark text.
            using (SolidBrush bb = new SolidBrush(sel ? Dark : Pale)) e.Graphics.FillRectangle(bb, r);
            if (sel) using (SolidBrush sb = new SolidBrush(Accent)) e.Graphics.FillRectangle(sb, r.X, r.Bottom - 3, r.Width, 3);
            TextRenderer.DrawText(e.Graphics, pg.Text, t.Font, r, sel ? Color.White : Dark,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        /// <summary>Панель-шапка с логотипом и оранжевой полосой.</summary>
        public static Panel Header(string title, string subtitle) {
            // Docked to the top at a fixed height of 66 pixels; every child except the bottom
            // strip is placed at absolute coordinates.
            Panel hdr = new Panel();
            hdr.Dock = DockStyle.Top;
            hdr.Height = 66;
            hdr.BackColor = Pale;
            // 4-pixel accent strip docked to the bottom edge of the header.
            Panel sep = new Panel();
            sep.Dock = DockStyle.Bottom;
            sep.Height = 4;
            sep.BackColor = Accent;
            hdr.Controls.Add(sep);
            PictureBox pb = new PictureBox();
            // The logo may be null, which leaves the picture box empty.
            pb.Image = Logo();
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.Location = new Point(16, 9);
            pb.Size = new Size(170, 44);
            pb.BackColor = Pale;
            hdr.Controls.Add(pb);
            Panel bar = new Panel();
            bar.BackColor = Accent;
            // Thin vertical accent bar between the logo and the title.
            bar.Location = new Point(200, 12);
            bar.Size = new Size(2, 40);
            hdr.Controls.Add(bar);
            Label lt = new Label();
            lt.Text = title;
            lt.ForeColor = Dark;
            lt.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            lt.AutoSize = true;
            lt.Location = new Point(214, 7);
            hdr.Controls.Add(lt);
            Label ls = new Label();
            ls.Text = subtitle;
            ls.ForeColor = DarkSoft;
            ls.Font = new Font("Segoe UI", 9F);
            ls.AutoSize = true;
            ls.Location = new Point(216, 37);
            hdr.Controls.Add(ls);
            LinkLabel lr = new LinkLabel();
            lr.Text = "Разработано " + Theme.Company + "  |  " + Theme.Site;
            lr.LinkColor = Accent;
            lr.ActiveLinkColor = AccentDark;
            lr.ForeColor = Dark;
            lr.Font = new Font("Segoe UI", 9F);
            lr.AutoSize = true;
            lr.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Only the trailing site name is clickable: its start is the text length minus the
            // site length. Example: 40 characters of text and a 14-character site give
            // LinkArea(26, 14).
            lr.LinkArea = new LinkArea(lr.Text.Length - Theme.Site.Length, Theme.Site.Length);
            // Opens SiteUrl with the system's default handler; any failure to launch is ignored.
            lr.LinkClicked += delegate { try { System.Diagnostics.Process.Start(Theme.SiteUrl); } catch { } };
            hdr.Controls.Add(lr);
            // The link is placed on every resize 16 pixels from the right edge at y = 24, so it
            // follows the width of the header.
            hdr.Resize += delegate { lr.Location = new Point(hdr.Width - lr.Width - 16, 24); };
            return hdr;
        }
    }

    /// <summary>Меню и панели в фирменных цветах.</summary>
    public class ThemeColorTable : ProfessionalColorTable {
        /// <summary>
        /// The menu strip uses the same begin and end colour, so it is a flat dark bar with no
        /// visible gradient.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return Theme.Dark; } }
        public override Color MenuStripGradientEnd { get { return Theme.Dark; } }
        public override Color MenuItemSelected { get { return Theme.AccentPale; } }
        public override Color MenuItemBorder { get { return Theme.Accent; } }
        public override Color MenuBorder { get { return Theme.DarkMid; } }
        /// <summary>
        /// Hovered top-level items turn DarkMid and pressed items turn the accent colour.
        /// </summary>
        public override Color MenuItemSelectedGradientBegin { get { return Theme.DarkMid; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.DarkMid; } }
        public override Color MenuItemPressedGradientBegin { get { return Theme.Accent; } }
        public override Color MenuItemPressedGradientMiddle { get { return Theme.Accent; } }
        public override Color MenuItemPressedGradientEnd { get { return Theme.Accent; } }
        /// <summary>
        /// Drop-downs are white with a pale image margin on the left.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return Color.White; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Pale; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Pale; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Pale; } }
        /// <summary>
        /// The status strip is a flat pale bar with separators in the grid colour.
        /// </summary>
        public override Color StatusStripGradientBegin { get { return Theme.Pale; } }
        public override Color StatusStripGradientEnd { get { return Theme.Pale; } }
        public override Color SeparatorDark { get { return Theme.Grid; } }
    }
}
