using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FenvaVio
{
    /// <summary>
    /// The self-test's checks of the window itself, on a shown demo window: the pages against the
    /// side rail, the More tools picker and the theme switch.
    /// </summary>
    public static class UiRegression
    {
        static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

        public static void Run(Action<bool, string> check)
        {
            string appearance = Path.Combine(HistoryStore.AppFolder, "appearance.txt"), saved = File.Exists(appearance) ? File.ReadAllText(appearance) : null;
            using (var form = new MainForm(true))
            {
                form.Show(); Application.DoEvents();
                var controls = All(form).ToList();
                var tabs = controls.OfType<ContentTabs>().Single();
                var title = controls.OfType<Label>().First(l => l.Font.Size == 23f && l.Parent is Panel && !(l is WrapText));
                var rail = controls.OfType<ModernButton>().Where(b => b.Navigation).ToList();
                check(tabs.TabCount == 12 && rail.Count == 7, "Window has a page for each of its 12 sections and a 7-button side rail");
                check(Enumerable.Reverse(rail).All(b => { b.PerformClick(); Application.DoEvents(); return tabs.SelectedIndex == (int)b.Tag && title.Text == b.Text; }), "Each side-rail button opens its own page and title");
                var tools = controls.OfType<CategoryPicker>().Single(p => p.AccessibleName == "More tools");
                check(Enumerable.Range(0, tools.Items.Count).All(i => { tools.SelectedIndex = i; Application.DoEvents(); return title.Text == (string)tools.Items[i] && tools.Text == "More tools"; }), "More tools opens the chosen page and keeps reading More tools");
                var toggle = controls.OfType<Button>().Single(b => b.Text == "Light mode");
                var dark = form.BackColor;
                try
                {
                    toggle.PerformClick();
                    bool light = form.BackColor.GetBrightness() > 0.5f && toggle.Text == "Dark mode";
                    toggle.PerformClick();
                    check(light && form.BackColor == dark && toggle.Text == "Light mode", "Theme switch turns the window light and back to dark");
                }
                finally { if (saved == null) File.Delete(appearance); else File.WriteAllText(appearance, saved); }
            }
        }
    }
}
