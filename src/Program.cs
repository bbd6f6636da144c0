/*
 * Plays the audio files of one folder, one at a time, so each can be sorted. Yes keeps the track
 * and moves on, no moves the file into a reject folder, and undo reverses the last decision. Main
 * builds the window from an embedded XAML string, stores its named controls in static fields and
 * wires events; on Loaded it builds the two needle meters, reads settings, applies skin and
 * language, then opens the start folder. Every method shares the static state: LoadFolder fills
 * files and subdirs, RefreshList mirrors them into fileList with listMap mapping each row back,
 * and LoadCurrent plays files[idx]. Two dispatcher timers poll the MediaPlayer for the time and
 * seek display and move the needles from levels read off the VuMeter object.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace AudioPreview4dj {
    public static class Program {
        /// <summary>
        /// Main parses this markup at runtime with XamlReader.Parse, so each x:Name must match a
        /// FindName lookup in Main and the control type it is cast to there. The seek slider's
        /// 0..1000 range is the per-mille scale that UpdateTime and seek.ValueChanged convert to
        /// and from milliseconds. Many colours set here are replaced by ApplySkin once the window
        /// has loaded.
        /// </summary>
        const string MAIN_XAML = @"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
  Title='Audio Preview 4dj  by Autore   V2.0' Height='730' Width='850' MinWidth='740' MinHeight='560' WindowStartupLocation='CenterScreen' Background='#161A24'>
  <Window.Resources>
    <Style TargetType='Button'>
      <Setter Property='Background' Value='#2A3142'/>
      <Setter Property='Foreground' Value='#E8EAF0'/>
      <Setter Property='BorderThickness' Value='0'/>
      <Setter Property='Padding' Value='10,4'/>
      <Setter Property='FontSize' Value='13'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='10' Padding='{TemplateBinding Padding}' TextBlock.Foreground='{TemplateBinding Foreground}' SnapsToDevicePixels='True'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.85'/></Trigger>
              <Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.68'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='bigSeek' TargetType='Slider'>
      <Setter Property='Height' Value='32'/>
      <Setter Property='IsMoveToPointEnabled' Value='True'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Slider'>
            <Grid>
              <Border Height='10' CornerRadius='5' Background='#2A3142' VerticalAlignment='Center' Margin='12,0'/>
              <Track x:Name='PART_Track'>
                <Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent' Height='32'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
                <Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent' Height='32'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
                <Track.Thumb><Thumb Width='24' Height='24'><Thumb.Template><ControlTemplate TargetType='Thumb'><Ellipse Width='24' Height='24' Fill='#E8EAF0' Stroke='#4F7CD6' StrokeThickness='2'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
              </Track>
            </Grid>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Window.Resources>
  <Grid Margin='16'>
    <Grid.ColumnDefinitions><ColumnDefinition Width='270'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
    <DockPanel Grid.Column='0' Margin='0,0,14,0'>
      <StackPanel DockPanel.Dock='Top'>
        <DockPanel LastChildFill='True' Margin='0,0,0,6'>
          <Button x:Name='navBack' Content='&#x2190;' Width='32' Height='28' DockPanel.Dock='Left' Margin='0,0,2,0' FontSize='14'/>
          <Button x:Name='navFwd' Content='&#x2192;' Width='32' Height='28' DockPanel.Dock='Left' Margin='0,0,4,0' FontSize='14'/>
          <Button x:Name='navOpen' Content='Apri' Width='48' Height='28' DockPanel.Dock='Right' Margin='4,0,0,0'/>
          <Border x:Name='addrBorder' Background='#1E2433' CornerRadius='5' BorderBrush='#2E3647' BorderThickness='1' Padding='4,0'>
            <ScrollViewer HorizontalScrollBarVisibility='Hidden' VerticalScrollBarVisibility='Disabled'>
              <StackPanel x:Name='breadcrumb' Orientation='Horizontal' VerticalAlignment='Center'/>
            </ScrollViewer>
          </Border>
        </DockPanel>
        <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
          <Button x:Name='qDesktop' Content='Desktop' Height='24' Margin='0,0,4,0' Padding='7,0' FontSize='11'/>
          <Button x:Name='qMusic' Content='Musica' Height='24' Margin='0,0,4,0' Padding='7,0' FontSize='11'/>
          <Button x:Name='qDown' Content='Download' Height='24' Padding='7,0' FontSize='11'/>
        </StackPanel>
      </StackPanel>
      <StackPanel DockPanel.Dock='Bottom' Margin='0,6,0,0'>
        <DockPanel Margin='0,0,0,3'>
          <Button x:Name='destOpen' Content='...' DockPanel.Dock='Right' Width='28' Height='22' Margin='4,0,0,0' FontSize='11'/>
          <TextBlock x:Name='destLabel' Foreground='#9AA3B2' FontSize='11' VerticalAlignment='Center' TextTrimming='CharacterEllipsis' Text='Destinazione'/>
        </DockPanel>
        <Border CornerRadius='8' Background='#1E2433' BorderBrush='#2E3647' BorderThickness='1' MaxHeight='170'>
          <ListBox x:Name='destList' Background='Transparent' Foreground='#E8EAF0' BorderThickness='0' FontSize='12' Margin='2'/>
        </Border>
      </StackPanel>
      <Border CornerRadius='10' Background='#1E2433' BorderBrush='#2E3647' BorderThickness='1'>
        <ListBox x:Name='fileList' Background='Transparent' Foreground='#E8EAF0' BorderThickness='0' FontSize='12.5' Margin='3'/>
      </Border>
    </DockPanel>
    <StackPanel Grid.Column='1'>
      <TextBlock x:Name='pos' Foreground='#9AA3B2' FontSize='13' Text=''/>
      <TextBlock x:Name='fname' Foreground='#E8EAF0' FontSize='21' FontWeight='SemiBold' TextWrapping='Wrap' Margin='0,4,0,1' Text='Scegli una cartella a sinistra'/>
      <TextBlock x:Name='subname' Foreground='#6B7280' FontSize='12' TextTrimming='CharacterEllipsis' Margin='0,0,0,6' Text=''/>
      <TextBlock x:Name='time' Foreground='#9AA3B2' FontSize='13' Margin='0,0,0,8' Text=''/>
      <Slider x:Name='seek' Style='{StaticResource bigSeek}' Minimum='0' Maximum='1000' Margin='0,0,0,10'/>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Center' Margin='0,0,0,10'>
        <Button x:Name='prev' Content='|&lt;' Width='48' Height='42' Margin='5,0' FontSize='15'/>
        <Button x:Name='back' Content='-5s' Width='48' Height='42' Margin='5,0' FontSize='14'/>
        <Button x:Name='playpause' Content='Play' Width='72' Height='48' Margin='5,0' FontSize='15' Background='#4F7CD6' Foreground='White'/>
        <Button x:Name='mid' Content='Meta' Width='54' Height='42' Margin='5,0' FontSize='13'/>
        <Button x:Name='fwd' Content='+5s' Width='48' Height='42' Margin='5,0' FontSize='14'/>
        <Button x:Name='next' Content='&gt;|' Width='48' Height='42' Margin='5,0' FontSize='15'/>
      </StackPanel>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Center' Margin='0,0,0,10'>
        <TextBlock Text='Velocita' Foreground='#9AA3B2' VerticalAlignment='Center' Margin='0,0,8,0'/>
        <ComboBox x:Name='speed' Width='80' SelectedIndex='0'>
          <ComboBoxItem>1x</ComboBoxItem><ComboBoxItem>1.25x</ComboBoxItem><ComboBoxItem>1.5x</ComboBoxItem><ComboBoxItem>2x</ComboBoxItem>
        </ComboBox>
        <TextBlock Text='Volume' Foreground='#9AA3B2' VerticalAlignment='Center' Margin='22,0,8,0'/>
        <Slider x:Name='vol' Minimum='0' Maximum='1' Value='1' Width='120' VerticalAlignment='Center' SmallChange='0.02' LargeChange='0.05' IsMoveToPointEnabled='False'/>
      </StackPanel>
      <Grid Margin='0,0,0,8'>
        <Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition/></Grid.ColumnDefinitions>
        <Button x:Name='no' Grid.Column='0' Content='NO' Background='#ED6B6B' Foreground='White' FontSize='22' FontWeight='Bold' Height='66' Margin='0,0,8,0' BorderThickness='0'/>
        <Button x:Name='yes' Grid.Column='1' Content='SI' Background='#46BC7D' Foreground='White' FontSize='22' FontWeight='Bold' Height='66' Margin='8,0,0,0' BorderThickness='0'/>
      </Grid>
      <TextBlock x:Name='tally' Foreground='#9AA3B2' FontSize='14' HorizontalAlignment='Center' Margin='0,0,0,6' Text=''/>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Center' Margin='0,0,0,8'>
        <Button x:Name='undo' Content='Annulla' Height='32' Margin='6,0' Padding='16,0'/>
        <Button x:Name='menu' Content='Menu' Height='32' Margin='6,0' Padding='16,0'/>
      </StackPanel>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Center' Margin='0,8,0,6'>
        <StackPanel Margin='6,0'>
          <Border BorderBrush='#3A3320' BorderThickness='2' CornerRadius='6' Width='200' Height='116'><Canvas x:Name='meterL'/></Border>
          <TextBlock Text='L' Foreground='#9AA3B2' HorizontalAlignment='Center' FontSize='11' Margin='0,2,0,0'/>
        </StackPanel>
        <StackPanel Margin='6,0'>
          <Border BorderBrush='#3A3320' BorderThickness='2' CornerRadius='6' Width='200' Height='116'><Canvas x:Name='meterR'/></Border>
          <TextBlock Text='R' Foreground='#9AA3B2' HorizontalAlignment='Center' FontSize='11' Margin='0,2,0,0'/>
        </StackPanel>
      </StackPanel>
      <TextBlock x:Name='hints' Foreground='#6B7280' FontSize='11' TextAlignment='Center' TextWrapping='Wrap' Text='S = Si    N = No    Spazio = play/pausa    M = meta brano    freccia sx/dx = 5 sec    freccia su/giu = prec/succ    Z = annulla'/>
    </StackPanel>
    <Popup x:Name='menuPopup' StaysOpen='False' AllowsTransparency='True' Placement='Top'>
      <Border x:Name='menuBorder' Background='#1E2433' CornerRadius='12' Padding='6' BorderBrush='#2E3647' BorderThickness='1' Margin='4'>
        <Border.Effect><DropShadowEffect Color='Black' BlurRadius='16' Opacity='0.5' ShadowDepth='3'/></Border.Effect>
        <ScrollViewer MaxHeight='480' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
          <StackPanel x:Name='menuStack' MinWidth='220'/>
        </ScrollViewer>
      </Border>
    </Popup>
  </Grid>
</Window>";

        /// <summary>
        /// ShowInfo parses this markup into a new window each time it runs, then looks up link,
        /// walink and okBtn by name to attach their click handlers.
        /// </summary>
        const string INFO_XAML = @"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
  Title='Info' Width='480' Height='370' Background='#161A24' WindowStartupLocation='CenterOwner' ResizeMode='NoResize' ShowInTaskbar='False'>
  <Window.Resources>
    <Style TargetType='Button'>
      <Setter Property='Background' Value='#2A3142'/>
      <Setter Property='Foreground' Value='#E8EAF0'/>
      <Setter Property='BorderThickness' Value='0'/>
      <Setter Property='Padding' Value='10,4'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border Background='{TemplateBinding Background}' CornerRadius='10' Padding='{TemplateBinding Padding}' TextBlock.Foreground='{TemplateBinding Foreground}'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Window.Resources>
  <Border CornerRadius='14' Background='#1B2030' Margin='14' Padding='24'>
    <StackPanel>
      <TextBlock Text='Audio Preview 4dj' Foreground='#E8EAF0' FontSize='20' FontWeight='Bold'/>
      <TextBlock Text='by Autore    -    V2.0' Foreground='#9AA3B2' FontSize='12' Margin='0,1,0,16'/>
      <TextBlock Foreground='#E8EAF0' FontSize='13.5' TextWrapping='Wrap' Margin='0,0,0,9' Text='Realizzato da Mario Rossi.'/>
      <TextBlock Foreground='#E8EAF0' FontSize='13.5' TextWrapping='Wrap' Margin='0,0,0,9' Text='Nessun copyright. Il software e&#39; tuo.'/>
      <TextBlock Margin='0,0,0,12' FontSize='13.5'><Hyperlink x:Name='link' Foreground='#7AA8FF'>www.autore.example</Hyperlink></TextBlock>
      <TextBlock Foreground='#E8EAF0' FontSize='13.5' TextWrapping='Wrap' Margin='0,0,0,7' Text='Se vuoi un aggiornamento, chiedi.'/>
      <TextBlock Foreground='#E8EAF0' FontSize='13.5' Margin='0,0,0,16'>WA <Hyperlink x:Name='walink' Foreground='#7AA8FF'>000 0000000</Hyperlink></TextBlock>
      <Button x:Name='okBtn' Content='Chiudi' Width='104' Height='32' HorizontalAlignment='Right'/>
    </StackPanel>
  </Border>
</Window>";

        /// <summary>
        /// Lowercase extensions with the leading dot; IsAudio lowercases a file's extension before
        /// an exact match, so only files ending in one of these are listed. Whether a listed file
        /// actually plays depends on what MediaPlayer can decode; a failure shows the cantplay
        /// text.
        /// </summary>
        static string[] AUDIO = new string[] { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".wma", ".ogg", ".opus", ".aif", ".aiff" };

        // --- stato ---
        static Window win;
        /// <summary>
        /// One MediaPlayer is reused for every track: LoadCurrent calls Open on it for each file,
        /// and Reject, Undo and DragDropFile call Stop and Close on it before moving a file.
        /// </summary>
        static MediaPlayer player = new MediaPlayer();
        /// <summary>
        /// Late-bound Shell.Application COM object created in Main. If creation fails it stays
        /// null, DetectColumns and GetTags then throw inside their own try blocks, and track names
        /// fall back to file names.
        /// </summary>
        static dynamic shell;
        /// <summary>
        /// LoadFolder sets folder and curDir to the same path. folder is saved as the start folder
        /// and is the base of the default reject folder, folder\no.
        /// </summary>
        static string folder, curDir;
        /// <summary>
        /// Reject destination chosen in the menu; null or empty means the no subfolder of the
        /// current folder.
        /// </summary>
        static string excludeDir;
        /// <summary>
        /// files holds the audio files of curDir sorted by name, and subdirs holds its sorted
        /// subfolder paths. LoadFolder replaces both lists rather than clearing them.
        /// </summary>
        static List<FileInfo> files = new List<FileInfo>(); static List<string> subdirs = new List<string>();
        /// <summary>
        /// Parallel to fileList.Items: entry i describes row i. RefreshList rebuilds both together,
        /// and SelectCurrent and ActOnSelected depend on the two staying aligned.
        /// </summary>
        static List<Entry> listMap = new List<Entry>();
        /// <summary>
        /// Undo stack of Keep and Reject decisions, last one on top. LoadFolder clears it, so undo
        /// never reaches into a previous folder.
        /// </summary>
        static List<Hist> history = new List<Hist>();
        /// <summary>
        /// idx indexes files and may equal files.Count, which means the folder is finished
        /// (LoadCurrent then calls ShowDone). idxTitle and idxArtist are shell detail column
        /// numbers found by DetectColumns; -1 means not found.
        /// </summary>
        static int idx = 0, countYes = 0, countNo = 0, idxTitle = -1, idxArtist = -1;
        /// <summary>
        /// durMs is the track length in ms and stays 0 until MediaOpened reports one. angL and angR
        /// are the current needle angles in degrees, with -52 as the left rest position. restorePos
        /// holds seconds to jump to when the next media opens.
        /// </summary>
        static double durMs = 0, angL = -52, angR = -52, restorePos = 0;
        /// <summary>
        /// hasMedia is true only from MediaOpened until the next stop or load, and it gates every
        /// seek. updating is raised while code sets seek.Value so the ValueChanged handler does not
        /// seek back.
        /// </summary>
        static bool playing = false, hasMedia = false, updating = false;
        /// <summary>
        /// Resume point read from settings and consumed once by LoadFolder; win.Closing refreshes
        /// it from the playing track.
        /// </summary>
        static string lastFile = null; static double lastPos = 0;

        /// <summary>
        /// Created in the Loaded handler and left null if its constructor throws. Every use checks
        /// for null, so the app still plays with the needles at rest.
        /// </summary>
        static VuMeter vu = null;

        /// <summary>
        /// Needle rotations returned by BuildMeter. The meter timer returns early while rtL is
        /// null, which covers the time before Loaded.
        /// </summary>
        static RotateTransform rtL, rtR;
        /// <summary>
        /// Frozen brushes for normal text and folder rows. Main gives them fixed colours and
        /// ApplySkin replaces them, so rows built earlier keep the old colours until rebuilt.
        /// </summary>
        static SolidColorBrush fg, fgDir;

        // --- lingua e skin ---
        static string currentLang = "it";
        /// <summary>
        /// Translation tables keyed by language code; L is the active one. T falls back to the key
        /// itself for anything missing.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> allLangs;
        static Dictionary<string, string> L;
        /// <summary>
        /// Index into skinDefs; LoadSettings accepts only values inside its bounds.
        /// </summary>
        static int skinIdx = 0;
        /// <summary>
        /// Path of an optional background image. ApplySkin uses it instead of the background colour
        /// only when the file exists and loads.
        /// </summary>
        static string skinPhoto = null;
        /// <summary>
        /// Each row starts with a display name at position 0, so colour field f sits at position
        /// f+1 (see SkinColor). MkMenuBtn reads position 3 directly, which is field 2, the button
        /// background.
        /// </summary>
        static string[][] skinDefs = new string[][] {
            new string[] { "Dark", "161A24", "1E2433", "2A3142", "E8EAF0", "9AA3B2", "E6C878", "4F7CD6", "2E3647", "ED6B6B", "46BC7D" },
            new string[] { "Light", "ECEEF4", "FFFFFF", "D8DAE2", "1A1A2E", "6B7280", "9E7C0A", "3366CC", "C8CCD6", "DC3545", "28A745" },
            new string[] { "Ocean", "0F1929", "162038", "1E3050", "D0E0F0", "7090B0", "FFD700", "00AAFF", "2A4060", "FF5555", "00CC66" },
            new string[] { "Warm", "231C16", "2E2418", "3D3020", "F0E6D6", "B0A090", "FFB347", "E6872E", "4A3A28", "E05050", "50B070" }
        };
        // field mapping: 0=bg, 1=panel, 2=btnBg, 3=txt, 4=dim, 5=accent, 6=play, 7=border, 8=NO, 9=YES

        // --- impostazioni (salvate in APPDATA, cosi sopravvivono all'aggiornamento) ---
        static string settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AudioPreview");
        /// <summary>
        /// SaveSettings writes eight lines in a fixed order: start folder, reject folder, resume
        /// file, resume seconds, language code, skin index, photo path, destination folder.
        /// LoadSettings reads them back by position, so both must keep the same order.
        /// </summary>
        static string settingsFile = Path.Combine(settingsDir, "settings.txt");

        // --- controlli ---
        static ListBox fileList;
        /// <summary>
        /// Main fills all these control fields with FindName lookups; nothing may touch them before
        /// that. btnNo, btnYes and menuBtn come from the XAML names no, yes and menu.
        /// </summary>
        static Slider seek, vol;
        static ComboBox speed;
        static Canvas meterL, meterR;
        static TextBlock pos, fname, subname, time, tally, hints;
        static Button navBack, navFwd, navOpen, qDesktop, qMusic, qDown, prev, back, playpause, mid, fwd, next, btnNo, btnYes, undo, menuBtn;
        static StackPanel breadcrumb;
        static StackPanel menuStack;
        static Border addrBorder, menuBorder;
        static Popup menuPopup;
        static ListBox destList;
        static TextBlock destLabel;
        static Button destOpen;
        /// <summary>
        /// Root folder shown in the lower destination list; a file dragged onto one of its rows is
        /// moved there. Null leaves the list empty.
        /// </summary>
        static string destDir = null;

        // --- navigazione cronologia ---
        static List<string> navHistory = new List<string>();
        /// <summary>
        /// Back/forward list of visited folders; navHistoryIdx points at the current entry and
        /// stays -1 until the first LoadFolder.
        /// </summary>
        static int navHistoryIdx = -1;
        /// <summary>
        /// GoNavBack and GoNavFwd set this just before calling LoadFolder so that call moves within
        /// the list instead of adding to it; LoadFolder then resets it.
        /// </summary>
        static bool navFromHistory = false;

        // --- drag and drop ---
        static Point dragStartPt;
        /// <summary>
        /// File index of the row that got the last left press, or -1 once a drag has finished; only
        /// that row's mouse-move handler may start a drag.
        /// </summary>
        static int dragSourceIdx = -1;

        /// <summary>
        /// Failures are ignored, so a missing folder only shows up when a later write fails inside
        /// its own try.
        /// </summary>
        static void EnsureSettings() { try { if (!Directory.Exists(settingsDir)) Directory.CreateDirectory(settingsDir); } catch {} }
        /// <summary>
        /// Appends one timestamped line to error.log in the settings folder. Every failure is
        /// swallowed, so logging never throws into the caller.
        /// </summary>
        static void Log(string m) { try { EnsureSettings(); File.AppendAllText(Path.Combine(settingsDir, "error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + Environment.NewLine); } catch {} }
        /// <summary>
        /// Rewrites the whole file each time. Null fields become empty lines so every value keeps
        /// its line position, and the position is written with the invariant culture so it always
        /// uses a dot as the decimal separator. Write errors are ignored.
        /// </summary>
        static void SaveSettings() {
            try {
                EnsureSettings();
                File.WriteAllLines(settingsFile, new string[] { folder ?? "", excludeDir ?? "", lastFile ?? "", lastPos.ToString(CultureInfo.InvariantCulture), currentLang ?? "it", skinIdx.ToString(), skinPhoto ?? "", destDir ?? "" });
            } catch {}
        }
        static string LoadSettings() { // ritorna l'ultima cartella (oppure null)
            try {
                if (File.Exists(settingsFile)) {
                    string[] ln = File.ReadAllLines(settingsFile);
                    if (ln.Length >= 2 && ln[1].Length > 0) excludeDir = ln[1];
                    if (ln.Length >= 3 && ln[2].Length > 0) lastFile = ln[2];
                    // On a parse failure TryParse sets lastPos to 0. The invariant culture matches
                    // the way SaveSettings writes the number.
                    if (ln.Length >= 4) { double.TryParse(ln[3], NumberStyles.Any, CultureInfo.InvariantCulture, out lastPos); }
                    if (ln.Length >= 5 && ln[4].Length > 0) currentLang = ln[4];
                    // The bounds check keeps a bad saved value from making SkinColor index past
                    // the end of skinDefs.
                    if (ln.Length >= 6) { int si; if (int.TryParse(ln[5], out si) && si >= 0 && si < skinDefs.Length) skinIdx = si; }
                    if (ln.Length >= 7 && ln[6].Length > 0) skinPhoto = ln[6];
                    if (ln.Length >= 8 && ln[7].Length > 0) destDir = ln[7];
                    return ln.Length >= 1 ? ln[0] : null;
                }
            } catch {}
            return null;
        }
        /// <summary>
        /// Lowercasing lets ".MP3" match ".mp3". An empty extension matches nothing and returns
        /// false.
        /// </summary>
        static bool IsAudio(string ext) { ext = ext.ToLower(); foreach (string e in AUDIO) if (e == ext) return true; return false; }
        /// <summary>
        /// Formats milliseconds as minutes:seconds without wrapping at the hour: 3725000 ms gives
        /// TotalMinutes 62.08, so the result is "62:05". Zero or negative input gives "0:00".
        /// </summary>
        static string Fmt(double ms) { if (ms <= 0) return "0:00"; TimeSpan t = TimeSpan.FromMilliseconds(ms); return ((int)Math.Floor(t.TotalMinutes)) + ":" + t.Seconds.ToString("00"); }
        /// <summary>
        /// Built through T, so the labels follow the current language whenever this runs.
        /// </summary>
        static void UpdateTally() { tally.Text = T("lbl_kept") + ": " + countYes + "    " + T("lbl_moved") + ": " + countNo; }

        // --- INTERNAZIONALIZZAZIONE ---
        static Dictionary<string, string> MkLang(params string[] kv) {
            // Reads the arguments as key/value pairs. An odd trailing key is skipped, and a key
            // given twice keeps its later value.
            Dictionary<string, string> d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }
        /// <summary>
        /// Returns the key itself when L is still null (before InitLangs) or lacks the key, so an
        /// untranslated label shows its key instead of failing.
        /// </summary>
        static string T(string key) { string v; if (L != null && L.TryGetValue(key, out v)) return v; return key; }
        /// <summary>
        /// Builds the four tables. It must run before ApplyLanguage, which indexes allLangs; an
        /// unknown currentLang falls back to the Italian table.
        /// </summary>
        static void InitLangs() {
            allLangs = new Dictionary<string, Dictionary<string, string>>();
            // Each table should define the same keys; any key missing from one language shows up
            // as its raw key name through T.
            allLangs["it"] = MkLang(
                "btn_play", "Play", "btn_pause", "Pausa", "btn_up", "Su", "btn_open", "Apri", "btn_desktop", "Desktop", "btn_music", "Musica",
                "btn_download", "Download", "lbl_speed", "Velocita", "lbl_volume", "Volume", "btn_yes", "SI", "btn_no", "NO", "btn_undo", "Annulla", "btn_menu", "Menu",
                "btn_mid", "Metà", "lbl_kept", "Tenuti", "lbl_moved", "Spostati", "msg_nofiles", "Nessun brano qui. Doppio click su una cartella per entrarci.", "msg_done", "Cartella finita",
                "msg_cantplay", "(non riproducibile)", "msg_cantmove", "Non riesco a spostare il file. Riprova.", "msg_cantundo", "Non riesco a riportare indietro il file.",
                "msg_pick_folder", "Scegli la cartella con gli audio", "msg_pick_exclude", "Scegli dove spostare i file esclusi (NO)",
                "menu_exclude", "Cartella Esclusi", "menu_change", "Cambia...", "menu_default", "Predefinito", "menu_lang", "Lingua", "menu_skin", "Tema",
                "menu_info", "Info", "lbl_track", "Brano", "lbl_choose", "Scegli una cartella a sinistra", "hint_keys",
                "S = Si    N = No    Spazio = play/pausa    M = metà brano    freccia sx/dx = 5 sec    freccia su/giu = prec/succ    Z = annulla",
                "menu_photo", "Sfondo immagine...", "menu_photo_remove", "Rimuovi sfondo",
                "lbl_dest", "Destinazione", "btn_dest_open", "..."
            );
            allLangs["en"] = MkLang(
                "btn_play", "Play", "btn_pause", "Pause", "btn_up", "Up", "btn_open", "Open", "btn_desktop", "Desktop", "btn_music", "Music",
                "btn_download", "Downloads", "lbl_speed", "Speed", "lbl_volume", "Volume", "btn_yes", "YES", "btn_no", "NO", "btn_undo", "Undo", "btn_menu", "Menu",
                "btn_mid", "Middle", "lbl_kept", "Kept", "lbl_moved", "Moved", "msg_nofiles", "No tracks here. Double-click a folder to enter.", "msg_done", "Folder done",
                "msg_cantplay", "(can't play)", "msg_cantmove", "Can't move the file. Try again.", "msg_cantundo", "Can't restore the file.",
                "msg_pick_folder", "Choose the audio folder", "msg_pick_exclude", "Choose where to move rejected files",
                "menu_exclude", "Reject Folder", "menu_change", "Change...", "menu_default", "Default", "menu_lang", "Language", "menu_skin", "Theme",
                "menu_info", "Info", "lbl_track", "Track", "lbl_choose", "Choose a folder on the left", "hint_keys",
                "S = Yes    N = No    Space = play/pause    M = middle    arrows = 5 sec    up/down = prev/next    Z = undo",
                "menu_photo", "Background image...", "menu_photo_remove", "Remove background",
                "lbl_dest", "Destination", "btn_dest_open", "..."
            );
            allLangs["es"] = MkLang(
                "btn_play", "Play", "btn_pause", "Pausa", "btn_up", "Arriba", "btn_open", "Abrir", "btn_desktop", "Escritorio", "btn_music", "Musica",
                "btn_download", "Descargas", "lbl_speed", "Velocidad", "lbl_volume", "Volumen", "btn_yes", "SI", "btn_no", "NO", "btn_undo", "Deshacer", "btn_menu", "Menu",
                "btn_mid", "Medio", "lbl_kept", "Guardadas", "lbl_moved", "Movidas", "msg_nofiles", "No hay pistas aqui. Doble clic en una carpeta para entrar.", "msg_done", "Carpeta terminada",
                "msg_cantplay", "(no se puede reproducir)", "msg_cantmove", "No puedo mover el archivo. Intenta de nuevo.", "msg_cantundo", "No puedo restaurar el archivo.",
                "msg_pick_folder", "Elige la carpeta con los audios", "msg_pick_exclude", "Elige donde mover los archivos rechazados",
                "menu_exclude", "Carpeta rechazados", "menu_change", "Cambiar...", "menu_default", "Predeterminado", "menu_lang", "Idioma", "menu_skin", "Tema",
                "menu_info", "Info", "lbl_track", "Pista", "lbl_choose", "Elige una carpeta a la izquierda", "hint_keys",
                "S = Si    N = No    Espacio = play/pausa    M = medio    flechas = 5 seg    arriba/abajo = ant/sig    Z = deshacer",
                "menu_photo", "Imagen de fondo...", "menu_photo_remove", "Quitar fondo",
                "lbl_dest", "Destino", "btn_dest_open", "..."
            );
            allLangs["de"] = MkLang(
                "btn_play", "Play", "btn_pause", "Pause", "btn_up", "Hoch", "btn_open", "Ordner", "btn_desktop", "Desktop", "btn_music", "Musik",
                "btn_download", "Downloads", "lbl_speed", "Tempo", "lbl_volume", "Lautst.", "btn_yes", "JA", "btn_no", "NEIN", "btn_undo", "Zuruck", "btn_menu", "Menu",
                "btn_mid", "Mitte", "lbl_kept", "Behalten", "lbl_moved", "Verschoben", "msg_nofiles", "Keine Titel hier. Doppelklick auf einen Ordner.", "msg_done", "Ordner fertig",
                "msg_cantplay", "(nicht abspielbar)", "msg_cantmove", "Datei kann nicht verschoben werden. Erneut versuchen.", "msg_cantundo", "Datei kann nicht wiederhergestellt werden.",
                "msg_pick_folder", "Audio-Ordner wahlen", "msg_pick_exclude", "Zielordner fur abgelehnte Dateien wahlen",
                "menu_exclude", "Ablehnungsordner", "menu_change", "Andern...", "menu_default", "Standard", "menu_lang", "Sprache", "menu_skin", "Design",
                "menu_info", "Info", "lbl_track", "Titel", "lbl_choose", "Ordner links wahlen", "hint_keys",
                "S = Ja    N = Nein    Leertaste = Play/Pause    M = Mitte    Pfeile = 5 Sek    Hoch/Runter = Vor/Zuruck    Z = Zuruck",
                "menu_photo", "Hintergrundbild...", "menu_photo_remove", "Hintergrund entfernen",
                "lbl_dest", "Ziel", "btn_dest_open", "..."
            );
            // The Loaded handler calls LoadSettings after this, which can change currentLang, so
            // ApplyLanguage picks the table again.
            L = allLangs.ContainsKey(currentLang) ? allLangs[currentLang] : allLangs["it"];
        }
        /// <summary>
        /// Relabels the controls in the active language and then saves, so a language picked from
        /// the menu persists. The play button label follows the playing flag.
        /// </summary>
        static void ApplyLanguage() {
            L = allLangs.ContainsKey(currentLang) ? allLangs[currentLang] : allLangs["it"];
            navOpen.Content = T("btn_open"); qDesktop.Content = T("btn_desktop"); qMusic.Content = T("btn_music"); qDown.Content = T("btn_download");
            playpause.Content = playing ? T("btn_pause") : T("btn_play");
            mid.Content = T("btn_mid"); btnNo.Content = T("btn_no"); btnYes.Content = T("btn_yes"); undo.Content = T("btn_undo"); menuBtn.Content = T("btn_menu");
            UpdateTally(); if (hints != null) hints.Text = T("hint_keys");
            // Replaces the placeholder only while no files are loaded and fname still shows either
            // the XAML Italian placeholder or the choose text of the language just applied; track
            // names and status messages are left alone.
            if (files.Count == 0 && (fname.Text == "Scegli una cartella a sinistra" || fname.Text == T("lbl_choose"))) fname.Text = T("lbl_choose");
            SaveSettings();
        }

        // --- SKIN ---
        // field: 0=bg,1=panel,2=btnBg,3=txt,4=dim,5=accent,6=play,7=border,8=NO,9=YES
        static Color SkinColor(int skin, int field) { string h = skinDefs[skin][field + 1]; byte r = Convert.ToByte(h.Substring(0, 2), 16); byte g = Convert.ToByte(h.Substring(2, 2), 16); byte b = Convert.ToByte(h.Substring(4, 2), 16); return Color.FromRgb(r, g, b); }
        /// <summary>
        /// Builds a fresh brush for the current skin. SkinColor reads the six hex digits at
        /// position field+1 as three byte pairs, so a string such as "AABBCC" gives red 170, green
        /// 187 and blue 204.
        /// </summary>
        static SolidColorBrush SkinBrush(int field) { return new SolidColorBrush(SkinColor(skinIdx, field)); }
        /// <summary>
        /// Recolours every control from the current skin row. It then rebuilds the breadcrumb, file
        /// list and destination list, because their rows took fg and fgDir when they were built.
        /// Finally it saves, so the skin choice persists.
        /// </summary>
        static void ApplySkin() {
            Color bg = SkinColor(skinIdx, 0), panel = SkinColor(skinIdx, 1), btnBg = SkinColor(skinIdx, 2), txt = SkinColor(skinIdx, 3), dim = SkinColor(skinIdx, 4), acc = SkinColor(skinIdx, 5), play = SkinColor(skinIdx, 6), bdr = SkinColor(skinIdx, 7), no = SkinColor(skinIdx, 8), yes = SkinColor(skinIdx, 9);
            // Frozen because the same instance is shared by every list row and breadcrumb segment.
            fg = new SolidColorBrush(txt); fg.Freeze();
            fgDir = new SolidColorBrush(acc); fgDir.Freeze();
            SolidColorBrush bgBr = new SolidColorBrush(bg), btnBr = new SolidColorBrush(btnBg), dimBr = new SolidColorBrush(dim), playBr = new SolidColorBrush(play);
            // The image is used only when the file exists. OnLoad reads the pixels during EndInit;
            // any load error falls back to the plain background colour.
            if (!string.IsNullOrEmpty(skinPhoto) && File.Exists(skinPhoto)) {
                try { var bi = new BitmapImage(); bi.BeginInit(); bi.UriSource = new Uri(skinPhoto); bi.CacheOption = BitmapCacheOption.OnLoad; bi.EndInit(); var ib = new ImageBrush(bi); ib.Stretch = Stretch.UniformToFill; win.Background = ib; } catch { win.Background = bgBr; }
            } else { win.Background = bgBr; }
            addrBorder.Background = new SolidColorBrush(panel); addrBorder.BorderBrush = new SolidColorBrush(bdr);
            fileList.Foreground = fg;
            // Colours the frame around the list only if its parent is still a Border as in the
            // XAML; otherwise that step is skipped.
            Border flBorder = fileList.Parent as Border;
            if (flBorder != null) { flBorder.Background = new SolidColorBrush(panel); flBorder.BorderBrush = new SolidColorBrush(bdr); }
            menuBorder.Background = new SolidColorBrush(panel); menuBorder.BorderBrush = new SolidColorBrush(bdr);
            pos.Foreground = dimBr; fname.Foreground = fg; subname.Foreground = dimBr; time.Foreground = dimBr; tally.Foreground = dimBr; if (hints != null) hints.Foreground = dimBr;
            // playpause, btnNo and btnYes are left out here because each gets its own colour just
            // below.
            foreach (Button b in new Button[] { navBack, navFwd, navOpen, qDesktop, qMusic, qDown, prev, back, mid, fwd, next, undo, menuBtn }) {
                b.Background = btnBr; b.Foreground = fg;
            }
            playpause.Background = playBr; playpause.Foreground = new SolidColorBrush(Colors.White);
            btnNo.Background = new SolidColorBrush(no); btnNo.Foreground = new SolidColorBrush(Colors.White);
            btnYes.Background = new SolidColorBrush(yes); btnYes.Foreground = new SolidColorBrush(Colors.White);
            if (destLabel != null) destLabel.Foreground = dimBr;
            if (destOpen != null) { destOpen.Background = btnBr; destOpen.Foreground = fg; }
            if (destList != null) {
                destList.Foreground = fg;
                Border dlBorder = destList.Parent as Border;
                if (dlBorder != null) { dlBorder.Background = new SolidColorBrush(panel); dlBorder.BorderBrush = new SolidColorBrush(bdr); }
            }
            // On the first call from Loaded curDir is still null: UpdateBreadcrumb returns early,
            // and Path.GetDirectoryName(null) returns null, so RefreshList shows the drive rows.
            UpdateBreadcrumb(); RefreshList(); RefreshDestList(); SaveSettings();
        }

        /// <summary>
        /// The dialog is queued at background priority, so it opens after the menu click handler,
        /// which has just closed the popup, has returned.
        /// </summary>
        static void PickPhotoSkin() {
            win.Dispatcher.BeginInvoke(new Action(() => {
                var dlg = new OpenFileDialog(); dlg.Filter = "Immagini|*.jpg;*.jpeg;*.png;*.bmp|Tutti|*.*";
                if (dlg.ShowDialog(win) == true) { skinPhoto = dlg.FileName; ApplySkin(); }
            }), DispatcherPriority.Background);
        }

        // --- angolo lancetta in base all'RMS ---
        static double AngleFor(double rms) {
            // Converts RMS to decibels, treating anything at or below 0.00001 as -60 dB, then maps
            // -50..-3 dB linearly onto the -52..+52 degree arc, clamped at both ends. For example,
            // rms 0.1 is -20 dB, so f = 30/47 ≈ 0.638 and the angle is -52 + 66.4 ≈ 14.4°; rms 1.0
            // is 0 dB and clamps to +52.
            double db = rms <= 0.00001 ? -60 : 20.0 * Math.Log10(rms);
            double f = (db + 50.0) / 47.0;
            if (f < 0) f = 0; if (f > 1) f = 1;
            return -52 + f * 104.0;
        }

        // --- colonne "Brano" e "Artisti partecipanti" ---
        static void DetectColumns() {
            // Scans the first 340 column headers of the Windows folder through the shell, matching
            // Italian or English names. The first match wins for each column. Both indexes stay -1
            // if nothing matches or the shell is missing, and GetTags then returns no tags.
            idxTitle = -1; idxArtist = -1;
            try {
                dynamic winFolder = shell.NameSpace(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                for (int i = 0; i < 340; i++) {
                    string nm = (string)winFolder.GetDetailsOf(null, i);
                    if (string.IsNullOrEmpty(nm) || nm.Trim().Length == 0) continue;
                    string lo = nm.ToLower();
                    if (idxTitle < 0 && (lo == "titolo" || lo == "title")) idxTitle = i;
                    if (idxArtist < 0 && (lo == "artisti partecipanti" || lo == "contributing artists")) idxArtist = i;
                }
                // Runs only when no contributing-artists column was found, and takes the first
                // authors or artist column instead.
                if (idxArtist < 0) { // ripiego
                    for (int i = 0; i < 340; i++) {
                        string nm = (string)winFolder.GetDetailsOf(null, i);
                        if (string.IsNullOrEmpty(nm)) continue;
                        string lo = nm.ToLower();
                        if (lo == "autori" || lo == "authors" || lo == "artista" || lo == "artist") { idxArtist = i; break; }
                    }
                }
            } catch {}
        }
        /// <summary>
        /// Returns a two-element array of title then artist. Either entry is null when the shell
        /// cannot find the folder or item, the column index is unknown, the value is empty, or any
        /// COM call throws.
        /// </summary>
        static string[] GetTags(string full) {
            string ti = null, ar = null;
            try {
                dynamic dirFolder = shell.NameSpace(Path.GetDirectoryName(full));
                if (dirFolder == null) return new string[] { null, null };
                dynamic item = dirFolder.ParseName(Path.GetFileName(full));
                if (item == null) return new string[] { null, null };
                if (idxTitle >= 0) { string x = (string)dirFolder.GetDetailsOf(item, idxTitle); if (!string.IsNullOrEmpty(x)) ti = x.Trim(); }
                if (idxArtist >= 0) { string x = (string)dirFolder.GetDetailsOf(item, idxArtist); if (!string.IsNullOrEmpty(x)) ar = x.Trim(); }
            } catch {}
            return new string[] { ti, ar };
        }

        // --- PLAYER ---
        static void DoPlay() { player.Play(); playing = true; playpause.Content = T("btn_pause"); }
        static void DoPause() { player.Pause(); playing = false; playpause.Content = T("btn_play"); }
        /// <summary>
        /// Does nothing when no files are loaded; it does not check hasMedia, so it can toggle the
        /// flag while a file is still opening.
        /// </summary>
        static void TogglePlay() { if (files.Count == 0) return; if (playing) DoPause(); else DoPlay(); }
        /// <summary>
        /// Clamps at zero, so pressing back in the first five seconds restarts the track.
        /// </summary>
        static void SeekBack() { if (hasMedia) player.Position = TimeSpan.FromSeconds(Math.Max(0, player.Position.TotalSeconds - 5)); }
        /// <summary>
        /// Clamps to the duration once it is known: at 178 s of a 180000 ms track the target
        /// becomes min(180, 183) = 180 s.
        /// </summary>
        static void SeekFwd() { if (!hasMedia) return; double target = player.Position.TotalSeconds + 5; if (durMs > 0) target = Math.Min(durMs / 1000.0, target); player.Position = TimeSpan.FromSeconds(target); }
        /// <summary>
        /// Needs a known duration; before MediaOpened it does nothing.
        /// </summary>
        static void GoMiddle() { if (hasMedia && durMs > 0) player.Position = TimeSpan.FromMilliseconds(durMs / 2.0); }
        /// <summary>
        /// GoPrev and GoNext stop at the ends of the list without wrapping around.
        /// </summary>
        static void GoPrev() { if (idx > 0) { idx--; LoadCurrent(); } }
        static void GoNext() { if (idx < files.Count - 1) { idx++; LoadCurrent(); } }
        /// <summary>
        /// Called every 250 ms by the timer and once from MediaOpened. The slider shows progress in
        /// thousandths: 45000 ms of 180000 ms sets it to 250. The updating flag keeps that
        /// assignment from being treated as a user seek.
        /// </summary>
        static void UpdateTime() {
            if (!hasMedia) return;
            try {
                double cur = player.Position.TotalMilliseconds;
                time.Text = Fmt(cur) + " / " + Fmt(durMs);
                if (durMs > 0) { updating = true; double sv = cur / durMs * 1000.0; if (sv < 0) sv = 0; if (sv > 1000) sv = 1000; seek.Value = sv; updating = false; }
            } catch {}
        }
        /// <summary>
        /// Shows and plays files[idx]; an idx at or past the end shows the done state. Duration and
        /// hasMedia are reset before Open because MediaOpened fills them in asynchronously. The
        /// catch covers only errors thrown by Open itself; later decoding failures arrive through
        /// MediaFailed.
        /// </summary>
        static void LoadCurrent() {
            if (idx >= files.Count) { ShowDone(); return; }
            FileInfo fi = files[idx];
            pos.Text = T("lbl_track") + " " + (idx + 1) + " / " + files.Count;
            string[] tg = GetTags(fi.FullName);
            // The title shows "artist - title" when both tags exist, the title alone when only it
            // exists, and otherwise the file name without its extension.
            if (!string.IsNullOrEmpty(tg[1]) && !string.IsNullOrEmpty(tg[0])) fname.Text = tg[1] + "   -   " + tg[0];
            else if (!string.IsNullOrEmpty(tg[0])) fname.Text = tg[0];
            else fname.Text = Path.GetFileNameWithoutExtension(fi.Name);
            subname.Text = fi.Name;
            // Zeroing these before Open keeps the timer and the seek slider from using the
            // previous track's duration.
            time.Text = "0:00 / 0:00"; durMs = 0; hasMedia = false; updating = true; seek.Value = 0; updating = false;
            try { player.Open(new Uri(fi.FullName)); DoPlay(); }
            catch { fname.Text = fi.Name + "   " + T("msg_cantplay"); playing = false; playpause.Content = T("btn_play"); }
            // The VuMeter gets the same path so its levels follow the file being played.
            if (vu != null) vu.Open(fi.FullName);
            // The file list must already hold the row for idx, which is why Reject and
            // DragDropFile call RefreshList before this.
            SelectCurrent();
        }

        /// <summary>
        /// Tries up to 14 times and sleeps 110 ms after each failure, so the UI thread can wait
        /// about 1.5 s before false is returned.
        /// </summary>
        static bool MoveWithRetry(string src, string dest) {
            for (int t = 0; t < 14; t++) { try { File.Move(src, dest); return true; } catch { Thread.Sleep(110); } }
            return false;
        }
        /// <summary>
        /// Records the decision with the current index, counts it and advances. On the last track
        /// idx becomes files.Count and LoadCurrent shows the done state.
        /// </summary>
        static void Keep() {
            if (idx >= files.Count) return;
            history.Add(new Hist { Type = "keep", Idx = idx });
            countYes++; UpdateTally(); idx++; LoadCurrent();
        }
        /// <summary>
        /// Stops and closes playback, then moves the current file into the reject folder. If a file
        /// with the same name is already there, an underscore and the first six hex characters of a
        /// new GUID are added before the extension, for example song_3f9a1c.mp3. On success the
        /// file leaves files, so the unchanged idx now points at the next track.
        /// </summary>
        static void Reject() {
            if (idx >= files.Count) return;
            FileInfo fi = files[idx];
            // folder cannot be null here, because files is only filled by LoadFolder, which also
            // sets folder.
            string dir = !string.IsNullOrEmpty(excludeDir) ? excludeDir : Path.Combine(folder, "no");
            // A failure to create the folder is ignored; the move below then fails and reports it.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch {}
            hasMedia = false; if (vu != null) vu.StopFile(); player.Stop(); player.Close(); playing = false; playpause.Content = T("btn_play");
            string dest = Path.Combine(dir, fi.Name);
            if (File.Exists(dest)) dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(fi.Name) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + fi.Extension);
            if (MoveWithRetry(fi.FullName, dest)) {
                history.Add(new Hist { Type = "no", Src = fi.FullName, Dest = dest, Idx = idx });
                countNo++; UpdateTally(); files.RemoveAt(idx); RefreshList(); LoadCurrent();
            } else { MessageBox.Show(T("msg_cantmove"), "Audio Preview"); LoadCurrent(); }
        }
        /// <summary>
        /// Pops the last decision. A reject is reversed by moving the file back and inserting it at
        /// its old index. Because decisions are undone last-first, that index matches the list as
        /// it was. A failed move pushes the entry back so undo can be tried again. Either way the
        /// undone track becomes current.
        /// </summary>
        static void Undo() {
            if (history.Count == 0) return;
            Hist h = history[history.Count - 1]; history.RemoveAt(history.Count - 1);
            if (h.Type == "no") {
                hasMedia = false; if (vu != null) vu.StopFile(); player.Stop(); player.Close(); playing = false; playpause.Content = T("btn_play");
                if (MoveWithRetry(h.Dest, h.Src)) {
                    countNo = Math.Max(0, countNo - 1); UpdateTally();
                    // If the FileInfo cannot be built, the file is back on disk but missing from
                    // the list, and idx still points at h.Idx.
                    try { files.Insert(h.Idx, new FileInfo(h.Src)); } catch {}
                    RefreshList();
                } else { MessageBox.Show(T("msg_cantundo"), "Audio Preview"); history.Add(h); return; }
            } else { countYes = Math.Max(0, countYes - 1); UpdateTally(); }
            idx = h.Idx; LoadCurrent();
        }
        /// <summary>
        /// Stops without closing the player and sends both needles back to rest. idx is left as it
        /// is, so Undo or GoPrev can leave the done state.
        /// </summary>
        static void ShowDone() {
            hasMedia = false; if (vu != null) vu.StopFile(); player.Stop(); playing = false; playpause.Content = T("btn_play");
            pos.Text = ""; time.Text = ""; subname.Text = "";
            fname.Text = T("msg_done"); angL = -52; angR = -52;
        }

        // --- LISTA ---
        static Canvas MkFolderIcon(Brush br) {
            Canvas c = new Canvas(); c.Width = 18; c.Height = 15; c.Margin = new Thickness(0, 1, 6, 0); c.VerticalAlignment = VerticalAlignment.Center;
            Color ac = ((SolidColorBrush)br).Color;
            Rectangle tab = new Rectangle(); tab.Width = 8; tab.Height = 4; tab.RadiusX = 1.5; tab.RadiusY = 1.5; tab.Fill = new SolidColorBrush(ac);
            Canvas.SetLeft(tab, 0); Canvas.SetTop(tab, 0); c.Children.Add(tab);
            Rectangle body = new Rectangle(); body.Width = 18; body.Height = 11; body.RadiusX = 1.5; body.RadiusY = 1.5; body.Fill = new SolidColorBrush(ac);
            Canvas.SetLeft(body, 0); Canvas.SetTop(body, 4); c.Children.Add(body);
            return c;
        }
        /// <summary>
        /// Horizontal row of the folder glyph and its text, in the same brush; used for the up,
        /// drive and folder rows of both lists.
        /// </summary>
        static StackPanel MkFolderLabel(string text, Brush br, double size, FontWeight weight) {
            StackPanel sp = new StackPanel(); sp.Orientation = Orientation.Horizontal; sp.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(MkFolderIcon(br));
            TextBlock txt = new TextBlock(); txt.Text = text; txt.Foreground = br; txt.FontSize = size; txt.FontWeight = weight; txt.VerticalAlignment = VerticalAlignment.Center; sp.Children.Add(txt);
            return sp;
        }
        /// <summary>
        /// Makes a directory row accept drags that carry "APFile" data, the file index set when a
        /// drag starts in RefreshList; other drags show no effect. The row is tinted while the drag
        /// is over it, and a drop moves that file into targetPath.
        /// </summary>
        static void SetupDropTarget(ListBoxItem lbi, string targetPath) {
            lbi.AllowDrop = true;
            lbi.DragOver += (s2, e2) => { e2.Effects = e2.Data.GetDataPresent("APFile") ? DragDropEffects.Move : DragDropEffects.None; e2.Handled = true; };
            lbi.DragEnter += (s2, e2) => { if (e2.Data.GetDataPresent("APFile")) lbi.Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)); };
            lbi.DragLeave += (s2, e2) => { lbi.Background = Brushes.Transparent; };
            lbi.Drop += (s2, e2) => {
                lbi.Background = Brushes.Transparent;
                if (!e2.Data.GetDataPresent("APFile")) return;
                // The index is the one captured when the drag started; DragDropFile checks it
                // against files before using it.
                int fileIdx = (int)e2.Data.GetData("APFile");
                DragDropFile(fileIdx, targetPath);
            };
        }
        /// <summary>
        /// Moves files[fileIdx] into targetDir, renaming on a name clash as Reject does. It does
        /// not touch history or the tallies, so undo cannot reverse it. Dropping into the current
        /// folder does nothing, comparing full paths without regard to case. The playing file is
        /// stopped first.
        /// </summary>
        static void DragDropFile(int fileIdx, string targetDir) {
            if (fileIdx < 0 || fileIdx >= files.Count || string.IsNullOrEmpty(targetDir)) return;
            FileInfo fi = files[fileIdx];
            if (string.Equals(Path.GetFullPath(targetDir), Path.GetFullPath(curDir), StringComparison.OrdinalIgnoreCase)) return;
            string dest = Path.Combine(targetDir, fi.Name);
            if (File.Exists(dest)) dest = Path.Combine(targetDir, Path.GetFileNameWithoutExtension(fi.Name) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + fi.Extension);
            if (fileIdx == idx) { hasMedia = false; if (vu != null) vu.StopFile(); player.Stop(); player.Close(); playing = false; playpause.Content = T("btn_play"); }
            if (MoveWithRetry(fi.FullName, dest)) {
                files.RemoveAt(fileIdx);
                // Keeps idx on the same track or its successor. With 5 files and idx 2, moving
                // file 0 sets idx to 1, and moving file 2 leaves idx at 2, which is now the old
                // fourth file. With idx 4, moving file 4 clamps idx to 3.
                if (fileIdx < idx) idx--;
                else if (fileIdx == idx) idx = Math.Min(idx, Math.Max(0, files.Count - 1));
                RefreshList();
                // If another track is still playing, only the counter and selection are updated so
                // playback continues; otherwise the track at idx is loaded.
                if (files.Count > 0 && idx >= 0 && idx < files.Count) { if (hasMedia) { pos.Text = T("lbl_track") + " " + (idx + 1) + " / " + files.Count; SelectCurrent(); } else LoadCurrent(); }
                else ShowDone();
            } else { MessageBox.Show(T("msg_cantmove"), "Audio Preview"); if (fileIdx == idx) LoadCurrent(); }
        }
        /// <summary>
        /// Kind is "up", "dir" or "file". Path is set for up and dir rows, and FileIndex is the
        /// position in files for file rows.
        /// </summary>
        class Entry { public string Kind; public string Path; public int FileIndex; }
        /// <summary>
        /// Type is "keep" or "no". Src and Dest are set only for "no", and Idx is the files index
        /// at the moment of the decision.
        /// </summary>
        class Hist { public string Type; public string Src; public string Dest; public int Idx; }
        /// <summary>
        /// Rebuilds the rows in order: a ".." row for the parent, or one row per ready drive when
        /// there is no parent, then subfolders, then audio files. listMap gets one entry per row in
        /// the same order. Every folder row is also a drop target.
        /// </summary>
        static void RefreshList() {
            fileList.Items.Clear(); listMap.Clear();
            // Path.GetDirectoryName returns null for a drive root such as C:\ and for a null
            // curDir, which switches to the drive rows.
            string parent = Path.GetDirectoryName(curDir);
            if (!string.IsNullOrEmpty(parent)) {
                ListBoxItem upLbi = new ListBoxItem();
                upLbi.Content = MkFolderLabel("..", fgDir, 14.0, FontWeights.Bold);
                upLbi.Padding = new Thickness(2, 3, 2, 3);
                SetupDropTarget(upLbi, parent);
                fileList.Items.Add(upLbi); listMap.Add(new Entry { Kind = "up", Path = parent });
            } else {
                try {
                    foreach (DriveInfo d in DriveInfo.GetDrives()) {
                        if (!d.IsReady) continue;
                        // Shows "Label (C:)" when the volume has a label and "C:" otherwise; label
                        // read errors keep the raw drive name.
                        string lbl = d.Name; try { if (!string.IsNullOrEmpty(d.VolumeLabel)) lbl = d.VolumeLabel + " (" + d.Name.TrimEnd('\\') + ")"; else lbl = d.Name.TrimEnd('\\'); } catch {}
                        ListBoxItem driveLbi = new ListBoxItem();
                        driveLbi.Content = MkFolderLabel(lbl, fgDir, 14.0, FontWeights.Bold);
                        driveLbi.Padding = new Thickness(2, 3, 2, 3);
                        // Drive rows are stored as "dir", so opening one loads its root folder.
                        SetupDropTarget(driveLbi, d.RootDirectory.FullName);
                        fileList.Items.Add(driveLbi); listMap.Add(new Entry { Kind = "dir", Path = d.RootDirectory.FullName });
                    }
                } catch {}
            }
            foreach (string dpath in subdirs) {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Content = MkFolderLabel(Path.GetFileName(dpath), fgDir, 13.5, FontWeights.SemiBold);
                lbi.Padding = new Thickness(2, 2, 2, 2);
                SetupDropTarget(lbi, dpath);
                fileList.Items.Add(lbi); listMap.Add(new Entry { Kind = "dir", Path = dpath });
            }
            for (int i = 0; i < files.Count; i++) {
                // Copied so each lambda captures its own row's index rather than the loop
                // variable.
                int localI = i;
                ListBoxItem lbi = new ListBoxItem();
                lbi.Content = "     " + files[i].Name;
                lbi.Foreground = fg;
                lbi.FontSize = 12;
                lbi.Padding = new Thickness(2, 1, 2, 1);
                // Records the press point and row but does not mark the event handled, so
                // selection and double-click still work.
                lbi.PreviewMouseLeftButtonDown += (s2, e2) => { dragStartPt = e2.GetPosition(fileList); dragSourceIdx = localI; };
                lbi.PreviewMouseMove += (s2, e2) => {
                    if (e2.LeftButton == MouseButtonState.Pressed && dragSourceIdx == localI) {
                        Point pt = e2.GetPosition(fileList);
                        // A drag starts only once the pointer has moved past the system's minimum
                        // drag distance on either axis.
                        if (Math.Abs(pt.X - dragStartPt.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(pt.Y - dragStartPt.Y) > SystemParameters.MinimumVerticalDragDistance) {
                            // The payload is just the file index under a private format name that
                            // only SetupDropTarget rows accept.
                            DataObject dob = new DataObject("APFile", localI);
                            DragDrop.DoDragDrop(lbi, dob, DragDropEffects.Move);
                            // DoDragDrop returns only when the drag ends, so the marker is cleared
                            // after the drop has been handled.
                            dragSourceIdx = -1;
                        }
                    }
                };
                fileList.Items.Add(lbi); listMap.Add(new Entry { Kind = "file", FileIndex = i });
            }
        }
        /// <summary>
        /// Lets the user choose the destination root; on OK the list is rebuilt and the choice
        /// saved.
        /// </summary>
        static void PickDestFolder() {
            var dlg = new System.Windows.Forms.FolderBrowserDialog(); dlg.Description = T("lbl_dest");
            if (!string.IsNullOrEmpty(destDir)) dlg.SelectedPath = destDir;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) { destDir = dlg.SelectedPath; RefreshDestList(); SaveSettings(); }
        }
        /// <summary>
        /// Parallel to destList.Items in the same way listMap is to fileList.Items.
        /// </summary>
        static List<Entry> destMap = new List<Entry>();
        /// <summary>
        /// Every destination row is an up or folder row, so a double-click on any of them makes it
        /// the new root, refreshes the list and saves it.
        /// </summary>
        static void ActOnDestSelected() {
            int i = destList.SelectedIndex; if (i < 0 || i >= destMap.Count) return;
            Entry e = destMap[i];
            if (e.Kind == "up" || e.Kind == "dir") { destDir = e.Path; RefreshDestList(); SaveSettings(); }
        }
        /// <summary>
        /// Shows the destination root's ".." row and its sorted subfolders, each one a drop target.
        /// When the folder is unset or missing the list stays empty and the label shows the generic
        /// caption. A drive root gets no up row, and a listing error leaves whatever rows were
        /// already added.
        /// </summary>
        static void RefreshDestList() {
            destList.Items.Clear(); destMap.Clear();
            if (string.IsNullOrEmpty(destDir) || !Directory.Exists(destDir)) { destLabel.Text = T("lbl_dest"); return; }
            destLabel.Text = destDir;
            string parent = Path.GetDirectoryName(destDir);
            if (!string.IsNullOrEmpty(parent)) {
                ListBoxItem upLbi = new ListBoxItem();
                upLbi.Content = MkFolderLabel("..", fgDir, 13.0, FontWeights.Bold);
                upLbi.Padding = new Thickness(2, 2, 2, 2);
                SetupDropTarget(upLbi, parent);
                destList.Items.Add(upLbi); destMap.Add(new Entry { Kind = "up", Path = parent });
            }
            try {
                string[] dirs = Directory.GetDirectories(destDir); Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                foreach (string d in dirs) {
                    ListBoxItem dirLbi = new ListBoxItem();
                    dirLbi.Content = MkFolderLabel(Path.GetFileName(d), fgDir, 12.5, FontWeights.SemiBold);
                    dirLbi.Padding = new Thickness(2, 1, 2, 1);
                    SetupDropTarget(dirLbi, d);
                    destList.Items.Add(dirLbi); destMap.Add(new Entry { Kind = "dir", Path = d });
                }
            } catch {}
        }
        // evidenzia la riga del file in riproduzione
        static void SelectCurrent() {
            // Searches listMap for the row of files[idx]. In the done state nothing matches and
            // the previous selection stays.
            for (int i = 0; i < listMap.Count; i++) {
                if (listMap[i].Kind == "file" && listMap[i].FileIndex == idx) {
                    // Selecting the row makes the ListBox highlight the playing track.
                    fileList.SelectedIndex = i; // per colore
                    try { fileList.ScrollIntoView(fileList.Items[i]); } catch {}
                    break;
                }
            }
        }
        /// <summary>
        /// Runs on a double-click and on Enter inside the list. A folder row opens that folder; a
        /// file row jumps straight to that track.
        /// </summary>
        static void ActOnSelected() {
            int i = fileList.SelectedIndex; if (i < 0 || i >= listMap.Count) return;
            Entry e = listMap[i];
            if (e.Kind == "up" || e.Kind == "dir") LoadFolder(e.Path);
            else { idx = e.FileIndex; LoadCurrent(); }
        }
        /// <summary>
        /// Ignores empty or missing paths. It stops playback, records the folder in the
        /// back/forward list, lists the folder and starts its first track.
        /// </summary>
        static void LoadFolder(string path) {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            hasMedia = false; if (vu != null) vu.StopFile(); player.Stop();
            curDir = path; folder = path;
            // cronologia navigazione
            if (!navFromHistory) {
                // Opening a new folder after going back drops the forward entries, as a browser
                // does: with [A, B, C] and the index on B, opening D leaves [A, B, D] with the
                // index on D.
                if (navHistoryIdx < navHistory.Count - 1)
                    navHistory.RemoveRange(navHistoryIdx + 1, navHistory.Count - navHistoryIdx - 1);
                navHistory.Add(path);
                navHistoryIdx = navHistory.Count - 1;
            }
            navFromHistory = false;
            UpdateBreadcrumb();
            subdirs = new List<string>();
            try { string[] d = Directory.GetDirectories(path); Array.Sort(d, StringComparer.OrdinalIgnoreCase); subdirs.AddRange(d); } catch {}
            files = new List<FileInfo>();
            // Files are sorted by name ignoring case, then only audio extensions are kept; a read
            // error leaves the list empty or partial.
            try { var di = new DirectoryInfo(path); var all = di.GetFiles(); Array.Sort(all, delegate(FileInfo x, FileInfo y) { return String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase); });
                foreach (FileInfo f in all) if (IsAudio(f.Extension)) files.Add(f); } catch {}
            // Tallies and undo history belong to one folder and start over here.
            idx = 0; countYes = 0; countNo = 0; history.Clear(); UpdateTally();
            // The saved resume file applies only to the first folder loaded after start. If it is
            // found there it becomes current and MediaOpened seeks to the saved seconds; either
            // way the resume point is cleared.
            if (!string.IsNullOrEmpty(lastFile)) {
                for (int i = 0; i < files.Count; i++) if (string.Equals(files[i].FullName, lastFile, StringComparison.OrdinalIgnoreCase)) { idx = i; restorePos = lastPos; break; }
                lastFile = null; lastPos = 0;
            }
            RefreshList();
            // Moving focus to the play button takes it out of the list, so the up and down arrows
            // reach GoPrev and GoNext in OnKey.
            if (files.Count > 0) { LoadCurrent(); playpause.Focus(); }
            else { pos.Text = ""; time.Text = "0:00 / 0:00"; subname.Text = ""; durMs = 0; updating = true; seek.Value = 0; updating = false; fname.Text = T("msg_nofiles"); playing = false; playpause.Content = T("btn_play"); }
            SaveSettings();
        }
        /// <summary>
        /// Opens the parent of the current folder when it exists; a drive root has no parent, so
        /// nothing happens.
        /// </summary>
        static void GoUp() {
            if (!string.IsNullOrEmpty(curDir)) { string p = Path.GetDirectoryName(curDir); if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) LoadFolder(p); }
        }
        static void GoNavBack() {
            // GoNavBack and GoNavFwd move the index first and set navFromHistory, so LoadFolder
            // reuses the entry instead of adding one.
            if (navHistoryIdx > 0) { navHistoryIdx--; navFromHistory = true; LoadFolder(navHistory[navHistoryIdx]); }
        }
        static void GoNavFwd() {
            if (navHistoryIdx < navHistory.Count - 1) { navHistoryIdx++; navFromHistory = true; LoadFolder(navHistory[navHistoryIdx]); }
        }
        /// <summary>
        /// Shows curDir as clickable segments, each one loading the path up to it. The drive
        /// segment gets a trailing backslash because Path.Combine("C:", "Music") gives the
        /// drive-relative "C:Music". So C:\Music\Live yields C:\, C:\Music and C:\Music\Live.
        /// </summary>
        static void UpdateBreadcrumb() {
            if (breadcrumb == null || string.IsNullOrEmpty(curDir)) return;
            breadcrumb.Children.Clear();
            string[] segs = curDir.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            string acc = "";
            for (int i = 0; i < segs.Length; i++) {
                if (i == 0 && curDir.Length >= 2 && curDir[1] == ':') acc = segs[i] + "\\"; else acc = Path.Combine(acc, segs[i]);
                // Copied so each click handler keeps its own path.
                string segPath = acc;
                if (i > 0) {
                    var sep = new TextBlock();
                    sep.Text = "  >  ";
                    sep.Foreground = SkinBrush(4);
                    sep.VerticalAlignment = VerticalAlignment.Center;
                    sep.FontSize = 12;
                    breadcrumb.Children.Add(sep);
                }
                var seg = new TextBlock();
                seg.Text = segs[i];
                seg.VerticalAlignment = VerticalAlignment.Center;
                seg.FontSize = 12;
                seg.Cursor = Cursors.Hand;
                // Only the last segment, the current folder, is drawn in the main text colour and
                // semi-bold.
                if (i == segs.Length - 1) {
                    seg.Foreground = fg;
                    seg.FontWeight = FontWeights.SemiBold;
                } else {
                    seg.Foreground = SkinBrush(4);
                }
                seg.MouseLeftButtonDown += (s, e) => LoadFolder(segPath);
                breadcrumb.Children.Add(seg);
            }
        }
        /// <summary>
        /// Starts the dialog at the current folder and loads whatever folder is chosen.
        /// </summary>
        static void PickFolder() {
            var d = new System.Windows.Forms.FolderBrowserDialog(); d.Description = T("msg_pick_folder");
            if (!string.IsNullOrEmpty(curDir)) d.SelectedPath = curDir;
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) LoadFolder(d.SelectedPath);
        }

        // --- TASTIERA ---
        static void OnKey(object s, KeyEventArgs e) {
            // Attached to PreviewKeyDown, so it runs before the focused control; shortcuts are off
            // while the breadcrumb has focus.
            if (breadcrumb.IsKeyboardFocusWithin) return;
            bool inList = fileList.IsKeyboardFocusWithin;
            Key k = e.Key;
            // Key.Return and Key.Enter are the same value, so inside the list Enter opens the
            // selected row rather than keeping the track.
            if (inList && (k == Key.Up || k == Key.Down)) return; // let list handle up/down natively
            if (inList && k == Key.Return) { ActOnSelected(); e.Handled = true; return; }
            // Marking a key handled keeps the focused control from also reacting to it. Enter and
            // Backspace work like S and N.
            switch (k) {
                case Key.Space: TogglePlay(); e.Handled = true; break;
                case Key.Enter: Keep(); e.Handled = true; break;
                case Key.Back: Reject(); e.Handled = true; break;
                case Key.Left: SeekBack(); e.Handled = true; break;
                case Key.Right: SeekFwd(); e.Handled = true; break;
                case Key.Up: GoPrev(); e.Handled = true; break;
                case Key.Down: GoNext(); e.Handled = true; break;
                case Key.S: Keep(); e.Handled = true; break;
                case Key.N: Reject(); e.Handled = true; break;
                case Key.M: GoMiddle(); e.Handled = true; break;
                case Key.Z: Undo(); e.Handled = true; break;
            }
        }

        // ==========================================================
        // VU METER  -  disegnato e animato in codice (niente immagini)
        // ==========================================================
        static LinearGradientBrush VGrad(Color c1, Color c2) {
            // Vertical gradient from c1 at the top to c2 at the bottom, frozen because it never
            // changes.
            var g = new LinearGradientBrush(); g.StartPoint = new Point(0, 0); g.EndPoint = new Point(0, 1);
            g.GradientStops.Add(new GradientStop(c1, 0)); g.GradientStops.Add(new GradientStop(c2, 1)); g.Freeze(); return g;
        }
        /// <summary>
        /// Angle is measured clockwise from straight up, with y growing downward. From centre
        /// (100,110) at radius 90, 0° gives (100,20) and 90° gives (190,110).
        /// </summary>
        static Point MeterPoint(double cx, double cy, double ang, double rad) { double a = ang * Math.PI / 180.0; return new Point(cx + rad * Math.Sin(a), cy - rad * Math.Cos(a)); }
        /// <summary>
        /// Draws an open clockwise arc from angle a1 to a2 on a circle of radius rad; with the
        /// meter's spans of at most 104° the default small-arc choice is the right one.
        /// </summary>
        static System.Windows.Shapes.Path ArcPath(double cx, double cy, double a1, double a2, double rad, Brush stroke, double thick) {
            var geo = new PathGeometry(); var fig = new PathFigure(); fig.IsClosed = false;
            fig.StartPoint = MeterPoint(cx, cy, a1, rad);
            var seg = new ArcSegment(); seg.Point = MeterPoint(cx, cy, a2, rad); seg.Size = new Size(rad, rad); seg.SweepDirection = SweepDirection.Clockwise;
            fig.Segments.Add(seg); geo.Figures.Add(fig);
            return new System.Windows.Shapes.Path { Stroke = stroke, StrokeThickness = thick, Data = geo };
        }
        /// <summary>
        /// Draws one meter face into the canvas; the order of Children.Add sets stacking, from the
        /// cream background up to the glare. It returns the needle's RotateTransform, which the
        /// meter timer updates.
        /// </summary>
        static RotateTransform BuildMeter(Canvas canvas) {
            double cx = 100, cy = 110, outer = 90, tickIn = 80, needleLen = 90;
            double A1 = -52, A2 = 52;            // escursione totale del VU, pivot a -52 (il angolo della lancetta verso sinistra)
            double redFrom = 22;                // zona rossa dalla lettura "0 VU" in su
            SolidColorBrush ink = MkBrush(30, 28, 22), red = MkBrush(196, 32, 32);
            // sfondo: rettangolo crema (la "finestra" del VU)
            var bg = new Rectangle { Width = 200, Height = 120, Fill = VGrad(Color.FromRgb(245, 241, 226), Color.FromRgb(222, 214, 188)) };
            canvas.Children.Add(bg);
            // arco della scala
            canvas.Children.Add(ArcPath(cx, cy, A1, A2, outer, ink, 2.5));
            // arco rosso separato dopo la tacca "0 VU"
            canvas.Children.Add(ArcPath(cx, cy, redFrom, A2, outer, red, 4.5));
            // tacche del quadrante (ogni ~6.5°)
            for (double a = A1; a <= A2; a += 6.5) {
                Point pin = MeterPoint(cx, cy, a, tickIn), pout = MeterPoint(cx, cy, a, outer);
                var ln = new Line { X1 = pin.X, Y1 = pin.Y, X2 = pout.X, Y2 = pout.Y, StrokeThickness = 1.6, Stroke = a >= redFrom ? red : ink };
                canvas.Children.Add(ln);
            }
            // etichette numeriche
            var ticks = new[] { new { v = "-20", a = -45.0, r = false }, new { v = "-10", a = -28.0, r = false }, new { v = "-7", a = -16.0, r = false },
                                new { v = "-5", a = -7.0, r = false }, new { v = "-3", a = 4.0, r = false }, new { v = "0", a = 22.0, r = true }, new { v = "+3", a = 44.0, r = true } };
            foreach (var t in ticks) {
                // Labels sit 9 px inside the tick ring and are shifted by 7 px to roughly centre
                // the text on that point.
                Point p = MeterPoint(cx, cy, t.a, tickIn - 9);
                var tb = new TextBlock { Text = t.v, FontSize = 8.5, FontWeight = FontWeights.SemiBold, Foreground = (t.r ? red : ink) };
                Canvas.SetLeft(tb, p.X - 7); Canvas.SetTop(tb, p.Y - 7); canvas.Children.Add(tb);
            }
            // "VU"
            var vuLabel = new TextBlock { Text = "VU", FontSize = 14, FontStyle = FontStyles.Italic, FontFamily = new FontFamily("Georgia"), Foreground = ink };
            Canvas.SetLeft(vuLabel, cx - 10); Canvas.SetTop(vuLabel, cy - 34); canvas.Children.Add(vuLabel);
            // lancetta (nera, perno in basso al centro del quadrante)
            var needle = new Line { X1 = cx, Y1 = cy, X2 = cx, Y2 = cy - needleLen, Stroke = ink, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            // The needle is drawn pointing straight up and rotated about its base; it starts at
            // -52, matching the initial angL and angR.
            var rot = new RotateTransform(A1, cx, cy); needle.RenderTransform = rot; canvas.Children.Add(needle);
            var pivot = new Ellipse { Width = 12, Height = 12, Fill = ink }; Canvas.SetLeft(pivot, cx - 6); Canvas.SetTop(pivot, cy - 6); canvas.Children.Add(pivot);
            var pivotDot = new Ellipse { Width = 5, Height = 5, Fill = MkBrush(170, 150, 110) }; Canvas.SetLeft(pivotDot, cx - 2.5); Canvas.SetTop(pivotDot, cy - 2.5); canvas.Children.Add(pivotDot);
            // riflesso
            var gl = new Ellipse { Width = 210, Height = 54, Fill = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)) };
            // The glare ellipse starts above and left of the canvas, so only its lower part lies
            // over the top of the face.
            Canvas.SetLeft(gl, -5); Canvas.SetTop(gl, -20); canvas.Children.Add(gl);
            return rot;
        }

        // ==========================================================
        // MENU (Popup stilizzato)
        // ==========================================================
        static Button MkMenuBtn(string text) {
            // Each call parses a new template. Hover uses position 3 of the skin row, which is
            // field 2 (the button background) because position 0 holds the name. Text uses fg.
            var b = new Button();
            b.Content = text;
            b.Foreground = fg;
            b.FontSize = 13;
            b.Cursor = Cursors.Hand;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            string hoverHex = skinDefs[skinIdx][3];
            b.Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' Background='Transparent' CornerRadius='6' Padding='12,7'>" +
                "<ContentPresenter HorizontalAlignment='Left' VerticalAlignment='Center'/>" +
                "</Border><ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#" + hoverHex + "'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>");
            return b;
        }
        static void AddMenuSep() {
            // Separator and label colours come from the border and dim fields of the current skin.
            var sep = new Rectangle(); sep.Height = 1; sep.Fill = SkinBrush(7); sep.Margin = new Thickness(8, 5, 8, 5);
            menuStack.Children.Add(sep);
        }
        static void AddMenuLabel(string text) {
            var lbl = new TextBlock(); lbl.Text = text; lbl.Foreground = SkinBrush(4); lbl.FontSize = 11; lbl.Margin = new Thickness(12, 4, 12, 2); menuStack.Children.Add(lbl);
        }
        /// <summary>
        /// Rebuilds the whole menu on every opening, so the current reject folder, language and
        /// skin markers and colours are always up to date. Each item's handler closes the popup
        /// before acting.
        /// </summary>
        static void ShowMenu() {
            menuStack.Children.Clear();
            menuBorder.Background = SkinBrush(1); menuBorder.BorderBrush = SkinBrush(7);
            // sezione cartella esclusi
            AddMenuLabel(T("menu_exclude") + ": " + (!string.IsNullOrEmpty(excludeDir) ? excludeDir : "(\"no\")"));
            var bSet = MkMenuBtn(T("menu_change")); bSet.Click += (s, e) => { menuPopup.IsOpen = false; SetExclude(); }; menuStack.Children.Add(bSet);
            var bDef = MkMenuBtn(T("menu_default")); bDef.Click += (s, e) => { menuPopup.IsOpen = false; ResetExclude(); }; menuStack.Children.Add(bDef);
            AddMenuSep();
            // sezione lingua
            AddMenuLabel(T("menu_lang"));
            string[] langIds = new string[] { "it", "en", "es", "de" };
            string[] langLabels = new string[] { "Italiano", "English", "Espanol", "Deutsch" };
            for (int i = 0; i < langIds.Length; i++) {
                // A for loop shares one variable across iterations, so this copy gives each click
                // handler its own language code; sidx below does the same for skins.
                string lc = langIds[i];
                var btn = MkMenuBtn((currentLang == lc ? "● " : "    ") + langLabels[i]);
                btn.Click += (s, e) => { menuPopup.IsOpen = false; currentLang = lc; ApplyLanguage(); };
                menuStack.Children.Add(btn);
            }
            AddMenuSep();
            // sezione skin
            AddMenuLabel(T("menu_skin"));
            for (int si = 0; si < skinDefs.Length; si++) {
                int sidx = si;
                var btn = MkMenuBtn((skinIdx == si ? "● " : "    ") + skinDefs[si][0]);
                btn.Click += (s, e) => { menuPopup.IsOpen = false; skinIdx = sidx; ApplySkin(); };
                menuStack.Children.Add(btn);
            }
            AddMenuSep();
            var bPhoto = MkMenuBtn(T("menu_photo")); bPhoto.Click += (s, e) => { menuPopup.IsOpen = false; PickPhotoSkin(); }; menuStack.Children.Add(bPhoto);
            var bPhotoR = MkMenuBtn(T("menu_photo_remove")); bPhotoR.Click += (s, e) => { menuPopup.IsOpen = false; skinPhoto = null; ApplySkin(); }; menuStack.Children.Add(bPhotoR);
            AddMenuSep();
            // info
            var bInfo = MkMenuBtn(T("menu_info")); bInfo.Click += (s, e) => { menuPopup.IsOpen = false; ShowInfo(); }; menuStack.Children.Add(bInfo);
            // Opens above the Menu button; StaysOpen is false in the XAML, so a click elsewhere
            // closes it.
            menuPopup.PlacementTarget = menuBtn;
            menuPopup.Placement = PlacementMode.Top;
            menuPopup.IsOpen = true;
        }
        /// <summary>
        /// Choosing a folder replaces the reject folder and saves; cancelling keeps the old one.
        /// </summary>
        static void SetExclude() {
            var d = new System.Windows.Forms.FolderBrowserDialog(); d.Description = T("msg_pick_exclude");
            if (!string.IsNullOrEmpty(excludeDir)) d.SelectedPath = excludeDir;
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) { excludeDir = d.SelectedPath; SaveSettings(); }
        }
        /// <summary>
        /// Clearing the path brings back the default, the no subfolder of the current folder.
        /// </summary>
        static void ResetExclude() { excludeDir = null; SaveSettings(); }
        /// <summary>
        /// Opens the info window as a modal child of the main window. Its hyperlinks pass their
        /// addresses to Process.Start, which opens the shell's default handler. Any error building
        /// the window is logged.
        /// </summary>
        static void ShowInfo() {
            try {
                var w = (Window)XamlReader.Parse(INFO_XAML);
                w.Owner = win;
                ((Hyperlink)w.FindName("link")).Click += (s, e) => { try { Process.Start("https://www.autore.example"); } catch {} };
                ((Hyperlink)w.FindName("walink")).Click += (s, e) => { try { Process.Start("https://wa.me/390000000000"); } catch {} };
                var ok = (Button)w.FindName("okBtn"); ok.Click += (s, e) => w.Close();
                w.ShowDialog();
            } catch (Exception ex) { Log("Info: " + ex.Message); }
        }

        /// <summary>
        /// WPF windows, the Shell.Application COM object and the WinForms folder dialogs all need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // Registered before anything else, so any later request for an assembly whose name
            // starts with NAudio can be served from the embedded resource.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveNAudio;

            // With --selftest as the first argument the window is never shown: the meters are
            // built, a VuMeter is tried, and args[1] is opened when given. A one-line result is
            // written to ap_selftest.txt in the temp folder before returning.
            bool headless = args != null && args.Length > 0 && args[0] == "--selftest";
            string log = Path.Combine(Path.GetTempPath(), "ap_selftest.txt");
            DispatcherTimer timer = null, meterTimer = null;
            try {
                try { shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")); } catch {}
                player.Volume = 1;
                // Starting brushes so rows and labels built before ApplySkin have colours.
                fg = MkBrush(232, 234, 240); fgDir = MkBrush(230, 200, 120);
                win = (Window)XamlReader.Parse(MAIN_XAML);
                // controlli
                fileList = (ListBox)win.FindName("fileList"); speed = (ComboBox)win.FindName("speed");
                // These casts must match the control types in MAIN_XAML; a mismatch throws into
                // the outer catch and is logged.
                seek = (Slider)win.FindName("seek"); vol = (Slider)win.FindName("vol");
                meterL = (Canvas)win.FindName("meterL"); meterR = (Canvas)win.FindName("meterR");
                pos = (TextBlock)win.FindName("pos"); fname = (TextBlock)win.FindName("fname"); subname = (TextBlock)win.FindName("subname"); time = (TextBlock)win.FindName("time"); tally = (TextBlock)win.FindName("tally"); hints = (TextBlock)win.FindName("hints");
                navBack = (Button)win.FindName("navBack"); navFwd = (Button)win.FindName("navFwd"); navOpen = (Button)win.FindName("navOpen");
                qDesktop = (Button)win.FindName("qDesktop"); qMusic = (Button)win.FindName("qMusic"); qDown = (Button)win.FindName("qDown");
                prev = (Button)win.FindName("prev"); back = (Button)win.FindName("back"); playpause = (Button)win.FindName("playpause"); mid = (Button)win.FindName("mid"); fwd = (Button)win.FindName("fwd"); next = (Button)win.FindName("next");
                btnNo = (Button)win.FindName("no"); btnYes = (Button)win.FindName("yes"); undo = (Button)win.FindName("undo"); menuBtn = (Button)win.FindName("menu");
                breadcrumb = (StackPanel)win.FindName("breadcrumb");
                addrBorder = (Border)win.FindName("addrBorder");
                menuPopup = (Popup)win.FindName("menuPopup"); menuStack = (StackPanel)win.FindName("menuStack"); menuBorder = (Border)win.FindName("menuBorder");
                destList = (ListBox)win.FindName("destList"); destLabel = (TextBlock)win.FindName("destLabel"); destOpen = (Button)win.FindName("destOpen");
                // Any exception left unhandled on the UI thread is logged and marked handled, so
                // the window keeps running.
                win.Dispatcher.UnhandledException += (s, e) => { try { Log(e.Exception.ToString()); } catch {} e.Handled = true; };

                // eventi
                playpause.Click += (s, e) => TogglePlay();
                back.Click += (s, e) => SeekBack();
                fwd.Click += (s, e) => SeekFwd();
                mid.Click += (s, e) => GoMiddle();
                prev.Click += (s, e) => GoPrev();
                next.Click += (s, e) => GoNext();
                btnYes.Click += (s, e) => Keep();
                btnNo.Click += (s, e) => Reject();
                undo.Click += (s, e) => Undo();
                menuBtn.Click += (s, e) => ShowMenu();
                navBack.Click += (s, e) => GoNavBack();
                navFwd.Click += (s, e) => GoNavFwd();
                navOpen.Click += (s, e) => PickFolder();
                qDesktop.Click += (s, e) => LoadFolder(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                qMusic.Click += (s, e) => LoadFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                qDown.Click += (s, e) => LoadFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
                fileList.MouseDoubleClick += (s, e) => ActOnSelected();
                destOpen.Click += (s, e) => PickDestFolder();
                destList.MouseDoubleClick += (s, e) => ActOnDestSelected();
                // The slider's 0..1 range is passed straight to MediaPlayer.Volume.
                vol.ValueChanged += (s, e) => { player.Volume = vol.Value; };
                // Indexes follow the order of the items in the XAML combo box: 1x, 1.25x, 1.5x,
                // 2x.
                speed.SelectionChanged += (s, e) => {
                    switch (speed.SelectedIndex) {
                        case 0: player.SpeedRatio = 1.0; break;
                        case 1: player.SpeedRatio = 1.25; break;
                        case 2: player.SpeedRatio = 1.5; break;
                        case 3: player.SpeedRatio = 2.0; break;
                    }
                };
                // Turns the per-mille slider value into a position: 500 on a 240000 ms track seeks
                // to 120000 ms. Changes made by UpdateTime and LoadCurrent are skipped through the
                // updating flag.
                seek.ValueChanged += (s, e) => {
                    if (updating) return;
                    if (hasMedia && durMs > 0) player.Position = TimeSpan.FromMilliseconds(seek.Value / 1000.0 * durMs);
                };

                // Marks the media ready and reads the duration when the file reports one; without
                // one durMs stays 0, which disables seek, forward clamping and the middle jump. A
                // pending resume position is applied once and cleared.
                player.MediaOpened += (s, e) => {
                    hasMedia = true;
                    if (player.NaturalDuration.HasTimeSpan) durMs = player.NaturalDuration.TimeSpan.TotalMilliseconds;
                    if (restorePos > 0) { player.Position = TimeSpan.FromSeconds(restorePos); restorePos = 0; }
                    UpdateTime();
                };
                // Appends the cannot-play text to the title and leaves hasMedia false, so seeks
                // are ignored.
                player.MediaFailed += (s, e) => { hasMedia = false; fname.Text = fname.Text + "   " + T("msg_cantplay"); };
                // Saves the playing track and its position as the resume point, but only while
                // media is open; otherwise the stored values are saved unchanged.
                win.Closing += (s, e) => {
                    if (hasMedia && idx < files.Count) { lastFile = files[idx].FullName; lastPos = player.Position.TotalSeconds; }
                    SaveSettings();
                };

                // Window-level preview handler so the shortcuts work whichever control has focus.
                win.PreviewKeyDown += OnKey;

                if (headless) {
                    // solo il percorso VU, senza mostrare la finestra
                    rtL = BuildMeter(meterL); rtR = BuildMeter(meterR);
                    DetectColumns();
                    try { vu = new VuMeter(); } catch {}
                    // Polls up to 40 times, 100 ms apart, feeding a fixed 45 s position with
                    // playing true, and stops as soon as the left level becomes non-zero.
                    if (args.Length > 1 && vu != null) { vu.Open(args[1]); for (int i = 0; i < 40 && vu.LevelL == 0; i++) { vu.SetState(45, true); Thread.Sleep(100); } }
                    bool naudioLoaded = false;
                    // Reports whether any assembly whose name starts with NAudio was loaded by
                    // then.
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                        if (a.GetName().Name.StartsWith("NAudio")) { naudioLoaded = true; break; }
                    File.WriteAllText(log, "OK vu=" + (vu != null) + " naudio=" + naudioLoaded + " level=" + (vu != null ? vu.LevelL : 0));
                    if (vu != null) vu.Dispose();
                    return;
                }

                // Order matters: the meters first so the meter timer has rtL, then the translation
                // tables, then settings, since LoadSettings sets the skin and language that
                // ApplySkin and ApplyLanguage use. The folder comes last: the saved one if it
                // still exists, otherwise Music.
                win.Loaded += (s, e) => {
                    try {
                        rtL = BuildMeter(meterL); rtR = BuildMeter(meterR);
                        DetectColumns();
                        try { vu = new VuMeter(); } catch (Exception ex) { Log("vu: " + ex.Message); }
                        InitLangs();
                        string startFolder = LoadSettings();
                        ApplySkin(); ApplyLanguage();
                        if (!string.IsNullOrEmpty(startFolder) && Directory.Exists(startFolder)) LoadFolder(startFolder);
                        else LoadFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                    } catch (Exception ex) { Log(ex.ToString()); }
                };

                // Four times a second, refreshes the time text and seek slider.
                timer = new DispatcherTimer(); timer.Interval = TimeSpan.FromMilliseconds(250); timer.Tick += (s, e) => UpdateTime(); timer.Start();

                // Every 55 ms, about 18 times a second, it passes the play position and state to
                // the VuMeter, turns its levels into target angles and moves each needle 30% of
                // the remaining distance. From rest toward 14.4° that gives -32.1°, then -18.1°.
                // With no VuMeter both targets are 0 and the needles settle at -52.
                meterTimer = new DispatcherTimer(); meterTimer.Interval = TimeSpan.FromMilliseconds(55);
                meterTimer.Tick += (s, e) => {
                    try {
                        if (rtL == null) return;
                        double lvL = 0, lvR = 0;
                        if (vu != null) {
                            vu.SetState(player.Position.TotalSeconds, playing);
                            lvL = vu.LevelL;
                            lvR = vu.LevelR;
                        }
                        double tgtL = AngleFor(lvL), tgtR = AngleFor(lvR);
                        angL += (tgtL - angL) * 0.30; angR += (tgtR - angR) * 0.30;
                        rtL.Angle = angL;
                        rtR.Angle = angR;
                    } catch {}
                };
                meterTimer.Start();

                // Run blocks until the window closes; the finally block then stops both timers and
                // releases the VuMeter and the player.
                var app = new Application(); app.Run(win);
            } catch (Exception ex) { try { Log(ex.ToString()); } catch {} if (headless) { try { File.WriteAllText(log, "ERR " + ex.Message); } catch {} } }
            finally {
                try { if (timer != null) timer.Stop(); if (meterTimer != null) meterTimer.Stop(); } catch { }
                try { if (vu != null) { vu.StopFile(); vu.Dispose(); } player.Stop(); player.Close(); } catch {}
            }
        }

        // carica NAudio dalla risorsa incorporata "NAudio.dll"
        static Assembly ResolveNAudio(object sender, ResolveEventArgs e) {
            // Handles only names starting with NAudio and returns null for anything else, so the
            // default resolution failure applies. It also returns null when the NAudio.dll
            // resource is missing.
            try {
                if (e.Name != null && e.Name.StartsWith("NAudio")) {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    using (Stream s = asm.GetManifestResourceStream("NAudio.dll")) {
                        if (s == null) return null;
                        // Read may return fewer bytes than asked for, so the loop continues until
                        // the whole resource is in the buffer before loading it.
                        byte[] buf = new byte[s.Length]; int o = 0, r;
                        while ((r = s.Read(buf, o, buf.Length - o)) > 0) o += r;
                        return Assembly.Load(buf);
                    }
                }
            } catch {}
            return null;
        }

        /// <summary>
        /// Frozen so the brush can be shared and never changes after creation.
        /// </summary>
        static SolidColorBrush MkBrush(byte r, byte g, byte b) { var s = new SolidColorBrush(Color.FromRgb(r, g, b)); s.Freeze(); return s; }
    }
}
