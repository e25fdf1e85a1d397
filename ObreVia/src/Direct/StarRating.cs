/*
 * Shows a row of five clickable star glyphs bound to an integer Value from 0 to 5. Mouse, keyboard
 * and UI Automation all write through the Value dependency property, whose change callback
 * repaints the stars, raises ValueChanged and notifies any automation peer. Hovering previews a
 * count without changing Value. The stars are recolored through resource references, so their font
 * and brushes come from the application's resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace ObreVia.Direct;

/// <summary>Interactive keyboard-focusable 1–5 selector drawn with Fluent icon-font stars.</summary>
sealed class StarRating : Border
{
    /// <summary>
    /// The validate callback accepts only ints 0 through Max, so WPF rejects any other value before
    /// the change callback runs; 0 is the default and means no stars.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(int), typeof(StarRating), new FrameworkPropertyMetadata(0,
            static (d, e) => ((StarRating)d).Changed((int)e.OldValue, (int)e.NewValue)),
        value => value is int v && v is >= 0 and <= Max);
    public const int Max = 5;
    const string Filled = "\uE735", Outline = "\uE734";
    readonly TextBlock[] _stars = new TextBlock[Max];
    int _hover;

    public StarRating()
    {
        Focusable = true;
        // The default focus rectangle is suppressed because ShowFocus draws its own border
        // instead.
        FocusVisualStyle = null;
        // A transparent rather than null background keeps gaps between stars hit-testable for
        // hover and clicks.
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(2);
        BorderBrush = Brushes.Transparent;
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(2);
        HorizontalAlignment = HorizontalAlignment.Left;
        Cursor = Cursors.Hand;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < Max; i++)
        {
            // Copied per iteration because the lambdas would otherwise all capture the shared loop
            // variable and see its final value.
            var stars = i + 1;
            var glyph = new TextBlock
            {
                FontSize = 26,
                Padding = new Thickness(3, 2, 3, 2),
                Background = Brushes.Transparent
            };
            glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            glyph.MouseEnter += (_, _) => Hover(stars);
            // Marking the event handled keeps it from bubbling further up the element tree.
            glyph.MouseLeftButtonUp += (_, e) => { Value = stars; Focus(); e.Handled = true; };
            _stars[i] = glyph;
            panel.Children.Add(glyph);
        }
        MouseLeave += (_, _) => Hover(0);
        MouseLeftButtonDown += (_, _) => Focus();
        GotKeyboardFocus += (_, _) => ShowFocus(true);
        LostKeyboardFocus += (_, _) => ShowFocus(false);
        Child = panel;
        // Must run after the loop fills _stars, which Paint indexes.
        Paint();
    }

    public int Value { get => (int)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public event EventHandler? ValueChanged;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrows clamp to 1..Max, so they never produce 0: from 0, Right gives Math.Max(1, 1) = 1
        // and Left gives Math.Max(1, -1) = 1; from 5, Right gives Math.Min(5, 6) = 5.
        int? next = e.Key switch
        {
            >= Key.D1 and <= Key.D5 => e.Key - Key.D1 + 1,
            >= Key.NumPad1 and <= Key.NumPad5 => e.Key - Key.NumPad1 + 1,
            Key.Left or Key.Down => Math.Max(1, Value - 1),
            Key.Right or Key.Up => Math.Min(Max, Math.Max(1, Value + 1)),
            Key.Home => 1,
            Key.End => Max,
            _ => null
        };
        // Unrecognized keys leave the event unhandled so they still reach the base class and
        // ancestors.
        if (next is { } value) { Value = value; e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new StarRatingPeer(this);

    void Changed(int old, int value)
    {
        Paint();
        ValueChanged?.Invoke(this, EventArgs.Empty);
        // FromElement returns null unless automation has already created a peer, so no event is
        // raised otherwise.
        if (UIElementAutomationPeer.FromElement(this) is StarRatingPeer peer)
            peer.RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)old, (double)value);
    }

    void Hover(int stars)
    {
        _hover = stars;
        Paint();
    }

    void Paint()
    {
        // A nonzero hover count overrides Value; MouseLeave resets it to 0 so the real Value shows
        // again.
        var shown = _hover > 0 ? _hover : Value;
        for (var i = 0; i < Max; i++)
        {
            var lit = i < shown;
            _stars[i].Text = lit ? Filled : Outline;
            _stars[i].SetResourceReference(TextBlock.ForegroundProperty,
                lit ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush");
        }
    }

    // The focus border is shown only when focus arrives via the keyboard.
    void ShowFocus(bool focused)
    {
        if (focused && InputManager.Current.MostRecentInputDevice is KeyboardDevice)
            SetResourceReference(BorderBrushProperty, "TextFillColorPrimaryBrush");
        else
            BorderBrush = Brushes.Transparent;
    }

    sealed class StarRatingPeer : FrameworkElementAutomationPeer, IRangeValueProvider
    {
        public StarRatingPeer(StarRating owner) : base(owner) { }
        StarRating Rating => (StarRating)Owner;
        protected override string GetClassNameCore() => nameof(StarRating);
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
        protected override bool IsKeyboardFocusableCore() => true;
        public override object? GetPattern(PatternInterface pattern) =>
            pattern == PatternInterface.RangeValue ? this : base.GetPattern(pattern);
        public double Value => Rating.Value;
        public double Minimum => 0;
        public double Maximum => Max;
        public double SmallChange => 1;
        public double LargeChange => 1;
        public bool IsReadOnly => !Rating.IsEnabled;
        public void SetValue(double value)
        {
            if (!Rating.IsEnabled) throw new ElementNotEnabledException();
            // Only 1 to 5 is accepted, then rounded, so 3.4 sets 3.
            if (value is < 1 or > Max) throw new ArgumentOutOfRangeException(nameof(value));
            Rating.Value = (int)Math.Round(value);
        }
    }
}
