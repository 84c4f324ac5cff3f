/*
 * Creates or edits one product. The constructor fills the fields from an existing product or from
 * an initial code. SaveAsync validates the input, imports the photo when needed, requires the
 * "products" permission, saves through InventoryOperations and then closes the window. The busy
 * flag is shared by SaveAsync, the Closing handler and Cancel_Click: it keeps the window open and
 * the controls disabled while a save is running. Saved and SavedProduct report the outcome to the
 * caller.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GalraVia.Inventario.UI;

public partial class ProductEditorWindow : Window
{
    private readonly string cs;
    private readonly GalraVia.Inventario.Services.InventoryIdentity user;
    private readonly GalraVia.Inventario.Services.ProductPhotoStore photos;
    private readonly GalraVia.Inventario.Services.StockActionRunner actions;
    /// <summary>
    /// Zero marks a new product; the saved id comes back from SaveProductAsync.
    /// </summary>
    private readonly int id;
    /// <summary>
    /// The path loaded with the product; on save an unchanged path is not imported again.
    /// </summary>
    private readonly string originalPhoto;
    private bool busy;

    public bool Saved { get; private set; }
    public GalraVia.Inventario.Domain.Product? SavedProduct { get; private set; }

    public ProductEditorWindow(
        string connectionString,
        GalraVia.Inventario.Services.InventoryIdentity identity,
        GalraVia.Inventario.Domain.Product? product = null,
        string? initialCode = null,
        GalraVia.Inventario.Services.ProductPhotoStore? photoStore = null,
        GalraVia.Inventario.Services.StockActionRunner? runner = null)
    {
        InitializeComponent();
        cs = connectionString;
        user = identity;
        photos = photoStore ?? new GalraVia.Inventario.Services.ProductPhotoStore();
        actions = runner ?? new GalraVia.Inventario.Services.StockActionRunner(cs, user);
        id = product?.Id ?? 0;
        EditorTitle.Text = id == 0 ? QuarilioLanguage.Text("Nuevo producto") : QuarilioLanguage.Text("Editar producto");
        BarcodeBox.Text = product?.Barcode ?? initialCode ?? "";
        NameBox.Text = product?.Name ?? "";
        CategoryBox.Text = product?.Category ?? "";
        // With no product the null-conditional yields null, so the box starts empty.
        SizeBox.Text = product?.SizeMl.ToString(CultureInfo.CurrentCulture) ?? "";
        PriceBox.Text = product?.SalePrice.ToString(CultureInfo.CurrentCulture) ?? "";
        ExpiryCheck.IsChecked = product?.TracksExpiry ?? false;
        PhotoBox.Text = originalPhoto = product?.PhotoPath ?? "";
        UpdatePhoto();
        DialogPlacement.Wire(this);
        SourceInitialized += (_, _) => DesktopWindowAppearance.Apply(this);
        // Windows narrower than 760 pixels get a 180-wide photo column instead of 270.
        SizeChanged += (_, _) => PhotoColumn.Width = new GridLength(ActualWidth < 760 ? 180 : 270);
        Closing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
                Status.Text = QuarilioLanguage.Text("Espera a que termine el guardado.");
            }
        };
    }

    /// <summary>
    /// Commas become dots and the text is parsed with the invariant culture, so "1,5" and "1.5"
    /// both give 1.5. Thousands separators are not allowed: "1,000.5" becomes "1.000.5" and fails.
    /// </summary>
    private static bool Number(string value, out decimal amount) =>
        decimal.TryParse(
            value.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.AllowLeadingSign |
            System.Globalization.NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out amount);

    private void UpdatePhoto()
    {
        // A path that cannot be previewed clears the image instead of throwing.
        try { ProductPhotoPreview.Source = GalraVia.Inventario.Services.ProductPhotoStore.Preview(PhotoBox.Text); }
        catch { ProductPhotoPreview.Source = null; }
    }

    private void Photo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = QuarilioLanguage.Text("Fotografía del producto"),
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The text box keeps the path that Import returns, not the path that was picked.
            PhotoBox.Text = photos.Import(dialog.FileName);
            UpdatePhoto();
            Status.Text = QuarilioLanguage.Text("Fotografía preparada. Se guardará con la ficha.");
        }
        catch (Exception exception) { Error(UiMessages.Friendly(exception)); }
    }

    private void RemovePhoto_Click(object sender, RoutedEventArgs e)
    {
        // Only the text and preview are cleared; saving then stores an empty photo path.
        PhotoBox.Clear();
        ProductPhotoPreview.Source = null;
    }

    private void Error(string message)
    {
        Status.Text = message;
        NotificationWindow.Present(this, message, NoticeKind.Error);
    }

    private async Task SaveAsync()
    {
        if (busy) return;
        if (string.IsNullOrWhiteSpace(BarcodeBox.Text) || string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(CategoryBox.Text))
        { Error(QuarilioLanguage.Text("Código, nombre y categoría son obligatorios.")); return; }
        // Size must be positive with at most three decimals, so 12.3456 is rejected.
        if (!Number(SizeBox.Text, out var size) || size <= 0 || decimal.Round(size, 3) != size)
        { Error(QuarilioLanguage.Text("Indica un tamaño positivo en ml, con hasta tres decimales.")); return; }
        if (!Number(PriceBox.Text, out var price) || price < 0 || decimal.Round(price, 2) != price)
        { Error(QuarilioLanguage.Text("Indica un precio de venta válido, con hasta dos decimales.")); return; }
        busy = true;
        SaveButton.IsEnabled = CancelButton.IsEnabled = Fields.IsEnabled = false;
        Status.Text = QuarilioLanguage.Text("Guardando producto…");
        try
        {
            var photo = PhotoBox.Text.Trim();
            // Imports only a non-empty path that differs from the original and is not already in
            // the store's folder.
            if (photo.Length > 0 && photo != originalPhoto &&
                !string.Equals(Path.GetDirectoryName(Path.GetFullPath(photo)), GalraVia.Inventario.Services.ProductPhotoStore.Folder, StringComparison.OrdinalIgnoreCase))
                photo = photos.Import(photo);
            // If the permission is missing and this throws, the catch below shows the message and
            // nothing is saved.
            await actions.RequirePermissionAsync("products");
            var product = new GalraVia.Inventario.Domain.Product(id, BarcodeBox.Text.Trim(), NameBox.Text.Trim(), CategoryBox.Text.Trim(),
                size, price, ExpiryCheck.IsChecked == true, photo);
            var savedId = await new GalraVia.Inventario.Services.InventoryOperations(cs, user).SaveProductAsync(product);
            // Copies the record with the id returned by the save, which matters for new products.
            SavedProduct = product with { Id = savedId };
            Saved = true;
        }
        catch (Exception exception) { Error(UiMessages.Friendly(exception)); }
        finally
        {
            // Runs on success and failure so the form is usable again after an error.
            busy = false;
            SaveButton.IsEnabled = CancelButton.IsEnabled = Fields.IsEnabled = true;
        }
        // Close comes after finally because while busy is true the Closing handler would cancel
        // the close.
        if (Saved) Close();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // SaveAsync catches its own exceptions, so this async void handler does not rethrow them.
        await SaveAsync();
    }

    /// <summary>
    /// Cancel does nothing while a save is running.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    { if (!busy) Close(); }
}
