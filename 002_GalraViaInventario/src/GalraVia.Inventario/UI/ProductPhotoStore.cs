/*
 * Copies product photos into a per-user application-data folder under fresh unique names, and
 * loads them back as frozen WPF bitmaps. Import returns the stored path that Preview later reads.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalraVia.Inventario.Services;

/// <summary>Fotografías de productos copiadas en %LOCALAPPDATA%\QUARILIO\Productos.</summary>
public sealed class ProductPhotoStore
{
    internal static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO", "Productos");

    public string Import(string sourcePath)
    {
        Directory.CreateDirectory(Folder);
        // A new GUID name keeps the source's extension in lowercase, so photo.JPG is stored as 32
        // hex digits followed by .jpg.
        var stored = Path.Combine(Folder, Guid.NewGuid().ToString("N") + Path.GetExtension(sourcePath).ToLowerInvariant());
        File.Copy(sourcePath, stored);
        return stored;
    }

    public static ImageSource? Preview(string path)
    {
        // Blank or missing paths return null instead of throwing, so a product whose file is gone
        // shows no picture.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(Path.GetFullPath(path));
        image.EndInit();
        image.Freeze();
        return image;
    }
}
