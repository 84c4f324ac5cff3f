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
        if(rows.Count==0)
        {
            MascotDialog.Show(QuarilioLanguage.Text("No hay cierres de turno para este cajero."),title,MessageBoxButton.OK,MessageBoxImage.Information);
            return null;
        }
        Button? printCell=null; Button? previousCell=null; ListBox? listCell=null; long? selectedValue=null; bool loadingValue=false;
        var dialog=new Window{Title=title,Owner=owner,Width=540,Height=480,ShowInTaskbar=false,ResizeMode=ResizeMode.NoResize}; DialogPlacement.Wire(dialog); dialog.Background=(Brush)dialog.FindResource("JatSurface");
        var panel=new DockPanel{Margin=new Thickness(16)};
        var group=new UniformGrid{Rows=1,Margin=new Thickness(0,12,0,0)}; DockPanel.SetDock(group,Dock.Bottom); panel.Children.Add(group);
        printCell=new(){Content=QuarilioLanguage.Text("Reimprimir cierre"),IsEnabled=false}; previousCell=new(){Content=QuarilioLanguage.Text("Ver anteriores")}; var action=new Button{Content=QuarilioLanguage.Text("Cancelar"),IsCancel=true};
        group.Children.Add(printCell); group.Children.Add(previousCell); group.Children.Add(action);
        listCell=new(){DisplayMemberPath="Caption"}; ScrollViewer.SetPanningMode(listCell,PanningMode.VerticalOnly);
        panel.Children.Add(listCell); dialog.Content=panel;
        void refresh()
        {
            listCell.ItemsSource=rows.Select(row=>new HistoryRow(row.ShiftId, QuarilioLanguage.Format("Turno #{0} · {1:g} · Contado {2:C}",row.ShiftId,row.ClosedUtc.ToLocalTime(),row.CountedCash))).ToArray();
            previousCell.IsEnabled=rows.Count==50;
        }
        void selected(object sender,SelectionChangedEventArgs arguments)=>printCell.IsEnabled=listCell.SelectedItem is HistoryRow;
        void print(object sender,RoutedEventArgs arguments)
        {
            if(listCell.SelectedItem is not HistoryRow row) return;
            selectedValue=row.ShiftId; dialog.DialogResult=true;
        }
        async void previous(object sender,RoutedEventArgs arguments)
        {
            if(loadingValue) return; loadingValue=true; previousCell.IsEnabled=false;
            try
            {
                var more=await load(rows[^1].ShiftId);
                if(!dialog.IsVisible||more.Count==0) return;
                rows=more; refresh();
            }
            catch(Exception exception)
            {
                if(dialog.IsVisible){NotificationWindow.Present(dialog,UiMessages.Friendly(exception),NoticeKind.Warning);previousCell.IsEnabled=true;}
            }
            finally{loadingValue=false;}
        }
        listCell.SelectionChanged+=selected; printCell.Click+=print; previousCell.Click+=previous; refresh();
        dialog.ShowDialog();
        return selectedValue;
    }
    private sealed record HistoryRow(long ShiftId,string Caption);
}
