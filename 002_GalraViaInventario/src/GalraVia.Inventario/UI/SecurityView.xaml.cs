/*
 * Administers accounts and roles in a WPF control: ReloadAsync reads one security snapshot from
 * the service, binds the user, role and audit grids, and builds one override combo and one role
 * checkbox per permission, keyed by permission code. Selecting a grid row copies that user or role
 * into the editors, and the save handlers read the editors back, send them to the service, raise
 * PermissionsChanged and reload. Two flags guard the flow: binding makes the selection handlers
 * ignore changes the code makes itself, and busy blocks clicks while a save is running.
 */
using System.Windows;
using System.Windows.Controls;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class SecurityView : UserControl
{
    private readonly SecurityAdministrationService service = new(InventoryConnection.RequiredConnectionString);
    private int? userId;
    private int? roleId;
    /// <summary>
    /// While set, selection handlers return at once; without it, filling RolePicker in code would
    /// run RolePicker_Changed and reset every override to inherit.
    /// </summary>
    private bool binding;
    private bool busy;
    private SecurityOverview? data;
    /// <summary>
    /// Combo index encodes the override: 0 inherits from the role, 1 allows, 2 denies.
    /// </summary>
    private readonly Dictionary<string, ComboBox> userPermissions = [];
    private readonly Dictionary<string, CheckBox> rolePermissions = [];
    public event Action? PermissionsChanged;

    public SecurityView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the control is shown again, so the read runs only while
            // no snapshot exists; a failed read leaves data null and the next load retries.
            if (data is null) await ReloadAsync();
        };
    }

    private async Task ReloadAsync()
    {
        try
        {
            binding = true;
            data = await service.ReadAsync();
            UsersGrid.ItemsSource = data.Users;
            RolePicker.ItemsSource = RolesGrid.ItemsSource = data.Roles;
            AuditGrid.ItemsSource = data.Audit;
            // The recovery codes button appears only when the signed-in user is listed as primary
            // administrator.
            RecoveryCodesButton.Visibility = data.Users.Any(u => u.Id == ApplicationSession.Identity?.UserId && u.IsPrimaryAdministrator) ? Visibility.Visible : Visibility.Collapsed;
            // Rows are rebuilt from scratch, so both dictionaries are cleared with them to keep
            // codes pointing at controls that are on screen.
            UserPermissionRows.Children.Clear();
            RolePermissionRows.Children.Clear();
            userPermissions.Clear();
            rolePermissions.Clear();
            foreach (var permission in data.Permissions)
            {
                var row = new Grid { MinHeight = 52 };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                row.Children.Add(new TextBlock { Text = QuarilioLanguage.Text(permission.Label), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                var state = new ComboBox { ItemsSource = new[] { QuarilioLanguage.Text("Heredar del rol"), QuarilioLanguage.Text("Permitir"), QuarilioLanguage.Text("Denegar") }, SelectedIndex = 0, MinHeight = 44, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(state, 1);
                row.Children.Add(state);
                UserPermissionRows.Children.Add(row);
                userPermissions[permission.Code] = state;
                var roleCheck = new CheckBox { Content = QuarilioLanguage.Text(permission.Label), MinHeight = 44 };
                RolePermissionRows.Children.Add(roleCheck);
                rolePermissions[permission.Code] = roleCheck;
            }
            Status.Text = QuarilioLanguage.Text("Selecciona una cuenta o un rol. Los cambios quedan registrados y se comprueban al ejecutar acciones.");
            // Both resets run while binding is still true, so setting the default role does not
            // trigger RolePicker_Changed.
            ClearUser();
            ClearRole();
        }
        catch (Exception ex) { Error(UiMessages.Friendly(ex)); }
        finally { binding = false; }
    }

    private async void RecoveryCodes_Click(object sender, RoutedEventArgs e)
    {
        // Needs a signed-in identity and a host window for the dialog; otherwise the click does
        // nothing.
        if (busy || ApplicationSession.Identity is not { } identity) return;
        var owner = Window.GetWindow(this);
        if (owner is null) return;
        // Only a dialog that closes with true triggers a reload.
        if (new PasswordRecoveryWindow(owner, InventoryConnection.RequiredConnectionString, identity.UserName).ShowDialog() == true)
            await ReloadAsync();
    }

    private void ClearUser()
    {
        userId = null;
        SetPrimaryAdministratorControls(false);
        FullName.Clear(); UserNameBox.Clear(); NewPassword.Clear(); ConfirmPassword.Clear(); UserActive.IsChecked = true;
        // New accounts default to the role named "Cajero"; if none exists the picker is empty and
        // SaveUser_Click rejects the save.
        RolePicker.SelectedItem = data?.Roles.FirstOrDefault(r => r.Name == "Cajero");
        foreach (var state in userPermissions.Values) state.SelectedIndex = 0;
    }
    private void SetPrimaryAdministratorControls(bool isPrimary)
    {
        // A primary administrator keeps role, overrides and active state locked; only name and
        // password stay editable.
        RolePicker.IsEnabled = UserPermissionRows.IsEnabled = UserActive.IsEnabled = !isPrimary;
        PrimaryAdministratorNote.Visibility = isPrimary ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ClearRole() { roleId = null; RoleName.Clear(); RoleActive.IsChecked = true; foreach (var c in rolePermissions.Values) c.IsChecked = false; }
    private void NewUser_Click(object sender, RoutedEventArgs e) { if (!busy) ClearUser(); }
    private void NewRole_Click(object sender, RoutedEventArgs e) { if (!busy) ClearRole(); }
    private async void Refresh_Click(object sender, RoutedEventArgs e) { if (!busy) await ReloadAsync(); }

    private void User_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (binding || busy || UsersGrid.SelectedItem is not SecurityUser user) return;
        binding = true;
        try
        {
            userId = user.Id;
            FullName.Text = user.DisplayName;
            UserNameBox.Text = user.UserName;
            UserActive.IsChecked = user.Active;
            RolePicker.SelectedItem = data?.Roles.FirstOrDefault(r => r.Id == user.RoleId);
            NewPassword.Clear(); ConfirmPassword.Clear();
            foreach (var (code, state) in userPermissions)
                state.SelectedIndex = user.Overrides.TryGetValue(code, out var allowed) ? (allowed ? 1 : 2) : 0;
            SetPrimaryAdministratorControls(user.IsPrimaryAdministrator);
        }
        finally { binding = false; }
    }

    private void Role_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (binding || busy || RolesGrid.SelectedItem is not SecurityRole role) return;
        // No binding guard is needed here because no handler reacts to the role editors changing.
        roleId = role.Id; RoleName.Text = role.Name; RoleActive.IsChecked = role.Active;
        foreach (var (code, check) in rolePermissions) check.IsChecked = role.Permissions.Contains(code);
    }

    private void RolePicker_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A manual role change drops every override back to inherit, so old overrides are not
        // carried onto a new role.
        if (!binding && !busy)
            foreach (var state in userPermissions.Values)
                state.SelectedIndex = 0;
    }

    private void SetBusy(bool value)
    {
        busy = value;
        // The grids are disabled too, so a selection cannot swap userId or roleId in the middle of
        // a save.
        SaveUser.IsEnabled = SaveRole.IsEnabled = !value;
        UsersGrid.IsEnabled = RolesGrid.IsEnabled = !value;
    }

    private void Error(string message)
    {
        Status.Text = message;
        NotificationWindow.Present(Window.GetWindow(this), message, NoticeKind.Error);
    }

    private async void SaveUser_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            // Validation throws before SetBusy so the error reaches the same catch; the finally
            // then calls SetBusy(false) with no effect.
            if (RolePicker.SelectedItem is not SecurityRole role) throw new ArgumentException(QuarilioLanguage.Text("Selecciona el rol de la cuenta."));
            if (NewPassword.Password != ConfirmPassword.Password) throw new ArgumentException(QuarilioLanguage.Text("Las contraseñas no coinciden."));
            SetBusy(true);
            // Example: allow becomes code→true, deny becomes code→false, and inherit rows are left
            // out of the dictionary.
            var overrides = userPermissions
                .Where(x => x.Value.SelectedIndex > 0)
                .ToDictionary(x => x.Key, x => x.Value.SelectedIndex == 1);
            // Worked out before the save because ReloadAsync later clears userId and both password
            // boxes.
            var ownPasswordChanged = userId == ApplicationSession.Identity?.UserId && !string.IsNullOrEmpty(NewPassword.Password);
            await service.SaveUserAsync(userId, UserNameBox.Text, FullName.Text, UserActive.IsChecked == true, role.Id, NewPassword.Password, overrides);
            NewPassword.Clear();
            ConfirmPassword.Clear();
            // Raised only after the service call returns, so listeners re-read permissions that
            // are stored.
            PermissionsChanged?.Invoke();
            // ReloadAsync catches its own failures, so the success notice still follows a failed
            // refresh, after its error message.
            await ReloadAsync();
            NotificationWindow.Present(Window.GetWindow(this), ownPasswordChanged ? QuarilioLanguage.Text("Contraseña cambiada con éxito. Puedes continuar trabajando.") : QuarilioLanguage.Text("Cuenta guardada correctamente."), NoticeKind.Success);
        }
        catch (Exception ex) { Error(UiMessages.Friendly(ex)); }
        finally { SetBusy(false); }
    }

    private async void SaveRole_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            SetBusy(true);
            // Sends the codes of checked boxes only; unchecked permissions are simply absent from
            // the array.
            await service.SaveRoleAsync(roleId, RoleName.Text, RoleActive.IsChecked == true, rolePermissions.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToArray());
            PermissionsChanged?.Invoke();
            await ReloadAsync();
            NotificationWindow.Present(Window.GetWindow(this), QuarilioLanguage.Text("Rol guardado. Sus permisos se comprueban nuevamente en las acciones del sistema."), NoticeKind.Success);
        }
        catch (Exception ex) { Error(UiMessages.Friendly(ex)); }
        finally { SetBusy(false); }
    }
}
