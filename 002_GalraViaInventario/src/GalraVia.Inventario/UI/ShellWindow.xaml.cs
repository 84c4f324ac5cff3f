/*
 * Hosts the signed-in main window. Module views are created on first visit, cached by module name
 * and swapped into a single workspace. Navigation buttons are shown only for permissions the
 * account currently holds, and those permissions are re-read every 10 seconds and whenever the
 * security view reports a change. The fields granted, views, currentModule and signingOut are
 * shared by navigation, the permission refresh and sign-out, and signingOut is checked again after
 * awaits so results that arrive late are dropped. On load the permissions are read before a first
 * module is chosen and before the refresh timer starts.
 */
using GalraVia.Inventario.Services;
using Microsoft.Win32;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Threading;
namespace GalraVia.Inventario.UI;
public partial class ShellWindow : Window { private readonly InventoryIdentity identity; private readonly Dictionary<string, UIElement> views = new(); private readonly WorkstationWindows workstations = new(() => new MeserosTouchWindow(new ServiceTouchService(InventoryConnection.RequiredConnectionString), Environment.MachineName, new ServiceStaffService(InventoryConnection.RequiredConnectionString))); private HashSet<string> granted = new(); private readonly DispatcherTimer capabilitiesTimer = new() { Interval = TimeSpan.FromSeconds(10) }; private readonly DispatcherTimer menuTimer = new() { Interval = TimeSpan.FromSeconds(5) }; private readonly DispatcherTimer clockTimer = new(); private readonly Guid portraitSession; private int navigationRequest; private bool signingOut, capabilitiesLoading; private string currentModule; private bool menuTouchInteraction; private bool menuTouchContact;
 /// <summary>
 /// Wires the menu auto-close: in touch mode the drawer closes only when no finger is on it,
 /// otherwise only when neither the mouse nor keyboard focus is inside. A mouse press with no
 /// stylus device switches back to mouse mode. The drawer height keeps a 180 minimum. Every
 /// navigation button starts collapsed until permissions arrive.
 /// </summary>
 public ShellWindow(InventoryIdentity identity) { InitializeComponent(); this.identity = identity; CurrentUser.Text = identity.UserName; portraitSession = ApplicationSession.Token; AccountInitial.Text = StringInfo.GetNextTextElement(identity.UserName).ToUpperInvariant(); Loaded += async (_, _) => await LoadAccountPhotoAsync(); SourceInitialized += (_, _) => DesktopWindowAppearance.Apply(this); menuTimer.Tick += (_, _) => { menuTimer.Stop(); if (menuTouchInteraction ? !menuTouchContact : !NavigationDrawer.IsMouseOver && !NavigationDrawer.IsKeyboardFocusWithin) CloseMenu(); }; SizeChanged += (_, _) => NavigationDrawer.MaxHeight = Math.Max(180, ActualHeight - 104); MenuToggle.PreviewTouchDown += (_, _) => menuTouchInteraction = true; MenuToggle.PreviewMouseDown += (_, e) => { if (e.StylusDevice is null) menuTouchInteraction = false; }; NavigationDrawer.PreviewTouchDown += (_, _) => { menuTouchInteraction = true; menuTouchContact = true; menuTimer.Stop(); }; NavigationDrawer.PreviewTouchUp += (_, _) => { menuTouchContact = false; menuTimer.Stop(); menuTimer.Start(); }; PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter && NavigationDrawer.Visibility == Visibility.Visible) { CloseMenu(); MenuToggle.Focus(); e.Handled = true; } }; clockTimer.Tick += (_, _) => UpdateSystemClock(); UpdateSystemClock(); clockTimer.Start(); Closed += (_, _) => { menuTimer.Stop(); capabilitiesTimer.Stop(); clockTimer.Stop(); }; foreach (var b in Navigation.Children.OfType<Button>()) b.Visibility = Visibility.Collapsed;
     // Overlapping ticks are harmless because RefreshCapabilitiesAsync returns at once while a
     // refresh is still running.
     capabilitiesTimer.Tick += async (_, _) => await RefreshCapabilitiesAsync();
     // Picks the first module to open: Reportes leads only when both security and reports are
     // granted, otherwise Caja leads. Distinct removes the repeated names, and the first granted
     // entry wins. With only Caja and Inventario granted the result is Caja. The timer, notices
     // and celebrations start only if the window is still up and not signing out.
     Loaded += async (_, _) => { WorkstationWindows.PlaceMainOnPrimary(this); await RefreshCapabilitiesAsync(); var first = new[] { granted.Contains("module.seguridad") && granted.Contains("module.reportes") ? "Reportes" : "Caja", "Inventario", "Reportes", "Caja", "Personal", "Configuración", "Seguridad" }.Distinct().FirstOrDefault(m => granted.Contains(SecurityAccess.Modules[m])); if (first != null) await NavigateAsync(first); else RootStatus.Text = QuarilioLanguage.Text("Tu cuenta no tiene módulos habilitados. Consulta al administrador."); if (IsVisible && !signingOut) { capabilitiesTimer.Start(); LoginFlow.ShowLicenseExpiryNotice(this); await ShowCelebrationsAsync(); } };
     // Closing is cancelled while the service window is open or any cashier view has an operation
     // in progress.
     Closing += (_, e) => { if (workstations.ServiceIsOpen || views.Values.OfType<CashierView>().Any(v => v.HasActiveOperation)) { e.Cancel = true; RootStatus.Text = QuarilioLanguage.Text("Finaliza las operaciones pendientes y cierra Servicios antes de salir."); } }; }
    private void UpdateSystemClock()
    {
        var now = DateTime.Now;
        // For example, 14:05 shows as "2:05 p. m.".
        SystemClock.Text = $"{now:h:mm} {(now.Hour < 12 ? "a. m." : "p. m.")}";
        // Aligns the next tick with the minute boundary. At 10:15:42.300 the interval becomes 18 s
        // − 300 ms = 17.7 s, so the clock never drifts behind.
        clockTimer.Interval = TimeSpan.FromSeconds(60 - now.Second) - TimeSpan.FromMilliseconds(now.Millisecond);
    }
    private async Task LoadAccountPhotoAsync()
    {
        // The button stays disabled while reading, so a click cannot overlap the initial load.
        AccountPhotoButton.IsEnabled = false;
        try
        {
            // Uses the session token captured at construction, so the photo belongs to the session
            // that opened this window.
            var photo = await new AccountPortraitService(InventoryConnection.RequiredConnectionString).ReadAsync(portraitSession);
            // Skipped if the window unloaded or sign-out began during the await.
            if (IsLoaded && !signingOut) ShowAccountPhoto(photo);
        }
        catch (Exception ex)
        {
            // The friendly text is not displayed here; a failed read leaves the initial letter
            // visible.
            UiMessages.Friendly(ex);
        }
        finally { AccountPhotoButton.IsEnabled = true; }
    }
    private void ShowAccountPhoto(byte[]? photo)
    {
        var image = BusinessLogoImage.Load(photo);
        // With no image, the fill is cleared and the initial letter is shown in its place.
        AccountPhoto.Fill = image is null ? null : new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        AccountPhoto.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        AccountInitial.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
    }
    private async void AccountPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (signingOut) return;
        var dialog = new OpenFileDialog
        {
            Title = QuarilioLanguage.Text("Foto de perfil"),
            Filter = QuarilioLanguage.Text("Imágenes PNG o JPEG") + "|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        AccountPhotoButton.IsEnabled = false;
        try
        {
            var photo = BusinessLogoImage.Import(dialog.FileName, 240);
            // The photo is shown only after the save completes, so the display never shows an
            // unsaved image.
            await new AccountPortraitService(InventoryConnection.RequiredConnectionString).SaveAsync(portraitSession, photo);
            if (IsLoaded && !signingOut) ShowAccountPhoto(photo);
        }
        catch (Exception ex)
        {
            UiMessages.Friendly(ex);
            // The user gets a warning only if the window is still active.
            if (IsLoaded && !signingOut) NotificationWindow.Present(this, QuarilioLanguage.Text("No se pudo guardar la foto de perfil. Elige un archivo PNG o JPEG válido de hasta 8 MB y vuelve a intentarlo."), NoticeKind.Warning);
        }
        finally { AccountPhotoButton.IsEnabled = true; }
    }
    private void MenuToggle_Click(object sender, RoutedEventArgs e)
    {
        if (NavigationDrawer.Visibility == Visibility.Visible) { CloseMenu(); return; }
        NavigationDrawer.Visibility = Visibility.Visible;
        MenuToggle.ToolTip = QuarilioLanguage.Text("Cerrar menú");
        // Stop then Start restarts the five-second auto-close countdown.
        menuTimer.Stop();
        menuTimer.Start();
    }
    private void CloseMenu()
    {
        menuTimer.Stop();
        NavigationDrawer.Visibility = Visibility.Collapsed;
        MenuToggle.ToolTip = QuarilioLanguage.Text("Abrir menú");
    }
    private void Drawer_MouseEnter(object sender, MouseEventArgs e) => menuTimer.Stop();
    /// <summary>
    /// Leaving the drawer restarts the countdown; entering it pauses the countdown.
    /// </summary>
    private void Drawer_MouseLeave(object sender, MouseEventArgs e) { menuTimer.Stop(); menuTimer.Start(); }
    private void Drawer_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => menuTimer.Stop();
    private void Drawer_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) { menuTimer.Stop(); menuTimer.Start(); }
    /// <summary>
    /// Void wrapper for event handlers. NavigateAsync catches its own errors into RootStatus.
    /// </summary>
    public async void Navigate(string module) => await NavigateAsync(module);
    /// <summary>
    /// Each call takes a new request number. After the permission check awaits, the call quits if a
    /// newer navigation has started, so only the latest click wins. Clicking Inventario then Caja
    /// quickly gives requests 1 and 2, and request 1 returns without switching.
    /// </summary>
    public async Task NavigateAsync(string module)
    { var request = ++navigationRequest; try { if (!SecurityAccess.Modules.TryGetValue(module, out var permission)) throw new UnauthorizedAccessException(QuarilioLanguage.Text("Módulo no disponible.")); await SecurityAccess.RequireCurrentPermissionAsync(InventoryConnection.RequiredConnectionString, permission); if (request != navigationRequest) return;
        // Views are built once per module and reused. PermissionsChanged is therefore subscribed
        // only once per security view.
        if (!views.TryGetValue(module, out var view)) { view = module switch { "Caja" => new CashierView(identity), "Inventario" => new InventoryView(identity), "Personal" => new StaffView(), "Reportes" => new ReportsView(InventoryConnection.RequiredConnectionString, identity), "Configuración" => new SetupView(), "Seguridad" => new SecurityView(), _ => throw new InvalidOperationException(QuarilioLanguage.Text("Módulo no disponible.")) }; if (view is SecurityView security) security.PermissionsChanged += async () => await RefreshCapabilitiesAsync(); views[module] = view; }
        currentModule = module;
        // Highlights the button whose Tag equals the module and clears all others.
        Workspace.Content = view; Title = "QUARILIO · " + QuarilioLanguage.Text(module); RootStatus.Text = ""; foreach (var b in Navigation.Children.OfType<Button>()) b.Background = (b.Tag?.ToString() == module) ? (Brush)FindResource("JatBlue") : Brushes.Transparent; }
        catch (Exception ex) { RootStatus.Text = UiMessages.Friendly(ex); }
    }
    private async Task RefreshCapabilitiesAsync()
    {
        // Prevents timer ticks and PermissionsChanged from running refreshes at the same time.
        if (capabilitiesLoading) return;
        capabilitiesLoading = true;
        try
        {
            await SecurityAccess.RequireCurrentSessionAsync(InventoryConnection.RequiredConnectionString);
            granted = await SecurityAccess.ReadAsync(InventoryConnection.RequiredConnectionString, identity.UserId);
            // A button is visible only if its Tag maps to a permission that is in the fresh set.
            foreach (var button in Navigation.Children.OfType<Button>())
                button.Visibility = button.Tag is string key && SecurityAccess.Modules.TryGetValue(key, out var permission) && granted.Contains(permission) ? Visibility.Visible : Visibility.Collapsed;
            // A revoked current module is removed from the workspace, unless a cashier operation
            // is running; in that case the view stays so the operation can finish.
            if (currentModule is not null && !granted.Contains(SecurityAccess.Modules[currentModule]))
            {
                if (!views.Values.OfType<CashierView>().Any(v => v.HasActiveOperation))
                {
                    Workspace.Content = null;
                    currentModule = null;
                    RootStatus.Text = QuarilioLanguage.Text("Los permisos de tu cuenta cambiaron. Selecciona un módulo autorizado o vuelve a iniciar sesión.");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including an ended session, hides all navigation. The same
            // active-cashier exception applies before the workspace is cleared.
            granted.Clear();
            foreach (var button in Navigation.Children.OfType<Button>()) button.Visibility = Visibility.Collapsed;
            if (!views.Values.OfType<CashierView>().Any(v => v.HasActiveOperation))
            {
                Workspace.Content = null;
                currentModule = null;
            }
            RootStatus.Text = QuarilioLanguage.Text("La sesión o sus permisos ya no están disponibles. Cierra sesión y vuelve a entrar. ") + UiMessages.Friendly(ex);
        }
        finally { capabilitiesLoading = false; }
    }
    /// <summary>
    /// Navigation runs without being awaited, so the menu closes immediately.
    /// </summary>
    private void Navigate_Click(object sender, RoutedEventArgs e) { if (sender is Button b && b.Tag is string n) { Navigate(n); CloseMenu(); MenuToggle.Focus(); } }
    private async void Service_Click(object sender, RoutedEventArgs e)
    {
        CloseMenu();
        await OpenServiceWorkstationAsync();
    }
    internal void RefreshCashierBoard()
    {
        // Only asks an existing cashier view to refresh; it never creates one.
        if (!signingOut && views.TryGetValue("Caja", out var view) && view is CashierView cashier) cashier.RequestBoardRefresh();
    }
    internal async Task OpenServiceWorkstationAsync(bool exteriorOnly = false)
    {
        // With no exterior screen, an exterior-only request silently does nothing.
        if (exteriorOnly && !WorkstationWindows.HasExteriorScreen) return;
        try
        {
            await SecurityAccess.RequireCurrentPermissionAsync(InventoryConnection.RequiredConnectionString, "service.launch");
            // Re-checked after the await because sign-out or closing may have started meanwhile.
            if (signingOut || !IsVisible) return;
            if (exteriorOnly)
            {
                // A false result means nothing opened, so the success message is skipped.
                if (!await workstations.OpenExteriorAsync(this)) return;
            }
            else await workstations.OpenAsync(this);
            RootStatus.Text = QuarilioLanguage.Text("Servicios abierto. El personal entra con su PIN.");
        }
        catch (Exception ex)
        {
            RootStatus.Text = QuarilioLanguage.Text("No se pudo abrir Servicios. ") + UiMessages.Friendly(ex);
        }
    }
    private async Task ShowCelebrationsAsync()
    {
        // Snapshot of the token, compared after the await so a newer session never sees
        // celebrations loaded for an older one.
        var session = ApplicationSession.Token;
        if (session == Guid.Empty) return;
        try
        {
            var celebrations = await new CelebrationCalendar(InventoryConnection.RequiredConnectionString).ClaimTodayAsync(session, DateOnly.FromDateTime(DateTime.Today));
            // A non-empty result is shown only if the window is visible, not signing out and still
            // on the same session.
            if (celebrations.Count > 0 && IsVisible && !signingOut && session == ApplicationSession.Token) new CelebrationWindow(celebrations) { Owner = this }.Show();
        }
        catch (Exception ex)
        {
            UiMessages.Friendly(ex);
        }
    }
    private async void Logout_Click(object sender, RoutedEventArgs e) => await CloseSessionAsync();
    internal async Task CloseSessionAsync(string? language = null)
    {
        if (signingOut) return;
        // Sign-out is refused outright while a cashier operation is running.
        if (views.Values.OfType<CashierView>().Any(v => v.HasActiveOperation))
        {
            NotificationWindow.Present(this, QuarilioLanguage.Text("Espera a que termine la operación de Caja antes de cerrar sesión."), NoticeKind.Warning);
            return;
        }
        // Set before any await so repeated clicks and late async results see the sign-out in
        // progress.
        signingOut = true;
        try
        {
            // If the service window refuses to close, sign-out is abandoned and the flag is reset
            // so the user can retry.
            if (!await workstations.TryCloseAsync())
            {
                NotificationWindow.Present(this, QuarilioLanguage.Text("Finaliza el pedido con OK en Servicios y vuelve a cerrar sesión. No se perderán las mesas abiertas."), NoticeKind.Warning);
                signingOut = false;
                return;
            }
            IsEnabled = false;
            // The language is saved before the session ends, and ReturnToLogin is told whether the
            // language changed.
            if (language != null) QuarilioLanguage.Save(language);
            await ApplicationSession.EndAsync(InventoryConnection.RequiredConnectionString);
            LoginFlow.ReturnToLogin(this, language != null);
        }
        catch (Exception ex)
        {
            // Re-enables the window and clears the flag so the user can retry after the error.
            IsEnabled = true;
            RootStatus.Text = QuarilioLanguage.Text("No se pudo cerrar la sesión: ") + UiMessages.Friendly(ex);
            NotificationWindow.Present(this, RootStatus.Text, NoticeKind.Error);
            signingOut = false;
        }
    }
}
