/*
 * The main window, written in code as FoodDialog and OrdersWindow are: the job loop's status, a
 * table of finished jobs (newest first), the Settings tab (shop address, device key, sound), the
 * Stations tab, the Orders button, and an exit that asks for the PIN.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace BelreVan
{
    /// <summary>
    /// Every part of the window is built in code. Two objects are shared with the rest of the
    /// program: the settings object App also gives to JobRunner, and the Runner that App sets after
    /// construction.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// This is set by App after the window is made, so it is null during the constructor.
        /// OnClosing stops it only when it is set.
        /// </summary>
        public JobRunner Runner { get; set; }

        /// <summary>
        /// Bindings write to this object as the user types, so the job loop sees unsaved edits in
        /// memory. Save only writes them to settings.json.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// The DataGrid watches this collection, so each Insert shows up at once without a refresh.
        /// </summary>
        private readonly ObservableCollection<JobLine> _lines = new ObservableCollection<JobLine>();
        /// <summary>
        /// The comparer ignores case, so "Pizza" and "PIZZA" are kept once. The set only grows, and
        /// FoodDialog gets a copy of it as a list.
        /// </summary>
        private readonly HashSet<string> _categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(8), FontWeight = FontWeights.SemiBold };
        /// <summary>
        /// This repeats the status line inside the Settings tab, so a pairing error can be seen
        /// beside the address and key fields.
        /// </summary>
        private readonly TextBlock _pairing = new TextBlock { Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap };
        private readonly ListBox _stations = new ListBox { DisplayMemberPath = "Name", Width = 200 };
        /// <summary>
        /// This is the editor for one station. Its DataContext follows the list's selection, so
        /// every bound field inside it edits whichever station is chosen.
        /// </summary>
        private readonly StackPanel _station = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        /// <summary>
        /// Once the right PIN has been given, any later closing passes through without asking
        /// again.
        /// </summary>
        private bool _exiting;

        public MainWindow(AppSettings settings)
        {
            _settings = settings;
            Title = "Online Order Desktop";
            Width = 900; Height = 620;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 14;

            // AutoGenerateColumns makes one column for each JobLine property: At, Order, What and
            // Result.
            var jobs = new DataGrid { ItemsSource = _lines, IsReadOnly = true, AutoGenerateColumns = true };
            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "Jobs", Content = jobs });
            tabs.Items.Add(new TabItem { Header = "Settings", Content = SettingsTab() });
            tabs.Items.Add(new TabItem { Header = "Stations", Content = StationsTab() });

            var top = new DockPanel();
            // The shop address is read when the button is clicked, so an edit that has not been
            // saved is already used.
            var orders = Btn("Orders", (s, e) => OrdersWindow.Open(this, _settings.ShopUrl));
            var exit = Btn("Exit", (s, e) => Close());
            // Right-docked children take their places in the order they are added. Exit goes to
            // the far right and Orders to its left, and _status, added last, fills the rest of the
            // bar.
            DockPanel.SetDock(exit, Dock.Right); DockPanel.SetDock(orders, Dock.Right);
            top.Children.Add(exit); top.Children.Add(orders); top.Children.Add(_status);
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            // As the last child, the tab control fills the space left under the top bar.
            root.Children.Add(top); root.Children.Add(tabs);
            Content = root;
        }

        /// <summary>
        /// Green means ok and red means a problem. For example, ShowStatus(false, "Not paired…")
        /// shows red text both on top and in the Settings tab.
        /// </summary>
        public void ShowStatus(bool ok, string text)
        {
            _status.Text = text;
            _status.Foreground = ok ? Brushes.DarkGreen : Brushes.DarkRed;
            _pairing.Text = text;
        }

        /// <summary>
        /// Inserting at index 0 keeps the newest job in the first row.
        /// </summary>
        public void AddLine(JobLine line) { _lines.Insert(0, line); }

        public void AddCategories(IEnumerable<string> names) { _categories.UnionWith(names); }

        private static Button Btn(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 4, 10, 4) };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// The label is placed above its field, one after the other, in a vertical panel.
        /// </summary>
        private static void Add(Panel p, string label, UIElement field)
        {
            p.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            p.Children.Add(field);
        }

        // A field bound to a property of the DataContext (the settings, or the chosen station).
        private static T Bound<T>(T field, DependencyProperty dp, string path) where T : FrameworkElement
        {
            // TwoWay binding with the PropertyChanged trigger copies each keystroke into the
            // source object. For int properties such as Copies or Width, text that does not
            // convert leaves the property unchanged.
            field.SetBinding(dp, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return field;
        }

        private UIElement SettingsTab()
        {
            // Setting the DataContext here makes the paths ShopUrl, Key and Sound resolve against
            // the settings object.
            var p = new StackPanel { Margin = new Thickness(16), MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, DataContext = _settings };
            Add(p, "Shop address", Bound(new TextBox(), TextBox.TextProperty, "ShopUrl"));
            Add(p, "Device key", Bound(new TextBox(), TextBox.TextProperty, "Key"));
            p.Children.Add(Bound(new CheckBox { Content = "Sound for new orders", Margin = new Thickness(0, 8, 0, 0) }, ToggleButton.IsCheckedProperty, "Sound"));
            p.Children.Add(_pairing);
            p.Children.Add(Btn("Save", (s, e) => Save()));
            return p;
        }

        private UIElement StationsTab()
        {
            // The list is the settings' own List, which raises no change events, so Add, Remove
            // and Save call Items.Refresh.
            _stations.ItemsSource = _settings.Stations;
            // With nothing selected, the whole editor is disabled. That includes the Food… and
            // Test print buttons, which sit inside it.
            _stations.SelectionChanged += (s, e) => { _station.DataContext = _stations.SelectedItem; _station.IsEnabled = _stations.SelectedItem != null; };
            _station.IsEnabled = false;
            Add(_station, "Name", Bound(new TextBox(), TextBox.TextProperty, "Name"));
            // The box is editable, so a printer that is not in the installed list can still be
            // typed. Its text is what is bound.
            Add(_station, "Printer", Bound(new ComboBox { IsEditable = true, ItemsSource = SlipPrinter.InstalledPrinters() }, ComboBox.TextProperty, "Printer"));
            _station.Children.Add(Bound(new CheckBox { Content = "Kitchen (otherwise counter)", Margin = new Thickness(0, 8, 0, 0) }, ToggleButton.IsCheckedProperty, "IsKitchen"));
            _station.Children.Add(Bound(new CheckBox { Content = "New orders" }, ToggleButton.IsCheckedProperty, "NewOrders"));
            _station.Children.Add(Bound(new CheckBox { Content = "Bookings" }, ToggleButton.IsCheckedProperty, "Bookings"));
            Add(_station, "Copies", Bound(new TextBox(), TextBox.TextProperty, "Copies"));
            Add(_station, "Language", Bound(new ComboBox { ItemsSource = new[] { "en", "th", "both" } }, Selector.SelectedItemProperty, "Language"));
            Add(_station, "Paper width (mm)", Bound(new TextBox(), TextBox.TextProperty, "Width"));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(Btn("Food…", (s, e) => Food((Station)_stations.SelectedItem)));
            actions.Children.Add(Btn("Test print", (s, e) => TestPrint((Station)_stations.SelectedItem)));
            _station.Children.Add(actions);

            var list = new DockPanel();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // The number is the count plus one. With two stations the new one is "Station 3", and
            // it is selected so the editor opens on it.
            buttons.Children.Add(Btn("Add", (s, e) => { var st = new Station { Name = "Station " + (_settings.Stations.Count + 1) }; _settings.Stations.Add(st); _stations.Items.Refresh(); _stations.SelectedItem = st; }));
            // With no selection, the cast gives null and Remove finds nothing, so the list stays
            // as it was.
            buttons.Children.Add(Btn("Remove", (s, e) => { _settings.Stations.Remove(_stations.SelectedItem as Station); _stations.Items.Refresh(); }));
            buttons.Children.Add(Btn("Save", (s, e) => Save()));
            DockPanel.SetDock(buttons, Dock.Bottom);
            list.Children.Add(buttons); list.Children.Add(_stations);

            var p = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(list, Dock.Left);
            p.Children.Add(list); p.Children.Add(new ScrollViewer { Content = _station });
            return p;
        }

        /// <summary>
        /// FoodDialog gets the categories seen so far and a callback that asks the shop for its
        /// menu. Only an OK answer writes the mode and categories to the station, and they stay in
        /// memory until Save.
        /// </summary>
        private void Food(Station st)
        {
            var d = new FoodDialog(st, _categories.ToList(), () => JobRunner.MenuCategories(_settings)) { Owner = this };
            if (d.ShowDialog() != true) return;
            st.Food = d.Mode;
            st.Categories = d.Chosen;
        }

        /// <summary>
        /// A failed test print is shown as a message and does not reach the caller.
        /// </summary>
        private void TestPrint(Station st)
        {
            try { JobRunner.TestPrint(_settings, st); }
            catch (Exception ex) { MessageBox.Show(this, "Test print failed: " + ex.Message, Title); }
        }

        /// <summary>
        /// The refresh makes renamed stations show their new names in the list.
        /// </summary>
        private void Save()
        {
            // The running loop reads these same settings on its next round.
            try { _settings.Save(); _stations.Items.Refresh(); }
            catch (Exception ex) { MessageBox.Show(this, "Settings could not be saved: " + ex.Message, Title); }
        }

        // Closing asks for the PIN; only the right one stops the loop, marks a deliberate stop for the watchdog and ends.
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_exiting) return;
            // AskPin gives "" when its dialog is closed without OK, so a cancelled or wrong PIN
            // keeps the window open.
            if (AskPin() != Watchdog.ExitPin) { e.Cancel = true; return; }
            _exiting = true;
            if (Runner != null) Runner.Stop();
            // With this set, the next start made with --watchdog returns at once in App.Main
            // instead of reopening the program.
            Watchdog.Stopped = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// The dialog returns the typed PIN only after OK. IsDefault lets Enter press OK.
        /// </summary>
        private string AskPin()
        {
            var box = new PasswordBox { Margin = new Thickness(0, 8, 0, 8) };
            var w = new Window
            {
                Title = "Exit", Owner = this, Width = 300, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize
            };
            var p = new StackPanel { Margin = new Thickness(16) };
            p.Children.Add(new TextBlock { Text = "Enter the PIN to exit." });
            p.Children.Add(box);
            var ok = Btn("OK", (s, e) => w.DialogResult = true);
            ok.IsDefault = true;
            p.Children.Add(ok);
            w.Content = p;
            box.Focus();
            return w.ShowDialog() == true ? box.Password : "";
        }
    }
}
