/*
 * Formats inventory quantities for display and for WPF bindings. The "0.###" pattern drops
 * trailing zeros and rounds past three decimals, so 5.000 gives "5" and 1.23456 gives "1.235".
 * Strings pass through unchanged, and edits are never written back.
 */
using System.Globalization;
using System.Windows.Data;

namespace GalraVia.Inventario.UI;

/// <summary>Unidades de inventario: enteras sin decimales; fraccionarias con hasta tres.</summary>
public sealed class WholeInventoryUnits : IValueConverter
{
    public static string Format(decimal units, IFormatProvider? provider = null) => units.ToString("0.###", provider);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IConvertible and not string ? Format(System.Convert.ToDecimal(value, culture), culture) : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
