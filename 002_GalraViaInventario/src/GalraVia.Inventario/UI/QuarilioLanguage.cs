/*
 * Holds a process-wide language choice read from a local preference file. It translates Spanish
 * source strings into English through a dictionary loaded from an embedded JSON resource.
 * Initialize must run before Text or Format can return English. Until then, and for any string
 * without an entry, the Spanish text comes back unchanged.
 */
using System.Globalization;
using System.Text.Json;

namespace GalraVia.Inventario.UI;

/// <summary>Idioma de la interfaz: el texto en español es la fuente; el inglés sale de Translations.en.json.</summary>
public static class QuarilioLanguage
{
    static IReadOnlyDictionary<string, string> english = new Dictionary<string, string>();

    public static bool IsEnglish { get; private set; }

    /// <summary>
    /// Any stored value other than exactly "en" means Spanish.
    /// </summary>
    public static string Preferred => LocalDisplayPreferences.Read("language.txt") == "en" ? "en" : "es";

    public static void Save(string lang) => LocalDisplayPreferences.Save("language.txt", lang == "en" ? "en" : "es");

    public static void Initialize()
    {
        IsEnglish = Preferred == "en";
        // The dictionary is loaded only while it is still empty, so repeated calls reuse it.
        if (IsEnglish && english.Count == 0) english = Load();
    }

    /// <summary>
    /// A null input comes back as null rather than throwing.
    /// </summary>
    public static string Text(string es) => IsEnglish && es is not null && english.TryGetValue(es, out var en) ? en : es!;

    public static string Format(string es, params object?[] args) => string.Format(CultureInfo.CurrentCulture, Text(es), args);

    static Dictionary<string, string> Load()
    {
        using var stream = typeof(QuarilioLanguage).Assembly.GetManifestResourceStream("Translations.en.json");
        // A missing resource or a null JSON document gives an empty dictionary, which keeps the
        // interface in Spanish.
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}
