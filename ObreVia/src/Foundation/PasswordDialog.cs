/*
 * Asks for the password of a protected file in a small modal window: what the password is for,
 * a password box, a line saying the last one was wrong, and OK / Cancel. The password comes back,
 * or null when the person gives up.
 */
using System.Windows;
using System.Windows.Controls;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Foundation;

public static class PasswordDialog
{
    /// <summary>The password of the PDF <paramref name="name"/>, or null when cancelled.</summary>
    public static string? Ask(Window owner, string name, bool wrong)
        => Show(owner, string.Format(Strings.Password_Prompt, name), null, wrong);

    /// <summary>The password of the certificate file <paramref name="fileName"/>, or null when cancelled.</summary>
    public static string? AskForCertificate(Window owner, string fileName, bool wrong)
        => Show(owner, Strings.CertificatePassword_Prompt, fileName + Environment.NewLine + Strings.CertificatePassword_Detail, wrong);

    static string? Show(Window owner, string prompt, string? detail, bool wrong)
    {
        Window window = MessageDialog.Dialog(Strings.Password_Title);

        StackPanel body = new() { Margin = new Thickness(24, 22, 24, 16), Width = 360 };
        body.Children.Add(new TextBlock { Text = prompt, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (detail is not null)
            body.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        body.Children.Add(new TextBlock { Text = Strings.Password_Label, Margin = new Thickness(0, 14, 0, 4) });
        PasswordBox box = new();
        System.Windows.Automation.AutomationProperties.SetName(box, Strings.Password_Label);
        body.Children.Add(box);
        if (wrong)
        {
            TextBlock again = new() { Text = Strings.Password_Wrong, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            again.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            body.Children.Add(again);
        }

        bool given = false;
        Button ok = new() { Content = Strings.Common_OK, MinWidth = 96, IsDefault = true };
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
            ok.Style = accent;
        ok.Click += (_, _) => { given = true; window.Close(); };
        Button cancel = new() { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        MessageDialog.ShowForm(window, owner, body, box, ok, cancel);
        return given ? box.Password : null;
    }
}
