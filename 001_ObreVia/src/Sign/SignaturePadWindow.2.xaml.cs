using System.Windows.Automation;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using ObreVia.Create;
using ObreVia.Engine;
using Microsoft.Win32;

namespace ObreVia.Sign;

/// <summary>A signature or initials, drawn with the mouse, typed in a handwriting style, or taken
/// from a photograph of one.</summary>
public partial class SignaturePadWindow : Window
{
  private static readonly Rgba[] InkColors = [Rgba.Black, Palette.Ink];

  /// <summary>Null when the dialog was closed without saving.</summary>
  public static Signature? Ask(Window owner, Signature.Kind kind)
  {
    var dialog = new SignaturePadWindow(kind);
    if (owner != null && owner.IsVisible) dialog.Owner = owner; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    dialog.ShowDialog();
    return dialog._saved;
  }

  private readonly Signature.Kind _kind;
  private Rgba _ink = Rgba.Black;
  private BitmapSource _picture;
  private Signature _saved;
  private BitmapSource _original;

  private SignaturePadWindow(Signature.Kind kind)
  {
    InitializeComponent();
    SetResourceReference(StyleProperty, typeof(Window));
    _kind = kind;
    Title = Heading.Text = kind == Signature.Kind.Signature ? Strings.SignaturePad_NewSignature : Strings.SignaturePad_NewInitials;
    TypedHint.Text = kind == Signature.Kind.Signature ? Strings.SignaturePad_YourName : Strings.SignaturePad_YourInitials;
    Ink.DefaultDrawingAttributes = new DrawingAttributes
      { Width = 3, Height = 3, FitToCurve = true, Color = System.Windows.Media.Colors.Black, IgnorePressure = false };
    Ink.StrokeCollected += (_, _) => Update();
    DrawMode.Checked += (_, _) => ShowMode();
    TypeMode.Checked += (_, _) => ShowMode();
    PictureMode.Checked += (_, _) => ShowMode();
    Typed.TextChanged += (_, _) => Update();
    foreach (var font in SignatureArt.Fonts)
      Styles.Items.Add(new ComboBoxItem { Content = font, FontFamily = new FontFamily(font), FontSize = 15 });
    Styles.SelectionChanged += (_, _) =>
    {
      if (Styles.SelectedItem is ComboBoxItem { Content: string name }) Typed.FontFamily = new FontFamily(name);
    };
    if (Styles.Items.Count > 0) Styles.SelectedIndex = 0;
    ChoosePicture.Click += (_, _) => Choose();
    ClearButton.Click += (_, _) => { Ink.Strokes.Clear(); Typed.Text = ""; _picture = null; PictureImage.Source = null; Update(); };
    SaveButton.Click += (_, _) => Save();
    FillInks();
    ShowMode();
  }

  private void FillInks()
  {
    Inks.Children.Clear();
    foreach (var color in InkColors)
    {
      var (r, g, b, _) = color.Bytes;
      bool chosen = color == _ink;
      var swatch = new Grid { Width = 26, Height = 26 };
      var ring = new System.Windows.Shapes.Ellipse { StrokeThickness = chosen ? 2 : 0 };
      ring.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "AccentFillColorDefaultBrush");
      swatch.Children.Add(ring);
      swatch.Children.Add(new System.Windows.Shapes.Ellipse
      {
        Width = 18, Height = 18,
        Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b))
      });
      string label = color == Rgba.Black ? Strings.SignaturePad_BlackInk : Strings.SignaturePad_BlueInk;
      var button = new Button
      {
        Content = swatch, Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0),
        Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
        ToolTip = label
      };
      AutomationProperties.SetName(button, label);
      button.Click += (_, _) =>
      {
        _ink = color;
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
        Ink.DefaultDrawingAttributes.Color = brush.Color;
        foreach (var stroke in Ink.Strokes) stroke.DrawingAttributes.Color = brush.Color;
        Typed.Foreground = brush;
        if (_picture != null) Recolor();
        FillInks();
      };
      Inks.Children.Add(button);
    }
  }

  private void ShowMode()
  {
    if (Ink == null) return;
    Ink.Visibility = DrawMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    TypePanel.Visibility = TypeMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    PicturePanel.Visibility = PictureMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    Styles.Visibility = TypeMode.IsChecked == true && Styles.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    Line.Visibility = PictureMode.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
    if (TypeMode.IsChecked == true) Dispatcher.BeginInvoke(new Func<bool>(() => Typed.Focus()));
    Update();
  }

  private bool IsEmpty => DrawMode.IsChecked == true
    ? Ink.Strokes.All(stroke => stroke.StylusPoints.Count < 2)
    : (TypeMode.IsChecked == true ? Typed.Text.Trim().Length == 0 : _picture == null);

  private void Update()
  {
    if (SaveButton == null) return;
    SaveButton.IsEnabled = !IsEmpty;
    ClearButton.IsEnabled = Ink.Strokes.Count > 0 || Typed.Text.Length > 0 || _picture != null;
    TypedHint.Visibility = Typed.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    PictureHint.Visibility = _picture == null ? Visibility.Visible : Visibility.Collapsed;
  }

  private void Choose()
  {
    var dialog = new OpenFileDialog { Title = Strings.SignaturePad_PictureHint, Filter = $"{Strings.Dialog_PicturesFilter}|{string.Join(";", ImagePage.Extensions.Select(e => "*" + e))}" };
    if (dialog.ShowDialog(this) != true) return;
    try
    {
      var decoder = BitmapDecoder.Create(new Uri(dialog.FileName), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
      _original = decoder.Frames[0];
      Recolor();
    }
    catch { MessageDialog.Show(this, Strings.Error_PictureNotRead, icon: MessageBoxImage.Warning); }
  }

  private void Recolor()
  {
    if (_original == null) return;
    _picture = SignatureArt.Clean(_original, _ink);
    PictureImage.Source = _picture;
    if (_picture == null) MessageDialog.Show(this, Strings.SignaturePad_NoInkFound, icon: MessageBoxImage.Warning);
    Update();
  }

  private void Save()
  {
    if (IsEmpty) return;
    Signature signature = null;
    if (DrawMode.IsChecked == true)
    {
      var strokes = Ink.Strokes.Select(stroke => stroke.StylusPoints.Select(p => new PdfPoint(p.X, p.Y)).ToList()).ToList();
      signature = new Signature { Type = _kind, Color = _ink, Art = SignatureArt.FromStrokes(strokes, 3) };
    }
    else if (TypeMode.IsChecked == true && Styles.SelectedItem is ComboBoxItem { Content: string font })
      signature = new Signature { Type = _kind, Color = _ink, Art = SignatureArt.FromText(Typed.Text.Trim(), font) };
    else if (_picture != null)
      signature = new Signature { Type = _kind, Color = _ink, ImagePng = SignatureArt.Png(_picture) };
    if (signature == null || (signature.Art is { IsEmpty: true } && signature.ImagePng == null)) return;
    SignatureStore.Add(signature);
    _saved = signature;
    Close();
  }
}
