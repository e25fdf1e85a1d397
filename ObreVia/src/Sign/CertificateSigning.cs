using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Resources;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ObreVia.MarkupTools;

namespace ObreVia.Sign;

/// <summary>What to sign with and how the signature should look.</summary>
public sealed record CertificateSignJob(
    SigningIdentity Identity,
    CertificateSignJob.Look Appearance,
    Signature? Drawing,
    string Department,
    string Reason,
    string Location,
    bool Timestamp)
{
    /// <summary>How the signature is shown.</summary>
    public enum Look
    {
        SignatureAndDetails,
        Details,
        Invisible
    }

    public static string Title(Look look) => look switch
    {
        Look.SignatureAndDetails => Strings.CertificateSign_LookSignature,
        Look.Details => Strings.CertificateSign_LookDetails,
        _ => Strings.CertificateSign_LookInvisible
    };
}

/// <summary>The picture of the signature: the drawn graph, when there is
/// one, beside the identity lines.</summary>
public static class SignatureAppearanceBuilder
{
    // The face the lines are measured in for the fitting and outlined in
    // when the stamp font can't show them.
    private static readonly Typeface Face = new(TextStamp.Family, FontStyles.Normal,
        FontWeights.Normal, FontStretches.Normal);

    public static SignatureAppearance Make(CertificateSignJob job, PdfSize size, DateTimeOffset date)
    {
        var lines = new List<string> { Strings.Appearance_SignedBy, job.Identity.Name };
        if (job.Department.Length > 0)
        {
            lines.Add(string.Format(Strings.Appearance_Department, job.Department));
        }

        lines.Add(string.Format(Strings.Appearance_Date, DateText(date)));
        if (job.Reason.Length > 0)
        {
            lines.Add(string.Format(Strings.Appearance_Reason, job.Reason));
        }

        if (job.Location.Length > 0)
        {
            lines.Add(string.Format(Strings.Appearance_Location, job.Location));
        }

        var inset = Math.Min(size.Width, size.Height) * 0.06;
        var sheet = new PdfRect(0, 0, size.Width, size.Height).Inset(inset, inset);
        var drawing = new List<VectorPath>();
        var textBox = sheet;
        if (job.Appearance == CertificateSignJob.Look.SignatureAndDetails
            && job.Drawing?.Art is { } art)
        {
            var pictureWidth = sheet.Width * 0.48;
            drawing = art.Fitted(new PdfRect(sheet.MinX, sheet.MinY, pictureWidth - inset, sheet.Height));
            textBox = new PdfRect(sheet.MinX + pictureWidth, sheet.MinY, sheet.Width - pictureWidth, sheet.Height);
        }

        var widest = lines.Max(line => Width(line, 10));
        var fontSize = Math.Min(10, Math.Min(10 * textBox.Width / Math.Max(widest, 1), textBox.Height / (lines.Count * 1.25)));
        fontSize = Math.Max(fontSize, 4);
        var lineHeight = fontSize * 1.25;
        var top = textBox.MidY - lineHeight * lines.Count / 2;
        var placed = lines.Select((text, index) => new AppearanceLine(text,
            new PdfPoint(textBox.MinX, top + lineHeight * index + fontSize), fontSize)).ToList();

        var ink = new Rgba(0.12, 0.12, 0.14, 1);
        var tint = job.Drawing?.Color ?? Palette.Ink;
        if (lines.All(TextStamp.FitsHelvetica))
        {
            return new SignatureAppearance(size, drawing, tint, placed, ink, Array.Empty<VectorPath>());
        }

        var outlined = new List<VectorPath>();
        outlined.AddRange(placed.Select(Outline));
        return new SignatureAppearance(size, drawing, tint, Array.Empty<AppearanceLine>(), ink, outlined);
    }

    /// <summary>The date with seconds and the zone as an offset, e.g.
    /// "2026-05-20 16:52:40 +02:00".</summary>
    public static string DateText(DateTimeOffset date) =>
        date.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    private static FormattedText Formatted(string text, double size) => new(
        text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        Face, size, Brushes.Black, 1);

    private static double Width(string text, double size) =>
        Formatted(text, size).WidthIncludingTrailingWhitespace;

    /// <summary>One sheet line as a glyph path, shifted so the text's
    /// baseline lies on the line's baseline.</summary>
    private static VectorPath Outline(AppearanceLine line)
    {
        var measured = Formatted(line.Text, line.Size);
        return TextStamp.PathOf(
            measured.BuildGeometry(new Point(line.Baseline.X, line.Baseline.Y - measured.Baseline)),
            filled: false);
    }
}

/// <summary>One row in the certificate list.</summary>
public sealed record CertificateRow(SigningIdentity Identity)
{
    public string Name => Identity.Name;

    /// <summary>The icon glyph of where the identity lives.</summary>
    public string Glyph => Identity.Origin switch
    {
        SigningIdentity.Source.SmartCard => "\uE963",
        SigningIdentity.Source.File => "\uE8A5",
        SigningIdentity.Source.Own => "\uE77B",
        _ => "\uEB95"
    };

    /// <summary>Issuer, validity and origin — or, for a self-signed
    /// certificate, origin and validity.</summary>
    public string Detail => Identity.Info.IsSelfSigned
        ? string.Format(Strings.CertificateSign_RowSelfSigned,
            Identity.OriginText, Identity.Info.ValidUntil.ToString("d"))
        : string.Format(Strings.CertificateSign_RowIssued,
            Identity.Info.Issuer, Identity.Info.ValidUntil.ToString("d"), Identity.OriginText);
}
