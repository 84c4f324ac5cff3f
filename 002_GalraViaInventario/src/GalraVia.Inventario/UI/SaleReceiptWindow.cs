/*
 * Shows a borderless preview dialog for a thermal receipt (a sale receipt, a register shift close
 * or a table bill) and prints it. Each public constructor hands the private constructor four
 * things: a factory that builds the document for a given width, a title, a button caption and a
 * print callback. The paper-width picker rebuilds the preview at the chosen width, and the print
 * button passes the factory and the chosen paper to the callback. The callback calls PrintThermal,
 * which resolves the printer ticket and capabilities, picks a width through ResolvePrintWidth,
 * builds a new document and sends it to the queue. Print failures are caught inside each callback
 * and shown as notifications.
 */
namespace GalraVia.Inventario.UI;

using System; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Automation; using System.Windows.Documents; using System.Windows.Media; using System.Windows.Input; using System.Printing; using System.IO; using System.Globalization; using System.Collections.Generic; using GalraVia.Inventario.Services;
public sealed class SaleReceiptWindow:Window{
public FlowDocumentScrollViewer Preview{get;}
/// <summary>
/// There are 96 device-independent units per inch and 25.4 mm per inch, so 80 mm comes to about
/// 302.4 units.
/// </summary>
const double UnitsPerMillimeter=96d/25.4d;
/// <summary>
/// This array is indexed by the paper combo box's SelectedIndex, and the null at index 0 stands for
/// the automatic choice.
/// </summary>
static readonly int?[] PaperWidths={null,50,80};
/// <summary>
/// The owner is read before Close so the success notice can still be shown on it. On failure the
/// window stays open with an error notice, so the user can print again.
/// </summary>
public SaleReceiptWindow(SaleReceipt receipt):this(width=>CreateDocument(receipt,width),"QUARILIO · Recibo",QuarilioLanguage.Text("Imprimir recibo"),(window,document,paper)=>{try{var dialog=new PrintDialog();if(dialog.ShowDialog()==true){PrintThermal(dialog,paper,document,"QUARILIO · Recibo "+receipt.Id);var owner=window.Owner;window.Close();NotificationWindow.Present(owner,QuarilioLanguage.Text("Recibo enviado a la impresora. No se realizó otro cobro."),NoticeKind.Success);}}catch(Exception ex){NotificationWindow.Present(window,"El pago sigue confirmado. No se pudo imprimir: "+UiMessages.Friendly(ex)+" Puedes volver a imprimir el recibo.",NoticeKind.Error);}})
{}
/// <summary>
/// This window closes only after a successful print, and the close overload shows no success
/// notice.
/// </summary>
public SaleReceiptWindow(RegisterShiftSummary shift, string cashier):this(width=>ThermalReceiptDocument.Create(shift,cashier,width),QuarilioLanguage.Text("Cierre de caja"),QuarilioLanguage.Text("Imprimir cierre"),(window,document,paper)=>{try{var dialog=new PrintDialog();if(dialog.ShowDialog()==true){PrintThermal(dialog,paper,document,QuarilioLanguage.Text("Cierre de caja")+" #"+shift.ShiftId);window.Close();}}catch(Exception ex){NotificationWindow.Present(window,QuarilioLanguage.Text("El turno está cerrado. No se pudo imprimir el cierre. ")+UiMessages.Friendly(ex),NoticeKind.Error);}})
{}
/// <summary>
/// This overload prints straight to a new PrintDialog's queue without showing the dialog. The
/// Loaded handler reaches the template's content host, which exists only once the template is
/// applied, to limit touch panning to vertical.
/// </summary>
public SaleReceiptWindow(MiniCloseReceipt receipt):this(width=>ThermalReceiptDocument.Create(receipt,width),"QUARILIO · Cuenta",QuarilioLanguage.Text("Reimprimir recibo"),(window,document,paper)=>{try{PrintThermal(new PrintDialog(),paper,document,"QUARILIO CUENTA "+receipt.Table);}catch(Exception){NotificationWindow.Present(window,QuarilioLanguage.Text("La mesa quedó pendiente de cobro. Revisa la impresora y vuelve a intentar la impresión."),NoticeKind.Warning);}})
{Preview.Loaded+=(_,_)=>{if(Preview.Template.FindName("PART_ContentHost",Preview) is ScrollViewer scrollViewer)scrollViewer.PanningMode=PanningMode.VerticalOnly;};}
/// <summary>
/// The layout has three rows: the preview fills the remaining height, and the paper controls and
/// buttons size to their content.
/// </summary>
SaleReceiptWindow(Func<double,FlowDocument> document,string title,string action,Action<Window,Func<double,FlowDocument>,int?> printReceipt){Title=title;Width=430;Height=740;MinWidth=340;MinHeight=300;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;var layout=new Grid();layout.RowDefinitions.Add(new RowDefinition());layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
var frame=new Border{Background=(Brush)Application.Current.FindResource("JatSidebar"),BorderBrush=Brushes.SteelBlue,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Padding=new Thickness(16),Child=layout};Content=frame;
// The first preview is laid out at 88 mm, the same width the automatic choice uses later. Zoom is
// fixed at 100.
Preview=new FlowDocumentScrollViewer{Document=document(88*UnitsPerMillimeter),IsToolBarVisible=false,Zoom=100,MinZoom=100,MaxZoom=100,Background=Brushes.White,BorderThickness=new Thickness(0),Padding=new Thickness(4),IsManipulationEnabled=true};ScrollViewer.SetPanningMode(Preview,PanningMode.VerticalOnly);layout.Children.Add(Preview);
var controls=new Grid{Margin=new Thickness(0,8,0,0)};controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});controls.ColumnDefinitions.Add(new ColumnDefinition());Grid.SetRow(controls,1);layout.Children.Add(controls);
var paperLabel=new TextBlock{Text=QuarilioLanguage.Text("Ancho de papel"),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,12,0)};controls.Children.Add(paperLabel);
var paperChoice=new ComboBox{ItemsSource=new[]{QuarilioLanguage.Text("Automático"),"50 mm","80 mm"},SelectedIndex=0};AutomationProperties.SetName(paperChoice,QuarilioLanguage.Text("Ancho de papel"));Grid.SetColumn(paperChoice,1);controls.Children.Add(paperChoice);
// Math.Max maps a SelectedIndex of -1 (no selection) to the automatic entry. Each change rebuilds
// the whole document at the new width.
int? selectedPaper()=>PaperWidths[Math.Max(0,paperChoice.SelectedIndex)];paperChoice.SelectionChanged+=delegate{Preview.Document=document(selectedPaper().GetValueOrDefault(88)*UnitsPerMillimeter);};
var buttons=new Grid{Margin=new Thickness(0,8,0,0)};buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition());Grid.SetRow(buttons,2);layout.Children.Add(buttons);
var print=new Button{Name="PrintReceipt",Content=action,MinHeight=48,Style=(Style)Application.Current.FindResource("JatPrimaryButton")};buttons.Children.Add(print);
var close=new Button{Name="CancelReceipt",Content=QuarilioLanguage.Text("Cancelar"),MinHeight=48};Grid.SetColumn(close,1);buttons.Children.Add(close);
close.Click+=(_,_)=>Close();
// Escape is handled in the preview (tunnelling) phase, so it closes the window even when a focused
// child would otherwise use the key.
PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){e.Handled=true;Close();}};
// The callback gets the factory rather than the previewed document, so printing lays out its own
// copy at the width it resolves.
print.Click+=(_,_)=>printReceipt(this,document,selectedPaper());
DialogPlacement.Wire(this);}
// Prints a paginated thermal document. The selected paper size defines the document
// width; when automatic, the printer's printable width is used so content in the
// non-printable side margins cannot overflow the paper.
static void PrintThermal(PrintDialog dialog,int? paper,Func<double,FlowDocument> create,string job)
{ 
// A missing queue throws here, and the calling callback turns that into its notice.
var queue=dialog.PrintQueue??throw new InvalidOperationException(QuarilioLanguage.Text("Selecciona una impresora para continuar."));
var ticket=dialog.PrintTicket??queue.UserPrintTicket??queue.DefaultPrintTicket;
PrintCapabilities? capabilities=null;
try
{
// For an explicit paper width, the first media size within 2 mm is chosen; for 80 mm that accepts
// widths of about 294.8 to 310.0 units.
if(paper is int millimeters)
{
var match=queue.GetPrintCapabilities().PageMediaSizeCapability.FirstOrDefault(size=>size.Width is double width&&Math.Abs(width/UnitsPerMillimeter-millimeters)<=2);
// If no size matches, the delta ticket stays null and only the current ticket is validated.
var ticketSize=match is null?null:new PrintTicket{PageMediaSize=match};
if(ticket is not null)
{
var merged=queue.MergeAndValidatePrintTicket(ticket,ticketSize);
ticket=merged.ValidatedPrintTicket;
dialog.PrintTicket=ticket;
}
}
}
catch(PrintSystemException) {}
// Capabilities describe the physical media the driver can print on for this
// exact ticket.
try { capabilities=queue.GetPrintCapabilities(ticket); }
catch(PrintSystemException) {}
// The media (physical sheet) is the true paper width; the printable area is
// inset by the driver's non-printable zone on each side.
var media=capabilities?.OrientedPageMediaWidth??ticket?.PageMediaSize?.Width;
var printable=capabilities?.PageImageableArea;
var extentWidth=printable?.ExtentWidth;
// The dialog's printable width is used only for the automatic choice when neither the imageable
// extent nor the media width is known.
if(!HasWidth(extentWidth)&&!HasWidth(media)&&paper is null)
extentWidth=dialog.PrintableAreaWidth;
var document=create(ResolvePrintWidth(paper,extentWidth,media));
// The page height comes from the imageable area only when that height is finite and above 100
// units; otherwise the document keeps its own page height.
if(printable is {ExtentHeight:>100} granted&&double.IsFinite(granted.ExtentHeight))
document.PageHeight=granted.ExtentHeight;
dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,job);
}
/// <summary>
/// The width starts at the chosen paper, or 90 mm when automatic, and is then clamped by the media
/// and printable widths. For example, automatic gives 340.2 units, and a printable extent of 272
/// brings it down to 272.
/// </summary>
internal static double ResolvePrintWidth(int? paper,double? printable,double? media)
{
var width=(paper??90)*UnitsPerMillimeter;
if(HasWidth(media))width=Math.Min(width,media!.Value);
if(HasWidth(printable))width=Math.Min(width,printable!.Value);
if(width<ThermalReceiptDocument.MinimumWidth)throw new InvalidOperationException("Revisa el ancho de papel configurado en la impresora.");
return width;
}
/// <summary>
/// This check rejects null, NaN, infinity, zero and negative widths.
/// </summary>
static bool HasWidth(double? width)=>width is {} value&&double.IsFinite(value)&&value>0;
public static FlowDocument CreateDocument(SaleReceipt receipt,double width) => ThermalReceiptDocument.Create(receipt,width);
}
