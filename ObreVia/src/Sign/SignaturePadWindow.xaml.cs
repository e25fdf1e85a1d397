/*
 * Runs the signature and initials dialog. Ask shows the window modally and returns _saved, which
 * only Save sets, after it has added the result to SignatureStore. Three radio buttons switch
 * between pen, typed text and picture through ShowMode. Every change to strokes, text or picture
 * ends in Update, which enables Save and Clear. The chosen ink is held in _ink and applied to the
 * pen, existing strokes, typed text and the picture; the picture is rebuilt from the untouched
 * _original by Recolor. Pictures come from the file dialog or a drop, and both go through
 * TakePicture.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Foundation;

using SwMedia = System.Windows.Media;
using SwEllipse = System.Windows.Shapes.Ellipse;
using SwShape = System.Windows.Shapes.Shape;
using ObreVia.Resources;

namespace ObreVia.Sign;

/// <summary>The signature or initials window: three ways to make one, drawn with the pen, typed in a handwriting-style font, or a
/// picture, plus the ink to write in; the result lands in the signature store.</summary>
public partial class SignaturePadWindow : Window
{
    /// <summary>Asks for a signature or some initials; null if the window was just closed.</summary>
    public static Signature? Ask(Window? owner, Signature.Kind kind)
    {
        var window = new SignaturePadWindow(kind);
        // Only a visible owner is used; otherwise the dialog centers itself on the screen.
        if (owner is { IsVisible: true }) { window.Owner = owner; }
        else { window.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        window.ShowDialog();
        // This stays null unless Save reached the store, so closing the window any other way
        // returns null.
        return window._saved;
    }

    /// <summary>The ink colors offered here.</summary>
    static readonly Rgba[] InkColors = { Rgba.Black, Palette.Ink };

    readonly Signature.Kind _kind;
    /// <summary>
    /// Starts as black, matching the pen color set below and the first swatch in InkColors.
    /// </summary>
    Rgba _ink = Rgba.Black;
    BitmapSource? _picture;        // the picture for "Picture", re-drawn in the color in use
    Signature? _saved;
    /// <summary>
    /// Kept so that a new ink re-derives _picture from this source instead of recoloring an already
    /// recolored image.
    /// </summary>
    BitmapSource? _original;       // the picture as it was chosen, before its dark parts became ink

    /// <summary>Sets up the pad for a signature or for initials.</summary>
    internal SignaturePadWindow(Signature.Kind kind)
    {
        InitializeComponent();
        // Takes the app's theme style for windows
        SetResourceReference(StyleProperty, typeof(Window));
        WindowFit.Attach(this);
        _kind = kind;
        Title = Heading.Text = kind == Signature.Kind.Signature ? Strings.SignaturePad_NewSignature : Strings.SignaturePad_NewInitials;
        TypedHint.Text = kind == Signature.Kind.Signature ? Strings.SignaturePad_YourName : Strings.SignaturePad_YourInitials;
        // The pen width of 3 matches the width Save passes to SignatureArt.FromStrokes, and
        // pressure is honored.
        Ink.DefaultDrawingAttributes = new System.Windows.Ink.DrawingAttributes
        {
            Width = 3, Height = 3, FitToCurve = true, Color = SwMedia.Colors.Black, IgnorePressure = false
        };
        Ink.StrokeCollected += (_, _) => Update();
        DrawMode.Checked    += (_, _) => ShowMode();
        TypeMode.Checked    += (_, _) => ShowMode();
        PictureMode.Checked += (_, _) => ShowMode();
        Typed.TextChanged   += (_, _) => Update();
        foreach (var style in SignatureArt.Fonts)
        {
            // Each item previews its own font; Content holds the family name, which
            // SelectionChanged and Save read back.
            Styles.Items.Add(new ComboBoxItem { Content = style, FontFamily = new SwMedia.FontFamily(style), FontSize = 15 });
        }
        Styles.SelectionChanged += (_, _) =>
        {
            if (Styles.SelectedItem is ComboBoxItem { Content: string family })
            {
                Typed.FontFamily = new SwMedia.FontFamily(family);
            }
        };
        // Setting the index raises SelectionChanged, so the text box gets the first font; with no
        // fonts nothing is selected and a typed signature cannot be saved.
        if (Styles.Items.Count > 0) { Styles.SelectedIndex = 0; }
        ChoosePicture.Click += (_, _) => Choose();
        // Empties all three modes at once, not only the visible one; _original is kept, but with
        // _picture null a later ink change does not bring the picture back.
        ClearButton.Click += (_, _) => { Ink.Strokes.Clear(); Typed.Text = ""; _picture = null; PictureImage.Source = null; Update(); };
        SaveButton.Click  += (_, _) => Save();
        // Both enter and over set the effect, so the cursor shows whether the drop will be taken.
        PreviewDragEnter += PictureDragOver;
        PreviewDragOver  += PictureDragOver;
        PreviewDrop      += (_, e) =>
        {
            // Only file drops are claimed here; other drops pass on to the control under the
            // pointer.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Handled = true; TakeDrop(e.Data); }
        };
        FillInks();
        ShowMode();
    }

    /// <summary>Offers a copy only over a file drop that holds a picture</summary>
    static void PictureDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) { return; }
        e.Effects = DroppedPicture(e.Data) == null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>The first picture file among the dropped files; null when there is none</summary>
    internal static string? DroppedPicture(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files
            ? files.FirstOrDefault(ImagePage.IsImage)
            : null;

    /// <summary>Uses a picture dropped on the window, as "Choose" would; whether it gets that far is <see cref="TakePicture"/>'s call</summary>
    internal bool TakeDrop(IDataObject data)
    {
        if (DroppedPicture(data) is not { } path) { return false; }
        // Switches to picture mode before reading, so the picture panel shows even when the read
        // fails.
        PictureMode.IsChecked = true;
        TakePicture(path);
        return true;
    }

    void FillInks()
    {
        Inks.Children.Clear();
        foreach (var color in InkColors)
        {
            var on = color == _ink;
            // Alpha is ignored; swatches are drawn opaque.
            var (r, g, b, _) = color.Bytes;
            // A colored border around the swatch marks the picked ink, so it reads by position and color alike
            var swatch = new Grid { Width = 26, Height = 26 };
            var ring = new SwEllipse
            {
                StrokeThickness = on ? 2 : 0
            };
            // A theme brush reference lets the ring follow the theme; a thickness of 0 hides it on
            // swatches that are not picked.
            ring.SetResourceReference(SwShape.StrokeProperty, "AccentFillColorDefaultBrush");
            swatch.Children.Add(ring);
            swatch.Children.Add(new SwEllipse
            {
                Width = 18, Height = 18,
                Fill = new SwMedia.SolidColorBrush(SwMedia.Color.FromRgb((byte)r, (byte)g, (byte)b))
            });
            // Any color other than black is named blue, which holds because InkColors has only two
            // entries.
            var name = color == Rgba.Black ? Strings.SignaturePad_BlackInk : Strings.SignaturePad_BlueInk;
            var button = new Button
            {
                Content = swatch,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 0),
                Background = SwMedia.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = name
            };
            AutomationProperties.SetName(button, name);
            // Picking an ink recolors what is already drawn, typed or chosen
            button.Click += (_, _) =>
            {
                _ink = color;
                var brush = new SwMedia.SolidColorBrush(SwMedia.Color.FromRgb((byte)r, (byte)g, (byte)b));
                Ink.DefaultDrawingAttributes.Color = brush.Color;
                // Strokes already drawn take the new color as well, not only new ones.
                foreach (var stroke in Ink.Strokes) { stroke.DrawingAttributes.Color = brush.Color; }
                Typed.Foreground = brush;
                if (_picture != null) { Recolor(); }
                // Rebuilding the buttons moves the ring to the picked swatch.
                FillInks();
            };
            Inks.Children.Add(button);
        }
    }

    void ShowMode()
    {
        // Returns early when the canvas is not there yet.
        if (Ink == null) { return; }
        Ink.Visibility    = DrawMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TypePanel.Visibility = TypeMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PicturePanel.Visibility = PictureMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The font list shows only in type mode and only when there are fonts to offer.
        Styles.Visibility = TypeMode.IsChecked == true && Styles.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The signing line is hidden for pictures.
        Line.Visibility   = PictureMode.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        // The focus call is deferred through the dispatcher so the panel has become visible first;
        // a collapsed element cannot take focus.
        if (TypeMode.IsChecked == true) { Dispatcher.BeginInvoke(new Func<bool>(Typed.Focus)); }
        Update();
    }

    /// <summary>True until there is something that would not leave the field empty</summary>
    bool IsEmpty => DrawMode.IsChecked == true
        ? Ink.Strokes.All(stroke => stroke.StylusPoints.Count < 2)
        : TypeMode.IsChecked == true
            ? Typed.Text.Trim().Length == 0
            : _picture == null;

    void Update()
    {
        if (SaveButton == null) { return; }
        // Saving needs at least one stroke of two or more points, so a single tap does not count,
        // or text that is not only spaces, or a cleaned picture.
        SaveButton.IsEnabled = !IsEmpty;
        // Clear looks at all modes and at raw content, so whitespace or a one-point stroke still
        // enables it.
        ClearButton.IsEnabled = Ink.Strokes.Count > 0 || Typed.Text.Length > 0 || _picture != null;
        TypedHint.Visibility = Typed.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PictureHint.Visibility = _picture == null ? Visibility.Visible : Visibility.Collapsed;
    }

    void Choose()
    {
        // The filter lists every picture type the pad reads
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.SignaturePad_PictureHint,
            Filter = Strings.Dialog_PicturesFilter + "|" + string.Join(";", ImagePage.Extensions.Select(e => "*" + e))
        };
        // Cancelling leaves the current picture as it was.
        if (dialog.ShowDialog(this) != true) { return; }
        TakePicture(dialog.FileName);
    }

    /// <summary>Reads the chosen picture and re-draws it in the ink in use; warns when the file cannot be read as a picture</summary>
    void TakePicture(string path)
    {
        var picture = ReadPicture(path);
        if (picture == null)
        {
            MessageDialog.Show(this, Strings.Error_PictureNotRead, null, MessageBoxImage.Warning);
            return;
        }
        // _original is replaced only after a successful read, so a failed read keeps the previous
        // picture.
        _original = picture;
        Recolor();
    }

    /// <summary>What an image file shows, decoded up front and frozen so it can be drawn on any thread; null when the file does not decode as one</summary>
    internal static BitmapSource? ReadPicture(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // OnLoad decodes all pixels before the using block disposes the stream; only the first
            // frame is kept.
            var bitmap = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            // Freezing makes the bitmap read-only and usable on other threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }                           // not an image we can open
    }

    /// <summary>Re-draws the chosen picture in the ink in use; warns when no ink is found in it</summary>
    void Recolor()
    {
        if (_original == null) { return; }
        // A null result means no ink was found; the image is then cleared and Save is disabled
        // through Update.
        _picture = SignatureArt.Clean(_original, _ink);
        PictureImage.Source = _picture;
        if (_picture == null) { MessageDialog.Show(this, Strings.SignaturePad_NoInkFound, null, MessageBoxImage.Warning); }
        Update();
    }

    void Save()
    {
        // Guards against a call while the current mode holds nothing savable.
        if (IsEmpty) { return; }
        Signature? signature = null;
        if (DrawMode.IsChecked == true)
        {
            // Each stroke becomes a line through its points, as wide as the pen
            var strokes = Ink.Strokes
                .Select(stroke => stroke.StylusPoints.Select(p => new PdfPoint(p.X, p.Y)).ToList());
            // Points stay in canvas coordinates, and the width matches the pen's width of 3.
            signature = new Signature { Type = _kind, Color = _ink, Art = SignatureArt.FromStrokes(strokes, 3) };
        }
        else if (TypeMode.IsChecked == true
                 && Styles.SelectedItem is ComboBoxItem { Content: string family })
        {
            signature = new Signature
            {
                Type = _kind,
                Color = _ink,
                Art = SignatureArt.FromText(Typed.Text.Trim(), family, 64)
            };
        }
        else if (PictureMode.IsChecked == true && _picture != null)
        {
            // The picture is stored as PNG bytes, not as strokes.
            signature = new Signature { Type = _kind, Color = _ink, ImagePng = SignatureArt.Png(_picture) };
        }
        // Art that comes out empty with no image saves nothing, and the window stays open.
        if (signature == null || (signature.Art is { IsEmpty: true } && signature.ImagePng == null)) { return; }   // nothing to read makes nothing
        // The signature is stored first and then recorded as the result, so Ask returns only what
        // has been added.
        SignatureStore.Add(signature);
        _saved = signature;
        // Closing ends ShowDialog, and Ask then returns _saved.
        WindowClosing.CloseSafely(this);
    }
}
