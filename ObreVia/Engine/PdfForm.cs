using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>
/// The form-fill session of a document with a form: pointer moves, clicks, keys and text go to the field under
/// the pointer or in focus, and ending the editing writes the typed value into the field, where saving keeps it.
/// Points are in page space.
/// </summary>
public sealed unsafe class PdfForm
{
    /// <summary>PDFium's field types.</summary>
    public enum FieldKind { Unknown, PushButton, CheckBox, RadioButton, ComboBox, ListBox, TextField, Signature }

    private readonly PdfDocument _document;
    // PDFium keeps the pointer to this block for as long as the environment lives.
    private readonly Native.FormFillInfo* _info;
    private GCHandle _self;
    private bool _changed;
    private int _currentPage;

    /// <summary>Starts the session; the caller holds the gate.</summary>
    internal PdfForm(PdfDocument document)
    {
        _document = document;
        _self = GCHandle.Alloc(this);
        _info = (Native.FormFillInfo*)NativeMemory.AllocZeroed((nuint)sizeof(Native.FormFillInfo));
        _info->Version = 1;
        _info->OnChange = &OnChange;
        _info->SetCursor = &SetCursor;
        _info->GetPage = &GetPage;
        _info->GetCurrentPage = &GetCurrentPage;
        _info->Session = GCHandle.ToIntPtr(_self);
        Handle = Native.FPDFDOC_InitFormFillEnvironment(document.Handle, _info);
        if (Handle != 0) return;
        Close();
        throw new PdfException(PdfError.UnsupportedFeature, "PDFium started no form session.");
    }

    internal IntPtr Handle { get; private set; }

    /// <summary>The field under the pointer asks for a cursor, by PDFium's kinds: 0 arrow, 1 and 2 diagonal sizing, 3 and 4 text, 5 hand.</summary>
    public event Action<int>? CursorRequested;

    /// <summary>The type of the field at a point; null where there is none.</summary>
    public FieldKind? FieldType(int page, PdfPoint point)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            int type = Native.FPDFPage_HasFormFieldAtPoint(Handle, _document.Page(page), point.X, point.Y);
            return type < 0 ? null : type <= (int)FieldKind.Signature ? (FieldKind)type : FieldKind.Unknown;
        }
    }

    public void MouseMoved(int page, PdfPoint point, KeyModifiers modifiers)
    {
        lock (Pdfium.Pdfium.Gate) Native.FORM_OnMouseMove(Handle, PageOf(page), (int)modifiers, point.X, point.Y);
    }

    /// <summary>The left button pressed: focuses the field there, or takes the focus from the one that had it.</summary>
    public void MouseDown(int page, PdfPoint point, KeyModifiers modifiers)
    {
        lock (Pdfium.Pdfium.Gate) Native.FORM_OnLButtonDown(Handle, PageOf(page), (int)modifiers, point.X, point.Y);
    }

    /// <summary>The left button released: ticks a box, picks a choice, places the caret.</summary>
    public void MouseUp(int page, PdfPoint point, KeyModifiers modifiers)
    {
        lock (Pdfium.Pdfium.Gate) Native.FORM_OnLButtonUp(Handle, PageOf(page), (int)modifiers, point.X, point.Y);
    }

    /// <summary>The page of the field that has the keyboard focus; null when none has.</summary>
    public int? FocusedPage
    {
        get
        {
            lock (Pdfium.Pdfium.Gate)
            {
                if (Native.FORM_GetFocusedAnnot(Handle, out int page, out var annot) == 0 || annot == 0) return null;
                Native.FPDFPage_CloseAnnot(annot);
                return page;
            }
        }
    }

    public void SelectAll(int page)
    {
        lock (Pdfium.Pdfium.Gate) Native.FORM_SelectAllText(Handle, PageOf(page));
    }

    /// <summary>The text selected in the focused field; empty when nothing is.</summary>
    public string SelectedText(int page)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = PageOf(page);
            return PdfDocument.Utf16((buffer, length) => Native.FORM_GetSelectedText(Handle, handle, buffer, length)) ?? "";
        }
    }

    /// <summary>
    /// A key (Windows virtual-key code) pressed and released in the focused field. Backspace and Enter are
    /// characters to a field, so they go in as characters too.
    /// </summary>
    public void Key(int virtualKey, int page, KeyModifiers modifiers)
    {
        lock (Pdfium.Pdfium.Gate)
        {
            var handle = PageOf(page);
            Native.FORM_OnKeyDown(Handle, handle, virtualKey, (int)modifiers);
            if (virtualKey is 0x08 or 0x0D) Native.FORM_OnChar(Handle, handle, virtualKey, (int)modifiers);
            Native.FORM_OnKeyUp(Handle, handle, virtualKey, (int)modifiers);
        }
    }

    /// <summary>Types text into the focused field, over its selection or at the caret.</summary>
    public void Insert(string text, int page)
    {
        lock (Pdfium.Pdfium.Gate) Native.FORM_ReplaceSelection(Handle, PageOf(page), text);
    }

    /// <summary>Takes the focus from the field, which writes its typed value into the document.</summary>
    public void EndEditing()
    {
        lock (Pdfium.Pdfium.Gate) Native.FORM_ForceToKillFocus(Handle);
    }

    /// <summary>Whether a field's value changed since the last call.</summary>
    public bool TakeChanges()
    {
        lock (Pdfium.Pdfium.Gate)
        {
            bool changed = _changed;
            _changed = false;
            return changed;
        }
    }

    /// <summary>Ends the session before the document closes; the caller holds the gate.</summary>
    internal void Close()
    {
        if (Handle != 0) Native.FPDFDOC_ExitFormFillEnvironment(Handle);
        Handle = 0;
        NativeMemory.Free(_info);
        if (_self.IsAllocated) _self.Free();
    }

    private IntPtr PageOf(int page)
    {
        _currentPage = page;
        return _document.Page(page);
    }

    private static PdfForm Of(Native.FormFillInfo* info) => (PdfForm)GCHandle.FromIntPtr(info->Session).Target!;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnChange(Native.FormFillInfo* info) => Of(info)._changed = true;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetCursor(Native.FormFillInfo* info, int kind) => Of(info).CursorRequested?.Invoke(kind);

    // PDFium asks for pages while a call of ours runs, so the gate is held; a page that can't be had is none.
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static IntPtr GetPage(Native.FormFillInfo* info, IntPtr document, int index)
    {
        try
        {
            return Of(info)._document.Page(index);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static IntPtr GetCurrentPage(Native.FormFillInfo* info, IntPtr document)
    {
        try
        {
            var form = Of(info);
            return form._document.Page(form._currentPage);
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
