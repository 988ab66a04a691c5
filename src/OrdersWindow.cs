/*
 * Shows the shop's admin orders page in one reusable WebView2 window. Open builds the address from
 * the shop URL and either brings the existing window forward or creates one. On Loaded, the window
 * creates a WebView2 environment with its own data folder, adds the browser control and navigates.
 * Wire keeps in-window navigation on the shop's scheme, host and port and sends other links to the
 * system browser. Allowed pop-ups get child windows sharing the same environment. Closing disposes
 * the browser, closes the children and clears the static slot.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BelreVan
{
    // The shop's own Orders page, opened in a WebView2 window. Without the
    // WebView2 Runtime a message with a download link is shown instead.
    public sealed class OrdersWindow : Window
    {
        private const string RuntimeLink = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// Holds the currently open window. OnClosed clears it, so the next Open builds a fresh
        /// window.
        /// </summary>
        private static OrdersWindow _open;

        // One window at a time: reopening brings the existing one forward.
        public static Window Open(Window owner, string shopUrl)
        {
            if (_open != null)
            {
                _open.Show();
                // Show re-displays a hidden window. A minimized one is restored before Activate
                // brings it forward.
                if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                _open.Activate();
                return _open;
            }
            Uri home;
            // Trailing slashes are trimmed, so an address with or without a final "/" gives the
            // same page path. Only absolute http or https addresses pass. A null or empty shop URL
            // fails, shows the hint and returns null.
            if (!Uri.TryCreate((shopUrl ?? "").Trim().TrimEnd('/') + "/admin/ordering/orders",
                    UriKind.Absolute, out home) || (home.Scheme != Uri.UriSchemeHttps && home.Scheme != Uri.UriSchemeHttp))
            {
                MessageBox.Show(owner, "Enter the shop address in Settings first.", "Orders",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            _open = new OrdersWindow(home);
            _open.Show();
            return _open;
        }

        private readonly Grid _root = new Grid();
        private readonly System.Uri _home;
        private WebView2 _web;
        /// <summary>
        /// Set in OnClosed and checked after each await in StartAsync, so a window closed during
        /// startup never gains a browser control.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Kept so pop-up views are created in the same environment and data folder as the main
        /// view.
        /// </summary>
        private CoreWebView2Environment _env;

        private OrdersWindow(System.Uri home)
        {
            _home = home;
            Title = "Orders - Online Order Desktop";
            Width = 1100; Height = 760; MinWidth = 640; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/gbpos.ico")); }
            catch { }
            Content = _root;

            // Startup exceptions are all caught here and turned into an in-window message.
            // Missing-runtime failures get a download button. Missing or broken library files and
            // any other failure get a plain, logged message.
            Loaded += async (s, e) =>
            {
                try { await StartAsync(); }
                catch (WebView2RuntimeNotFoundException)
                {
                    ShowMissingRuntime();
                }
                catch (Exception ex) when (ex is System.DllNotFoundException ||
                    ex is System.IO.FileNotFoundException || ex is System.BadImageFormatException ||
                    ex is TypeLoadException)
                {
                    // WebView2 library files missing or broken.
                    Log.Write("Orders page: WebView2 files missing: " + ex.Message);
                    ShowMessage(
                        "The Orders page files are missing from the program folder (" + ex.Message + "). " +
                        "Install Online Order Desktop again. Printing keeps working.", false);
                }
                catch (Exception ex)
                {
                    Log.Write("Orders page could not start: " + ex.Message);
                    ShowMessage(
                        "The Orders page could not start (" + ex.Message + "). Printing keeps working.", false);
                }
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task StartAsync()
        {
            // Check first that the WebView2 Runtime is installed.
            if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
            {
                throw new WebView2RuntimeNotFoundException();
            }
            // CreateDirectory does nothing if the folder already exists.
            string data = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelreVan", "WebView2");
            System.IO.Directory.CreateDirectory(data);
            _env = await CoreWebView2Environment.CreateAsync(null, data);
            if (_closed) return;
            _web = new WebView2();
            _root.Children.Add(_web);
            await _web.EnsureCoreWebView2Async(_env);
            if (_closed || _web == null) return;
            Wire(_web.CoreWebView2);
            // Navigation starts only after Wire, so even the first page load passes through the
            // filter.
            _web.CoreWebView2.Navigate(_home.AbsoluteUri);
        }

        // Only the shop's own site opens in the window, plus the ordering host
        // when reached through a redirect; other links open in the browser.
        private void Wire(CoreWebView2 core)
        {
            // Applied to the main view and to every pop-up view, since both are wired here.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.NavigationStarting += (o, a) =>
            {
                // about:blank is let through without a check.
                if (a.Uri == "about:blank") return;
                Uri u;
                // Addresses that do not parse are cancelled without opening anything outside.
                if (!Uri.TryCreate(a.Uri, UriKind.Absolute, out u)) { a.Cancel = true; return; }
                if (!Allowed(u, a.IsRedirected))
                {
                    a.Cancel = true;
                    // The navigation is cancelled inside the window and the address is offered to
                    // the system browser instead.
                    OpenOutside(u);
                }
            };
            core.NewWindowRequested += async (o, a) =>
            {
                Uri u;
                // Pop-ups are never treated as redirects, so the extra host is not allowed as a
                // pop-up target. Setting Handled suppresses WebView2's own new browser window.
                if (!Uri.TryCreate(a.Uri ?? "", UriKind.Absolute, out u) || !Allowed(u, false))
                {
                    a.Handled = true;
                    if (u != null) OpenOutside(u);
                    return;
                }
                // Hold the request until the new view is ready.
                CoreWebView2Deferral d = a.GetDeferral();
                try
                {
                    // The child is owned by this window and shares its title and icon.
                    var child = new Window { Title = Title, Width = 900, Height = 700, Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = Icon };
                    var view = new WebView2();
                    child.Content = view;
                    // Closing a child disposes its view and drops it from _children.
                    child.Closed += (cs, ce) =>
                    {
                        try { view.Dispose(); } catch { }
                        _children.Remove(child);
                    };
                    _children.Add(child);
                    child.Show();
                    // The deferral holds the page's window.open until the new view exists and is
                    // assigned to NewWindow below.
                    await view.EnsureCoreWebView2Async(_env);
                    Wire(view.CoreWebView2);
                    // A page calling window.close closes the hosting child window.
                    view.CoreWebView2.WindowCloseRequested += (cs, ce) => child.Close();
                    a.NewWindow = view.CoreWebView2;
                    a.Handled = true;
                }
                catch (Exception ex)
                {
                    Log.Write("Orders pop-up: " + ex.Message);
                    // On failure Handled still suppresses the default window. The finally block
                    // completes the deferral in every case.
                    a.Handled = true;
                }
                finally { d.Complete(); }
            };
        }

        // Pop-ups the page opens in a window of its own, closed with this one.
        private readonly System.Collections.Generic.List<Window> _children = new System.Collections.Generic.List<Window>();

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            // The loop runs over a copy because each child's Closed handler removes itself from
            // _children.
            foreach (Window w in _children.ToArray()) { try { w.Close(); } catch { } }
            if (_web != null)
            {
                try { _web.Dispose(); } catch { }
                _web = null;
            }
            _root.Children.Clear();
            // The slot is cleared only if it still points at this window.
            if (_open == this) _open = null;
            base.OnClosed(e);
        }

        // The shop's own site, plus the ordering host when reached by a redirect.
        private bool Allowed(Uri u, bool redirected)
        {
            // Port compares default ports too, so an explicit :443 equals an implicit one.
            if (!string.Equals(u.Scheme, _home.Scheme, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(u.Host, _home.Host, StringComparison.OrdinalIgnoreCase) && u.Port == _home.Port) return true;
            // The scheme must already match home and be https here, so the redirect exception
            // applies only when the home page is https.
            return redirected && u.Scheme == Uri.UriSchemeHttps &&
                   string.Equals(u.Host, "menu.hosted-shop.example", StringComparison.OrdinalIgnoreCase);
        }

        private static void OpenOutside(Uri u)
        {
            // Only http, https and mailto are handed to the shell. Anything else is dropped
            // silently.
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeMailto) return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        private void ShowMissingRuntime()
        {
            ShowMessage("The Orders page needs the Microsoft Edge WebView2 Runtime (free, from Microsoft). " +
                        "Printing keeps working without it.", true);
        }

        private void ShowMessage(string text, bool withLink)
        {
            // Clearing removes the browser control, if any, so the message replaces all content.
            _root.Children.Clear();
            var p = new StackPanel { Margin = new Thickness(32), VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 520 };
            p.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 0, 0, 16) });
            if (withLink)
            {
                var b = new Button { Content = "Download WebView2 Runtime", Padding = new Thickness(14, 6, 14, 6),
                    HorizontalAlignment = HorizontalAlignment.Left };
                b.Click += (s, e) => OpenOutside(new Uri(RuntimeLink));
                p.Children.Add(b);
            }
            _root.Children.Add(p);
        }
    }
}
