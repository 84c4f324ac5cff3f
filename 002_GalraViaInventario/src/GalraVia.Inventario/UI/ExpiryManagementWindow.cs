/*
 * Shows one product's inventory lots in a WPF window and lets the user withdraw units, replace
 * expired units or correct a lot's expiry date. The constructor builds the whole layout in code.
 * Lots are read through InventoryReadService, and changes are sent through InventoryExpiryService.
 * Each action button passes its mode to SubmitAsync, which checks the selected lot and quantity,
 * calls the service and reloads the grid. A busy flag stops overlapping submits and closing during
 * a change, and Saved tells the caller whether any change succeeded.
 */
using GalraVia.Inventario.Domain;
using GalraVia.Inventario.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace GalraVia.Inventario.UI;

public sealed class ExpiryManagementWindow:Window
{
 private readonly InventoryReadService read;
 readonly InventoryExpiryService service;
 readonly Product product;
 readonly DataGrid lots;
 readonly TextBox quantity,reason;
 readonly DatePicker date;
 /// <summary>
 /// True only while SubmitAsync is awaiting the service; the action buttons, the close button and
 /// Closing all check it.
 /// </summary>
 bool busy;
 /// <summary>
 /// The signature joins lot, mode, quantity, date and reason. The key is kept while that text is
 /// unchanged, so retrying a failed change with identical inputs sends the same Guid. Both are
 /// cleared after a success.
 /// </summary>
 Guid? key;string? signature;
 /// <summary>
 /// Set after at least one successful change and never reset, so the caller can check it after the
 /// window closes.
 /// </summary>
 public bool Saved{get;private set;}
 public ExpiryManagementWindow(string? cs,Product product)
 {
  this.product=product;
  read=new(cs);service=new(cs);Title=QuarilioLanguage.Text("Vencimientos · ")+product.Name;Width=860;Height=730;MinWidth=650;
  Background=(System.Windows.Media.Brush)Application.Current.FindResource("JatBackground");Foreground=System.Windows.Media.Brushes.White;DialogPlacement.Wire(this);
  Grid g=new(){Margin=new(20)};foreach(GridLength h in new[]{GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto,GridLength.Auto})g.RowDefinitions.Add(new(){Height=h});
  Content=g;g.Children.Add(new TextBlock{Text=product.Name+" · "+product.Barcode+"\n"+QuarilioLanguage.Text("Un solo producto; cada lote conserva sus unidades y su fecha."),FontSize=21,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,15)});
  lots=new(){Name="ExpiryLots",IsReadOnly=true,AutoGenerateColumns=false,SelectionMode=DataGridSelectionMode.Single};
  lots.Columns.Add(new DataGridTextColumn{Header=QuarilioLanguage.Text("Lote"),Binding=new Binding("LotId"),Width=new(1,DataGridLengthUnitType.Star)});
  lots.Columns.Add(new DataGridTextColumn{Header=QuarilioLanguage.Text("Unidades"),Binding=new Binding("Units"){Converter=new WholeInventoryUnits()},Width=new(1,DataGridLengthUnitType.Star)});
  lots.Columns.Add(new DataGridTextColumn{Header=QuarilioLanguage.Text("Vencimiento"),Binding=new Binding("ExpiryDate"){StringFormat="dd/MM/yyyy"},Width=new(2,DataGridLengthUnitType.Star)});
  Grid.SetRow(lots,1);g.Children.Add(lots);
  StackPanel form=new(){Margin=new(0,14,0,0)};Grid.SetRow(form,2);g.Children.Add(form);
  UniformGrid u=new(){Columns=2};form.Children.Add(u);
  StackPanel left=new();u.Children.Add(left);left.Children.Add(new TextBlock{Text=QuarilioLanguage.Text("Unidades a retirar o reemplazar"),Margin=new(3,4,0,4)});
  quantity=new(){Name="Quantity",Tag="Digits",Text="1",MinHeight=48};left.Children.Add(quantity);
  StackPanel right=new();u.Children.Add(right);right.Children.Add(new TextBlock{Text=QuarilioLanguage.Text("Fecha de las unidades nuevas o corregida"),Margin=new(3,4,0,4)});
  // Opening the calendar dismisses the on-screen keyboard so it does not cover the picker.
  date=new(){Name="NewExpiry",Tag="CalendarOnly",MinHeight=48,SelectedDate=DateTime.Today.AddMonths(1)};date.CalendarOpened+=(_,_)=>TouchKeyboard.Dismiss();right.Children.Add(date);
  form.Children.Add(new TextBlock{Text=QuarilioLanguage.Text("Motivo del cambio (mínimo 10 caracteres)"),Margin=new(3,10,0,4)});
  reason=new(){Name="Reason",MinHeight=48,MaxLength=400};form.Children.Add(reason);
  form.Children.Add(new TextBlock{Text=QuarilioLanguage.Text("Reemplazar retira las vencidas y registra igual cantidad de mercancía nueva. Corregir fecha no cambia las unidades y se usa solo si se ingresó mal."),TextWrapping=TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.LightBlue,Margin=new(3,10,0,10)});
  WrapPanel panel=new(){HorizontalAlignment=System.Windows.HorizontalAlignment.Center};Grid.SetRow(panel,3);g.Children.Add(panel);
  // The second tuple item is the mode string that SubmitAsync and the service branch on: WITHDRAW,
  // REPLACE or DATE.
  foreach(var item in new[]{(QuarilioLanguage.Text("Retirar unidades"),"WITHDRAW"),(QuarilioLanguage.Text("Reemplazar vencidas"),"REPLACE"),(QuarilioLanguage.Text("Corregir fecha"),"DATE")}){Button button=new(){Content=item.Item1,Tag=item.Item2,MinHeight=50};button.Click+=async(_,_)=>await SubmitAsync(item.Item2);panel.Children.Add(button);}
  Button close=new(){Content=QuarilioLanguage.Text("Cerrar"),MinHeight=50};close.Click+=(_,_)=>{if(!busy)Close();};panel.Children.Add(close);
  // Picking a lot fills the quantity box with that lot's full unit count, so the whole lot is the
  // default amount.
  lots.SelectionChanged+=(_,_)=>{if(lots.SelectedItem is InventoryLot selected)quantity.Text=WholeInventoryUnits.Format(selected.Units);};
  // Load errors are shown as a notice because the async event handler has no caller to receive
  // them.
  Loaded+=async(_,_)=>{try{await RefreshAsync();}catch(Exception ex){NotificationWindow.Present(this,UiMessages.Friendly(ex),NoticeKind.Error);}};
  Closing+=(_,e)=>{if(busy)e.Cancel=true;};
 }
 /// <summary>
 /// Selects the first lot after each reload so SubmitAsync has a lot selected, unless the product
 /// has no lots.
 /// </summary>
 async Task RefreshAsync(){lots.ItemsSource=await read.LotsAsync(product.Id);if(lots.Items.Count>0)lots.SelectedIndex=0;}
 public async Task SubmitAsync(string mode)
 {if(busy)return;if(lots.SelectedItem is not InventoryLot selected){NotificationWindow.Present(this,QuarilioLanguage.Text("Selecciona el lote que deseas gestionar."),NoticeKind.Warning);return;}
  // The quantity is ignored in DATE mode. NumberStyles.None rejects signs, spaces and separators,
  // so "12" passes but "-3", "1,5" and "0" give the warning.
  int parsed=0;if(mode!="DATE"&&(!int.TryParse(quantity.Text.Trim(),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out parsed)||parsed<=0)){NotificationWindow.Present(this,QuarilioLanguage.Text("Indica una cantidad entera de unidades."),NoticeKind.Warning);return;}
  // For example, retrying the same lot with "REPLACE", 5, the same date and the same reason keeps
  // the old key. Editing the reason creates a new one.
  busy=true;try{string current=$"{selected}|{mode}|{parsed}|{date.SelectedDate}|{reason.Text}";if(signature!=current){key=Guid.NewGuid();signature=current;}
   // DATE sends a quantity of 0 and WITHDRAW sends no date. Saved is set before the refresh, so a
   // failed reload still shows an error but leaves Saved true.
   await service.ChangeAsync(key.Value,selected,mode,mode=="DATE"?0:parsed,mode=="WITHDRAW"?null:date.SelectedDate,reason.Text);Saved=true;key=null;signature=null;await RefreshAsync();NotificationWindow.Present(this,mode=="DATE"?QuarilioLanguage.Text("Fecha corregida. La cantidad y el código del producto no cambiaron."):mode=="REPLACE"?QuarilioLanguage.Text("Mercancía vencida retirada y reemplazada. El producto conserva su código y la cantidad total no aumentó."):QuarilioLanguage.Text("Retiro registrado. Las existencias y alertas se actualizaron."),NoticeKind.Success);}
  catch(Exception ex){NotificationWindow.Present(this,UiMessages.Friendly(ex),NoticeKind.Error);}finally{busy=false;}
 }
}
