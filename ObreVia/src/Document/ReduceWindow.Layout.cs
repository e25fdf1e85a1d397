/*
 * The Reduce window's layout: the size now, one choice a preset with its guidance, the size after, a
 * progress bar, the signed warning and Save. Balanced is chosen when it opens, so a result shows at once.
 */
using System.Globalization;
using ObreVia.Engine.Reduce;
using ObreVia.Resources;

namespace ObreVia.Document;

public sealed partial class ReduceWindow
{
    /// <summary>
    /// Builds the whole window in code, with no markup; the bytes and password are kept for every
    /// preset's run, and signed only decides whether the warning shows.
    /// </summary>
    private ReduceWindow(byte[] data, string? password, bool signed, string displayName, string? filePath)
    {
        _data = data;
        _password = password;
        _name = Path.GetFileNameWithoutExtension(displayName);
        _documentPath = filePath;
        // Without a file path, saving starts in the Documents folder; otherwise it starts next to
        // the open document.
        _folder = filePath is null ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(filePath);

        // Implicit styles match an element's exact type, so this reference is what gives this
        // subclass the application's Window style.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Reduce_Title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowFit.Attach(this);

        var stack = new StackPanel { Margin = new Thickness(24), Width = 380 };
        stack.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, Strings.Reduce_Now, Size(data.Length)),
            Margin = new Thickness(0, 0, 0, 12)
        });
        // One radio button per enum value, in declaration order; any value other than HighQuality
        // or Balanced gets the Smallest texts.
        foreach (var preset in Enum.GetValues<ReducePreset>())
        {
            var (name, detail) = preset switch
            {
                ReducePreset.HighQuality => (Strings.Reduce_HighQuality, Strings.Reduce_HighQualityDetail),
                ReducePreset.Balanced => (Strings.Reduce_Balanced, Strings.Reduce_BalancedDetail),
                _ => (Strings.Reduce_Smallest, Strings.Reduce_SmallestDetail),
            };
            var guidance = new TextBlock { Text = detail, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            guidance.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            var choice = new RadioButton
            {
                GroupName = "Preset",
                Margin = new Thickness(0, 4, 0, 4),
                Content = new StackPanel { Children = { new TextBlock { Text = name }, guidance } }
            };
            // Checked is raised only when a button becomes checked, so clicking the preset already
            // chosen starts no new run.
            choice.Checked += (_, _) => Choose(preset);
            _choices[preset] = choice;
            stack.Children.Add(choice);
        }
        _after = new TextBlock { Margin = new Thickness(0, 12, 0, 6) };
        stack.Children.Add(_after);
        // Maximum is 1 because Run sets Value to the fraction done, from 0 to 1.
        _progress = new ProgressBar { Height = 4, Maximum = 1, Visibility = Visibility.Collapsed };
        stack.Children.Add(_progress);
        var warning = new TextBlock { Text = Strings.Reduce_Signed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        warning.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
        warning.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        SignedWarning = warning;
        stack.Children.Add(warning);
        _save = new Button { Content = Strings.Reduce_Save, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), IsDefault = true };
        // Without an AccentButtonStyle in the resources, the button keeps the default style.
        if (TryFindResource("AccentButtonStyle") is Style accent) _save.Style = accent;
        _save.Click += (_, _) => SaveClicked();
        stack.Children.Add(_save);
        Content = stack;

        // A reduction still running when the window closes has nowhere to show its result.
        Closed += (_, _) => _running?.Cancel();
        // This stays last because checking Balanced raises Checked, and Choose then writes to
        // _after, _progress and _save and starts the first run while the constructor is still
        // going.
        _choices[ReducePreset.Balanced].IsChecked = true;
    }
}
