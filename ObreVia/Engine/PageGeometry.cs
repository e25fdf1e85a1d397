namespace ObreVia.Engine;

/// <summary>
/// How a page is shown: its box in page space (PDF units, y up) and its rotation in quarter turns clockwise.
/// Display space is y down from the top-left corner of the page as shown, rotation applied.
/// </summary>
public readonly record struct PageGeometry(PdfRect Box, int Rotation)
{
    public PdfSize DisplaySize => Rotation % 2 == 0 ? Box.Size : new(Box.Height, Box.Width);

    public PdfPoint ToDisplay(PdfPoint page)
    {
        // Upright display coordinates first, then the quarter turns.
        double u = page.X - Box.MinX, v = Box.MaxY - page.Y;
        return Rotation switch
        {
            1 => new(Box.Height - v, u),
            2 => new(Box.Width - u, Box.Height - v),
            3 => new(v, Box.Width - u),
            _ => new(u, v),
        };
    }

    public PdfRect ToDisplay(PdfRect page) =>
        page.IsNull ? page : PdfRect.Bounds([ToDisplay(page.Point()), ToDisplay(new PdfPoint(page.MaxX, page.MaxY))]);

    public PdfRect ToPage(PdfRect display) =>
        display.IsNull ? display : PdfRect.Bounds([ToPage(display.Point()), ToPage(new PdfPoint(display.MaxX, display.MaxY))]);

    private PdfPoint ToPage(PdfPoint display)
    {
        (double u, double v) = Rotation switch
        {
            1 => (display.Y, Box.Height - display.X),
            2 => (Box.Width - display.X, Box.Height - display.Y),
            3 => (Box.Width - display.Y, display.X),
            _ => (display.X, display.Y),
        };
        return new(Box.MinX + u, Box.MaxY - v);
    }
}
