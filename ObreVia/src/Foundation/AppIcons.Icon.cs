using System.Windows.Media.Imaging;

namespace ObreVia.Foundation;

public static partial class AppIcons
{
    /// <summary>
    /// The window icon file for the light or dark taskbar, decoded once per UI thread; its frames
    /// hold the sizes Windows picks from.
    /// </summary>
    private static BitmapDecoder IconFile(bool dark)
        => dark ? t_darkIcon ??= Decode("AppIcon-dark.ico") : t_lightIcon ??= Decode("AppIcon.ico");

    private static BitmapDecoder Decode(string name)
    {
        using Stream stream = Resource(name);
        // OnLoad reads all frames before the stream is closed.
        return new IconBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }
}
