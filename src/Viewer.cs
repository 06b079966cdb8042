/*
 * Provides a WPF photo viewer that decodes HEIF and common raster formats, shows one image at a
 * time with zoom, pan and rotation, and exports the displayed image or a batch of files to JPG.
 * Decoding and export run on worker threads through Task.Run, and their results return to the UI
 * thread as frozen bitmaps. Opening a file loads its folder's supported siblings into a sorted
 * list so the arrows can step through it. A request counter lets only the newest load update the
 * screen. Layout places the image from the shared scale and dx/dy fields whenever the stage size,
 * zoom, pan or rotation changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

public class Viewer : Window {
    /// <summary>
    /// Space-separated list of extensions. Supported splits it for matching, and Pick builds the
    /// open-dialog filter from it.
    /// </summary>
    internal const string Types = ".heic .heif .hif .jpg .jpeg .png .bmp .tif .tiff";
    /// <summary>
    /// While true, Buttons disables both export buttons, and SaveJpg and BulkJpg return at once, so
    /// only one export runs at a time.
    /// </summary>
    private bool exporting;

    private readonly Grid root;
    private readonly Canvas stage;
    private readonly Image photo;
    private readonly TextBlock heading;
    private readonly TextBlock hint;
    private readonly TextBlock status;
    private readonly StackPanel empty;
    private readonly Button store;
    /// <summary>
    /// original is the decoded, orientation-corrected bitmap; display is original or a rotated view
    /// of it, and is what gets shown, laid out and exported.
    /// </summary>
    private BitmapSource original;
    private BitmapSource display;
    private string[] files = new string[0];
    private int index;
    private int rotation;
    /// <summary>
    /// Incremented by every LoadCurrent; a decode whose captured value no longer matches is
    /// discarded.
    /// </summary>
    private int request;
    /// <summary>
    /// scale is displayed pixels per image pixel; dx and dy offset the image centre from the stage
    /// centre in device-independent units.
    /// </summary>
    private double scale = 1;
    private double dx;
    private double dy;
    private bool fit = true;
    private bool dragging;
    private Point last;

    /// <summary>
    /// Sets the export flag and the footer message, then refreshes button states, so every export
    /// path toggles the buttons the same way.
    /// </summary>
    private void ExportState(bool active, string message) {
        exporting = active;
        Part<TextBlock>("exportStatus").Text = message;
        Buttons();
    }

    private async void SaveJpg() {
        if (exporting || display == null) return;
        BitmapSource image = display;
        // display may be an unfrozen TransformedBitmap from Rotate; freezing it lets the worker
        // thread in Task.Run read it.
        image.Freeze();
        string path = files[index];
        var save = new SaveFileDialog {
            Title = "Save as JPG",
            Filter = "JPEG image (*.jpg)|*.jpg",
            DefaultExt = ".jpg",
            InitialDirectory = Path.GetDirectoryName(path),
            FileName = Path.GetFileNameWithoutExtension(path)
                + (Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ? " (copy)" : "") + ".jpg",
            OverwritePrompt = true
        };
        if (save.ShowDialog(this) != true) return;
        string destination = save.FileName;
        // The comparison ignores case to match how Windows paths compare, so "a.JPG" and "a.jpg"
        // count as the same file.
        if (string.Equals(path, destination, StringComparison.OrdinalIgnoreCase)) {
            MessageBox.Show(this, "Choose a different filename to keep the original photo.", "Save as JPG");
            return;
        }
        // Whether the target already exists is read here on the UI thread, before the worker
        // starts, and passed to the exporter.
        bool replace = File.Exists(destination);
        ExportState(true, "Saving JPG…");
        try {
            await Task.Run(() => JpegExport.Save(image, destination, false, replace));
            ExportState(false, "Saved " + Path.GetFileName(destination));
        } catch (Exception ex) {
            ExportState(false, "Save failed");
            MessageBox.Show(this, ex.Message, "Couldn’t save JPG");
        }
    }
    private static bool Supported(string path) { return Types.Split(' ').Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase); }
    private static bool IsHeif(string path) { string e = Path.GetExtension(path).ToLowerInvariant(); return e == ".heic" || e == ".heif" || e == ".hif"; }
    /// <summary>
    /// Wraps a raw window handle so the WinForms folder dialog can take this WPF window as its
    /// owner.
    /// </summary>
    private sealed class NativeOwner : WinForms.IWin32Window {
        public IntPtr Handle { get; private set; }
        internal NativeOwner(IntPtr handle) { Handle = handle; }
    }

    private async void BulkJpg() {
        if (exporting) return;
        var open = new OpenFileDialog {
            Title = "Choose photos to convert",
            Multiselect = true,
            Filter = "Supported photos|*.heic;*.heif;*.hif;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"
        };
        if (open.ShowDialog(this) != true) return;
        string destination;
        using (var chooser = new WinForms.FolderBrowserDialog {
            Description = "Choose a folder for the converted JPG files",
            SelectedPath = Path.GetDirectoryName(open.FileNames[0])
        }) {
            // WindowInteropHelper supplies the HWND of this window, making the folder dialog modal
            // to it.
            var owner = new NativeOwner(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            if (chooser.ShowDialog(owner) != WinForms.DialogResult.OK) return;
            destination = chooser.SelectedPath;
        }
        string[] paths = open.FileNames;
        int saved = 0; var failures = new List<string>();
        ExportState(true, "Converting…");
        try {
            // Files are converted one at a time. Each await finishes before n advances, so the
            // delegate's reads of paths[n] see the current index.
            for (int n = 0; n < paths.Length; n++) {
                Part<TextBlock>("exportStatus").Text = string.Format("Converting {0} / {1}", n + 1, paths.Length);
                try {
                    await Task.Run(delegate { BitmapSource image = Decode(paths[n]);
                        string output = Path.Combine(destination, Path.GetFileNameWithoutExtension(paths[n]) + ".jpg");
                        JpegExport.Save(image, output, true, false); });
                    saved++;
                } catch (Exception ex) { failures.Add(Path.GetFileName(paths[n]) + " — " + ex.Message); }
            }
        } finally { ExportState(false, string.Format("Saved {0} of {1} JPGs", saved, paths.Length)); }
        string summary = string.Format("Saved {0} of {1} photos to\n{2}", saved, paths.Length, destination);
        // At most eight failures are listed. For example, eleven failures show eight lines
        // followed by "…and 3 more."
        if (failures.Count > 0) summary += "\n\nCouldn’t convert\n" + string.Join("\n", failures.GetRange(0, Math.Min(8, failures.Count))) + (failures.Count > 8 ? "\n…and " + (failures.Count - 8) + " more." : "");
        MessageBox.Show(this, summary, "Bulk conversion");
    }

    /// <summary>
    /// Non-HEIF files use only the Windows codecs. HEIF files try those first, and if one of the
    /// listed exception types occurs they fall back to HeifReader.Read; any other exception is
    /// rethrown.
    /// </summary>
    public static BitmapSource Decode(string path) {
        if (!IsHeif(path)) return WindowsDecode(path);
        try { return WindowsDecode(path); }
        catch (Exception ex) { if (!(ex is NotSupportedException || ex is System.Runtime.InteropServices.COMException || ex is FileFormatException || ex is IOException || ex is InvalidOperationException)) throw; }
        return HeifReader.Read(path);
    }
    private static BitmapSource WindowsDecode(string path) {
        // The share flags let the file be opened while another process writes or deletes it.
        // OnLoad reads all pixels before the stream is disposed.
        using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
            BitmapFrame bitmapFrame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            BitmapSource decoded = bitmapFrame;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Only JPEG and TIFF metadata is queried for orientation, using the TIFF IFD path
            // directly or the JPEG APP1 block.
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".tif" || extension == ".tiff") {
                BitmapMetadata metadata = bitmapFrame.Metadata as BitmapMetadata;
                int orientation = 1;
                // With no metadata or a failed query, orientation stays 1. A missing tag makes
                // Convert.ToInt32 return 0, which also leaves the frame unchanged.
                if (metadata != null) try {
                    orientation = Convert.ToInt32(metadata.GetQuery(extension.StartsWith(".t") ? "/ifd/{ushort=274}" : "/app1/ifd/{ushort=274}"));
                } catch (NotSupportedException) { }
                // Indexed by orientation value; entries 0 and 1 are identity, and 2–8 are the
                // mirror and quarter-turn matrices.
                Matrix[] transforms = new[] { Matrix.Identity, Matrix.Identity,
                    new Matrix(-1,0,0,1,0,0), new Matrix(-1,0,0,-1,0,0), new Matrix(1,0,0,-1,0,0),
                    new Matrix(0,1,1,0,0,0), new Matrix(0,1,-1,0,0,0), new Matrix(0,-1,-1,0,0,0), new Matrix(0,-1,1,0,0,0) };
                if (orientation >= 2 && orientation <= 8) decoded = new TransformedBitmap(bitmapFrame, new MatrixTransform(transforms[orientation]));
            }
            // Freezing lets the bitmap leave the worker thread and be used by the UI thread.
            decoded.Freeze();
            return decoded;
        }
    }
    /// <summary>
    /// Looks names up in the namescope created by XamlReader.Parse; it returns null if the name is
    /// absent or the element is another type.
    /// </summary>
    private T Part<T>(string name) where T : class { return root.FindName(name) as T; }
    private void Bind(string name, Action action) { Part<Button>(name).Click += delegate { action(); }; }

    public Viewer(string path) {
        Title = "HEIC Viewer"; Width = 1000; Height = 710; MinWidth = 710; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        root = (Grid)XamlReader.Parse(@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='#15181C' TextElement.FontFamily='Segoe UI' TextElement.Foreground='#E7ECEE'>
<Grid.Resources><Style TargetType='Button'><Setter Property='Foreground' Value='#E7ECEE'/><Setter Property='Background' Value='#313840'/><Setter Property='Padding' Value='13,7'/><Setter Property='Margin' Value='3,0'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='box' Background='{TemplateBinding Background}' CornerRadius='5' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='Opacity' Value='.75'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='box' Property='Opacity' Value='.35'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style></Grid.Resources>
<Grid.RowDefinitions><RowDefinition Height='60'/><RowDefinition/><RowDefinition Height='46'/></Grid.RowDefinitions>
<DockPanel Background='#22272D' LastChildFill='False'><Viewbox Width='32' Height='32' Margin='16,0,0,0'><Canvas Width='64' Height='64'><Path Fill='#16352F' Data='M16,0 H48 Q64,0 64,16 V48 Q64,64 48,64 H16 Q0,64 0,48 V16 Q0,0 16,0 Z'/><Path Fill='#AEEDCC' Data='M12,17 Q12,12 17,12 H33 V18 H19 Q18,18 18,19 V43 L28,32 Q30,30 32,32 L39,39 L47,32 V27 H53 V47 Q53,52 48,52 H17 Q12,52 12,47 Z'/><Path Fill='#FCE3A0' Data='M39,11 H54 V26 H48 V21 L38,31 L34,27 L44,17 H39 Z'/><Path Fill='#AEEDCC' Data='M25,23 A3.5,3.5 0 1 1 25,30 A3.5,3.5 0 1 1 25,23 Z'/></Canvas></Viewbox><TextBlock Text='HEIC Viewer' FontSize='19' FontWeight='SemiBold' VerticalAlignment='Center' Margin='9,0,0,0'/><StackPanel DockPanel.Dock='Right' Orientation='Horizontal' Margin='0,0,14,0' VerticalAlignment='Center'><Button Name='open' Content='Open image' Background='#A9DDC5' Foreground='#132921'/><Button Name='saveJpg' Content='Save as JPG' ToolTip='Export the open photo (Ctrl+S)'/><Button Name='bulkJpg' Content='Bulk convert' ToolTip='Convert selected photos to JPG'/></StackPanel></DockPanel><StackPanel Grid.Row='1' VerticalAlignment='Bottom' HorizontalAlignment='Center' Panel.ZIndex='2' Margin='0,0,0,10' Orientation='Horizontal'><StackPanel Name='controls' Orientation='Horizontal'><Button Name='prev' Content='‹' ToolTip='Previous image (Left arrow)'/><Button Name='next' Content='›' ToolTip='Next image (Right arrow)'/><Button Name='minus' Content='−' ToolTip='Zoom out'/><Button Name='plus' Content='+' ToolTip='Zoom in'/><Button Name='fitBtn' Content='Fit' ToolTip='Fit to window (F)'/><Button Name='rotate' Content='Rotate' ToolTip='Rotate clockwise (R)'/></StackPanel></StackPanel>
<Grid Grid.Row='1'><Canvas Name='stage' Background='Transparent' ClipToBounds='True'><Image Name='photo' Stretch='Fill' RenderOptions.BitmapScalingMode='HighQuality'/></Canvas><StackPanel Name='empty' HorizontalAlignment='Center' VerticalAlignment='Center' MaxWidth='550'><TextBlock Name='heading' Text='Drop a photo here' FontSize='32' FontWeight='SemiBold' TextAlignment='Center'/><TextBlock Name='hint' Text='Open a HEIC or HEIF image to view it.' Margin='12' FontSize='15' TextWrapping='Wrap' TextAlignment='Center' Foreground='#B1BBC3'/><Button Name='store' Content='Find HEIF extensions in Microsoft Store' HorizontalAlignment='Center' Visibility='Collapsed'/></StackPanel></Grid>
<Border Grid.Row='2' Background='#20252A' Padding='18,0'><DockPanel><TextBlock DockPanel.Dock='Right' Name='exportStatus' VerticalAlignment='Center' Foreground='#A9DDC5' MaxWidth='320' TextTrimming='CharacterEllipsis' Margin='12,0,0,0'/><TextBlock Name='status' VerticalAlignment='Center' Text='Ready' TextTrimming='CharacterEllipsis' Foreground='#BBC5CB'/></DockPanel></Border></Grid>");
        // Fields are resolved once here; Buttons and ExportState look their buttons up by name
        // each time instead.
        Content = root; stage = Part<Canvas>("stage"); photo = Part<Image>("photo"); heading = Part<TextBlock>("heading"); hint = Part<TextBlock>("hint"); empty = Part<StackPanel>("empty"); status = Part<TextBlock>("status"); store = Part<Button>("store");
        Bind("saveJpg", delegate { SaveJpg(); });
        Bind("bulkJpg", delegate { BulkJpg(); });
        Bind("open", delegate { Pick(); });
        Bind("prev", delegate { Step(-1); });
        Bind("next", delegate { Step(1); });
        Bind("fitBtn", delegate { Fit(); });
        Bind("plus", delegate { Zoom(1.25, Center()); });
        Bind("minus", delegate { Zoom(.8, Center()); });
        Bind("rotate", delegate { Rotate(); });
        Bind("store", delegate { try { Process.Start("ms-windows-store://search/?query=HEIF%20Image%20Extensions"); } catch { hint.Text = "Search Microsoft Store for HEIF Image Extensions and HEVC Video Extensions."; } });
        Buttons();

        AllowDrop = true;
        DragOver += delegate(object s, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        // Only the first dropped file is opened; its folder supplies the rest of the list.
        Drop += delegate(object s, DragEventArgs e) { string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[]; if (dropped != null && dropped.Length > 0) Open(dropped[0]); };
        stage.SizeChanged += delegate { Layout(); };
        stage.MouseWheel += delegate(object s, MouseWheelEventArgs e) { Zoom(e.Delta > 0 ? 1.25 : .8, e.GetPosition(stage)); };
        // Capturing the mouse keeps move and up events arriving while the pointer leaves the stage
        // during a pan.
        stage.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (display == null) return; dragging = true; last = e.GetPosition(stage); stage.CaptureMouse(); };
        stage.MouseMove += delegate(object s, MouseEventArgs e) { if (!dragging) return; Point p = e.GetPosition(stage); dx += p.X - last.X; dy += p.Y - last.Y; last = p; Layout(); };
        stage.MouseLeftButtonUp += delegate { stage.ReleaseMouseCapture(); };
        // Dragging ends on any loss of capture, not only on button release, so a pan cannot stay
        // stuck on.
        stage.LostMouseCapture += delegate { dragging = false; };
        PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            switch (e.Key) {
            // The modifier check is exact, so Ctrl+Shift+S does nothing. Keys left unmatched
            // return without setting Handled, so they still reach the focused control.
            case Key.S: if (Keyboard.Modifiers != ModifierKeys.Control) return; SaveJpg(); break;
            case Key.O: if (Keyboard.Modifiers != ModifierKeys.Control) return; Pick(); break;
            case Key.Left: Step(-1); break;
            case Key.Right: Step(1); break;
            case Key.F: Fit(); break;
            case Key.R: Rotate(); break;
            case Key.OemPlus: case Key.Add: Zoom(1.25, Center()); break;
            case Key.OemMinus: case Key.Subtract: Zoom(.8, Center()); break;
            default: return;
            }
            e.Handled = true;
        };
        // The command-line file is opened after Loaded, once the window exists to own any message
        // box.
        if (path != null) Loaded += delegate { Open(path); };
    }
    /// <summary>
    /// Navigation buttons follow index against files.Length; view and save buttons need a displayed
    /// image, and export buttons are disabled while exporting.
    /// </summary>
    private void Buttons() { Part<Button>("saveJpg").IsEnabled = display != null && !exporting; Part<Button>("bulkJpg").IsEnabled = !exporting; Part<Button>("prev").IsEnabled = index > 0; Part<Button>("next").IsEnabled = index + 1 < files.Length; foreach (string n in new[] { "minus", "plus", "fitBtn", "rotate" }) Part<Button>(n).IsEnabled = display != null; }
    private void Pick() { var d = new OpenFileDialog { Filter = "Images|" + string.Join(";", Types.Split(' ').Select(x => "*" + x)) + "|All files|*.*" }; if (d.ShowDialog(this) == true) Open(d.FileName); }
    private void Open(string path) {
        try {
            // Relative paths are made absolute first, so the folder listing and the
            // case-insensitive match below compare like with like.
            path = Path.GetFullPath(path); if (!File.Exists(path) || !Supported(path)) { MessageBox.Show(this, "Choose a HEIC, HEIF, JPEG, PNG, BMP or TIFF image.", "Open image"); return; }
            files = new[] { path }; index = 0;
            try {
                // Siblings are sorted without case; for example, a.jpg, B.png and b.heic order as
                // a.jpg, b.heic, B.png, and b.heic gets index 1.
                string[] siblings = Directory.GetFiles(Path.GetDirectoryName(path)).Where(Supported).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                int position = Array.FindIndex(siblings, x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
                if (position >= 0) { files = siblings; index = position; }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            LoadCurrent();
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not open image"); }
    }
    private void Step(int delta) { if (index + delta < 0 || index + delta >= files.Length) return; index += delta; LoadCurrent(); }
    /// <summary>
    /// The old image is cleared before decoding so the view buttons are disabled and the
    /// placeholder text shows progress.
    /// </summary>
    private async void LoadCurrent() {
        string path = files[index];
        Title = Path.GetFileName(path) + "  |  HEIC Viewer"; original = display = null; photo.Source = null; Buttons();
        empty.Visibility = Visibility.Visible; store.Visibility = Visibility.Collapsed; heading.Text = "Opening image…"; hint.Text = status.Text = Path.GetFileName(path);
        int localRequest = ++request;
        try {
            BitmapSource bitmap = await Task.Run(() => Decode(path));
            // A newer load has started, for example after quick arrow presses, so this result is
            // dropped.
            if (localRequest != request) return;
            original = display = bitmap; rotation = 0; photo.Source = display; empty.Visibility = Visibility.Collapsed; Fit(); Buttons();
        } catch (Exception ex) {
            if (localRequest != request) return; heading.Text = "Couldn’t open this image";
            // The Store button is offered only when a HEIF file fails.
            hint.Text = ex.Message; store.Visibility = IsHeif(path) ? Visibility.Visible : Visibility.Collapsed; status.Text = Path.GetFileName(path);
        }
    }
    private Point Center() { return new Point(stage.ActualWidth / 2, stage.ActualHeight / 2); }
    private void Fit() { fit = true; dx = dy = 0; Layout(); }
    /// <summary>
    /// Each turn builds from original rather than from display, so transforms never stack; the
    /// angle cycles 90, 180, 270 and back to 0.
    /// </summary>
    private void Rotate() { if (original == null) return; rotation = (rotation + 90) % 360; display = rotation == 0 ? original : new TransformedBitmap(original, new RotateTransform(rotation)); photo.Source = display; Fit(); }
    /// <summary>
    /// The scale is clamped to 0.005–32. The offset is scaled about p so the point under p stays
    /// put: from scale 1 at ×1.25 with dx 0 and p 100 right of centre, dx = −25. Setting fit to
    /// false stops Layout from recomputing the scale.
    /// </summary>
    private void Zoom(double factor, Point p) { if (display == null || scale <= 0) return; double old = scale; scale = Math.Max(.005, Math.Min(32, scale * factor)); double change = scale / old; Point c = Center(); dx = change * dx + (1 - change) * (p.X - c.X); dy = change * dy + (1 - change) * (p.Y - c.Y); fit = false; Layout(); }
    private void Layout() {
        if (display == null || stage.ActualWidth <= 0 || stage.ActualHeight <= 0) return; Point c = Center();
        // In fit mode the smaller ratio wins: on an 800×600 stage, a 4000×3000 image gets scale
        // 0.2.
        if (fit) scale = Math.Min(stage.ActualWidth / display.PixelWidth, stage.ActualHeight / display.PixelHeight);
        double width = display.PixelWidth * scale, height = display.PixelHeight * scale;
        // Panning is limited to the overhang: a 1600-wide image on an 800-wide stage may move 400
        // each way, and an image narrower than the stage is held centred.
        double maxX = Math.Max(0, width / 2 - c.X), maxY = Math.Max(0, height / 2 - c.Y);
        dx = Math.Max(-maxX, Math.Min(maxX, dx)); dy = Math.Max(-maxY, Math.Min(maxY, dy));
        photo.Width = width; photo.Height = height; Canvas.SetLeft(photo, c.X - width / 2 + dx); Canvas.SetTop(photo, c.Y - height / 2 + dy);
        status.Text = string.Format("{0} / {1}     ·     {2}     ·     {3} × {4} px     ·     {5:0.#}%", index + 1, files.Length, Path.GetFileName(files[index]), display.PixelWidth, display.PixelHeight, 100 * scale);
    }
    /// <summary>
    /// WPF requires an STA thread; the first argument, if any, is the file to open.
    /// </summary>
    [STAThread] public static void Main(string[] args) { new Application().Run(new Viewer(args.Length == 0 ? null : args[0])); }
}
