/*
 * Builds an About window entirely in code: a fixed-size dark window holding a vertical stack with
 * the brand mark, version, a short description, runtime facts and two action buttons. The version
 * comes from the executing assembly and falls back to 1.0.0 when absent. The same value is used
 * both in the displayed text and in the clipboard diagnostics. One button copies a plain-text
 * summary and the other opens the log folder given by AppPaths.
 */
using System; using System.Diagnostics; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using Messenger.Desktop.Infrastructure;
namespace Messenger.Desktop;
public sealed class AboutWindow:Window { static string Version=>Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)??"1.0.0";
 /// <summary>
 /// CenterOwner only centres the window when the caller sets Owner. The content is built once, in
 /// the constructor.
 /// </summary>
 public AboutWindow(){Title="О программе Qorgan";Width=470;Height=540;MinHeight=540;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Brush("#111A14");Content=BuildContent();}
 /// <summary>
 /// The info rows read RuntimeInformation while the content is built, so they describe the running
 /// process.
 /// </summary>
 private UIElement BuildContent(){var panel=new StackPanel{Margin=new Thickness(34,28,34,24)};panel.Children.Add(new BrandMark{Width=180,Height=48,IsLight=true,HorizontalAlignment=HorizontalAlignment.Left});panel.Children.Add(new TextBlock{Text="Версия "+Version,FontSize=14,Foreground=Brush("#25D366"),Margin=new Thickness(0,12,0,22)});panel.Children.Add(new TextBlock{Text="Защищённый корпоративный мессенджер",FontSize=16,Foreground=Brush("#ECF1ED")});panel.Children.Add(new TextBlock{Text="Диагностические данные не содержат пароли, токены или переписку.",TextWrapping=TextWrapping.Wrap,Foreground=Brush("#8C9A91"),Margin=new Thickness(0,8,0,22)});panel.Children.Add(Info("Операционная система",RuntimeInformation.OSDescription));panel.Children.Add(Info("Архитектура",RuntimeInformation.OSArchitecture.ToString()));panel.Children.Add(Info("Среда выполнения",RuntimeInformation.FrameworkDescription));panel.Children.Add(Info("Техническая поддержка","Петров А. С. · тел. 1-00-00"));var row=new WrapPanel{Margin=new Thickness(0,24,0,0)};row.Children.Add(Button("Скопировать диагностику",(_,_)=>CopyDiagnostics(),"#168747"));row.Children.Add(Button("Открыть журналы",(_,_)=>OpenLogs(),"#283D30"));panel.Children.Add(row);return panel;}
 private static UIElement Info(string label,string value){var panel=new StackPanel{Margin=new Thickness(0,4,0,4)};panel.Children.Add(new TextBlock{Text=label,Foreground=Brush("#8C9A91"),FontSize=12});panel.Children.Add(new TextBlock{Text=value,Foreground=Brush("#ECF1ED"),FontSize=14});return panel;}
 private static Button Button(string text,RoutedEventHandler click,string color="#168747"){var b=new Button{Content=text,Background=Brush(color),Foreground=Brushes.White,BorderThickness=new Thickness(0),Padding=new Thickness(16,10,16,10),Margin=new Thickness(0,0,10,0),Cursor=System.Windows.Input.Cursors.Hand};b.Click+=click;return b;}
 /// <summary>
 /// ConvertFromString throws on an unparsable string; every caller passes a #RRGGBB literal.
 /// </summary>
 private static SolidColorBrush Brush(string value)=>new((Color)ColorConverter.ConvertFromString(value));
 /// <summary>
 /// The "O" format gives a round-trip timestamp with the local offset. The text holds only the
 /// version, OS, architecture, runtime, time and log path.
 /// </summary>
 private static void CopyDiagnostics(){Clipboard.SetText($"Qorgan {Version}\n{RuntimeInformation.OSDescription}\nАрхитектура: {RuntimeInformation.OSArchitecture}\nСреда: {RuntimeInformation.FrameworkDescription}\nВремя: {DateTimeOffset.Now:O}\nЖурналы: {AppPaths.Logs}");MessageBox.Show("Диагностическая информация скопирована.","Qorgan",MessageBoxButton.OK,MessageBoxImage.Information);}
 /// <summary>
 /// The folder is created first so Explorer always opens an existing directory. CreateDirectory
 /// does nothing if it already exists.
 /// </summary>
 private static void OpenLogs(){Directory.CreateDirectory(AppPaths.Logs);Process.Start(new ProcessStartInfo("explorer.exe",AppPaths.Logs){UseShellExecute=true});}
}
