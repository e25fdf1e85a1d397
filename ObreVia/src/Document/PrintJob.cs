/*
 * Prints a PDF through the WPF print dialog by rendering each chosen page to a bitmap and drawing
 * it onto a print page. Run first commits pending form input and refuses documents whose
 * permissions forbid printing. It then turns the dialog's one-based range into zero-based first
 * and last indices and hands them, with the printable area, to PagePaginator. GetPage renders one
 * page at a resolution that lands at 300 pixels per printed inch. It scales the page to fit,
 * centres it, and turns it a quarter turn when its orientation opposes the paper's.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObreVia.Foundation;
using ObreVia.Engine;
using ObreVia.Viewer;
using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// System print dialog + DocumentPaginator. Pages print at 300 DPI; page size follows the
/// printable area. Forms print their entered values because the renderer draws them into the pixels.
/// </summary>
public static class PrintJob
{
    private const double PrintDpi = 300;

    public static void Run(Window owner, DocumentEditor editor, string name)
    {
        // Committing before rendering makes values still being typed appear in the printed pixels.
        editor.CommitFormInput();
        if (!editor.Pdf.AllowsPrinting)
        {
            MessageDialog.Show(owner, Strings.Error_PrintProtected, image: MessageBoxImage.Warning);
            return;
        }
        int pages = editor.PageCount;
        var dialog = new PrintDialog
        {
            UserPageRangeEnabled = true,
            CurrentPageEnabled = true,
            MinPage = 1,
            MaxPage = (uint)Math.Max(pages, 1),
            PageRange = new PageRange(1, Math.Max(pages, 1)),
        };
        if (dialog.ShowDialog() != true) return;

        // These are zero-based indices, and these defaults cover the All Pages choice.
        int from = 0, to = pages - 1;
        switch (dialog.PageRangeSelection)
        {
            case PageRangeSelection.UserPages:
                // Example with 10 pages: a request for 12–15 clamps to from 9 and to 9, so only
                // the last page prints. The second clamp keeps to from falling below from.
                from = Math.Clamp(dialog.PageRange.PageFrom - 1, 0, pages - 1);
                to = Math.Clamp(dialog.PageRange.PageTo - 1, from, pages - 1);
                break;
            case PageRangeSelection.CurrentPage:
                // The editor's current page index is used unchanged as both ends of the range.
                from = to = editor.CurrentPage;
                break;
        }
        try
        {
            dialog.PrintDocument(new PagePaginator(editor.Pdf, from, to,
                new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)), name);
        }
        catch (Exception ex) when (ex is PrintingCanceledException or PrintQueueException or
            InvalidOperationException or PdfException)
        {
            // Cancelling ends quietly. The other listed failures show a warning with the exception
            // text, and exception types not listed are not caught here.
            if (ex is not PrintingCanceledException)
                MessageDialog.Show(owner, Strings.Error_PrintFailed, ex.Message, image: MessageBoxImage.Warning);
        }
    }

    private sealed class PagePaginator : DocumentPaginator
    {
        private readonly PdfDocument _pdf;
        private readonly int _first, _last;

        public PagePaginator(PdfDocument pdf, int first, int last, Size pageSize)
        { _pdf = pdf; _first = first; _last = last; PageSize = pageSize; }

        public override bool IsPageCountValid => true;
        /// <summary>
        /// The count is known from the range, which is why IsPageCountValid can report true at
        /// once.
        /// </summary>
        public override int PageCount => _last - _first + 1;
        public override Size PageSize { get; set; }
        public override IDocumentPaginatorSource? Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            // pageNumber is zero-based within the range and is offset by the first chosen page.
            int page = _first + pageNumber;
            PdfSize size = _pdf.DisplaySize(page);
            // Fit the page inside the printable area at its own proportions; landscape pages
            // on a portrait-feed printer are turned to fill the paper rather than crushed.
            bool turn = size.Width > size.Height != PageSize.Width > PageSize.Height &&
                Math.Abs(size.Width - size.Height) > 1;
            // A page turns only when its orientation differs from the area's and its sides differ
            // by more than one point, so near-square pages stay upright. w and h are the page's
            // sides after the turn.
            double w = turn ? size.Height : size.Width, h = turn ? size.Width : size.Height;
            // 96/72 converts PDF points to device-independent units, and fit takes the smaller
            // scale so both sides fit. Example: a 595 × 842 pt page in a 768 × 1056 area gives
            // 793.3 × 1122.7 units. Fit is min(0.968, 0.941) = 0.941, for a print size of 746 ×
            // 1056.
            double fit = Math.Min(PageSize.Width / (w * 96 / 72), PageSize.Height / (h * 96 / 72));
            double printW = w * 96 / 72 * fit, printH = h * 96 / 72 * fit;
            // This is pixels per point, chosen for 300 pixels per printed inch. In the example,
            // 3.92 px/pt gives 2332 pixels across 7.77 inches.
            double dpr = PrintDpi / 72 * fit;
            // The whole page is rendered unturned, and any rotation is applied only when drawing.
            PixelBuffer pixels = _pdf.Render(page, new PdfRect(0, 0, size.Width, size.Height), dpr,
                withForms: true);
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                BitmapSource? bitmap = PageRenderer.Bitmap(pixels);
                // If no bitmap can be made, the page prints blank.
                if (bitmap is not null)
                {
                    double x = (PageSize.Width - printW) / 2, y = (PageSize.Height - printH) / 2;
                    if (turn)
                    {
                        // The image is laid out in its unturned shape, printH wide and printW
                        // tall, and centred. It is then turned 90° about the page centre so that
                        // it fills printW × printH.
                        dc.PushTransform(new RotateTransform(90, PageSize.Width / 2, PageSize.Height / 2));
                        dc.DrawImage(bitmap, new Rect((PageSize.Width - printH) / 2,
                            (PageSize.Height - printW) / 2, printH, printW));
                        dc.Pop();
                    }
                    else dc.DrawImage(bitmap, new Rect(x, y, printW, printH));
                }
            }
            // The page size, bleed box and content box are all the full printable area.
            return new DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
        }
    }
}
