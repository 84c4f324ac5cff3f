/*
 * An employee editor that loads the staff list when the control loads, fills the form from the
 * selected row and fetches that person's photo separately. It saves through
 * StaffAdministrationService under a reusable key. The busy flag blocks a second save while one
 * runs, and stops selection changes during a save from overwriting the form. A save stores the
 * data first and the photo second, so if the photo fails the record stays saved and the chosen
 * photo is kept for the next attempt. A null selectedId means the form is creating a new employee.
 */
using Microsoft.Win32;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class StaffView : UserControl
{
    private readonly StaffAdministrationService service = new(InventoryConnection.RequiredConnectionString);
    private int? selectedId;
    private byte[]? photo;
    /// <summary>
    /// Only meaningful while photo is non-null; Photo_Click sets it from the file extension.
    /// </summary>
    private string photoMime = "image/png";
    private bool busy;
    /// <summary>
    /// saveKey and saveSignature work together: while the form matches the signature of the last
    /// attempted save, a retry reuses the same key, and any edit produces a new one.
    /// </summary>
    private Guid? saveKey;
    private string? saveSignature;

    public StaffView()
    {
        InitializeComponent();
        // WPF can raise Loaded more than once, and each time the list is fetched again.
        Loaded += async delegate { await ReloadAsync(); };
    }

    private async Task ReloadAsync()
    {
        try
        {
            Employees.ItemsSource = await service.ListAsync();
            Status.Text = QuarilioLanguage.Text("Selecciona una persona para editar sus datos. Desactivarla bloquea su PIN.");
        }
        catch (Exception exception)
        {
            Status.Text = UiMessages.Friendly(exception);
            NotificationWindow.Present(Window.GetWindow(this), Status.Text, NoticeKind.Warning);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Employees.SelectedItem = null;
        selectedId = null;
        EmployeeName.Clear();
        Phone.Clear();
        Address.Clear();
        NewPin.Clear();
        Active.IsChecked = true;
        Portrait.Source = null;
        photo = null;
        saveKey = null;
        EditorTitle.Text = QuarilioLanguage.Text("Nuevo empleado");
    }

    private async void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // During a save, ReloadAsync replaces ItemsSource, which can change the selection; without
        // the busy check this handler would reset the form and drop the pending photo mid-save.
        if (busy || Employees.SelectedItem is not EmployeeProfile person) return;
        selectedId = person.Id;
        EmployeeName.Text = person.Name;
        Phone.Text = person.Phone ?? "";
        Address.Text = person.Address ?? "";
        Active.IsChecked = person.Active;
        NewPin.Clear();
        // Clearing the photo keeps an image picked for the previous person from being uploaded for
        // this one.
        photo = null;
        Portrait.Source = null;
        saveKey = null;
        EditorTitle.Text = QuarilioLanguage.Text("Editar empleado");
        try
        {
            var current = await new ServiceStaffService(InventoryConnection.RequiredConnectionString, null).GetPhotoAsync(person.Id);
            // The fetch is asynchronous, so the selectedId check discards a photo that arrives
            // after the user has moved to someone else; fetch errors just leave the portrait
            // empty.
            if (selectedId == person.Id && current is not null) ShowPhoto(current);
        }
        catch { }
    }

    private void ShowPhoto(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image inside EndInit, so disposing the stream when the method
        // returns is fine. DecodePixelWidth 140 scales the height proportionally, and Freeze makes
        // the bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 140;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        Portrait.Source = image;
    }

    private void Photo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Fotografía del empleado",
            Filter = "PNG o JPEG|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var file = new FileInfo(dialog.FileName);
            // The limit is 1,048,576 bytes, so a file one byte larger is rejected before it is
            // read.
            if (file.Length > 1024 * 1024) throw new InvalidOperationException("La fotografía debe ocupar como máximo 1 MB.");
            photo = File.ReadAllBytes(file.FullName);
            // The filter allows only .png, .jpg and .jpeg, so every non-.png file is labelled
            // JPEG.
            photoMime = file.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
            ShowPhoto(photo);
        }
        catch (Exception exception)
        {
            // A failed pick discards any photo waiting to be saved.
            photo = null;
            Status.Text = UiMessages.Friendly(exception);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        busy = true;
        Editor.IsEnabled = false;
        SaveButton.IsEnabled = false;
        try
        {
            // Only a new employee needs a PIN.
            if (selectedId is null && NewPin.Password.Length == 0)
                throw new ArgumentException("El PIN es obligatorio para crear el empleado.");
            // Any character outside '0'–'9' is rejected, so "12a4" fails.
            if (NewPin.Password.Any(c => c is < '0' or > '9'))
                throw new ArgumentException("El PIN solo admite números, de 4 a 12 dígitos.");
            var signature = $"{selectedId}|{EmployeeName.Text}|{Phone.Text}|{Address.Text}|{NewPin.Password}|{Active.IsChecked}";
            if (signature != saveSignature || saveKey is null) { saveKey = Guid.NewGuid(); saveSignature = signature; }
            var id = await service.SaveAsync(saveKey!.Value, selectedId, EmployeeName.Text, Phone.Text, Address.Text,
                NewPin.Password, Active.IsChecked == true);
            // Keeping the returned id makes the next save update the record that was just created
            // instead of creating another.
            selectedId = id;
            NewPin.Clear();
            saveKey = null;
            saveSignature = null;
            var message = "Empleado guardado. " + (Active.IsChecked == true ? "Su PIN está habilitado en Servicio." : "Su PIN está deshabilitado.");
            if (photo is not null)
            {
                try
                {
                    await service.SetPhotoAsync(id, photo, photoMime);
                    // The photo is cleared only after a successful upload, so on failure the next
                    // Save tries it again.
                    photo = null;
                }
                catch (Exception exception)
                {
                    message = QuarilioLanguage.Text("Datos del empleado guardados; falta guardar su fotografía: ") + UiMessages.Friendly(exception);
                }
            }
            // The reload runs first because ReloadAsync replaces Status.Text with its hint, and
            // the save message must be the one left showing.
            await ReloadAsync();
            Status.Text = message;
            EditorTitle.Text = QuarilioLanguage.Text("Editar empleado");
        }
        catch (Exception exception)
        {
            Status.Text = UiMessages.Friendly(exception);
            NotificationWindow.Present(Window.GetWindow(this), Status.Text, NoticeKind.Warning);
        }
        finally
        {
            Editor.IsEnabled = true;
            SaveButton.IsEnabled = true;
            busy = false;
        }
    }
}
