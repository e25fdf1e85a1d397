namespace ObreVia.Engine;

/// <summary>What went wrong in the engine, one name for each case the app tells apart.</summary>
public enum PdfError
{
    /// <summary>The file is encrypted and the password given (or none) doesn't open it.</summary>
    PasswordRequired,
    UnsupportedSecurity,
    DamagedFile,
    FileNotFound,
    SaveFailed,
    PagesNotMoved,
    PagesNotCopied,
    PageNotAdded,
    PictureNotRead,
    UnsupportedFeature,
}
