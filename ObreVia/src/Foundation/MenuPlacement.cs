/*
 * Forces WPF menus to open in the standard direction by clearing a private SystemParameters
 * drop-alignment field whenever it reports right-aligned menus; Supported tells whether that field
 * exists.
 */
using System.Reflection;
using System.Windows;

namespace ObreVia.Foundation;

internal static class MenuPlacement
{
    private static readonly FieldInfo? Field = typeof(SystemParameters).GetField(
        "_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);

    private static bool _hooked;

    public static bool Supported => Field is not null;

    public static void UseStandardAlignment()
    {
        Apply();
        if (_hooked) return;
        _hooked = true;
        // Subscribed only once, so repeated calls just re-apply; every system parameter change
        // clears the field again.
        SystemParameters.StaticPropertyChanged += (_, _) => Apply();
    }

    private static void Apply()
    {
        if (Field is not null && SystemParameters.MenuDropAlignment) Field.SetValue(null, false);
    }
}
