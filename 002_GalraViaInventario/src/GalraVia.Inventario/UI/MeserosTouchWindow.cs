/*
 * Builds a code-only WPF touch screen for waiters that moves between three pages shown in one
 * ContentControl: PIN entry, the table list and one table's order. Every button, the Enter key and
 * double-click go through RunAsync, which allows one action at a time and turns exceptions into
 * status text. The signed-in operator and the current table are shared state passed to each
 * ITouchOperations call. The drafting flag, set while the table has unconfirmed lines, blocks
 * leaving the table, transferring, asking for the bill, signing out and closing. Each added
 * product is first written to a local pending-order journal so that an unanswered send is checked
 * later. LanTouchOperations adapts that interface to the LAN client.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

/// <summary>Pantalla táctil de meseros: PIN, mesas, pedido con OK, botella, alias, transferencia y cuenta; por la LAN o en este equipo (Servicios).</summary>
public sealed class MeserosTouchWindow : Window
{
    /// <summary>
    /// This is either the LAN adapter from the public constructor or the implementation passed to
    /// the internal one. It is disposed after the window closes if it is IDisposable.
    /// </summary>
    private readonly ITouchOperations touch;
    private readonly string terminalId;
    /// <summary>
    /// Non-null only when built with a local staff service. It adds the shift and earnings buttons,
    /// and StaffWindowAsync requires it.
    /// </summary>
    private readonly ServiceStaffService? staff;
    /// <summary>
    /// An entry is recorded before each add request and resolved once its result is known. Entries
    /// left behind are checked by RecoverAsync.
    /// </summary>
    private readonly TouchPendingOrderJournal journal = new();
    private readonly ContentControl page = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 16, Margin = new Thickness(4, 8, 4, 0) };
    private readonly TextBlock operatorName = new() { FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
    private readonly Image portrait = new() { Width = 44, Height = 44 };
    private readonly StackPanel operatorBar = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
    private readonly PasswordBox pin = new() { FontSize = 32, MinHeight = 60, MaxLength = 12, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(4) };
    private readonly PasswordBox receiverPin = new() { FontSize = 20, MinHeight = 48, MaxLength = 12, Margin = new Thickness(4) };
    private readonly TextBox newLabel = Input(), newAlias = Input(), entry = Input();
    private readonly ListBox tables = new() { FontSize = 20 }, lines = new() { FontSize = 18 };
    private readonly TextBlock tableTitle = new() { FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 8) };
    private readonly WrapPanel menuPanel = new();
    /// <summary>
    /// Built once in the constructor and swapped into page as the flow moves on.
    /// </summary>
    private readonly UIElement pinPage, tablesPage, tablePage;
    /// <summary>
    /// op is null while the PIN page is shown. table is null on the tables page and is set by
    /// EnterTableAsync.
    /// </summary>
    private TouchOperator? op;
    private TouchTable? table;
    /// <summary>
    /// busy blocks RunAsync re-entry. drafting is true while the open table has lines that can
    /// still be removed.
    /// </summary>
    private bool busy, drafting;

    /// <summary>
    /// Entry point for LAN terminals: the terminal id is the fixed string "LAN" and there is no
    /// staff service.
    /// </summary>
    public MeserosTouchWindow(string serverOrigin) : this(new LanTouchOperations(new LanTerminalClient(serverOrigin)), "LAN") { }

    internal MeserosTouchWindow(ITouchOperations touch, string terminalId, ServiceStaffService? staff = null)
    {
        this.touch = touch;
        this.terminalId = terminalId;
        this.staff = staff;
        Title = "QUARILIO · Meseros";
        Width = 1100; Height = 760; MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)FindResource("JatBackground");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");

        var keys = new UniformGrid { Columns = 3 };
        // Three columns give the rows 1–3, 4–6, 7–9, then backspace, 0 and OK.
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", "OK" })
            keys.Children.Add(Action(key, () =>
            {
                // OK signs in. Action already wraps this lambda in RunAsync, so it is not
                // re-entered while busy.
                if (key == "OK") return SignInAsync();
                // Backspace drops the last digit and does nothing on an empty box. Digits are
                // appended only while fewer than 12 are entered, matching MaxLength.
                pin.Password = key == "⌫" ? pin.Password[..Math.Max(0, pin.Password.Length - 1)] : pin.Password.Length < 12 ? pin.Password + key : pin.Password;
                return Task.CompletedTask;
            }, key == "OK"));
        pin.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await RunAsync(SignInAsync); };
        pinPage = Stack(360, Caption(QuarilioLanguage.Text("Introduce tu PIN"), 26), pin, keys);

        // Selecting a free table copies its name into the new-table box, so opening it needs only
        // the open button.
        tables.SelectionChanged += (_, _) => { if (tables.SelectedItem is ListBoxItem { Tag: TouchTable { State: "LIBRE" } free }) newLabel.Text = free.Table; };
        tables.MouseDoubleClick += async (_, _) => await RunAsync(EnterSelectedAsync);
        var tablesTools = Stack(double.NaN,
            Action(QuarilioLanguage.Text("Entrar a la mesa"), EnterSelectedAsync, true),
            Action(QuarilioLanguage.Text("Actualizar"), ShowTablesAsync),
            Caption(QuarilioLanguage.Text("Mesa nueva"), 20), newLabel,
            Caption(QuarilioLanguage.Text("Alias del cliente (opcional)"), 16), newAlias,
            Action(QuarilioLanguage.Text("Abrir mesa"), OpenTableAsync, true));
        tablesPage = Columns(tables, tablesTools, 3, 2);

        var lineTools = new UniformGrid { Columns = 2 };
        lineTools.Children.Add(Action(QuarilioLanguage.Text("Quitar"), RemoveDraftAsync));
        lineTools.Children.Add(Action("OK", ConfirmAsync, true));
        lineTools.Children.Add(Action(QuarilioLanguage.Text("Pedir la cuenta"), RequestPaymentAsync));
        lineTools.Children.Add(Action(QuarilioLanguage.Text("Mesas"), BackToTablesAsync));
        var left = new DockPanel();
        DockPanel.SetDock(tableTitle, Dock.Top);
        DockPanel.SetDock(lineTools, Dock.Bottom);
        left.Children.Add(tableTitle);
        left.Children.Add(lineTools);
        left.Children.Add(lines);
        var tableTools = new UniformGrid { Columns = 3 };
        tableTools.Children.Add(Action(QuarilioLanguage.Text("Cambiar alias"), AliasAsync));
        tableTools.Children.Add(Action(QuarilioLanguage.Text("Vincular botella"), () => BottleAsync(false)));
        tableTools.Children.Add(Action(QuarilioLanguage.Text("Desvincular botella"), () => BottleAsync(true)));
        var transfer = new DockPanel();
        var transferButton = Action(QuarilioLanguage.Text("Transferir mesa"), TransferAsync);
        DockPanel.SetDock(transferButton, Dock.Right);
        transfer.Children.Add(transferButton);
        transfer.Children.Add(receiverPin);
        var right = new DockPanel();
        var rightTools = Stack(double.NaN, Caption(QuarilioLanguage.Text("Alias o código de botella"), 16), entry, tableTools,
            Caption(QuarilioLanguage.Text("PIN de quien recibe la mesa"), 16), transfer);
        DockPanel.SetDock(rightTools, Dock.Bottom);
        right.Children.Add(rightTools);
        right.Children.Add(new ScrollViewer { Content = menuPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly });
        tablePage = Columns(left, right, 2, 3);

        operatorBar.Children.Add(portrait);
        operatorBar.Children.Add(operatorName);
        // Shift and earnings buttons exist only when a staff service was supplied.
        if (staff is not null)
        {
            operatorBar.Children.Add(Action(QuarilioLanguage.Text("Mi turno"), () => StaffWindowAsync(false)));
            operatorBar.Children.Add(Action(QuarilioLanguage.Text("Mis ganancias"), () => StaffWindowAsync(true)));
        }
        operatorBar.Children.Add(Action(QuarilioLanguage.Text("Salir"), SignOutAsync));
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(operatorBar, Dock.Right);
        header.Children.Add(operatorBar);
        header.Children.Add(Caption("QUARILIO · " + QuarilioLanguage.Text("Meseros"), 26));
        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(status);
        layout.Children.Add(page);
        Content = layout;
        page.Content = pinPage;

        Loaded += (_, _) => pin.Focus();
        // While an action runs or unconfirmed lines remain, closing is cancelled and the status
        // asks the waiter to press OK.
        Closing += (_, e) =>
        {
            if (!busy && !drafting) return;
            e.Cancel = true;
            status.Text = QuarilioLanguage.Text("Finaliza el pedido con OK antes de cerrar.");
        };
        // After closing, any signed-in operator is logged out and logout errors are swallowed, so
        // disposal of touch still runs.
        Closed += async (_, _) =>
        {
            if (op is { } current)
                try { await touch.LogoutAsync(current.Token); } catch (Exception ex) { UiMessages.Friendly(ex); }
            (touch as IDisposable)?.Dispose();
        };
    }

    /// <summary>
    /// Clicks made while another action is in flight are dropped, not queued. busy is cleared in
    /// finally, so a failed action never leaves the screen locked.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        try { await action(); }
        catch (Exception ex) { status.Text = UiMessages.Friendly(ex); }
        finally { busy = false; }
    }

    /// <summary>
    /// The box is cleared before validation, so a rejected PIN does not stay on screen. After a
    /// login, pending orders are reconciled first, then tables and the menu load; all three need op
    /// to be set.
    /// </summary>
    private async Task SignInAsync()
    {
        var entered = pin.Password;
        pin.Clear();
        // Only 4 to 12 ASCII digits reach the service; "123" or "12a4" stop here.
        if (entered.Length is < 4 or > 12 || !entered.All(char.IsAsciiDigit))
        {
            status.Text = QuarilioLanguage.Text("El PIN tiene de 4 a 12 dígitos.");
            return;
        }
        var signed = await touch.LoginByPinAsync(terminalId, entered);
        if (signed is null)
        {
            status.Text = QuarilioLanguage.Text("PIN no válido.");
            return;
        }
        op = signed;
        operatorName.Text = signed.Name;
        portrait.Source = Picture(signed.Portrait);
        operatorBar.Visibility = Visibility.Visible;
        status.Text = "";
        // Reconciliation comes first, so warnings about earlier orders appear before the waiter
        // acts.
        await RecoverAsync();
        await ShowTablesAsync();
        await LoadMenuAsync();
    }

    /// <summary>
    /// Refused while drafting. Otherwise it logs out and clears all operator, table and menu state,
    /// so the next PIN starts from an empty screen.
    /// </summary>
    private async Task SignOutAsync()
    {
        if (op is null) return;
        if (drafting)
        {
            status.Text = QuarilioLanguage.Text("Finaliza el pedido con OK antes de salir.");
            return;
        }
        await touch.LogoutAsync(op.Token);
        op = null;
        table = null;
        operatorBar.Visibility = Visibility.Collapsed;
        menuPanel.Children.Clear();
        tables.Items.Clear();
        lines.Items.Clear();
        page.Content = pinPage;
        status.Text = QuarilioLanguage.Text("Sesión cerrada.");
        pin.Focus();
    }

    /// <summary>
    /// Cards are built in category, then name, order. Photos are fetched in a second pass, so every
    /// button is in place before any image is requested. Over the LAN, photos arrive as bytes per
    /// product; locally they are read from the stored path. A failing photo leaves its card without
    /// an image and does not stop the rest.
    /// </summary>
    private async Task LoadMenuAsync()
    {
        menuPanel.Children.Clear();
        var pictures = new List<(TouchProduct Product, Image Image)>();
        foreach (var product in (await touch.MenuAsync(op!)).OrderBy(p => p.Category).ThenBy(p => p.Name))
        {
            var image = new Image { Width = 96, Height = 96 };
            var card = new StackPanel { Width = 140 };
            card.Children.Add(image);
            card.Children.Add(new TextBlock { Text = product.Name, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            card.Children.Add(new TextBlock { Text = product.Price.ToString("C"), FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
            // Each card is a button that adds one unit of its product through RunAsync.
            var button = Action("", () => AddAsync(product));
            button.Content = card;
            menuPanel.Children.Add(button);
            pictures.Add((product, image));
        }
        foreach (var (product, image) in pictures)
            try { image.Source = touch is LanTouchOperations lan ? Picture(await lan.PhotoAsync(product.Id)) : ProductPhotoStore.Preview(product.PhotoPath ?? ""); }
            catch (Exception ex) { UiMessages.Friendly(ex); }
    }

    /// <summary>
    /// Known states are shown translated and unknown ones as received. A total is added only when
    /// the table has an open tab; for example, "Mesa 4 · Mía · $12.50" plus the bill-requested
    /// note.
    /// </summary>
    private async Task ShowTablesAsync()
    {
        tables.Items.Clear();
        foreach (var t in await touch.AvailableAsync(op!))
        {
            var state = t.State switch
            {
                "LIBRE" => QuarilioLanguage.Text("Libre"),
                "MIA" => QuarilioLanguage.Text("Mía"),
                "OCUPADA" => QuarilioLanguage.Text("Ocupada"),
                "BLOQUEADA" => QuarilioLanguage.Text("Bloqueada"),
                _ => t.State
            };
            var text = $"{t.Display} · {state}" + (t.TabId is null ? "" : $" · {t.Total:C}") + (t.PaymentRequested ? " · " + QuarilioLanguage.Text("Cuenta pedida") : "");
            tables.Items.Add(new ListBoxItem { Content = text, Tag = t, MinHeight = 52 });
        }
        // Showing the list drops the current table, so table actions cannot target a stale one.
        table = null;
        page.Content = tablesPage;
    }

    /// <summary>
    /// Only rows marked Mine that carry a tab id can be entered. Free or other waiters' tables get
    /// a hint instead.
    /// </summary>
    private Task EnterSelectedAsync()
    {
        if (tables.SelectedItem is ListBoxItem { Tag: TouchTable { Mine: true, TabId: long id } }) return EnterTableAsync(id);
        status.Text = QuarilioLanguage.Text("Elige una de tus mesas.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// An empty label stops before any call; the alias may be empty. The returned tab id is entered
    /// at once.
    /// </summary>
    private async Task OpenTableAsync()
    {
        var label = newLabel.Text.Trim();
        if (label.Length == 0)
        {
            status.Text = QuarilioLanguage.Text("Escribe o elige la mesa.");
            return;
        }
        var id = await touch.OpenTableAsync(op!, label, newAlias.Text.Trim());
        newLabel.Clear();
        newAlias.Clear();
        await EnterTableAsync(id);
        status.Text = QuarilioLanguage.Format("Mesa {0} abierta.", label);
    }

    /// <summary>
    /// Re-reads the available tables to get a fresh TouchTable, whose Version later writes send,
    /// and throws if the tab is no longer listed. drafting is rebuilt from the lines, so any
    /// removable line counts as an unconfirmed order. The title total sums line totals; for
    /// example, lines of 6.00 and 4.50 show 10.50.
    /// </summary>
    private async Task EnterTableAsync(long tabId)
    {
        table = (await touch.AvailableAsync(op!)).FirstOrDefault(t => t.TabId == tabId)
            ?? throw new InvalidOperationException(QuarilioLanguage.Text("La mesa ya no está disponible."));
        var detail = await touch.DetailAsync(op!, tabId);
        lines.Items.Clear();
        foreach (var line in detail)
            lines.Items.Add(new ListBoxItem { Content = $"{line.Quantity} × {line.Product} · {line.Total:C} · {QuarilioLanguage.Text(line.Confirmation)}", Tag = line, MinHeight = 44 });
        drafting = detail.Any(line => line.CanRemove);
        tableTitle.Text = $"{table.Display} · {detail.Sum(line => line.Total):C}" + (table.PaymentRequested ? " · " + QuarilioLanguage.Text("Cuenta pedida") : "");
        page.Content = tablePage;
    }

    /// <summary>
    /// Valid only while a table with a tab is open.
    /// </summary>
    private Task RefreshTableAsync() => EnterTableAsync(table!.TabId!.Value);

    /// <summary>
    /// Blocked while drafting, because leaving would strand the unconfirmed lines.
    /// </summary>
    private Task BackToTablesAsync()
    {
        if (!drafting) return ShowTablesAsync();
        status.Text = QuarilioLanguage.Text("Pulsa OK para enviar el pedido o quita los productos sin confirmar.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the current operator's entries are checked; other operators' entries wait for their own
    /// sign-in. A null outcome means the add was not registered. Each entry is resolved before its
    /// notice, so every notice appears once.
    /// </summary>
    private async Task RecoverAsync()
    {
        foreach (var pending in journal.ReadAll().Where(p => p.StaffId == op!.Id))
        {
            var outcome = await touch.OrderOutcomeAsync(op!, pending.Key);
            journal.Resolved(pending.Key);
            NotificationWindow.Present(this, outcome is null
                ? QuarilioLanguage.Text("Un pedido anterior no llegó a registrarse. Revisa la mesa y vuelve a agregarlo si falta.")
                : QuarilioLanguage.Text("Un pedido anterior sí quedó registrado. Revisa la mesa antes de repetirlo."), NoticeKind.Warning);
        }
    }

    /// <summary>
    /// Does nothing unless a table with a tab is open. Earlier pending orders are reconciled first.
    /// The new add is then journaled under a fresh key with quantity 1 and serving 0 before the
    /// call, so a lost reply leaves a record to check later.
    /// </summary>
    private async Task AddAsync(TouchProduct product)
    {
        if (table?.TabId is not long tabId) return;
        await RecoverAsync();
        var key = Guid.NewGuid();
        journal.Record(new TouchPendingOrder(key, op!.Id, tabId, table.Version, product.Id, 1, 0m, DateTimeOffset.UtcNow));
        try { await touch.AddTouchAsync(key, op, tabId, table.Version, product.Id, 1, 0m); }
        catch (Exception ex) when (ex is TouchProductUnavailableException or TouchPaymentPendingException or ArgumentException or UnauthorizedAccessException)
        {
            // These rejections mean nothing was added, so the entry is resolved before rethrowing.
            journal.Resolved(key);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure keeps the journal entry, and the next add or sign-in asks the
            // service for its outcome.
            throw new InvalidOperationException(QuarilioLanguage.Text("El pedido quedó sin confirmar; se comprobará antes del siguiente. ") + UiMessages.Friendly(ex), ex);
        }
        journal.Resolved(key);
        // drafting is set only after a confirmed add, and then blocks leaving the table until OK.
        drafting = true;
        await RefreshTableAsync();
        status.Text = QuarilioLanguage.Format("{0} agregado. Pulsa OK para enviar el pedido.", product.Name);
    }

    /// <summary>
    /// Only lines still marked CanRemove can be removed. Each removal uses a new operation key and
    /// the version read on entry.
    /// </summary>
    private async Task RemoveDraftAsync()
    {
        if (lines.SelectedItem is not ListBoxItem { Tag: TableOrderLine { CanRemove: true } line })
        {
            status.Text = QuarilioLanguage.Text("Elige un producto sin confirmar.");
            return;
        }
        await touch.RemoveDraftAsync(Guid.NewGuid(), op!, table!.TabId!.Value, line.Id, table.Version);
        await RefreshTableAsync();
        status.Text = QuarilioLanguage.Format("{0} quitado.", line.Product);
    }

    /// <summary>
    /// The confirm call takes only the operator, not the table. The refresh recomputes drafting
    /// from the lines anyway.
    /// </summary>
    private async Task ConfirmAsync()
    {
        await touch.ConfirmDraftsAsync(op!);
        drafting = false;
        await RefreshTableAsync();
        status.Text = QuarilioLanguage.Text("Pedido enviado.");
    }

    /// <summary>
    /// Refused while drafting. On success the refreshed table shows the bill request, and the
    /// receipt opens modally.
    /// </summary>
    private async Task RequestPaymentAsync()
    {
        if (drafting)
        {
            status.Text = QuarilioLanguage.Text("Pulsa OK para enviar el pedido antes de pedir la cuenta.");
            return;
        }
        var receipt = await touch.RequestPaymentAsync(op!, table!.TabId!.Value, table.Version);
        await RefreshTableAsync();
        status.Text = QuarilioLanguage.Text("Cuenta pedida. La mesa queda pendiente de cobro.");
        new SaleReceiptWindow(receipt) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The entry box is sent trimmed, so an empty box sends an empty alias.
    /// </summary>
    private async Task AliasAsync()
    {
        await touch.SetCustomerAliasAsync(op!, table!.TabId!.Value, entry.Text.Trim());
        entry.Clear();
        await RefreshTableAsync();
        status.Text = QuarilioLanguage.Text("Alias actualizado.");
    }

    /// <summary>
    /// The same entry box serves alias and bottle code. detach chooses unlinking, and the message
    /// uses the bottle name returned by the service.
    /// </summary>
    private async Task BottleAsync(bool detach)
    {
        var code = entry.Text.Trim();
        if (code.Length == 0)
        {
            status.Text = QuarilioLanguage.Text("Escanea o escribe el código de la botella.");
            return;
        }
        var link = await touch.ScanBottleAsync(op!, table!.TabId!.Value, table.Version, code, detach);
        entry.Clear();
        await RefreshTableAsync();
        status.Text = QuarilioLanguage.Format(detach ? "Botella {0} desvinculada de la mesa." : "Botella {0} vinculada a la mesa.", link.Name);
    }

    private async Task TransferAsync()
    {
        var receiver = receiverPin.Password;
        // The receiver's PIN is cleared before the drafting check, so it never stays in the box.
        receiverPin.Clear();
        if (drafting)
        {
            status.Text = QuarilioLanguage.Text("Pulsa OK para enviar el pedido antes de transferir la mesa.");
            return;
        }
        // After the transfer the window returns to the tables list rather than reloading the
        // table.
        await touch.TransferByReceiverPinAsync(Guid.NewGuid(), op!, table!.TabId!.Value, table.Version, receiver, terminalId);
        await ShowTablesAsync();
        status.Text = QuarilioLanguage.Text("Mesa transferida.");
    }

    /// <summary>
    /// Throws when the operator has no staff record. earnings opens compensation settings, and
    /// otherwise the shift summary opens; both get the operator's token.
    /// </summary>
    private async Task StaffWindowAsync(bool earnings)
    {
        var member = (await staff!.ListAsync()).FirstOrDefault(m => m.Id == op!.Id)
            ?? throw new InvalidOperationException(QuarilioLanguage.Text("Tu ficha de personal no está disponible."));
        Window window = earnings ? new CompensationSettingsWindow(staff, member, op!.Token) : new ShiftSummaryWindow(staff, member, op!.Token);
        window.Owner = this;
        window.ShowDialog();
    }

    private Button Action(string text, Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = text, MinHeight = 56, MinWidth = 56, FontSize = 18, Margin = new Thickness(4), Style = (Style)FindResource(primary ? "JatPrimaryButton" : "JatButton") };
        // Every click goes through RunAsync, so a click during another action is ignored and
        // errors reach the status line.
        button.Click += async (_, _) => await RunAsync(action);
        return button;
    }

    private static TextBox Input() => new() { FontSize = 20, MinHeight = 48, Margin = new Thickness(4) };

    private static TextBlock Caption(string text, double size) => new() { Text = text, FontSize = size, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 4) };

    /// <summary>
    /// A width of NaN leaves the panel auto-sized.
    /// </summary>
    private static StackPanel Stack(double width, params UIElement[] children)
    {
        var panel = new StackPanel { Width = width, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Star widths split by share; 3 and 2 give the left column 60% of the width.
    /// </summary>
    private static Grid Columns(UIElement left, UIElement right, double leftShare, double rightShare)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftShare, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightShare, GridUnitType.Star) });
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Null or empty bytes give no image. OnLoad reads the whole stream during EndInit, and Freeze
    /// makes the bitmap read-only and usable from any thread.
    /// </summary>
    private static ImageSource? Picture(byte[]? bytes)
    {
        if (bytes is not { Length: > 0 }) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}

/// <summary>Las operaciones táctiles sobre la API LAN: cada miembro llama al método Touch* del cliente.</summary>
internal sealed class LanTouchOperations(LanTerminalClient client) : ITouchOperations, IDisposable
{
    /// <summary>
    /// Ids of products that reported a photo in the last MenuAsync. PhotoAsync contacts the server
    /// only for these.
    /// </summary>
    private readonly HashSet<int> withPhoto = new();

    /// <summary>
    /// Only the PIN is sent; terminalId is not. The operator gets Guid.Empty as its token, which
    /// LogoutAsync does not use.
    /// </summary>
    public async Task<TouchOperator> LoginByPinAsync(string terminalId, string pin, CancellationToken ct = default)
    {
        var login = await client.LoginTouchAsync(pin, ct);
        return new TouchOperator(login.UserId, login.DisplayName, Guid.Empty) { Portrait = login.Portrait };
    }

    public Task LogoutAsync(Guid token, CancellationToken ct = default) => client.LogoutTouchAsync(ct);

    public Task ConfirmDraftsAsync(TouchOperator op, CancellationToken ct = default) => client.TouchConfirmDraftsAsync(ct);

    /// <summary>
    /// Write calls return the version from the client's response. The window ignores it and reloads
    /// the table instead.
    /// </summary>
    public async Task<int> RemoveDraftAsync(Guid key, TouchOperator op, long tabId, long lineId, int version, CancellationToken ct = default) =>
        (await client.TouchRemoveDraftAsync(key, tabId, lineId, version, ct)).Version;

    public async Task<IReadOnlyList<TouchTable>> AvailableAsync(TouchOperator op, CancellationToken ct = default) => await client.TouchTablesAsync(ct);

    public async Task<long> OpenTableAsync(TouchOperator op, string label, string alias, CancellationToken ct = default) =>
        (await client.TouchOpenTableAsync(label, alias, ct)).TabId;

    public Task SetCustomerAliasAsync(TouchOperator op, long tabId, string alias, CancellationToken ct = default) => client.TouchAliasAsync(tabId, alias, ct);

    public Task<TouchBottleLink> ScanBottleAsync(TouchOperator op, long tabId, int version, string input, bool detach, CancellationToken ct = default) =>
        client.TouchScanBottleAsync(tabId, version, input, detach, ct);

    public async Task<IReadOnlyList<TouchProduct>> MenuAsync(TouchOperator op, CancellationToken ct = default)
    {
        var menu = await client.TouchMenuAsync(ct);
        withPhoto.Clear();
        withPhoto.UnionWith(menu.Where(p => p.HasPhoto).Select(p => p.Id));
        // Photo paths are null here because LAN photos come through PhotoAsync.
        return menu.Select(p => new TouchProduct(p.Id, p.Name, p.Category, p.Price, p.SizeMl, null, p.Barcode)).ToArray();
    }

    /// <summary>
    /// Products without a reported photo complete at once with null and make no request.
    /// </summary>
    public Task<byte[]?> PhotoAsync(int productId, CancellationToken ct = default) =>
        withPhoto.Contains(productId) ? client.TouchPhotoAsync(productId, ct) : Task.FromResult<byte[]?>(null);

    public async Task<IReadOnlyList<TableOrderLine>> DetailAsync(TouchOperator op, long tabId, CancellationToken ct = default) => await client.TouchDetailAsync(tabId, ct);

    public Task<MiniCloseReceipt> RequestPaymentAsync(TouchOperator op, long tabId, int version, CancellationToken ct = default) =>
        client.TouchRequestPaymentAsync(tabId, version, ct);

    public async Task<int> AddTouchAsync(Guid key, TouchOperator op, long tabId, int version, int productId, int quantity, decimal serving, CancellationToken ct = default) =>
        (await client.TouchAddLineAsync(key, tabId, version, productId, quantity, serving, ct)).Version;

    public Task<TouchOrderOutcome> OrderOutcomeAsync(TouchOperator op, Guid operationKey, CancellationToken ct = default) => client.TouchOutcomeAsync(operationKey, ct);

    /// <summary>
    /// The sender and terminalId are not sent. The client call takes only the key, tab, expected
    /// version and receiver PIN.
    /// </summary>
    public async Task<int> TransferByReceiverPinAsync(Guid operationKey, TouchOperator sender, long tabId, int expectedVersion, string receiverPin, string terminalId, CancellationToken ct = default) =>
        (await client.TouchTransferAsync(operationKey, tabId, expectedVersion, receiverPin, ct)).Version;

    public void Dispose() => client.Dispose();
}
