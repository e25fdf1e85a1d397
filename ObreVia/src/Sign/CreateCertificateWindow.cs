/*
 * Asks for the details of the app's own certificate (name, email, organisation, department) in a small
 * modal window, then has OwnCertificate make and keep it. Create stays off until a name is given.
 */
using System.Security.Cryptography;
using System.Windows.Automation;

namespace ObreVia.Sign;

/// <summary>
/// Ask builds the form, and the Create handler stores the new identity in a captured local that Ask
/// returns after ShowForm. It stays null on Cancel, and also when creation fails and the person
/// then cancels.
/// </summary>
public static class CreateCertificateWindow
{
    /// <summary>The newly created own certificate as a signing identity, or null when cancelled.</summary>
    public static SigningIdentity? Ask(Window owner)
    {
        Window window = MessageDialog.Dialog(Strings.CreateCertificate_Title);

        StackPanel body = new() { Margin = new Thickness(24, 22, 24, 16), Width = 380 };
        body.Children.Add(new TextBlock { Text = Strings.CreateCertificate_Title, FontSize = 16, FontWeight = FontWeights.SemiBold });
        body.Children.Add(new TextBlock { Text = Strings.CreateCertificate_Explanation, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        // Each call appends a label and then its box, so the order of the calls sets the order of
        // the fields. The label also becomes the box's accessible name.
        TextBox Field(string label)
        {
            body.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 4) });
            TextBox box = new();
            AutomationProperties.SetName(box, label);
            body.Children.Add(box);
            return box;
        }

        var name = Field(Strings.CreateCertificate_Name);
        var email = Field(Strings.CreateCertificate_Email);
        var organization = Field(Strings.CreateCertificate_Organization);
        var department = Field(Strings.CreateCertificate_Department);
        TextBlock kept = new() { Text = Strings.CreateCertificate_Kept, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        kept.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        body.Children.Add(kept);

        // This stays null unless OwnCertificate.Create succeeds.
        SigningIdentity? identity = null;
        Button create = new() { Content = Strings.CreateCertificate_Create, MinWidth = 96, IsDefault = true, IsEnabled = false };
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
            create.Style = accent;
        // Create is enabled only when the name holds something other than whitespace; a name of
        // three spaces keeps it off.
        name.TextChanged += (_, _) => create.IsEnabled = name.Text.Trim().Length > 0;
        create.Click += (_, _) =>
        {
            try
            {
                // All four values are trimmed, and only the name must be non-empty, so email,
                // organisation and department may be passed as empty strings.
                identity = OwnCertificate.Create(name.Text.Trim(), email.Text.Trim(), organization.Text.Trim(), department.Text.Trim());
                // The window closes only after a successful create, so a failure leaves the
                // filled-in form open.
                window.Close();
            }
            catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
            {
                // Only these three exception kinds are caught. The warning appears over the form,
                // which stays open for another try, and any other exception propagates.
                MessageDialog.Show(window, Strings.Certificate_NotSaved, e.Message, MessageBoxImage.Warning);
            }
        };
        Button cancel = new() { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        // The name box is passed along with the buttons and the body, and identity is read only
        // after this call.
        MessageDialog.ShowForm(window, owner, body, name, create, cancel);
        return identity;
    }
}
