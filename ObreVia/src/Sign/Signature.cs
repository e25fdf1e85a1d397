namespace ObreVia.Sign;

using System.Windows.Media.Imaging;
using ObreVia.Engine;

/// <summary>A saved handwritten signature or set of initials: vector art drawn or typed, or a picture.</summary>
public sealed class Signature
{
    public enum Kind
    {
        Signature,
        Initials
    }

    public Guid Id { get; init; } = Guid.NewGuid();

    public Kind Type { get; init; }

    public DateTime Created { get; init; } = DateTime.Now;

    /// <summary>The ink the art is drawn in; a picture is already recoloured to it.</summary>
    public Rgba Color { get; init; } = Palette.Ink;

    /// <summary>Paths from (0, 0), y down, when drawn or typed.</summary>
    public VectorArt? Art { get; init; }

    /// <summary>The cleaned picture, when taken from one.</summary>
    public byte[]? ImagePng { get; init; }

    // The decoded picture, kept as object so the class loads where WPF does not.
    object? _picture;

    /// <summary>Draws the signature as large as fits in the rectangle, centred.</summary>
    public void Draw(DrawingContext dc, Rect rect)
    {
        if (Art is { IsEmpty: false } art)
        {
            var (r, g, b, a) = Color.Bytes;
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b));
            brush.Freeze();
            foreach (var path in art.Fitted(new PdfRect(rect.X, rect.Y, rect.Width, rect.Height)))
            {
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    foreach (var element in path.Elements)
                    {
                        switch (element.Type)
                        {
                            case PathElement.Kind.MoveTo:
                                context.BeginFigure(new Point(element.P1.X, element.P1.Y), path.Filled, false);
                                break;
                            case PathElement.Kind.LineTo:
                                context.LineTo(new Point(element.P1.X, element.P1.Y), true, true);
                                break;
                            case PathElement.Kind.CurveTo:
                                context.BezierTo(new Point(element.P1.X, element.P1.Y),
                                    new Point(element.P2.X, element.P2.Y), new Point(element.P3.X, element.P3.Y), true, true);
                                break;
                        }
                    }
                }

                geometry.Freeze();
                dc.DrawGeometry(path.Filled ? brush : null, path.Filled ? null
                    : new Pen(brush, path.LineWidth) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round },
                    geometry);
            }
        }
        else if (ImagePng is not null)
        {
            if (_picture is not BitmapSource picture)
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(ImagePng);
                image.EndInit();
                image.Freeze();
                _picture = picture = image;
            }

            var scale = Math.Min(rect.Width / picture.Width, rect.Height / picture.Height);
            var size = new Size(picture.Width * scale, picture.Height * scale);
            dc.DrawImage(picture, new Rect(new Point(rect.X + (rect.Width - size.Width) / 2,
                rect.Y + (rect.Height - size.Height) / 2), size));
        }
    }

    /// <summary>The signature drawn into a picture of the given size, for lists and menus.</summary>
    public ImageSource Thumbnail(double width, double height)
    {
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // The clear frame keeps the picture at the full size, the signature centred in it.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            Draw(dc, new Rect(0, 0, width, height));
        }

        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
