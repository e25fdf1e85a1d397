/*
 * Supplies the app logo and the window and title-bar icons in a light or dark variant, loaded from
 * the assembly's embedded assets. The main logo follows the app theme, while window and title-bar
 * icons follow the system theme cached in s_taskbarDark, which Start sets and Refresh updates.
 * Small images are snapped to a pixel size from SmallSizes using the element's DPI and are cached
 * per UI thread. Title-bar images are tracked through weak references, so a theme change can swap
 * their source without keeping closed windows alive.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ObreVia.Foundation;

public static partial class AppIcons
{
    [ThreadStatic] private static BitmapDecoder? t_lightIcon;
    [ThreadStatic] private static BitmapDecoder? t_darkIcon;

    public const double SmallLogoLimit = 40;

    private static readonly ResourceManager Resources = new($"{typeof(AppIcons).Assembly.GetName().Name}.g", typeof(AppIcons).Assembly);

    private static readonly Lazy<BitmapSource> LightLogo = new(() => Load("AppIcon.png"));

    private static readonly Lazy<BitmapSource> DarkLogo = new(() => Load("AppIcon-dark.png"));

    [ThreadStatic] private static Dictionary<(bool dark, int pixels), BitmapSource>? t_small;

    private static bool s_taskbarDark;

    public static ImageSource Logo => IsDark("AppsUseLightTheme") ? DarkLogo.Value : LightLogo.Value;

    public static ImageSource WindowIcon => IconFile(s_taskbarDark).Frames[0];

    /// <summary>
    /// Call this before any window loads, so the class handler and s_taskbarDark are in place for
    /// the first window.
    /// </summary>
    public static void Start()
    {
        s_taskbarDark = IsDark("SystemUsesLightTheme");
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => ((Window)sender).Icon = WindowIcon));
        // Queued on the app dispatcher because Refresh touches windows and images; skipped when no
        // application exists.
        SystemEvents.UserPreferenceChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(Refresh);
    }

    private static void Refresh()
    {
        bool dark = IsDark("SystemUsesLightTheme");
        if (dark == s_taskbarDark) return;
        s_taskbarDark = dark;
        foreach (Window window in Application.Current.Windows) window.Icon = WindowIcon;
        // Only images registered on the running thread, normally the dispatcher thread, are
        // reached, because the list is thread-static.
        foreach (WeakReference<Image> weak in t_titleBarImages ?? [])
            if (weak.TryGetTarget(out Image? image)) PickTitleBarSource(image);
    }

    public const double TitleBarIconSize = 16;

    [ThreadStatic] private static List<WeakReference<Image>>? t_titleBarImages;

    public static Image TitleBarImage()
    {
        Image image = new()
        {
            Width = TitleBarIconSize,
            Height = TitleBarIconSize,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        PickTitleBarSource(image);
        image.Loaded += (_, _) => PickTitleBarSource(image);
        image.DpiChanged += (_, _) => PickTitleBarSource(image);

        List<WeakReference<Image>> images = t_titleBarImages ??= [];
        // Dead references are pruned on each registration, so the list grows only with live
        // images.
        images.RemoveAll(weak => !weak.TryGetTarget(out _));
        images.Add(new WeakReference<Image>(image));
        return image;
    }

    private static void PickTitleBarSource(Image image)
        => image.Source = Entry(s_taskbarDark, (int)Math.Round(TitleBarIconSize * VisualTreeHelper.GetDpi(image).DpiScaleX));

    public static bool IsDark(string value)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
        // Only a stored integer 0 means dark; a missing key, a missing value or any other type
        // counts as light.
        return key?.GetValue(value) is int dark && dark == 0;
    }

    public static readonly int[] SmallSizes = [16, 20, 24, 28, 32, 36, 40, 48, 56, 60, 64, 72, 80, 96, 120];

    public static Image LogoImage(double size)
    {
        // The theme is read once here, so later app theme changes do not update this image.
        bool dark = IsDark("AppsUseLightTheme");
        Image image = new()
        {
            Width = size,
            Height = size,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };

        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        void SetSource()
            => image.Source = LogoSource(dark, size, (int)Math.Round(size * VisualTreeHelper.GetDpi(image).DpiScaleX));
        SetSource();
        image.Loaded += (_, _) => SetSource();
        image.DpiChanged += (_, _) => SetSource();
        return image;
    }

    internal static BitmapSource LogoSource(bool dark, double dip, int pixels)
        => dip <= SmallLogoLimit ? Entry(dark, pixels) : dark ? DarkLogo.Value : LightLogo.Value;

    internal static BitmapSource Entry(bool dark, int pixels)
    {
        int size = SmallSizes[^1];
        // Picks the first size at least as large as requested: 30 pixels gives 32 and 17 gives 20.
        // Anything above 120 keeps the default of 120.
        foreach (int candidate in SmallSizes)
        {
            if (candidate >= pixels)
            {
                size = candidate;
                break;
            }
        }

        // The dictionary is thread-static, so each UI thread loads and caches its own bitmaps.
        Dictionary<(bool, int), BitmapSource> cache = t_small ??= [];
        if (!cache.TryGetValue((dark, size), out BitmapSource? source))
            cache[(dark, size)] = source = Load($"Small/{(dark ? "dark" : "light")}/{size}.png");
        return source;
    }

    private static Stream Resource(string name)
        => Resources.GetStream("assets/" + name.ToLowerInvariant())
            ?? throw new FileNotFoundException("No resource " + name);

    private static BitmapSource Load(string name)
    {
        using Stream stream = Resource(name);
        BitmapImage bitmap = new();
        bitmap.BeginInit();
        bitmap.StreamSource = stream;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
        // afterwards, and Freeze lets the bitmap be shared across threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
