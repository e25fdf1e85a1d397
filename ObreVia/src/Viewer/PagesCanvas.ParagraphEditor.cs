/*
 * Hosts an in-place editor for one text block of a page: a rich text box filled with the block's
 * text and styled from its font, colour and alignment. ApplyScale fits the font size, line
 * spacing, indents and width to the current zoom. Text reads the edit back as plain lines, Show
 * replaces it, and key handling raises CommitRequested to end the edit.
 */
#pragma warning disable MA0048
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ObreVia.Engine;
using ObreVia.Engine.Text;
using TextBlock = ObreVia.Engine.Text.TextBlock;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas
{
    private sealed partial class ParagraphEditor : Decorator
    {
        /// <summary>
        /// Last zoom factor given to ApplyScale, 1 until it is first called.
        /// </summary>
        private double _scale = 1;

        public ParagraphEditor(int page, TextBlock block, FontFamily family,
            FontWeight weight, FontStyle style, Brush cover, Brush accent,
            PdfPoint anchor, PdfRect covered, double wrapWidth)
        {
            Page = page;
            Block = block;
            Cover = cover;
            Covered = covered;
            OriginalText = block.Text;
            _anchor = anchor;
            _wrapWidth = wrapWidth;
            // A block that already wraps over several lines keeps its wrap width while it is
            // edited; a single-line block instead grows to fit its widest line in ApplyScale.
            _keepsWidth = block.Lines.Count > 1;
            _family = family;
            _typeface = new Typeface(family, style, weight, FontStretches.Normal);
            // The block colour is converted channel by channel and frozen, since this one brush
            // serves as both the document foreground and the caret colour.
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)block.Color.Bytes.A, (byte)block.Color.Bytes.R,
                (byte)block.Color.Bytes.G, (byte)block.Color.Bytes.B));
            brush.Freeze();
            // The constructor's paragraph also serves as the style template that Styled copies
            // onto the paragraphs Show creates.
            _paragraph = new Paragraph(new Run(OriginalText)) { Margin = new Thickness(0) };
            _paragraph.TextAlignment = block.Alignment switch
            {
                TextBlock.TextAlignment.Right => TextAlignment.Right,
                TextBlock.TextAlignment.Justify => TextAlignment.Justify,
                TextBlock.TextAlignment.Center => TextAlignment.Center,
                _ => TextAlignment.Left
            };
            var document = new FlowDocument(_paragraph)
            {
                PagePadding = new Thickness(0),
                FontFamily = family, FontWeight = weight, FontStyle = style, Foreground = brush
            };
            Box = new RichTextBox(document)
            {
                Template = RichTextTemplate, Background = cover,
                BorderBrush = accent, BorderThickness = new Thickness(1),
                Padding = new Thickness(0), AcceptsReturn = true, AcceptsTab = false,
                CaretBrush = brush, IsDocumentEnabled = false,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
            };
            AutomationProperties.SetName(Box, ObreVia.Resources.Strings.Tool_EditText);
            Child = Box;
            Box.PreviewKeyDown += BoxKeyDown;
            Box.TextChanged += (_, _) => InvalidateMeasure();
            DataObject.AddPastingHandler(Box, (_, e) =>
            {
                // Pastes are reduced to plain Unicode text, so fonts, colours and objects from the
                // clipboard never enter the document; clipboard data with no Unicode text is
                // refused.
                if (e.DataObject.GetData(DataFormats.UnicodeText) is not string value) { e.CancelCommand(); return; }
                e.DataObject = new DataObject(DataFormats.UnicodeText, value);
            });
        }

        public string Text
        {
            get
            {
                // TextRange ends each paragraph with a line break, so "ab" reads back as "ab\r\n".
                // Breaks are normalised to \n and trailing ones trimmed, which gives "ab";
                // trailing empty lines the user typed are trimmed as well.
                var result = new TextRange(Box.Document.ContentStart, Box.Document.ContentEnd).Text
                    .Replace("\r\n", "\n").Replace('\r', '\n');
                return result.TrimEnd('\n');
            }
        }

        /// <summary>
        /// Each \n-separated line becomes its own paragraph, so "a\nb" yields two paragraphs that
        /// Text joins back into "a\nb".
        /// </summary>
        public void Show(string text)
        {
            Box.Document.Blocks.Clear();
            foreach (string line in text.Split('\n'))
            {
                Box.Document.Blocks.Add(Styled(new Paragraph(new Run(line))));
            }
            InvalidateMeasure();
        }

        /// <summary>
        /// Copies the values held by the constructor's paragraph, not those of the paragraphs
        /// currently in the document.
        /// </summary>
        private Paragraph Styled(Paragraph paragraph)
        {
            paragraph.Margin = _paragraph.Margin;
            paragraph.TextAlignment = _paragraph.TextAlignment;
            paragraph.TextIndent = _paragraph.TextIndent;
            paragraph.LineHeight = _paragraph.LineHeight;
            paragraph.LineStackingStrategy = _paragraph.LineStackingStrategy;
            return paragraph;
        }

        public void PlaceCaret(System.Windows.Point point)
            => Box.CaretPosition = Box.GetPositionFromPoint(point, true) ?? Box.Document.ContentEnd;

        private void BoxKeyDown(object sender, KeyEventArgs e)
        {
            var modifiers = Keyboard.Modifiers;
            if (e.Key == Key.Escape)
            {
                CommitRequested?.Invoke(false);
                e.Handled = true;
                return;
            }
            // Modifiers must match exactly, so Ctrl+Shift+Enter does not commit. Plain Enter
            // inserts a paragraph break because AcceptsReturn is on.
            if (e.Key == Key.Enter && modifiers == ModifierKeys.Control)
            {
                CommitRequested?.Invoke(true);
                e.Handled = true;
                return;
            }
            // The RichTextBox shortcuts for bold, italic, underline, alignment and font size are
            // swallowed, so the edit stays plain text in the block's single style.
            if (modifiers == ModifierKeys.Control && e.Key is Key.B or Key.E or Key.I or Key.J
                or Key.L or Key.R or Key.U or Key.OemOpenBrackets or Key.OemCloseBrackets)
            {
                e.Handled = true;
            }
        }

        public void ApplyScale(double scale)
        {
            _scale = scale;
            var block = Block;
            // The font size is the block's size times the zoom, with a floor of 1: a 10 pt block
            // at scale 1.5 gives 15.
            Box.Document.FontSize = Math.Max(block.FontSize * scale, 1);
            bool leftAligned = block.Alignment is TextBlock.TextAlignment.Left or TextBlock.TextAlignment.Justify;
            // Needs at least one line. With LeftEdge 100 and the first line at 120, the margin is
            // 0 and the indent is 30 at scale 1.5. With the first line at 90 instead, the margin
            // is 15 and the indent is -15, which gives a hanging first line.
            double shared = Math.Min(block.Lines[0].Origin.X, block.LeftEdge);
            foreach (Paragraph paragraph in Box.Document.Blocks.OfType<Paragraph>())
            {
                if (block.Lines.Count > 1)
                {
                    // A fixed line height on multi-line blocks reproduces the block's own spacing
                    // instead of the height WPF derives from the font.
                    paragraph.LineHeight = block.LineSpacing * scale;
                    paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                }
                if (leftAligned)
                {
                    paragraph.Margin = new Thickness((block.LeftEdge - shared) * scale, 0, 0, 0);
                    paragraph.TextIndent = (block.Lines[0].Origin.X - block.LeftEdge) * scale;
                }
            }
            if (_keepsWidth)
            {
                Box.Document.PageWidth = _wrapWidth * scale;
                Box.Width = _wrapWidth * scale + 4;
                return;
            }
            // Measures the widest line at the current font size, adds one font size of slack,
            // keeps at least one font size, then adds 4: a widest line of 80 at size 15 gives 99.
            double width = Math.Max(Text.Split('\n').Max(line => new FormattedText(
                line, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                _typeface, Box.Document.FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace)
                + Box.Document.FontSize, block.FontSize * scale) + 4;
            Box.Document.PageWidth = width;
            Box.Width = width;
        }
    }
}
