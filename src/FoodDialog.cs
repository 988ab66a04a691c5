/*
 * Modal dialog choosing what food a printer station takes: all, only ticked categories, or
 * whatever no other printer takes. Checkboxes start from the known names plus the station's saved
 * categories. More names can come from a caller-supplied loader that runs off the UI thread.
 * _ticked carries tick state across each rebuild of the checkbox list. OK sets Mode and Chosen and
 * closes with DialogResult true. Cancel leaves both null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelreVan
{
    public class FoodDialog : Window
    {
        public List<string> Chosen { get; private set; }
        public string Mode { get; private set; }

        private readonly RadioButton _all, _only, _rest;
        private readonly StackPanel _boxes = new StackPanel();
        private readonly Func<List<string>> _loadMenu;
        /// <summary>
        /// Case-insensitive set seeded from the station's saved categories. Fill rebuilds the
        /// checkboxes from it, so it is the source of truth between rebuilds.
        /// </summary>
        private readonly HashSet<string> _ticked;

        public FoodDialog(Station st, IEnumerable<string> known, Func<List<string>> loadMenu)
        {
            _loadMenu = loadMenu;
            _ticked = new HashSet<string>(st.Categories, StringComparer.OrdinalIgnoreCase);
            Title = "Food for " + st.Name;
            Width = 440; Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var g = new DockPanel { Margin = new Thickness(16) };
            var top = new StackPanel();
            // The preselection compares st.Food exactly with "all", "only" and "rest". Any other
            // value leaves no radio checked, and Done then treats the choice as "all".
            _all = new RadioButton { Content = "All food", Margin = new Thickness(0, 0, 0, 6), IsChecked = st.Food == "all" };
            _only = new RadioButton { Content = "Only these categories (e.g. Drinks)", Margin = new Thickness(0, 0, 0, 6), IsChecked = st.Food == "only" };
            _rest = new RadioButton { Content = "Everything else (what no other printer takes)", Margin = new Thickness(0, 0, 0, 10), IsChecked = st.Food == "rest" };
            top.Children.Add(_all); top.Children.Add(_only); top.Children.Add(_rest);

            var load = new Button
            {
                Content = "Load categories from the website", Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8)
            };
            load.Click += async (s, e) =>
            {
                load.IsEnabled = false; load.Content = "Loading…";
                try
                {
                    // The loader runs on the thread pool, and the await resumes on the UI thread,
                    // so Fill can touch controls. An exception from the loader, or a null list,
                    // ends in the catch below.
                    var names = await Task.Run(_loadMenu);
                    Fill(names);
                    load.Content = "Loaded " + names.Count + " categories";
                }
                catch (Exception ex)
                {
                    load.Content = "Load categories from the website";
                    MessageBox.Show(this, "Could not load the menu: " + ex.Message, Title);
                }
                // The button is re-enabled after both success and failure.
                load.IsEnabled = true;
            };
            top.Children.Add(load);
            DockPanel.SetDock(top, Dock.Top);
            g.Children.Add(top);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var ok = new Button { Content = "OK", IsDefault = true, Width = 90, Padding = new Thickness(6), Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 90, Padding = new Thickness(6) };
            ok.Click += (s, e) => Done();
            buttons.Children.Add(ok); buttons.Children.Add(cancel);
            DockPanel.SetDock(buttons, Dock.Bottom);
            g.Children.Add(buttons);

            g.Children.Add(new ScrollViewer
            {
                Content = _boxes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.LightGray,
                Padding = new Thickness(8)
            });
            Content = g;

            // Known names come first, then the station's own. Duplicates are dropped inside Fill.
            Fill(known.Concat(st.Categories));
            // Only Checked is handled, because checking one radio in the group unchecks the
            // others. Enable is called once here to set the starting state.
            _all.Checked += (s, e) => Enable();
            _only.Checked += (s, e) => Enable();
            _rest.Checked += (s, e) => Enable();
            Enable();
        }

        private void Fill(IEnumerable<string> names)
        {
            // Current ticks are written back into _ticked before the boxes are cleared, so user
            // changes survive a reload. Unticked names are removed from the set.
            foreach (CheckBox b in _boxes.Children.OfType<CheckBox>())
            {
                if (b.IsChecked == true) _ticked.Add((string)b.Content);
                else _ticked.Remove((string)b.Content);
            }
            // Existing boxes keep their order and new names are appended. Null and blank names are
            // trimmed away. Duplicates are dropped case-insensitively, keeping the first spelling.
            // Example: boxes "Drinks" plus names " drinks " and "Pizza" give "Drinks", "Pizza".
            List<string> all = _boxes.Children.OfType<CheckBox>().Select(b => (string)b.Content)
                .Concat(names.Select(n => (n ?? "").Trim()).Where(n => n != ""))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _boxes.Children.Clear();
            foreach (string cat in all)
            {
                _boxes.Children.Add(new CheckBox { Content = cat, IsChecked = _ticked.Contains(cat), Margin = new Thickness(0, 2, 0, 2) });
            }
            // The placeholder is a TextBlock, so OfType<CheckBox> in later Fill calls and in Done
            // skips it.
            if (all.Count == 0)
            {
                _boxes.Children.Add(new TextBlock
                {
                    Text = "No categories yet: press \"Load categories from the website\".",
                    TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray
                });
            }
            Enable();
        }

        private void Enable()
        {
            // Boxes are editable only in "only" mode. Their ticks stay in place in the other
            // modes.
            _boxes.IsEnabled = _only.IsChecked == true;
        }

        private void Done()
        {
            // Chosen is collected in every mode, so ticks are returned even when the mode is "all"
            // or "rest".
            Mode = _only.IsChecked == true ? "only" : _rest.IsChecked == true ? "rest" : "all";
            Chosen = _boxes.Children.OfType<CheckBox>().Where(b => b.IsChecked == true).Select(b => (string)b.Content).ToList();
            // Returning without setting DialogResult keeps the dialog open for another try.
            if (Mode == "only" && Chosen.Count == 0)
            {
                MessageBox.Show(this, "Tick at least one category.", Title);
                Mode = null; Chosen = null;   // a Cancel after this leaves both null
                return;
            }
            DialogResult = true;
        }
    }
}
