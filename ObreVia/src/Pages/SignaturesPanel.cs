/*
 * Shows a document's signatures in the sidebar. Attach stores the editor, and Rebuild reads its
 * current state each time, clearing the list and refilling it. Nothing here calls Rebuild when
 * signatures or their checking change, so the owner has to call it after Attach and again whenever
 * that state moves on. Each signature becomes one row: a coloured status glyph on the left and a
 * stack of lines beside it, with a certificate button when the signer's certificate is known.
 */
using System.Globalization;
using ObreVia.Document;
using ObreVia.Sign;

namespace ObreVia.Pages;

/// <summary>The sidebar's Signatures mode: each signature of the document with its status, its time and its
/// timestamp, and the signer's certificate a click away.</summary>
public sealed class SignaturesPanel : UserControl
{
    /// <summary>
    /// Rebuild empties and refills this panel on every call, so rows never pile up across rebuilds.
    /// </summary>
    private readonly StackPanel _list = new() { Margin = new Thickness(8) };
    private DocumentEditor? _editor;

    public SignaturesPanel()
    {
        Content = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public void Attach(DocumentEditor editor) => _editor = editor;

    /// <summary>Lists the signatures afresh; while they are being checked, says so.</summary>
    public void Rebuild()
    {
        _list.Children.Clear();
        // The pattern rejects both a missing editor and an unsigned document, and in either case
        // the panel is left empty.
        if (_editor is not { IsSigned: true } editor) return;
        // While checking runs, trust and status are not settled, so only a note is shown and no
        // rows are built.
        if (editor.IsCheckingSignatures)
        {
            _list.Children.Add(new TextBlock { Text = Strings.Signatures_Checking, TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var signature in editor.Signatures)
        {
            // One trust result feeds both the status line and the timestamp line, so they agree
            // about the same signature.
            var trust = editor.TrustOf(signature);
            var status = SignatureStatus.Of(signature, trust);
            var glyph = new TextBlock { Text = status.Glyph, FontSize = 16, Margin = new Thickness(0, 0, 8, 0) };
            glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            glyph.SetResourceReference(TextBlock.ForegroundProperty, status.BrushKey);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = status.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(Line(status.Detail));
            if (signature.SigningTime is { } time)
                text.Children.Add(Line(time.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)));
            // The cases are tested in order and the first match wins, so a timestamp that does not
            // match is reported as a mismatch even when it is trusted. Only a present, matching
            // and trusted timestamp shows its local time.
            text.Children.Add(Line(signature.Timestamp is not { } stamp ? Strings.Signatures_NoTimestamp
                : !signature.TimestampMatches ? Strings.Signatures_TimestampMismatch
                : !trust.TimestampIsTrusted ? Strings.Signatures_TimestampUntrusted
                : string.Format(Strings.Signatures_Timestamp, stamp.LocalDateTime.ToString("g", CultureInfo.CurrentCulture))));
            // An empty reason adds no line at all.
            if (signature.Reason.Length > 0)
                text.Children.Add(Line(string.Format(Strings.Signatures_Reason, signature.Reason)));
            if (signature.SignerCertificate is { } certificate)
            {
                var show = new Button { Content = Strings.Signatures_ShowCertificate, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                // The owning window is looked up at click time, not when the row is built.
                show.Click += (_, _) => CertificateViewer.Show(Window.GetWindow(this), certificate);
                text.Children.Add(show);
            }
            // The glyph docks left, and the text, added last, fills the remaining width, so long
            // lines wrap beside the glyph.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
            row.Children.Add(text);
            _list.Children.Add(row);
        }
    }

    /// <summary>
    /// Gives every secondary line the same small, wrapping, secondary-coloured look.
    /// </summary>
    private static TextBlock Line(string text)
    {
        var line = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        line.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return line;
    }
}
