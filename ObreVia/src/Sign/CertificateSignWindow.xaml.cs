/*
 * Builds a certificate signing job from a modal dialog and returns it, or null if the dialog
 * closes without signing. The certificate list is backed by _rows, which Reload and OpenFile
 * rebuild. Each change of the selected certificate passes through Selected, which keeps the
 * Department box in step and enables or disables signing. The drawing dropdown is rebuilt by
 * FillDrawings, and UpdateLook shows or hides rows for the chosen look. Sign is the only place
 * that sets _result, and it closes the dialog afterwards.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObreVia.Foundation;
using Microsoft.Win32;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Sign;

// Lets the user choose a certificate, the signature's appearance and its details, and
// whether a timestamp is added; the choices come back as a CertificateSignJob.
public partial class CertificateSignWindow : Window {
    /// <summary>
    /// The dialog is owned only by a visible owner; otherwise it opens centred on the screen.
    /// Closing it any way other than through Sign returns null.
    /// </summary>
    public static CertificateSignJob? Ask(Window owner) {
        var dialog = new CertificateSignWindow();
        if (owner.IsVisible) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog._result;
    }

    /// <summary>
    /// Stays null until Sign runs past its checks.
    /// </summary>
    private CertificateSignJob? _result;

    /// <summary>
    /// The list bound to Certificates is a plain List, so every change is followed by resetting
    /// ItemsSource. Rows opened from a file are carried over by Reload.
    /// </summary>
    private readonly List<CertificateRow> _rows = [];
    // The certificate's department last written into the Department box, so what one typed is not overwritten.
    private string _certificateDepartment = "";

    private CertificateSignWindow() {
        InitializeComponent();

        // Items are added in enum order so that the Look property can cast the selected index
        // straight back to the enum value.
        foreach (CertificateSignJob.Look look in Enum.GetValues<CertificateSignJob.Look>()) LookBox.Items.Add(CertificateSignJob.Title(look));
        LookBox.SelectedIndex = 0;
        LookBox.SelectionChanged += (_, _) => UpdateLook();

        // Starts from the saved setting, and Sign writes the user's choice back.
        TimestampBox.IsChecked = Timestamps.IsEnabled;
        TimestampDetail.Text = string.Format(Strings.CertificateSign_TimestampDetail, Timestamps.ServerHost);

        Hint(DepartmentBox, DepartmentHint);
        Hint(ReasonBox, ReasonHint);
        Hint(LocationBox, LocationHint);

        Certificates.SelectionChanged += (_, _) => Selected();
        OpenFileButton.Click += (_, _) => OpenFile();
        CreateButton.Click += (_, _) => {
            if (CreateCertificateWindow.Ask(this) is { } identity) {
                Reload();  // writes the selection too
                // After Reload has restored the old selection, the newly created identity is
                // selected instead.
                Select(identity.Id);
            }
        };

        // The drawing is made right here and then chosen in the dropdown.
        NewDrawingButton.Click += (_, _) => {
            if (SignaturePadWindow.Ask(this, Signature.Kind.Signature) is { } drawing) {
                // The list is rebuilt so the new drawing appears. FillDrawings would keep the
                // previous choice, so the new drawing is then selected by its id.
                FillDrawings();
                DrawingBox.SelectedItem = DrawingBox.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(item => (item.Tag as Signature)?.Id == drawing.Id);
            }
        };

        SignButton.Click += (_, _) => Sign();

        FillDrawings();
        Reload();
        UpdateLook();
        Loaded += (_, _) => Certificates.Focus();
    }

    // The hint shows only while the box is empty.
    private static void Hint(TextBox box, TextBlock hint)
        => box.TextChanged += (_, _) => hint.Visibility =
            box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Math.Max maps a selected index of -1 (nothing selected) to the first look.
    /// </summary>
    private CertificateSignJob.Look Look => (CertificateSignJob.Look)Math.Max(LookBox.SelectedIndex, 0);

    private void UpdateLook() {
        // The drawing row shows only for SignatureAndDetails, and the department row shows for
        // every look except Invisible.
        var withDrawing = Look == CertificateSignJob.Look.SignatureAndDetails;
        DrawingLabel.Visibility = DrawingRow.Visibility = withDrawing ? Visibility.Visible : Visibility.Collapsed;
        var shown = Look != CertificateSignJob.Look.Invisible;
        DepartmentLabel.Visibility = DepartmentRow.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        SignButton.Content = shown ? Strings.CertificateSign_Place : Strings.CertificateSign_Sign;
    }

    private void FillDrawings() {
        // The selection stays across the rebuild, keyed by the drawing's id; otherwise the first one is chosen.
        var chosen = (DrawingBox.SelectedItem as ComboBoxItem)?.Tag as Signature;
        DrawingBox.Items.Clear();
        // Only signatures that have Art are listed.
        foreach (var drawing in SignatureStore.Signatures.Where(s => s.Art is not null)) {
            var item = new ComboBoxItem {
                Content = new Image {
                    Source = drawing.Thumbnail(150, 36), Width = 150, Height = 36
                },
                Tag = drawing
            };
            // The item's content is an image, so it gets an accessible name built from its
            // creation date.
            AutomationProperties.SetName(item, string.Format(Strings.CertificateSign_SavedSignature, drawing.Created.ToString("d")));
            DrawingBox.Items.Add(item);
        }
        var any = DrawingBox.Items.Count > 0;
        DrawingBox.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // With no drawings, the dropdown is hidden and the new-drawing button takes its place.
        NewDrawingButton.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        DrawingBox.SelectedItem = DrawingBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => (item.Tag as Signature)?.Id == chosen?.Id) ?? (any ? DrawingBox.Items[0] : null);
    }

    // Re-filled in from the store and the own one, keeping the selection where it is.
    private void Reload() {
        var selected = (Certificates.SelectedItem as CertificateRow)?.Identity.Id;
        var identities = CertificateStore.StoreIdentities();
        // The own certificate goes first, so it becomes the default when there was no earlier
        // selection.
        if (OwnCertificate.Load() is { } own) identities.Insert(0, own);
        // Certificates opened from a file are not in the store, so they stay in the list.
        foreach (var row in _rows.Where(row => row.Identity.Origin == SigningIdentity.Source.File &&
                                               identities.All(i => i.Id != row.Identity.Id)))
            identities.Add(row.Identity);
        _rows.Clear();
        _rows.AddRange(identities.Select(identity => new CertificateRow(identity)));
        // Setting ItemsSource to null first forces a refresh, because the same List instance is
        // assigned again.
        Certificates.ItemsSource = null;
        Certificates.ItemsSource = _rows;
        Certificates.Visibility = _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoCertificates.Visibility = _rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Keeps the earlier id if it is still listed; otherwise the first row, or null when the
        // list is empty.
        Select(selected is not null && _rows.Any(row => row.Identity.Id == selected)
            ? selected : _rows.FirstOrDefault()?.Identity.Id);
        // Called directly because SelectionChanged does not fire when the selection ends up
        // unchanged.
        Selected();
    }

    private void Select(string? id) => Certificates.SelectedItem = _rows.FirstOrDefault(row => row.Identity.Id == id);

    private void Selected() {
        var identity = (Certificates.SelectedItem as CertificateRow)?.Identity;
        var department = identity?.Info.Department ?? "";
        // The box follows the certificate only while it still holds the last certificate's
        // department. For example, A gives "Sales", then choosing B replaces it with "Legal"; if
        // the user had typed "Ops", it stays.
        if (DepartmentBox.Text == _certificateDepartment) DepartmentBox.Text = department;
        _certificateDepartment = department;
        SignButton.IsEnabled = identity is not null;

        string? problem;
        // A warning appears only for a certificate opened from a file that is not meant for
        // signing documents. Store certificates and an empty selection get none.
        if (identity is not { Origin: SigningIdentity.Source.File, Info.IsForSigningDocuments: false }) problem = null;
        else problem = Strings.CertificateSign_NotForDocuments;
        ShowProblem(problem);
    }

    private void ShowProblem(string? problem) {
        ProblemRow.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        ProblemText.Text = problem ?? "";
    }

    private void OpenFile() {
        var dialog = new OpenFileDialog {
            Title = Strings.CertificateSign_OpenFileTitle,
            Filter = $"{Strings.CertificateSign_FileFilter}|*.pfx;*.p12"
        };
        if (dialog.ShowDialog(this) != true) return;

        try {
            // The content type is checked before any password prompt, so a file that is not a PFX
            // fails at once.
            if (X509Certificate2.GetCertContentType(dialog.FileName) != X509ContentType.Pfx) {
                MessageDialog.Show(this, Strings.CertificateSign_FileNotRead, Strings.CertificateSign_NotAPfx, MessageBoxImage.Error);
                return;
            }
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException) {
            MessageDialog.Show(this, Strings.CertificateSign_FileNotRead, exception.Message, MessageBoxImage.Error);
            return;
        }

        var isWrong = false;
        // The prompt repeats, marked as a wrong password, after each CryptographicException.
        // Cancelling, success or any other read error ends the loop.
        while (true) {
            var password = PasswordDialog.AskForCertificate(this, Path.GetFileName(dialog.FileName), isWrong);
            if (password is null) return;  // dismissed
            try {
                var identity = CertificateStore.Open(dialog.FileName, password);
                // Replaces an earlier row with the same id instead of adding a duplicate.
                _rows.RemoveAll(row => row.Identity.Id == identity.Id);
                _rows.Add(new CertificateRow(identity));
                // Refilled so the newcomer shows up in the list right away.
                Certificates.ItemsSource = null;
                Certificates.ItemsSource = _rows;
                Certificates.Visibility = Visibility.Visible;
                NoCertificates.Visibility = Visibility.Collapsed;
                Select(identity.Id);
            }
            catch (System.Security.Cryptography.CryptographicException) {
                isWrong = true;
                continue;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) {
                MessageDialog.Show(this, Strings.CertificateSign_FileNotRead, exception.Message, MessageBoxImage.Error);
            }
            return;
        }
    }

    private void Sign() {
        var identity = (Certificates.SelectedItem as CertificateRow)?.Identity;
        if (identity is null) return;
        // Validity is checked only when signing; the message uses the same problem row as the
        // document-use warning.
        if (!identity.Info.IsValidNow) {
            ShowProblem(Strings.CertificateSign_NotValidNow);
            return;
        }

        var timestamp = TimestampBox.IsChecked == true;
        // Saves the timestamp choice as the new default.
        Timestamps.IsEnabled = timestamp;

        var drawing = (DrawingBox.SelectedItem as ComboBoxItem)?.Tag as Signature;
        // SignatureAndDetails with no drawing selected, for example when none exist, falls back to
        // Details.
        var look = Look == CertificateSignJob.Look.SignatureAndDetails && drawing is null
            ? CertificateSignJob.Look.Details
            : Look;
        // The drawing is passed only for SignatureAndDetails, and the department is left empty for
        // Invisible.
        _result = new CertificateSignJob(identity,
            look,
            look == CertificateSignJob.Look.SignatureAndDetails ? drawing : null,
            look == CertificateSignJob.Look.Invisible ? "" : DepartmentBox.Text.Trim(),
            ReasonBox.Text.Trim(),
            LocationBox.Text.Trim(),
            timestamp);
        // Setting DialogResult closes the dialog, so Ask goes on to return _result.
        DialogResult = true;
    }
}
