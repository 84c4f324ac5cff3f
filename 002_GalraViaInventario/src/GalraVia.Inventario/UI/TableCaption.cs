/*
 * Turns a table label into "Mesa N" form: repeated leading "mesa" words collapse into one and a
 * purely numeric label gets the prefix, so "mesa mesa 4" and "4" both become "Mesa 4".
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace GalraVia.Inventario.UI;

internal static class TableCaption
{
    public static string Format(string label)
    {
        var cleaned = label.Trim();
        var prefixed = Regex.Match(cleaned, "^(?:mesa\\s+)+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        if (prefixed.Success) return "Mesa " + cleaned[prefixed.Length..].Trim();
        return cleaned.Length > 0 && cleaned.All(char.IsDigit) ? "Mesa " + cleaned : cleaned;
    }
}
