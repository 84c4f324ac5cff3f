/*
 * Shows a modal dialog that splits a bill total between cash, card and Zelle, or takes one Zelle
 * amount in Zelle-only mode, and returns the amounts through Payment. The constructor builds the
 * whole layout in code. The local functions Field and Update share the form panel and the summary
 * text. Update runs again on each change to an amount and shows how far the parts are from the
 * total. The confirm handler checks the amounts with the static Parse. It sets Payment and
 * DialogResult only when every check passes.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalraVia.Inventario.UI;

public sealed class PaymentSplitWindow : Window
{
    /// <summary>
    /// Stays null on cancel or failed validation, so it is meaningful only after DialogResult is
    /// true.
    /// </summary>
    public PaymentSplit? Payment { get; private set; }

    public PaymentSplitWindow(decimal total, bool zelleOnly = false)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Title = zelleOnly ? QuarilioLanguage.Text("Cobro por Zelle") : QuarilioLanguage.Text("Desglosar pago mixto");
        Width = 560;
        // Zelle-only mode leaves out the cash, card and received fields, so the window is shorter.
        Height = zelleOnly ? 490 : 720;
        MinWidth = 420;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("WelnetixBackground");
        Foreground = System.Windows.Media.Brushes.White;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        DialogPlacement.Wire(this);
        var root = new Grid { Margin = new Thickness(20), Background = Background };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = Title, FontSize = 25, FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock
        {
            Text = QuarilioLanguage.Format("Total de la cuenta: ${0:N2}", total),
            FontSize = 21,
            Foreground = System.Windows.Media.Brushes.Aquamarine,
            Margin = new Thickness(0, 10, 0, 15)
        });
        root.Children.Add(header);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            PanningMode = PanningMode.VerticalOnly
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        var form = new StackPanel();
        scroll.Content = form;
        // These stay null in Zelle-only mode, and Parse treats a null box as a valid zero, so the
        // same sums and checks work in both modes.
        TextBox? cash = null;
        TextBox? card = null;
        if (!zelleOnly)
        {
            // Cash starts at the full total so the first summary reports a match.
            cash = Field(QuarilioLanguage.Text("Parte en efectivo"), total.ToString("F2"));
            cash.Name = "CashAmount";
            card = Field(QuarilioLanguage.Text("Parte con tarjeta"), "0");
            card.Name = "CardAmount";
        }
        var zelle = Field(
                zelleOnly ? QuarilioLanguage.Text("Importe recibido por Zelle") : QuarilioLanguage.Text("Parte por Zelle"),
                zelleOnly ? total.ToString("F2") : "0");
        zelle.Name = "ZelleAmount";
        TextBox? received = null;
        if (!zelleOnly)
        {
            received = Field(
                    QuarilioLanguage.Text("Efectivo que recibes (antes del cambio)"),
                    total.ToString("F2"));
            received.Name = "ReceivedCash";
        }
        var reference = Field(QuarilioLanguage.Text("Referencia de Zelle (opcional)"), "", money: false);
        reference.Name = "ZelleReference";
        CheckBox verified = new()
        {
            Name = "ZelleConfirmed",
            Content = new TextBlock
            {
                Text = QuarilioLanguage.Text("Verifiqué que el pago por Zelle llegó a la cuenta del negocio."),
                TextWrapping = TextWrapping.Wrap
            },
            MinHeight = 54,
            Margin = new Thickness(3, 12, 0, 8),
            FontSize = 16
        };
        form.Children.Add(verified);
        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 17,
            Foreground = System.Windows.Media.Brushes.Aquamarine,
            Margin = new Thickness(3, 8, 0, 10)
        };
        form.Children.Add(summary);
        // Received cash is left out because it does not count toward the split shown in the
        // summary.
        TextBox?[] parts = [cash, card, zelle];
        foreach (TextBox? part in parts)
        {
            if (part is not null) part.TextChanged += delegate { Update(); };
        }
        // Fills the summary once before any edit fires TextChanged.
        Update();
        var actions = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0, 16, 0, 0)
        };
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        var cancel = new Button { Content = QuarilioLanguage.Text("Cancelar"), MinHeight = 54 };
        cancel.Click += delegate { Close(); };
        actions.Children.Add(cancel);
        var confirm = new Button
        {
            Name = "ConfirmPayment",
            Content = QuarilioLanguage.Text("Confirmar pago"),
            MinHeight = 54,
            Style = (Style)Application.Current.FindResource("WelnetixPrimaryButton")
        };
        actions.Children.Add(confirm);
        confirm.Click += delegate
        {
            // Rejects unparsable parts, a sum above the total or at zero, and in mixed mode fewer
            // than two positive parts; a sum below the total passes. Example with total 50: cash
            // 30, card 0, Zelle 20 passes, while cash 50 alone fails the two-part rule.
            if (!Parse(cash, out var a) || !Parse(card, out var c) || !Parse(zelle, out var z) ||
                !Parse(received, out var r) ||
                a + c + z > total || (a + c + z) <= 0 || (!zelleOnly && new[] { a, c, z }.Count(x => x > 0) < 2))
            {
                NotificationWindow.Present(
                    this,
                    zelleOnly
                        ? QuarilioLanguage.Text("Ingresa un importe mayor que cero que no supere el total.")
                        : QuarilioLanguage.Text("Distribuye el pago entre al menos dos medios. Los importes no pueden superar el total."),
                    NoticeKind.Warning);
                return;
            }
            // Any positive Zelle part needs the confirmation box ticked.
            if (z > 0 && verified.IsChecked != true)
            {
                NotificationWindow.Present(
                    this,
                    QuarilioLanguage.Text(
                        "Antes de registrar Zelle, comprueba que el dinero llegó a la cuenta del negocio y marca la confirmación."),
                    NoticeKind.Warning);
                return;
            }
            // Received cash must cover the cash part. In mixed mode with no cash part it must be
            // exactly zero. Example: cash 30 with received 25 fails and received 40 passes. In
            // Zelle-only mode the cash part and received cash are both zero, so this check passes.
            if ((a > 0 && r < a) || (a == 0 && r != 0 && !zelleOnly))
            {
                NotificationWindow.Present(
                    this,
                    QuarilioLanguage.Text(
                        "El efectivo recibido debe cubrir su parte. Si no hay efectivo en este pago, escribe cero en efectivo recibido."),
                    NoticeKind.Warning);
                return;
            }
            // Received cash is stored as zero in Zelle-only mode.
            Payment = new PaymentSplit(a, c, z, zelleOnly ? 0m : r, reference.Text.Trim());
            DialogResult = true;
        };
        // Each call appends a label and a box to form in call order, so the order of the Field
        // calls above sets the on-screen order. Money boxes are tagged "Money" and limited to 14
        // characters.
        TextBox Field(string label, string value, bool money = true)
        {
            form.Children.Add(new TextBlock { Text = label, Margin = new Thickness(3, 8, 0, 4), FontSize = 16 });
            var box = new TextBox
            {
                Text = value,
                MinHeight = 50,
                FontSize = 20,
                Tag = money ? "Money" : null,
                MaxLength = money ? 14 : 100
            };
            form.Children.Add(box);
            return box;
        }

        // If any part fails to parse, this returns early and the previous summary stays. Example:
        // total 100, cash 60, card 30, Zelle 0 gives left 10 and the discount message.
        void Update()
        {
            if (!Parse(cash, out var a) || !Parse(card, out var c) || !Parse(zelle, out var z)) return;
            var left = total - a - c - z;
            summary.Text = left == 0
                ? QuarilioLanguage.Text("El desglose coincide con el total.")
                : left > 0 ? QuarilioLanguage.Format("La diferencia de ${0:N2} requiere autorizar un descuento.", left)
                : QuarilioLanguage.Format("El desglose excede el total por ${0:N2}.", -left);
        }
    }

    /// <summary>
    /// A null box succeeds with zero. Otherwise the text must parse in the current culture, be
    /// non-negative and have at most two decimals, so 12.345 fails because rounding changes it.
    /// </summary>
    internal static bool Parse(TextBox? box, out decimal amount)
    {
        amount = 0;
        return box is null || (decimal.TryParse(box.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out amount) && amount >= 0 && decimal.Round(amount, 2) == amount);
    }
}
