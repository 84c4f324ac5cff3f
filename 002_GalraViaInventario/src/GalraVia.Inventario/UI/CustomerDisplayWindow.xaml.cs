/*
 * Shows a customer-facing summary: Update writes the table caption, or a waiting prompt when the
 * table is blank, then the total in two-decimal currency format and a free message.
 */
using System.Windows;

namespace GalraVia.Inventario.UI;

public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow()
    {
        InitializeComponent();
    }

    public void Update(string table, decimal total, string message)
    {
        TableLabel.Text = string.IsNullOrWhiteSpace(table) ? "Esperando selección de mesa" : "Mesa " + table;
        TotalLabel.Text = total.ToString("C2");
        MessageLabel.Text = message;
    }
}
