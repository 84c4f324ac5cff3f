/*
 * Lets a user pick one past register shift closing to reprint, returning its ShiftId, or null if
 * nothing is chosen or no closings exist. The caller's load delegate is called with null for the
 * newest page and then with the oldest shown ShiftId to page backwards. Local functions share the
 * current rows, a loading flag and the chosen shift, all captured from SelectAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;
internal static class ClosingHistoryDialog
{
    public static async Task<long?> SelectAsync(Window? owner, Func<long?,Task<List<RegisterClosedShift>>> load)
    {
        var rows=await load(null); string title=QuarilioLanguage.Text("Historial de cierres");
        // With no closings at all the dialog is never built; the user gets a notice and the method
        // returns null.
        if(rows.Count==0)
        {
            MascotDialog.Show(QuarilioLanguage.Text("No hay cierres de turno para este cajero."),title,MessageBoxButton.OK,MessageBoxImage.Information);
            return null;
        }
        Button? printButton=null; Button? previousButton=null; ListBox? list=null; long? selectedShift=null; bool loading=false;
        var dialog=new Window{Title=title,Owner=owner,Width=540,Height=480,ShowInTaskbar=false,ResizeMode=ResizeMode.NoResize}; DialogPlacement.Wire(dialog); dialog.Background=(Brush)dialog.FindResource("JatSurface");
        var panel=new DockPanel{Margin=new Thickness(16)};
        var group=new UniformGrid{Rows=1,Margin=new Thickness(0,12,0,0)}; DockPanel.SetDock(group,Dock.Bottom); panel.Children.Add(group);
        printButton=new(){Content=QuarilioLanguage.Text("Reimprimir cierre"),IsEnabled=false}; previousButton=new(){Content=QuarilioLanguage.Text("Ver anteriores")}; var cancel=new Button{Content=QuarilioLanguage.Text("Cancelar"),IsCancel=true};
        group.Children.Add(printButton); group.Children.Add(previousButton); group.Children.Add(cancel);
        list=new(){DisplayMemberPath="Caption"}; ScrollViewer.SetPanningMode(list,PanningMode.VerticalOnly);
        panel.Children.Add(list); dialog.Content=panel;
        void refresh()
        {
            // Each caption is built from the shift id, local closing time and counted cash, for
            // example "Turno #812 · <local date and time> · Contado <amount>"; DisplayMemberPath
            // shows it in the list.
            list.ItemsSource=rows.Select(row=>new HistoryRow(row.ShiftId, QuarilioLanguage.Format("Turno #{0} · {1:g} · Contado {2:C}",row.ShiftId,row.ClosedUtc.ToLocalTime(),row.CountedCash))).ToArray();
            // Paging back is offered only when the page holds exactly 50 rows, so any shorter page
            // counts as the last.
            previousButton.IsEnabled=rows.Count==50;
        }
        void selected(object sender,SelectionChangedEventArgs arguments)=>printButton.IsEnabled=list.SelectedItem is HistoryRow;
        void print(object sender,RoutedEventArgs arguments)
        {
            if(list.SelectedItem is not HistoryRow row) return;
            // Setting DialogResult closes the modal dialog, and ShowDialog then returns so
            // selectedShift can be handed back.
            selectedShift=row.ShiftId; dialog.DialogResult=true;
        }
        async void previous(object sender,RoutedEventArgs arguments)
        {
            // The loading flag and the disabled button keep a second click from starting an
            // overlapping load.
            if(loading) return; loading=true; previousButton.IsEnabled=false;
            try
            {
                // The oldest row on screen serves as the cursor, and the returned page replaces
                // the list rather than adding to it.
                var more=await load(rows[^1].ShiftId);
                // If the dialog has closed or nothing older exists, it returns with the button
                // still disabled.
                if(!dialog.IsVisible||more.Count==0) return;
                rows=more; refresh();
            }
            catch(Exception exception)
            {
                if(dialog.IsVisible){NotificationWindow.Present(dialog,UiMessages.Friendly(exception),NoticeKind.Warning);previousButton.IsEnabled=true;}
            }
            finally{loading=false;}
        }
        list.SelectionChanged+=selected; printButton.Click+=print; previousButton.Click+=previous; refresh();
        dialog.ShowDialog();
        return selectedShift;
    }
    private sealed record HistoryRow(long ShiftId,string Caption);
}
