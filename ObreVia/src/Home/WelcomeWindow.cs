/*
 * The welcome tour shown once on first run and again from Help: three steps to begin with, and
 * buttons to open a PDF, try the sample document, create a signature, or simply get started.
 * Showing it records WelcomeSeen, so the first-run tour opens only once.
 */
using ObreVia.Create;
using ObreVia.Foundation;
using ObreVia.Sign;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Home;

public sealed class WelcomeWindow : Window
{
    /// <summary>
    /// Holds the one open welcome window, or null when none is open; the Closed handler clears it.
    /// </summary>
    static WelcomeWindow? s_shown;

    public static void ShowSingle()
    {
        // The flag is set before the Defer check, so it is recorded even when this call returns
        // early.
        Preferences.Shared.WelcomeSeen = true;
        // When Defer returns true this call stops, and ShowSingle is handed to Defer as the call
        // to make instead.
        if (WindowClosing.Defer(s_shown, ShowSingle))
            return;
        if (s_shown is null)
        {
            s_shown = new WelcomeWindow();
            // Clearing the field on close lets the next call build a fresh window instead of
            // activating a closed one.
            s_shown.Closed += (_, _) => s_shown = null;
            // This runs after the constructor, so with a visible latest window CenterOwner
            // replaces the CenterScreen set there; with no such window the window stays centred on
            // the screen.
            if (AppWindows.Latest is { IsVisible: true } owner)
            {
                s_shown.Owner = owner;
                s_shown.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            AppWindows.Track(s_shown);
            s_shown.Show();
        }
        // Runs for a new window and an existing one alike, so a second call brings the open window
        // forward instead of opening another.
        AppWindows.Activate(s_shown);
    }

    WelcomeWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        WindowFit.Attach(this);
        Title = Strings.Welcome_Title;
        // The body has a fixed width of 520 plus 36 on each side, so the window is 592 wide and
        // only its height follows the content.
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        StackPanel body = new() { Width = 520, Margin = new Thickness(36, 32, 36, 20) };
        body.Children.Add(AppIcons.LogoImage(56).Also(image => image.HorizontalAlignment = HorizontalAlignment.Left));
        body.Children.Add(new TextBlock { Text = Strings.Welcome_Title, FontSize = 26, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0) });
        body.Children.Add(new TextBlock { Text = Strings.Welcome_Subtitle, TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(0, 6, 0, 12) });
        (string Title, string Text)[] steps =
        [
            (Strings.Welcome_Step1Title, Strings.Welcome_Step1),
            (Strings.Welcome_Step2Title, Strings.Welcome_Step2),
            (Strings.Welcome_Step3Title, Strings.Welcome_Step3),
        ];
        // Numbers are shown one-based, so the three steps read 1, 2 and 3.
        for (int i = 0; i < steps.Length; i++)
        {
            Grid step = new() { Margin = new Thickness(0, 12, 0, 0) };
            // A fixed 36-unit column holds the step number, and the text takes the rest of the
            // width.
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            step.ColumnDefinitions.Add(new ColumnDefinition());
            step.Children.Add(new TextBlock { Text = (i + 1).ToString(), FontSize = 20, FontWeight = FontWeights.SemiBold }
                .Also(number => number.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush")));
            StackPanel texts = new();
            texts.Children.Add(new TextBlock { Text = steps[i].Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            texts.Children.Add(SettingsParts.Sub(steps[i].Text));
            Grid.SetColumn(texts, 1);
            step.Children.Add(texts);
            body.Children.Add(step);
        }

        // A WrapPanel moves buttons that do not fit in the 520 width onto a new row.
        WrapPanel actions = new() { Margin = new Thickness(0, 24, 0, 0) };
        actions.Children.Add(Action(Strings.Welcome_Open, () => DocumentOpener.OpenWithDialog(this)));
        actions.Children.Add(Action(Strings.Welcome_TrySample, () => SampleDocument.Open()));
        actions.Children.Add(Action(Strings.Welcome_CreateSignature, () => SignaturePadWindow.Ask(this, Signature.Kind.Signature)));
        // IsDefault makes Enter press this button, which closes the window through CloseSafely.
        Button start = Action(Strings.Welcome_GetStarted, () => WindowClosing.CloseSafely(this));
        start.IsDefault = true;
        // The accent style is applied only when the resource is found; otherwise the button keeps
        // the default look.
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
            start.Style = accent;
        actions.Children.Add(start);
        body.Children.Add(actions);
        Content = body;
    }

    /// <summary>
    /// MinWidth 96 and the 8-unit right and bottom margins keep the buttons evenly spaced, also
    /// after they wrap.
    /// </summary>
    static Button Action(string text, Action action)
    {
        Button button = new() { Content = text, MinWidth = 96, Margin = new Thickness(0, 0, 8, 8) };
        button.Click += (_, _) => action();
        return button;
    }
}
