/*
 * Builds the main capture window, runs every capture mode and keeps a searchable thumbnail history
 * of the output folder. Capture buttons and global hotkeys both go through BeginCapture. It hides
 * the window, obtains bounds from an overlay, the screen or the saved last region, and then
 * stitches, records or grabs a bitmap. ProcessCapture or CaptureSaved copies or saves the result
 * and refreshes the history. The controls and SettingsStore.Current share state: control events
 * write to the settings through SaveSettings, and profile loads write back through
 * ApplyProfileToUi. The captureInProgress flag allows only one capture at a time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Microsoft.VisualBasic.FileIO;
using Image = System.Windows.Controls.Image;
using WIForms = System.Windows.Forms;

namespace WelsaTec.Capture
{
 /// <summary>
 /// Hotkey ids 101 (region) and 102 (active window) are registered for the whole window lifetime.
 /// Id 103 is registered only while a scrolling capture runs, and its message cancels that capture.
 /// </summary>
 public sealed class CaptureWindow:Window
 {
  readonly WrapPanel captureButtons=new WrapPanel();readonly WrapPanel history=new WrapPanel();
  readonly TextBox search=new TextBox();readonly TextBlock status=new TextBlock();
  readonly ComboBox delay=new ComboBox(),format=new ComboBox(),language=new ComboBox(),preset=new ComboBox();
  readonly CheckBox includeCursor=new CheckBox(),copyAfter=new CheckBox(),autoSave=new CheckBox(),openEditor=new CheckBox();
  readonly Button cancelCapture=new Button();
  /// <summary>
  /// Stays null until SourceInitialized. Every hotkey call checks it, so registration is skipped
  /// before the window has a native handle.
  /// </summary>
  HwndSource source;
  /// <summary>
  /// Set at the start of BeginCapture and cleared in its finally block. A button click or hotkey
  /// that arrives during a capture returns at once.
  /// </summary>
  bool captureInProgress;
  /// <summary>
  /// True only inside ApplyProfileToUi. SaveSettings returns immediately while it is set.
  /// </summary>
  bool applyingProfile;
  /// <summary>
  /// Created only for scrolling captures and disposed in BeginCapture's finally block. The Cancel
  /// button and hotkey 103 check it for null before cancelling.
  /// </summary>
  CancellationTokenSource captureCancellation;
  /// <summary>
  /// Counts how many history files are shown. Each "show more" click adds 120, and editing the
  /// search text resets it to 120.
  /// </summary>
  int historyLimit=120;
  public CaptureWindow()
  {
   // Every colour goes through Theme, so dark mode or high contrast is read once here. A theme
   // change appears only in a newly built window.
   Title=Localizer.T("app");FontFamily=new System.Windows.Media.FontFamily("Segoe UI");FontSize=16;Background=Theme(247,249,252,20,24,32);Foreground=Theme(31,45,72,235,240,248);
   MinWidth=384;
   MinHeight=336;
   // Sizes the window to the work area minus 48 and clamps it to 720–1180 by 560–780. For example,
   // a 1366-wide work area gives 1180, and a 700-wide one gives 720.
   Width=Math.Min(1180,Math.Max(720,SystemParameters.WorkArea.Width-48));Height=Math.Min(780,Math.Max(560,SystemParameters.WorkArea.Height-48));WindowStartupLocation=WindowStartupLocation.CenterScreen;
   // A missing or unreadable icon file is ignored and the default icon is kept.
   try{Icon=System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","app.ico"),UriKind.Absolute));}catch{}
   // On close, both permanent hotkeys are released and the settings are written once more.
   Content=BuildUi();SourceInitialized+=OnSourceInitialized;Closed+=delegate{if(source!=null){NativeMethods.UnregisterHotKey(source.Handle,101);NativeMethods.UnregisterHotKey(source.Handle,102);}SettingsStore.Save();};
  }
  UIElement BuildUi()
  {
   // The root grid has three rows: a header, a scrolling body and a bottom bar with status, Cancel
   // and the hotkey hints.
   Grid root=new Grid{Margin=new Thickness(18,14,18,12)};
   root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   Grid header=new Grid{Margin=new Thickness(0,0,0,12)};header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   header.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});header.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   StackPanel brand=new StackPanel();
   brand.Children.Add(new TextBlock{Text=Localizer.T("app"),FontSize=34,FontWeight=FontWeights.Bold,Foreground=Theme(26,39,68,244,247,252),TextWrapping=TextWrapping.Wrap});
   brand.Children.Add(new TextBlock{Text=Localizer.T("tagline"),FontSize=17,Foreground=Theme(82,94,117,178,190,211),Margin=new Thickness(2,2,0,0),TextWrapping=TextWrapping.Wrap});
   header.Children.Add(brand);
   Border privacy=new Border{Background=Theme(230,246,239,26,61,52),CornerRadius=new CornerRadius(6),Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,9,0,0)};
   privacy.Child=new TextBlock{Text=Localizer.T("privacy"),Foreground=Theme(31,107,76,166,235,204),FontSize=15,TextWrapping=TextWrapping.Wrap};Grid.SetRow(privacy,1);Grid.SetColumnSpan(privacy,2);header.Children.Add(privacy);root.Children.Add(header);
   // The body starts as two star columns (68:32). The SizeChanged handler below rearranges the
   // cards for narrow widths.
   Grid body=new Grid();body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(68,GridUnitType.Star)});body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(32,GridUnitType.Star)});
   body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});body.RowDefinitions.Add(new RowDefinition());body.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   var bodyScroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Content=body};Grid.SetRow(bodyScroll,1);root.Children.Add(bodyScroll);
   captureButtons.Margin=new Thickness(10,4,10,10);
   AddCapture(CaptureMode.Region,"region","select_all_off");AddCapture(CaptureMode.FullScreen,"fullscreen","desktop");AddCapture(CaptureMode.Monitor,"monitor","screenshot");AddCapture(CaptureMode.ActiveWindow,"active","window");AddCapture(CaptureMode.Window,"window","window");AddCapture(CaptureMode.FixedRegion,"fixed","square");AddCapture(CaptureMode.LastRegion,"last","arrow_redo");
   AddCapture(CaptureMode.Scrolling,"scrolling","arrow_down");AddCapture(CaptureMode.ScrollingHorizontal,"scrolling_horizontal","arrow_right");AddCapture(CaptureMode.RecordGif,"record_gif","play");AddCapture(CaptureMode.RecordMp4,"record_mp4","desktop");
   Border captureCard=Card(Localizer.T("capture"),captureButtons);captureCard.Margin=new Thickness(0,0,12,12);body.Children.Add(captureCard);
   DockPanel historyPanel=new DockPanel{Margin=new Thickness(12,4,12,12)};
   search.FontSize=16;search.Padding=new Thickness(8,7,8,7);search.Background=Theme(255,255,255,42,48,60);search.Foreground=Theme(31,45,72,240,244,250);search.ToolTip=Localizer.T("search");search.SetValue(AutomationProperties.NameProperty,Localizer.T("search"));search.TextChanged+=delegate{historyLimit=120;LoadHistory();};DockPanel.SetDock(search,System.Windows.Controls.Dock.Top);historyPanel.Children.Add(search);
   var historyScroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=Theme(255,255,255,30,35,45),Content=history};history.Margin=new Thickness(0,10,0,0);historyPanel.Children.Add(historyScroll);
   Border historyCard=Card(Localizer.T("history"),historyPanel);historyCard.Margin=new Thickness(0,0,12,0);Grid.SetRow(historyCard,1);body.Children.Add(historyCard);
   Grid settings=new Grid{Margin=new Thickness(14,5,14,14)};settings.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(44,GridUnitType.Star)});settings.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(56,GridUnitType.Star)});
   // The settings grid has nine rows: 0–3 for labelled combos, 4–7 for the four check boxes and 8
   // for the action buttons.
   for(int i=0;i<9;i++)settings.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   // The delay is matched by its string form. A stored value that is not in the list, such as 2,
   // makes FillCombo fall back to the first item, "0".
   FillCombo(delay,new object[]{"0","1","3","5","10"},SettingsStore.Current.DelaySeconds.ToString());FillCombo(format,new object[]{"PNG","JPEG","BMP","GIF","TIFF"},SettingsStore.Current.Format);
   // The preset list always starts on "custom" at index 0, and ApplyPreset ignores that index.
   FillCombo(language,Localizer.Languages.Cast<object>().ToArray(),SettingsStore.Current.Language);FillCombo(preset,new object[]{Localizer.T("custom"),Localizer.T("quick_copy"),Localizer.T("documentation"),Localizer.T("private_edit"),Localizer.T("archive")},null);preset.SelectedIndex=0;
   AddSetting(settings,0,Localizer.T("preset"),preset);AddSetting(settings,1,Localizer.T("delay"),delay);AddSetting(settings,2,Localizer.T("format"),format);AddSetting(settings,3,Localizer.T("language"),language);
   includeCursor.Content=Localizer.T("cursor");includeCursor.IsChecked=SettingsStore.Current.IncludeCursor;copyAfter.Content=Localizer.T("copy");copyAfter.IsChecked=SettingsStore.Current.CopyAfterCapture;
   autoSave.Content=Localizer.T("autosave");autoSave.IsChecked=SettingsStore.Current.SaveAfterCapture;openEditor.Content=Localizer.T("editor");openEditor.IsChecked=SettingsStore.Current.OpenEditor;
   // Check boxes save on Click. Click fires only on user interaction, so setting IsChecked in code
   // does not save by itself.
   int r=4;foreach(CheckBox c in new[]{includeCursor,copyAfter,autoSave,openEditor}){c.Margin=new Thickness(0,7,0,7);c.FontSize=15;c.Foreground=Theme(31,45,72,240,244,250);Grid.SetRow(c,r++);Grid.SetColumnSpan(c,2);settings.Children.Add(c);c.Click+=SaveSettings;}
   WrapPanel actions=new WrapPanel();actions.Children.Add(ActionButton(Localizer.T("browse"),"folder_add",ChooseFolder));actions.Children.Add(ActionButton(Localizer.T("options"),"settings",ShowOptions));actions.Children.Add(ActionButton(Localizer.T("save_profile"),"save",SaveProfile));actions.Children.Add(ActionButton(Localizer.T("load_profile"),"folder_add",LoadProfile));actions.Children.Add(ActionButton(Localizer.T("diagnostics"),"question_circle",OpenDiagnostics));
   Grid.SetRow(actions,8);Grid.SetColumnSpan(actions,2);settings.Children.Add(actions);
   Border settingsCard=Card(Localizer.T("settings"),settings);Grid.SetColumn(settingsCard,1);Grid.SetRowSpan(settingsCard,2);body.Children.Add(settingsCard);
   // Below 900 px the second column collapses to zero and the cards stack in column 0 in the order
   // capture, settings, history. At 900 px or wider the settings card spans both rows of column 1.
   SizeChanged+=delegate{bool narrow=ActualWidth<900;body.ColumnDefinitions[0].Width=narrow?new GridLength(1,GridUnitType.Star):new GridLength(68,GridUnitType.Star);body.ColumnDefinitions[1].Width=narrow?new GridLength(0):new GridLength(32,GridUnitType.Star);
    Grid.SetColumn(captureCard,0);Grid.SetColumn(historyCard,0);Grid.SetColumn(settingsCard,narrow?0:1);Grid.SetRow(captureCard,0);Grid.SetRow(settingsCard,narrow?1:0);Grid.SetRow(historyCard,narrow?2:1);Grid.SetRowSpan(settingsCard,narrow?1:2);
    historyCard.MinHeight=narrow?260:220;settingsCard.Margin=narrow?new Thickness(0,0,12,12):new Thickness(0);};
   status.Text=Localizer.T("ready");status.Foreground=Theme(82,94,117,187,197,216);status.FontSize=14;
   var bottom=new Grid{Margin=new Thickness(0,10,0,0)};
   bottom.ColumnDefinitions.Add(new ColumnDefinition());bottom.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});bottom.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   bottom.Children.Add(status);cancelCapture.Content=Localizer.T("cancel");cancelCapture.FontSize=14;cancelCapture.MinWidth=90;cancelCapture.MinHeight=34;cancelCapture.Visibility=Visibility.Collapsed;
   // Cancel is hidden until a scrolling capture makes it visible. The hint text is built once, so
   // hotkeys changed later are not reflected until the window is rebuilt.
   cancelCapture.SetValue(AutomationProperties.NameProperty,Localizer.T("cancel"));cancelCapture.Click+=delegate{if(captureCancellation!=null)captureCancellation.Cancel();};Grid.SetColumn(cancelCapture,1);bottom.Children.Add(cancelCapture);TextBlock key=new TextBlock{Text=HotkeyLabel(SettingsStore.Current.RegionHotkey)+": "+Localizer.T("region")+" · "+HotkeyLabel(SettingsStore.Current.ActiveWindowHotkey)+": "+Localizer.T("active"),Foreground=Theme(112,122,142,159,171,195),FontSize=13,Margin=new Thickness(12,8,0,0),TextWrapping=TextWrapping.Wrap};Grid.SetColumn(key,2);bottom.Children.Add(key);
   Grid.SetRow(bottom,2);root.Children.Add(bottom);
   // The handlers are attached after the combos are filled, so their initial selection does not
   // trigger a save or a language change.
   delay.SelectionChanged+=SaveSettings;format.SelectionChanged+=SaveSettings;language.SelectionChanged+=ChangeLanguage;preset.SelectionChanged+=ApplyPreset;LoadHistory();return root;
  }
  /// <summary>
  /// Wraps content in a rounded, bordered panel with the heading docked on top.
  /// </summary>
  Border Card(string heading,UIElement content)
  {DockPanel panel=new DockPanel();TextBlock title=new TextBlock{Text=heading,FontSize=21,FontWeight=FontWeights.SemiBold,Foreground=Theme(31,45,72,238,242,249),Margin=new Thickness(16,13,10,7)};DockPanel.SetDock(title,System.Windows.Controls.Dock.Top);panel.Children.Add(title);panel.Children.Add(content);
   return new Border{Background=Theme(255,255,255,30,35,45),BorderBrush=Theme(222,228,238,67,77,96),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Child=panel};}
  /// <summary>
  /// The icon is optional; when LoadPng returns null, only the label is shown. Each button awaits
  /// BeginCapture for its own mode.
  /// </summary>
  void AddCapture(CaptureMode mode,string key,string icon)
  {Button b=new Button{Width=138,MinHeight=82,Margin=new Thickness(5),Padding=new Thickness(7,5,7,5),Background=Theme(244,247,252,42,48,61),Foreground=Theme(31,45,72,240,244,250),BorderBrush=Theme(205,215,230,79,91,112),Cursor=Cursors.Hand,FontSize=15};StackPanel sp=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};var image=LoadPng(icon,24);if(image!=null)sp.Children.Add(new Image{Source=image,Width=24,Height=24,Margin=new Thickness(0,0,0,3)});sp.Children.Add(new TextBlock{Text=Localizer.T(key),TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,Width=118});b.Content=sp;b.SetValue(AutomationProperties.NameProperty,Localizer.T(key));b.Click+=async delegate{await BeginCapture(mode);};captureButtons.Children.Add(b);}
  Button ActionButton(string text,string icon,RoutedEventHandler click)
  {Button b=new Button{MinWidth=112,Height=42,Margin=new Thickness(0,10,8,0),Padding=new Thickness(10,4,10,4),Background=Theme(255,255,255,42,48,61),Foreground=Theme(31,45,72,240,244,250),BorderBrush=Theme(195,205,221,79,91,112),Cursor=Cursors.Hand,FontSize=15};StackPanel sp=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};var image=LoadPng(icon,20);if(image!=null)sp.Children.Add(new Image{Source=image,Width=20,Height=20,Margin=new Thickness(0,0,7,0)});sp.Children.Add(new TextBlock{Text=text,VerticalAlignment=VerticalAlignment.Center});b.Content=sp;b.SetValue(AutomationProperties.NameProperty,text);b.Click+=click;return b;}
  /// <summary>
  /// SelectedItem is matched by object equality. When nothing matches and the list is not empty,
  /// the first item is selected.
  /// </summary>
  static void FillCombo(ComboBox box,object[] values,object selected)
  {box.Items.Clear();foreach(var v in values)box.Items.Add(v);box.SelectedItem=selected;if(box.SelectedIndex<0&&box.Items.Count>0)box.SelectedIndex=0;box.FontSize=15;box.MinHeight=38;}
  /// <summary>
  /// Puts the label in column 0 and the control in column 1 of the given row. The label also
  /// becomes the control's automation name.
  /// </summary>
  static void AddSetting(Grid grid,int row,string label,Control control)
  {TextBlock text=new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center,FontSize=15,Margin=new Thickness(0,5,6,5)};Grid.SetRow(text,row);grid.Children.Add(text);control.Margin=new Thickness(4,5,0,5);control.SetValue(AutomationProperties.NameProperty,label);Grid.SetRow(control,row);Grid.SetColumn(control,1);grid.Children.Add(control);}
  async Task BeginCapture(CaptureMode mode)
  {
   // SaveSettings runs first, so the capture uses exactly what the controls show, even if a change
   // event was missed.
   if(captureInProgress)return;captureInProgress=true;SaveSettings(null,null);status.Text=Localizer.T("capturing");Stopwatch timer=Stopwatch.StartNew();LocalDiagnostics.Write("start",mode);
   try
   {
    if(SettingsStore.Current.DelaySeconds>0)await Task.Delay(SettingsStore.Current.DelaySeconds*1000);
    // The window is hidden before grabbing, and the 180 ms pause gives it time to leave the screen
    // so it is not captured.
    Hide();await Task.Delay(180);
    Rectangle bounds=Rectangle.Empty;
    // These modes need an interactive selection. Cancelling the overlay returns early, and the
    // finally block still shows the window again.
    if(mode==CaptureMode.Region||mode==CaptureMode.Window||mode==CaptureMode.FixedRegion||mode==CaptureMode.Scrolling||mode==CaptureMode.ScrollingHorizontal||mode==CaptureMode.RecordGif||mode==CaptureMode.RecordMp4)
    {using(CaptureOverlay overlay=new CaptureOverlay(mode,SettingsStore.Current.FixedWidth,SettingsStore.Current.FixedHeight)){if(overlay.ShowDialog()!=WIForms.DialogResult.OK)return;bounds=overlay.SelectedBounds;}}
    else if(mode==CaptureMode.FullScreen)bounds=CaptureEngine.VirtualBounds;else if(mode==CaptureMode.Monitor)bounds=WIForms.Screen.FromPoint(WIForms.Cursor.Position).Bounds;
    else if(mode==CaptureMode.ActiveWindow)bounds=CaptureEngine.ActiveWindowBounds();else if(mode==CaptureMode.LastRegion){if(SettingsStore.Current.LastRegion.IsEmpty)
      {MessageBox.Show(Localizer.T("no_last"),Localizer.T("app"));return;}bounds=SettingsStore.Current.LastRegion;}
    // A selection smaller than 2×2 is dropped silently. Every other selection is stored as
    // LastRegion before capture, so a later failure still leaves it reusable.
    if(bounds.Width<2||bounds.Height<2)return;SettingsStore.Current.LastRegion=bounds;SettingsStore.Save();
    if(mode==CaptureMode.Scrolling||mode==CaptureMode.ScrollingHorizontal)
    {
     Bitmap scrolled=null;
     status.Text=Localizer.T("stitching");
     captureCancellation=new CancellationTokenSource();
     cancelCapture.Visibility=Visibility.Visible;
     if(source!=null)NativeMethods.RegisterHotKey(source.Handle,103,0,27);
     // The Progress is created on the UI thread, so reports from the worker post back and can
     // update status safely. For example, 7 of 40 frames shows "stitching  7/40".
     var scrollProgress=new Progress<int>(value=>status.Text=Localizer.T("stitching")+"  "+value+"/"+SettingsStore.Current.MaximumScrollFrames);
     // Stitching runs on a worker task so the UI thread stays free to handle the Cancel button and
     // hotkey 103. A cancellation surfaces as OperationCanceledException in the catch below.
     scrolled=await Task.Run(()=>mode==CaptureMode.ScrollingHorizontal
      ?AdvancedCapture.CaptureScrollingHorizontal(bounds,SettingsStore.Current.MaximumScrollFrames,captureCancellation.Token,(done,total)=>((IProgress<int>)scrollProgress).Report(done))
      :AdvancedCapture.CaptureScrolling(bounds,SettingsStore.Current.MaximumScrollFrames,captureCancellation.Token,(done,total)=>((IProgress<int>)scrollProgress).Report(done)));
     // ProcessCapture takes ownership of the copy and disposes it; the stitched original is
     // disposed here.
     try{ProcessCapture(new Bitmap(scrolled));}finally{scrolled.Dispose();}
     return;
    }
    if(mode==CaptureMode.RecordGif)
    {
     // The recording is written to a temporary path and committed only on success. On failure the
     // partial file is deleted and the exception is rethrown to the outer handlers.
     string temporaryGif=ImageFiles.CreateTemporaryPath();status.Text=Localizer.T("recording");
     try
     {
      AdvancedCapture.RecordGif(bounds,temporaryGif,SettingsStore.Current.GifSeconds,SettingsStore.Current.GifFramesPerSecond,SettingsStore.Current.IncludeCursor);
      CaptureSaved(ImageFiles.CommitTemporary(temporaryGif,"GIF"));
     }
     catch
     {
      try{if(File.Exists(temporaryGif))File.Delete(temporaryGif);}catch{}
      throw;
     }
     return;
    }
    if(mode==CaptureMode.RecordMp4)
    {
     // The MP4 temporary file is placed inside the output folder under a unique dot-prefixed name.
     // It follows the same delete-and-rethrow pattern as the GIF branch.
     string temporaryMp4=Path.Combine(SettingsStore.Current.OutputFolder,".welsatec-capture-"+Guid.NewGuid().ToString("N")+".tmp.mp4");status.Text=Localizer.T("recording");
     try
     {
      AdvancedCapture.RecordMp4(bounds,temporaryMp4,SettingsStore.Current.Mp4Seconds,SettingsStore.Current.Mp4FramesPerSecond,SettingsStore.Current.IncludeCursor,SettingsStore.Current.AudioSource);
      CaptureSaved(ImageFiles.CommitTemporary(temporaryMp4,"MP4"));
     }
     catch
     {
      try{if(File.Exists(temporaryMp4))File.Delete(temporaryMp4);}catch{}
      throw;
     }
     return;
    }
    // The engine bitmap is copied, and ProcessCapture owns the copy, while the using block
    // disposes the original.
    using(var captured=CaptureEngine.Capture(bounds,SettingsStore.Current.IncludeCursor))ProcessCapture(new Bitmap(captured));
   }catch(OperationCanceledException ex){status.Text=Localizer.T("cancel");LocalDiagnostics.Write("cancel",mode,timer.ElapsedMilliseconds,ex);}
   catch(Exception ex){LocalDiagnostics.Write("failure",mode,timer.ElapsedMilliseconds,ex);MessageBox.Show(Localizer.T("error")+Environment.NewLine+ex.Message,Localizer.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}
   finally
   {timer.Stop();LocalDiagnostics.Write("complete",mode,timer.ElapsedMilliseconds);if(source!=null)NativeMethods.UnregisterHotKey(source.Handle,103);if(captureCancellation!=null){captureCancellation.Dispose();captureCancellation=null;}cancelCapture.Visibility=Visibility.Collapsed;Show();Activate();captureInProgress=false;if(status.Text!=Localizer.T("cancel"))status.Text=Localizer.T("ready");}
  }
  /// <summary>
  /// Owns the bitmap. It is disposed and the history is reloaded even if the clipboard, saving or
  /// the editor throws. The editor receives the saved path, or null when auto-save is off.
  /// </summary>
  void ProcessCapture(Bitmap bitmap)
  {
   string saved=null;try
   {
    if(SettingsStore.Current.CopyAfterCapture)WIForms.Clipboard.SetImage(bitmap);
    if(SettingsStore.Current.SaveAfterCapture){saved=ImageFiles.SaveNew(bitmap);status.Text=string.Format(Localizer.T("saved"),saved);}
    if(SettingsStore.Current.OpenEditor)using(EditorForm editor=new EditorForm(bitmap,saved))editor.ShowDialog();
   }
   finally{bitmap.Dispose();LoadHistory();}
  }
  /// <summary>
  /// Used for recordings, which are already files, so the clipboard receives a file drop list
  /// rather than an image.
  /// </summary>
  void CaptureSaved(string path)
  {status.Text=string.Format(Localizer.T("saved"),path);if(SettingsStore.Current.CopyAfterCapture)WIForms.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection{path});LoadHistory();}
  /// <summary>
  /// Rebuilds the history panel from the files in the output folder. Any error leaves the panel
  /// empty rather than surfacing.
  /// </summary>
  void LoadHistory()
  {history.Children.Clear();try
   {
    Directory.CreateDirectory(SettingsStore.Current.OutputFolder);
    string query=search.Text==null?"":search.Text.Trim();
    // Keeps image and MP4 files whose name contains the trimmed search text, ignoring case, with
    // the newest last-write time first. An empty query keeps every such file.
    string[] all=Directory.GetFiles(SettingsStore.Current.OutputFolder).Where(IsHistoryItem).Where(path=>query.Length==0||Path.GetFileName(path).IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0).OrderByDescending(File.GetLastWriteTime).ToArray();
    string[] files=all.Take(historyLimit).ToArray();
    if(files.Length==0)history.Children.Add(new TextBlock{Text=Localizer.T("empty"),Foreground=Brush(100,112,134),Margin=new Thickness(12)});
    foreach(var file in files)history.Children.Add(HistoryButton(file));
    // With 300 matches and a limit of 120, the button shows 180 remaining. One click raises the
    // limit to 240 and leaves 60.
    if(all.Length>files.Length)
    {
     Button more=ActionButton(string.Format(Localizer.T("show_more"),all.Length-files.Length),"arrow_down",delegate{historyLimit+=120;LoadHistory();});
     more.Margin=new Thickness(7);history.Children.Add(more);
    }
   }catch{}
  }
  Button HistoryButton(string path)
  {
   Button b=new Button{Width=210,Height=174,Margin=new Thickness(7),Background=Theme(247,249,252,42,48,61),Foreground=Theme(31,45,72,240,244,250),BorderBrush=Theme(215,223,235,79,91,112),Padding=new Thickness(8),ToolTip=path};
   // MP4 entries get a play icon instead of a decoded thumbnail. Clicking one hands the path to
   // Process.Start instead of opening the editor, and their menu has no Edit item.
   bool video=Path.GetExtension(path).Equals(".mp4",StringComparison.OrdinalIgnoreCase);
   StackPanel sp=new StackPanel();var thumb=video?LoadPng("play",32):LoadBitmap(path);if(thumb!=null)sp.Children.Add(new Image{Source=thumb,Width=video?64:186,Height=112,Stretch=System.Windows.Media.Stretch.Uniform});
   sp.Children.Add(new TextBlock{Text=Path.GetFileName(path),TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,7,0,0),TextAlignment=TextAlignment.Center});
   b.Content=sp;b.SetValue(AutomationProperties.NameProperty,Path.GetFileName(path));b.Click+=delegate{if(video)Process.Start(path);else OpenEditor(path);};
   // The menu uses explorer's /select switch to open the containing folder with the file
   // highlighted.
   ContextMenu cm=new ContextMenu();if(!video)cm.Items.Add(MenuItem(Localizer.T("edit"),()=>OpenEditor(path)));cm.Items.Add(MenuItem(Localizer.T("copy_path"),()=>WIForms.Clipboard.SetText(path)));cm.Items.Add(MenuItem(Localizer.T("open_folder"),()=>Process.Start("explorer.exe","/select,\""+path+"\"")));cm.Items.Add(MenuItem(Localizer.T("delete"),()=>DeleteFile(path)));b.ContextMenu=cm;return b;
  }
  static MenuItem MenuItem(string text,Action action){MenuItem item=new MenuItem{Header=text};item.Click+=delegate{action();};return item;}
  /// <summary>
  /// The file is copied into a fresh Bitmap and the FromFile image is disposed at once. This
  /// releases GDI+'s hold on the file so the editor can save back to the same path.
  /// </summary>
  void OpenEditor(string path)
  {try{Bitmap copy;using(System.Drawing.Image original=System.Drawing.Image.FromFile(path))copy=new Bitmap(original);using(copy)using(EditorForm editor=new EditorForm(copy,path))editor.ShowDialog();LoadHistory();}catch(Exception ex){MessageBox.Show(ex.Message);}}
  /// <summary>
  /// The file goes to the recycle bin rather than being removed outright, and only error dialogs
  /// are shown.
  /// </summary>
  void DeleteFile(string path)
  {try{Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,UIOption.OnlyErrorDialogs,RecycleOption.SendToRecycleBin);LoadHistory();}catch(Exception ex){MessageBox.Show(ex.Message);}}
  /// <summary>
  /// Compares the lower-cased extension, so ".PNG" and ".png" both count.
  /// </summary>
  static bool IsHistoryItem(string path)
  {string extension=Path.GetExtension(path).ToLowerInvariant();return extension==".png"||extension==".jpg"||extension==".jpeg"||extension==".bmp"||extension==".gif"||extension==".tif"||extension==".tiff"||extension==".mp4";}
  void ChooseFolder(object sender,RoutedEventArgs e)
  {using(WIForms.FolderBrowserDialog dialog=new WIForms.FolderBrowserDialog{SelectedPath=SettingsStore.Current.OutputFolder,Description=Localizer.T("folder")})if(dialog.ShowDialog()==WIForms.DialogResult.OK){SettingsStore.Current.OutputFolder=dialog.SelectedPath;SettingsStore.Save();LoadHistory();}}
  void OpenDiagnostics(object sender,RoutedEventArgs e)
  {try{Directory.CreateDirectory(LocalDiagnostics.Folder);Process.Start("explorer.exe","/select,\""+LocalDiagnostics.PathName+"\"");}catch(Exception ex){MessageBox.Show(ex.Message,Localizer.T("app"));}}
  /// <summary>
  /// The old hotkey strings are kept so CommitHotkeys can restore them if the new ones cannot be
  /// registered.
  /// </summary>
  void ShowOptions(object sender,RoutedEventArgs e)
  {string oldRegion=SettingsStore.Current.RegionHotkey,oldActive=SettingsStore.Current.ActiveWindowHotkey;using(OptionsForm form=new OptionsForm())if(form.ShowDialog()==WIForms.DialogResult.OK){if(!CommitHotkeys(oldRegion,oldActive))MessageBox.Show(Localizer.T("hotkey_conflict"),Localizer.T("app"));SettingsStore.Save();LoadHistory();}}
  void SaveProfile(object sender,RoutedEventArgs e)
  {
   // The current control state is stored first so the saved profile matches what is on screen.
   SaveSettings(null,null);
   using(WIForms.SaveFileDialog dialog=new WIForms.SaveFileDialog{Title=Localizer.T("save_profile"),Filter="WelsaTec Capture profile (*.uvcapture)|*.uvcapture",DefaultExt="uvcapture",AddExtension=true,FileName="My capture workflow.uvcapture",InitialDirectory=SettingsStore.Current.OutputFolder})
    if(dialog.ShowDialog()==WIForms.DialogResult.OK)
    {try{CaptureProfileStore.Save(dialog.FileName,SettingsStore.Current);status.Text=Localizer.T("profile_saved");}catch(Exception ex){MessageBox.Show(ex.Message,Localizer.T("app"));}}
  }
  void LoadProfile(object sender,RoutedEventArgs e)
  {
   using(WIForms.OpenFileDialog dialog=new WIForms.OpenFileDialog{Title=Localizer.T("load_profile"),Filter="WelsaTec Capture profile (*.uvcapture)|*.uvcapture",InitialDirectory=SettingsStore.Current.OutputFolder})
    if(dialog.ShowDialog()==WIForms.DialogResult.OK)
    {
     try
     {string oldRegion=SettingsStore.Current.RegionHotkey,oldActive=SettingsStore.Current.ActiveWindowHotkey;AppSettings loaded=CaptureProfileStore.Load(dialog.FileName);SettingsStore.Current=loaded;if(!CommitHotkeys(oldRegion,oldActive))MessageBox.Show(Localizer.T("hotkey_conflict"),Localizer.T("app"));ApplyProfileToUi();SettingsStore.Save();status.Text=Localizer.T("profile_loaded");}
     catch(Exception ex){MessageBox.Show(ex.Message,Localizer.T("app"));}
    }
  }
  /// <summary>
  /// SaveSettings is held off while the controls are set, so their change events do not write the
  /// old values still shown over the loaded profile.
  /// </summary>
  void ApplyProfileToUi()
  {applyingProfile=true;delay.SelectedItem=SettingsStore.Current.DelaySeconds.ToString();format.SelectedItem=SettingsStore.Current.Format;language.SelectedItem=SettingsStore.Current.Language;includeCursor.IsChecked=SettingsStore.Current.IncludeCursor;copyAfter.IsChecked=SettingsStore.Current.CopyAfterCapture;autoSave.IsChecked=SettingsStore.Current.SaveAfterCapture;openEditor.IsChecked=SettingsStore.Current.OpenEditor;applyingProfile=false;LoadHistory();}
  /// <summary>
  /// Re-registers both hotkeys from the current settings. If either fails, both are released, the
  /// old strings are restored and re-registered, and false is returned. Without a window handle it
  /// returns true and changes nothing.
  /// </summary>
  bool CommitHotkeys(string oldRegion,string oldActive)
  {
   if(source==null)return true;NativeMethods.UnregisterHotKey(source.Handle,101);NativeMethods.UnregisterHotKey(source.Handle,102);
   bool region=RegisterConfiguredHotkey(101,SettingsStore.Current.RegionHotkey);bool active=RegisterConfiguredHotkey(102,SettingsStore.Current.ActiveWindowHotkey);
   if(region&&active)return true;
   NativeMethods.UnregisterHotKey(source.Handle,101);NativeMethods.UnregisterHotKey(source.Handle,102);SettingsStore.Current.RegionHotkey=oldRegion;SettingsStore.Current.ActiveWindowHotkey=oldActive;RegisterConfiguredHotkey(101,oldRegion);RegisterConfiguredHotkey(102,oldActive);return false;
  }
  void ApplyPreset(object sender,SelectionChangedEventArgs e)
  {
   // Index 0 is "custom" and leaves the check boxes alone. Indexes 1–4 are quick copy,
   // documentation, private edit and archive, with the last one handled by the final else.
   if(preset.SelectedIndex<=0)return;
   if(preset.SelectedIndex==1){copyAfter.IsChecked=true;autoSave.IsChecked=false;openEditor.IsChecked=false;includeCursor.IsChecked=true;}
   else if(preset.SelectedIndex==2){copyAfter.IsChecked=true;autoSave.IsChecked=true;openEditor.IsChecked=true;includeCursor.IsChecked=true;}
   else if(preset.SelectedIndex==3){copyAfter.IsChecked=true;autoSave.IsChecked=false;openEditor.IsChecked=true;includeCursor.IsChecked=false;}
   else{copyAfter.IsChecked=false;autoSave.IsChecked=true;openEditor.IsChecked=false;includeCursor.IsChecked=false;}
   // Setting IsChecked in code does not raise Click, so the new flags are saved here explicitly.
   SaveSettings(sender,e);
  }
  /// <summary>
  /// A delay that fails to parse keeps the stored value. The check boxes map unchecked or
  /// indeterminate to false.
  /// </summary>
  void SaveSettings(object sender,EventArgs e)
  {if(applyingProfile)return;int seconds;if(delay.SelectedItem!=null&&int.TryParse(delay.SelectedItem.ToString(),out seconds))SettingsStore.Current.DelaySeconds=seconds;if(format.SelectedItem!=null)SettingsStore.Current.Format=format.SelectedItem.ToString();
   SettingsStore.Current.IncludeCursor=includeCursor.IsChecked==true;SettingsStore.Current.CopyAfterCapture=copyAfter.IsChecked==true;SettingsStore.Current.SaveAfterCapture=autoSave.IsChecked==true;SettingsStore.Current.OpenEditor=openEditor.IsChecked==true;SettingsStore.Save();}
  /// <summary>
  /// Ignored before the window has loaded. Labels are built once in BuildUi, so the new language
  /// appears only after a restart, which the message asks for.
  /// </summary>
  void ChangeLanguage(object sender,SelectionChangedEventArgs e)
  {if(!IsLoaded||language.SelectedItem==null)return;SettingsStore.Current.Language=language.SelectedItem.ToString();SettingsStore.Save();Localizer.SetLanguage(SettingsStore.Current.Language);MessageBox.Show(Localizer.T("restart_language"),Localizer.T("app"));}
  /// <summary>
  /// Hooks WndProc into the native message loop and registers the two configured hotkeys. A failure
  /// only changes the status text.
  /// </summary>
  void OnSourceInitialized(object sender,EventArgs e)
  {source=HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);source.AddHook(WndProc);
   bool region=RegisterConfiguredHotkey(101,SettingsStore.Current.RegionHotkey);
   bool active=RegisterConfiguredHotkey(102,SettingsStore.Current.ActiveWindowHotkey);
   if(!region||!active)status.Text=Localizer.T("hotkey_conflict");}
  bool RegisterConfiguredHotkey(int id,string value)
  {
   // A null, blank or "Disabled" value counts as success without registering anything. Only the
   // prefix picks the modifier (Alt 1, Ctrl 2, Shift 4), and the key code passed below is the same
   // for every value.
   if(source==null||string.IsNullOrWhiteSpace(value)||value=="Disabled")return true;uint modifier=0;if(value.StartsWith("Alt+"))modifier=1;else if(value.StartsWith("Ctrl+"))modifier=2;else if(value.StartsWith("Shift+"))modifier=4;
   return NativeMethods.RegisterHotKey(source.Handle,id,modifier,44);
  }
  static string HotkeyLabel(string value)
  {return string.IsNullOrWhiteSpace(value)||value=="Disabled"?Localizer.T("disabled"):value;}
  /// <summary>
  /// async void lets WndProc start a capture and return without waiting. BeginCapture's own flag
  /// still blocks overlapping captures.
  /// </summary>
  async void QueueHotkeyCapture(CaptureMode mode) { await BeginCapture(mode); }
 /// <summary>
 /// For the hotkey message, wParam carries the registered id. Id 103 cancels only when a scrolling
 /// capture has created a token source. Every other message is left unhandled.
 /// </summary>
 nint WndProc(nint hwnd,int message,IntPtr wParam,nint lParam,ref bool handled)
 {if(message==0x0312){handled=true;if(wParam.ToInt32()==101)QueueHotkeyCapture(CaptureMode.Region);else if(wParam.ToInt32()==102)QueueHotkeyCapture(CaptureMode.ActiveWindow);else if(wParam.ToInt32()==103&&captureCancellation!=null)captureCancellation.Cancel();} return IntPtr.Zero;}
  static System.Windows.Media.SolidColorBrush Brush(byte r,byte g,byte b){var result=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r,g,b));result.Freeze();return result;}
  /// <summary>
  /// The first triplet is the light colour and the second is the dark colour. Dark mode or system
  /// high contrast picks the dark one.
  /// </summary>
  static System.Windows.Media.SolidColorBrush Theme(byte lr,byte lg,byte lb,byte dr,byte dg,byte db){return SettingsStore.Current.DarkTheme||SystemParameters.HighContrast?Brush(dr,dg,db):Brush(lr,lg,lb);}
  /// <summary>
  /// Icons are looked up under the light or dark folder by the same rule Theme uses. For example,
  /// "play" at size 32 becomes play-32.png, and a missing file yields null.
  /// </summary>
  static BitmapSource LoadPng(string name,int size)
  {string mode=SettingsStore.Current.DarkTheme||SystemParameters.HighContrast?"dark":"light";return LoadBitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","icons",mode,name+"-"+size+".png"));}
  static BitmapSource LoadBitmap(string path)
  {
   // OnLoad reads the file fully so it is not kept open, which lets it be deleted or overwritten
   // later. DecodePixelWidth 240 keeps thumbnails small, and Freeze makes the image shareable. Any
   // failure returns null.
   try{if(!File.Exists(path))return null;BitmapImage image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new Uri(path,UriKind.Absolute);image.DecodePixelWidth=240;image.EndInit();image.Freeze();return image;}catch{return null;}
  }
 }
}
