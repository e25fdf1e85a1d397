using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

// The form-fill session: started on first use for a document with a form, told of every page loaded and
// closed, drawn over rendered pages, and ended before the document closes.
public sealed partial class PdfDocument
{
    private PdfForm? _form;
    private bool _formChecked;

    /// <summary>The document's form session; null when it has no form.</summary>
    public PdfForm? Form
    {
        get
        {
            lock (Pdfium.Pdfium.Gate)
            {
                if (_formChecked) return _form;
                _formChecked = true;
                if (Native.FPDF_GetFormType(Handle) == Native.FormTypeNone) return null;
                _form = new PdfForm(this);
                foreach (var page in _pages.Values) Native.FORM_OnAfterLoadPage(page, _form.Handle);
                return _form;
            }
        }
    }

    partial void PageLoaded(IntPtr page)
    {
        if (_form is not null) Native.FORM_OnAfterLoadPage(page, _form.Handle);
    }

    partial void PageClosing(IntPtr page)
    {
        if (_form is not null) Native.FORM_OnBeforeClosePage(page, _form.Handle);
    }

    partial void DrawForms(IntPtr bitmap, IntPtr page, int x, int y, int width, int height)
    {
        if (Form is { } form) Native.FPDF_FFLDraw(form.Handle, bitmap, page, x, y, width, height, 0, Native.RenderAnnotations);
    }

    // Called by Dispose once the pages are closed, before the document is.
    partial void CloseForm();

    partial void CloseForm()
    {
        _form?.Close();
        _form = null;
    }
}
