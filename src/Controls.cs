using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenvaVio
{
    /// <summary>
    /// A fixed-list picker. Text set to a value that is not an item becomes a prompt shown while
    /// nothing is selected, so "More tools" keeps reading as a menu after a choice.
    /// </summary>
    public class CategoryPicker : ComboBox
    {
        string prompt;
        public CategoryPicker() { DropDownStyle = ComboBoxStyle.DropDownList; DrawMode = DrawMode.OwnerDrawFixed; ItemHeight = 24; }
        public override string Text
        {
            get { return SelectedIndex < 0 && prompt != null ? prompt : base.Text; }
            set { if (value != null && FindStringExact(value) < 0) { prompt = value; if (SelectedIndex >= 0) SelectedIndex = -1; Invalidate(); } else base.Text = value; }
        }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            string text = e.Index >= 0 ? GetItemText(Items[e.Index]) : prompt;
            bool selected = (e.State & DrawItemState.Selected) != 0 && e.Index >= 0;
            TextRenderer.DrawText(e.Graphics, text ?? "", Font, e.Bounds, selected ? SystemColors.HighlightText : ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// The side rail is the navigation, so the tab strip is hidden.
    /// </summary>
    public class ContentTabs : TabControl
    {
        public ContentTabs() { Appearance = TabAppearance.FlatButtons; ItemSize = new Size(0, 1); SizeMode = TabSizeMode.Fixed; }
        protected override void WndProc(ref Message m)
        {
            // TCM_ADJUSTRECT: the pages take the whole control.
            if (m.Msg == 0x1328 && !DesignMode) { m.Result = (IntPtr)1; return; }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// A flat button; a navigation button is borderless with left-aligned text.
    /// </summary>
    public class ModernButton : Button
    {
        bool navigation;
        public ModernButton() { FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false; }
        public bool Navigation
        {
            get { return navigation; }
            set { navigation = value; if (value) { FlatAppearance.BorderSize = 0; TextAlign = ContentAlignment.MiddleLeft; Padding = new Padding(12, 0, 0, 0); } }
        }
    }

    /// <summary>
    /// Dark is the base look: each control's dark colors are remembered the first time it is
    /// themed, and light mode shows their mirror image. The chosen mode lives in appearance.txt.
    /// </summary>
    public class ThemeManager
    {
        readonly Dictionary<Control, Color[]> dark = new Dictionary<Control, Color[]>();
        public bool Light { get; private set; }
        static string File { get { return Path.Combine(HistoryStore.AppFolder, "appearance.txt"); } }
        public static bool LoadLight() { try { return System.IO.File.Exists(File) && System.IO.File.ReadAllText(File).Trim() == "light"; } catch { return false; } }

        /// <summary>
        /// Inverts a near-gray color and swaps red and blue so its tint stays; strong colors keep
        /// their value in both modes.
        /// </summary>
        static Color Mirror(Color c)
        {
            if (c.A == 0 || Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 60) return c;
            return Color.FromArgb(c.A, 255 - c.B, 255 - c.G, 255 - c.R);
        }
        static Color Dark(Color c, bool background) { return (c.GetBrightness() > 0.6f) == background ? Mirror(c) : c; }

        /// <summary>
        /// Takes the control's present colors as its dark look.
        /// </summary>
        public void Remember(Control c)
        {
            var colors = new List<Color> { Dark(c.BackColor, true), Dark(c.ForeColor, false) };
            var grid = c as DataGridView;
            if (grid != null) colors.AddRange(new[] { Dark(grid.BackgroundColor, true), Dark(grid.DefaultCellStyle.BackColor, true), Dark(grid.DefaultCellStyle.ForeColor, false), Dark(grid.AlternatingRowsDefaultCellStyle.BackColor, true), Dark(grid.ColumnHeadersDefaultCellStyle.BackColor, true), Dark(grid.ColumnHeadersDefaultCellStyle.ForeColor, false), grid.GridColor, grid.DefaultCellStyle.SelectionBackColor, Dark(grid.DefaultCellStyle.SelectionForeColor, false) });
            dark[c] = colors.ToArray();
            c.Disposed -= Forget; c.Disposed += Forget;
        }
        void Forget(object sender, EventArgs e) { dark.Remove((Control)sender); }

        public void Apply(Control root, bool light, bool save)
        {
            Light = light;
            Paint(root, light);
            if (save) { Directory.CreateDirectory(HistoryStore.AppFolder); System.IO.File.WriteAllText(File, light ? "light" : "dark"); }
        }
        void Paint(Control c, bool light)
        {
            Color[] colors;
            if (!dark.TryGetValue(c, out colors)) { Remember(c); colors = dark[c]; }
            Func<Color, Color> look = x => light ? Mirror(x) : x;
            c.BackColor = look(colors[0]); c.ForeColor = look(colors[1]);
            var grid = c as DataGridView;
            if (grid != null)
            {
                grid.BackgroundColor = look(colors[2]); grid.DefaultCellStyle.BackColor = look(colors[3]); grid.DefaultCellStyle.ForeColor = look(colors[4]);
                grid.AlternatingRowsDefaultCellStyle.BackColor = look(colors[5]); grid.ColumnHeadersDefaultCellStyle.BackColor = look(colors[6]); grid.ColumnHeadersDefaultCellStyle.ForeColor = look(colors[7]);
                grid.GridColor = look(colors[8]); grid.DefaultCellStyle.SelectionBackColor = light ? Color.FromArgb(221, 214, 250) : colors[9]; grid.DefaultCellStyle.SelectionForeColor = look(colors[10]);
            }
            foreach (Control child in c.Controls) Paint(child, light);
        }
    }

    // Guided-page layout ownership. The parent owns one full-width column; each child
    // receives its final bounds once, so controls never discover a width they cannot use.
    public class GuidedPanel : Panel
    {
        bool arranging;
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) PerformLayout();
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Setting child bounds raises nested layout events; this flag stops them from re-entering
            // the arrangement pass.
            if (arranging) return;
            // Before the form is shown, widths are not final, so only the default layout runs.
            if (!IsHandleCreated || FindForm() == null || !FindForm().Visible)
            {
                base.OnLayout(e);
                return;
            }
            arranging = true;
            try
            {
                base.OnLayout(e);
                // Reserves room for a vertical scrollbar at all times, so showing it later never
                // narrows the column; the width never drops below 180.
                int width = Math.Max(180, ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);
                int y = Padding.Top;
                foreach (Control child in Controls)
                {
                    child.Dock = DockStyle.None;
                    // Grids keep at least 170 pixels of height; other children get 0, which leaves
                    // their height unbounded.
                    int fixedHeight = child is DataGridView ? Math.Max(170, child.Height) : 0;
                    child.MaximumSize = new Size(width, fixedHeight);
                    child.MinimumSize = new Size(width, fixedHeight);
                    int h = child.AutoSize ? child.GetPreferredSize(new Size(width, 0)).Height : Math.Max(35, child.Height);
                    // Adding the scroll offset places children correctly while the panel is scrolled
                    // down.
                    child.SetBounds(Padding.Left + child.Margin.Left, y + child.Margin.Top + AutoScrollPosition.Y, width, h);
                    y += h + child.Margin.Vertical;
                }
                AutoScrollMinSize = new Size(0, y + Padding.Bottom);
                AutoScroll = y + Padding.Bottom > ClientSize.Height;
                return;
            }
            finally { arranging = false; }
        }
    }
    // Reports its own complete wrapped height for the width the layout pass proposes.
    public class WrapText : Label
    {
        public WrapText()
        {
            AutoSize = true;
            UseMnemonic = false;
            Dock = DockStyle.Top;
            Margin = new Padding(0, 0, 0, 12);
        }
        public override Size GetPreferredSize(Size proposed)
        {
            // Proposals of 10 or less, or unbounded widths, fall back to the parent's usable width, or
            // 500 with no parent.
            int availableWidth = proposed.Width > 10 && proposed.Width < int.MaxValue
                ? proposed.Width
                : (Parent == null ? 500 : Math.Max(80, Parent.ClientSize.Width - Parent.Padding.Horizontal - Margin.Horizontal));
            Size text = TextRenderer.MeasureText(Text, Font,
                new Size(Math.Max(40, availableWidth - Padding.Horizontal), int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
            // Adds 4 pixels beyond the measured text so the last wrapped line is not clipped.
            return new Size(availableWidth, text.Height + Padding.Vertical + 4);
        }
    }
    public class AutoBar : FlowLayoutPanel
    {
        public AutoBar() { AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; WrapContents = true; Dock = DockStyle.Top; Padding = new Padding(0,8,0,0); Margin = Padding.Empty; }
    }
}
