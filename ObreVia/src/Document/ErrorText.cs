using ObreVia.Engine;
using ObreVia.Engine.Text;
using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// Turns engine errors into text a person can read.
/// </summary>
public static class ErrorText
{
    /// <summary>
    /// The sentence shown to the user for <paramref name="error" />.
    /// Text edit errors are described by <see cref="DocumentEditor" />,
    /// known <see cref="PdfException" /> codes map to localised strings,
    /// and everything else shows the exception's own message.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        TextEditException text => DocumentEditor.Describe(text),
        PdfException pdf => pdf.Error switch
        {
            PdfError.PasswordRequired => Strings.Error_PasswordRequired,
            PdfError.UnsupportedSecurity => Strings.Error_UnsupportedSecurity,
            PdfError.DamagedFile => Strings.Error_Damaged,
            PdfError.FileNotFound => Strings.Error_NotFound,
            PdfError.SaveFailed => Strings.Error_SaveFailed,
            PdfError.PagesNotMoved => Strings.Error_PagesNotMoved,
            PdfError.PagesNotCopied => Strings.Error_PagesNotCopied,
            PdfError.PageNotAdded => Strings.Error_PageNotAdded,
            PdfError.PictureNotRead => Strings.Error_PictureNotRead,
            _ => pdf.Message
        },
        UnauthorizedAccessException or IOException => error.Message,
        _ => error.Message
    };
}
