/*
 * Builds and handles the document window's menus and commands. Each menu is filled again from the
 * editor's current state every time it opens, so enabled flags, labels and recent files are never
 * stale. Saving runs Save, then SaveAs when there is no path yet, then WriteTo, which writes
 * through a temporary file and only then marks the editor saved. Closing goes through the static
 * MayClose, and the static FillPageCommands gets the editor and callbacks as arguments, so other
 * callers can use both with their own editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObreVia.Create;
using ObreVia.Direct;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using Microsoft.Win32;

namespace ObreVia.Document;

public partial class DocumentWindow
{
    /// <summary>
    /// Items that the last opening of the Help menu appended, kept so they can be removed before
    /// the menu is rebuilt; without this list the entries would pile up on every opening.
    /// </summary>
    private readonly List<Control> _helpExtras = new();

    // ------------------------------------------------------------------ menus

    private void FileMenuOpened(object? sender, RoutedEventArgs e)
    {
        // Print and Flatten need a document in the Ready state, so their enabled flags are worked
        // out again each time the menu opens.
        var ready = Editor.State == DocumentEditor.EditorState.Ready;
        PrintItem.IsEnabled = ready;
        FlattenItem.IsEnabled = ready;
        ShowInExplorerItem.IsEnabled = FilePath != null;
        // The recent list is rebuilt on every opening and capped at 12 entries; the header shows
        // the bare file name and the tooltip shows the full path.
        RecentMenu.Items.Clear();
        foreach (var path in RecentDocuments.Paths.Take(12))
        {
            var item = new MenuItem { Header = System.IO.Path.GetFileNameWithoutExtension(path), ToolTip = path };
            // Each item's handler captures its own foreach variable, so every item opens the path
            // it shows.
            item.Click += (_, _) => DocumentOpener.Open([path]);
            RecentMenu.Items.Add(item);
        }
        // The separator is added only when there is at least one recent entry above it.
        if (RecentMenu.Items.Count > 0)
            RecentMenu.Items.Add(new Separator());
        // The Clear entry always appears but is disabled while the recent list is empty.
        var clear = new MenuItem { Header = Strings.File_ClearRecent, IsEnabled = RecentDocuments.Paths.Count > 0 };
        clear.Click += (_, _) => RecentDocuments.Clear();
        RecentMenu.Items.Add(clear);
    }

    private void EditMenuOpened(object? sender, RoutedEventArgs e)
    {
        var undoName = Editor.UndoName;
        // When the editor names the pending action, that name is formatted into the header;
        // otherwise the plain Undo label is used.
        UndoItem.Header = undoName != null ? string.Format(Strings.Edit_UndoAction, undoName) : Strings.Edit_Undo;
        UndoItem.IsEnabled = Editor.CanUndo;
        var redoName = Editor.RedoName;
        RedoItem.Header = redoName != null ? string.Format(Strings.Edit_RedoAction, redoName) : Strings.Edit_Redo;
        RedoItem.IsEnabled = Editor.CanRedo;

        CopyItem.IsEnabled = Editor.TextSelection != null;
        // Find Next and Find Previous need hits from the last search.
        FindNextItem.IsEnabled = FindPreviousItem.IsEnabled = Editor.Search.Hits.Count > 0;
    }

    private void PagesMenuOpened(object? sender, RoutedEventArgs e) => FillPageCommands(PagesMenu.Items, withShortcuts: true);

    /// <summary>
    /// Binds the static builder to this window's editor and its own insert and extract handlers.
    /// </summary>
    private void FillPageCommands(ItemCollection items, bool withShortcuts) => FillPageCommands(items, withShortcuts, Editor, InsertFromFile, ExtractPages);

    /// <summary>Also serves the sidebar's right-click menu.</summary>
    internal static void FillPageCommands(ItemCollection items, bool withShortcuts, DocumentEditor editor, Action<int> insertFromFile, Action<int[]> extractPages)
    {
        // The items are rebuilt from scratch on every call, so the enabled flags reflect the
        // targets at the moment the menu opens.
        items.Clear();
        void Item(string header, string? gesture, bool enabled, Action action)
        {
            var item = new MenuItem { Header = header, InputGestureText = withShortcuts ? gesture : null, IsEnabled = enabled };
            item.Click += (_, _) => action();
            items.Add(item);
        }
        // TargetPages is read once here for the enabled flags and the insert position, while
        // rotate, duplicate, extract and delete read it again at click time. For example, targets
        // [2, 5] give after = 6, so inserts land just past the highest target. With no targets,
        // every entry is disabled anyway.
        var pages = editor.TargetPages;
        var active = pages.Length > 0 && editor.State == DocumentEditor.EditorState.Ready;
        var after = (pages.Length > 0 ? pages.Max() : editor.CurrentPage) + 1;
        Item(Strings.Pages_RotateLeft, "Ctrl+L", active, () => editor.Rotate(editor.TargetPages, -1));
        Item(Strings.Pages_RotateRight, "Ctrl+R", active, () => editor.Rotate(editor.TargetPages, 1));
        items.Add(new Separator());
        Item(Strings.Pages_InsertBlank, null, active, () => editor.InsertBlankPage(after));
        Item(Strings.Pages_InsertFromFile, null, active, () => insertFromFile(after));
        Item(Strings.Pages_Duplicate, null, active, () => editor.Duplicate(editor.TargetPages));
        Item(Strings.Pages_Extract, null, active, () => extractPages(editor.TargetPages));
        items.Add(new Separator());
        // Delete is disabled when the targets cover every page, so the document can never be left
        // without pages.
        Item(Strings.Pages_Delete, "Delete", active && pages.Length < editor.PageCount,
            () => editor.Delete(editor.TargetPages));
    }

    private ContextMenu PageContextMenu()
    {
        var menu = new ContextMenu();
        // The menu is filled again on every Opened event, so it follows the sidebar's current
        // selection.
        menu.Opened += (_, _) => FillPageCommands(menu.Items, withShortcuts: true);
        return menu;
    }

    // -------------------------------------------------------------- menu commands

    private void NewClicked(object? sender, RoutedEventArgs e) => DocumentOpener.NewBlank();
    private void NewFromClipboardClicked(object? sender, RoutedEventArgs e) => DocumentOpener.NewFromClipboard(this);
    private void NewFromPicturesClicked(object? sender, RoutedEventArgs e) => DocumentOpener.NewFromPicturesWithDialog(this);
    private void CombineClicked(object? sender, RoutedEventArgs e) => DocumentOpener.CombineWithDialog(this);
    private void OpenClicked(object? sender, RoutedEventArgs e) => DocumentOpener.OpenWithDialog(this);
    private void SaveClicked(object? sender, RoutedEventArgs e) => Save();
    private void SaveAsClicked(object? sender, RoutedEventArgs e) => SaveAs();
    private void PrintClicked(object? sender, RoutedEventArgs e) => Print();
    private void CloseClicked(object? sender, RoutedEventArgs e) => Close();
    private void ExitClicked(object? sender, RoutedEventArgs e) => AppWindows.CloseAll(terminate: true);
    private void UndoClicked(object? sender, RoutedEventArgs e) => Editor.Undo();
    private void RedoClicked(object? sender, RoutedEventArgs e) => Editor.Redo();
    private void CopyClicked(object? sender, RoutedEventArgs e) => _canvas.CopySelection();
    private void SelectAllClicked(object? sender, RoutedEventArgs e) => Editor.SelectAllText(Editor.CurrentPage);
    private void FindClicked(object? sender, RoutedEventArgs e) => FocusSearch();
    private void FindNextClicked(object? sender, RoutedEventArgs e) => Editor.Search.Next();
    private void FindPreviousClicked(object? sender, RoutedEventArgs e) => Editor.Search.Previous();
    private void ActualSizeClicked(object? sender, RoutedEventArgs e) => _canvas.ActualSize();
    private void FitWidthClicked(object? sender, RoutedEventArgs e) => _canvas.FitWidth();
    private void FitPageClicked(object? sender, RoutedEventArgs e) => _canvas.FitPage();
    private void ZoomInClicked(object? sender, RoutedEventArgs e) => _canvas.ZoomIn();
    private void ZoomOutClicked(object? sender, RoutedEventArgs e) => _canvas.ZoomOut();
    private void PreviousPageClicked(object? sender, RoutedEventArgs e) => Editor.ShowPage(Editor.CurrentPage - 1);
    private void NextPageClicked(object? sender, RoutedEventArgs e) => Editor.ShowPage(Editor.CurrentPage + 1);
    private void FirstPageClicked(object? sender, RoutedEventArgs e) => Editor.ShowPage(0);
    private void LastPageClicked(object? sender, RoutedEventArgs e) => Editor.ShowPage(Editor.PageCount - 1);
    private void GoToPageClicked(object? sender, RoutedEventArgs e) => FocusPageBox();
    private void RotateLeftClicked(object? sender, RoutedEventArgs e) => Editor.Rotate(Editor.TargetPages, -1);
    private void RotateRightClicked(object? sender, RoutedEventArgs e) => Editor.Rotate(Editor.TargetPages, 1);
    private void SampleClicked(object? sender, RoutedEventArgs e) => SampleDocument.Open();
    private void SupportClicked(object? sender, RoutedEventArgs e) => LinkOpener.Open(new Uri("mailto:support@belsarel.example?subject=BelsaRel%20PDF%20for%20Windows"));
    private void AboutClicked(object? sender, RoutedEventArgs e) => AboutWindow.ShowSingle(this);

    /// <summary>The update, review and edition entries follow the fixed items and are rebuilt
    /// each time the menu opens.</summary>
    private void HelpMenuOpened(object? sender, RoutedEventArgs e)
    {
        // Opened bubbles up from submenus, so only the opening of the Help menu itself triggers a
        // rebuild.
        if (!ReferenceEquals(e.OriginalSource, HelpMenu))
            return;
        // Entries from the previous opening are removed before new ones are made.
        foreach (var extra in _helpExtras)
            HelpMenu.Items.Remove(extra);
        _helpExtras.Clear();
        var check = new MenuItem { Header = Strings.Update_CheckForUpdates };
        check.Click += (_, _) => DirectApp.CheckForUpdates(this);
        _helpExtras.Add(check);
        var reviewSent = Preferences.Shared.ReviewSent;
        // Once a review has been sent, the entry changes its label and is disabled.
        var review = new MenuItem { Header = reviewSent ? Strings.Review_Sent : Strings.Review_Write, IsEnabled = !reviewSent };
        review.Click += (_, _) => ReviewWindow.ShowSingle();
        _helpExtras.Add(review);
        // A single separator goes in front of the first entry from DirectApp.MenuItems; none is
        // added if that list is empty.
        var separated = false;
        foreach (var (title, open) in DirectApp.MenuItems())
        {
            if (!separated)
                _helpExtras.Add(new Separator());
            separated = true;
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => open();
            _helpExtras.Add(item);
        }
        foreach (var extra in _helpExtras)
            HelpMenu.Items.Add(extra);
    }

    private void HelpClicked(object? sender, RoutedEventArgs e) => HelpWindow.ShowSingle();
    private void WelcomeClicked(object? sender, RoutedEventArgs e) => WelcomeWindow.ShowSingle();
    private void SettingsClicked(object? sender, RoutedEventArgs e) => SettingsWindow.ShowSingle();

    private void ShowInExplorerClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing for an unsaved document or a file that has since disappeared.
        if (FilePath == null || !File.Exists(FilePath)) return;
        // Explorer's "/select," argument with the quoted path opens the folder with the file
        // highlighted.
        Process.Start("explorer.exe", "/select,\"" + FilePath + "\"");
    }

    private void FlattenClicked(object? sender, RoutedEventArgs e)
    {
        // Ask returns the index of the chosen button, so Flatten runs only when the first button
        // is chosen.
        if (MessageDialog.Ask(this, Strings.Flatten_Title, Strings.Flatten_Detail,
                new[] { Strings.Flatten_Confirm, Strings.Common_Cancel }, 0, 1, MessageBoxImage.Question) == 0)
            Editor.Flatten();
    }

    // -------------------------------------------------------------- pages

    private void InsertFromFile(int index)
    {
        // AskForFiles returns null when the dialog is cancelled, and then nothing is inserted.
        var files = DocumentOpener.AskForFiles(this, Strings.Dialog_InsertTitle, true, true);
        if (files != null)
            InsertFiles(files, index);
    }

    private void InsertFiles(string[] files, int index)
    {
        // Inserts from the menu or from sidebar drops are ignored unless the document is Ready.
        if (Editor.State != DocumentEditor.EditorState.Ready)
            return;
        // Files that are neither PDF nor image are dropped without a message. The callback lets
        // the editor ask for a password per file, and passes its wrong flag on to the dialog.
        Editor.InsertFiles(files.Where(file => ImportSource.IsPdf(file) || ImagePage.IsImage(file)).ToList(),
            index, (name, wrong) => PasswordDialog.Ask(this, name, wrong));
    }

    private void ExtractPages(int[] pages)
    {
        // A null result means nothing was extracted, and no window opens.
        var extracted = Editor.Extract(pages);
        if (extracted == null)
            return;
        // Page numbers are shown one-based, taken from the first and last array elements. For
        // example, [3] gives page 4, and [0, 1, 4] gives 1 and 5, so any gaps are not shown.
        var name = pages.Length == 1
            ? string.Format(Strings.Name_ExtractedPage, System.IO.Path.GetFileNameWithoutExtension(DisplayName), pages[0] + 1)
            : string.Format(Strings.Name_ExtractedPages, System.IO.Path.GetFileNameWithoutExtension(DisplayName),
                pages[0] + 1, pages[^1] + 1);
        // Opens the extracted bytes as a new, unsaved document under the built name.
        DocumentOpener.OpenNew(extracted, name, true);
    }

    private void WindowDrop(object sender, DragEventArgs e)
    {
        // Skips drops that a child such as the sidebar already handled, and drops that carry no
        // files.
        if (e.Handled || e.Data.GetData(DataFormats.FileDrop) is not string[] files)
            return;
        DocumentOpener.Open(files);
        e.Handled = true;
    }

    // -------------------------------------------------------------- saving

    /// <returns>True when the document was saved somewhere.</returns>
    public bool Save() => FilePath != null ? WriteTo(FilePath) : SaveAs();

    /// <summary>
    /// The path, name, title and recent entry change only after a successful write. A cancelled
    /// dialog or a failed write leaves the window tied to its old file.
    /// </summary>
    public bool SaveAs()
    {
        // Suggests the display name with a .pdf extension, in the current file's folder, or in
        // Documents for an unsaved document.
        var dialog = new SaveFileDialog
        {
            Filter = Strings.Dialog_PdfFilter + "|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = System.IO.Path.GetFileNameWithoutExtension(DisplayName) + ".pdf",
            InitialDirectory = FilePath != null ? System.IO.Path.GetDirectoryName(FilePath) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
            return false;
        if (!WriteTo(dialog.FileName))
            return false;
        FilePath = dialog.FileName;
        DisplayName = System.IO.Path.GetFileName(dialog.FileName);
        UpdateTitle();
        UpdateState();
        // The new location is recorded in the recent documents list.
        RecentDocuments.Opened(FilePath, Editor);
        return true;
    }

    /// <summary>Writes through a hidden temporary file so a failed save can't destroy anything, and
    /// marks the document saved only once the save actually happened.</summary>
    private bool WriteTo(string path)
    {
        // The temporary file sits in the target's own folder, so Replace and Move work within one
        // directory. For example, "Report.pdf" becomes ".Report.pdf.1a2b3c4d.tmp", with eight hex
        // characters from a new Guid.
        var temporary = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? ".",
            "." + System.IO.Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            // The document is serialized with its fonts embedded.
            var data = Editor.FileData(embedFonts: true);
            File.WriteAllBytes(temporary, data);
            File.SetAttributes(temporary, FileAttributes.Hidden);
            // An existing file is swapped out by File.Replace with no backup copy and with
            // metadata errors ignored; a new file is simply moved into place.
            if (File.Exists(path))
                File.Replace(temporary, path, null, true);
            else
                File.Move(temporary, path);
            // The temporary file was marked hidden, so that attribute is cleared from the final
            // file.
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
            // The edited flag is cleared only after the file is in place; any exception above
            // skips this line.
            Editor.MarkSaved();
            return true;
        }
        catch (Exception exception)
        {
            // Cleanup is best effort; a failed delete is swallowed so the error dialog still
            // appears.
            try { File.Delete(temporary); } catch { }
            MessageDialog.Show(this, string.Format(Strings.Error_CouldNotSave, System.IO.Path.GetFileName(path)),
                ErrorText.Describe(exception), MessageBoxImage.Error);
            return false;
        }
    }

    private void Print()
    {
        // Printing is ignored unless the document is Ready.
        if (Editor.State != DocumentEditor.EditorState.Ready)
            return;
        PrintJob.Run(this, Editor, DisplayName);
    }

    // -------------------------------------------------------------- closing

    /// <summary>Closes without asking about unsaved changes, for callers that already asked.</summary>
    public void CloseWithoutAsking() { _closeWithoutAsking = true; Close(); }

    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        // Set by CloseWithoutAsking, so callers that already asked are not asked again.
        if (_closeWithoutAsking)
            return;
        // Cancelling keeps the window open when the user picks Cancel or the save fails.
        if (!MayClose(Editor, DisplayName, this, Save))
            e.Cancel = true;
    }

    /// <returns>True when the document may go: unchanged, discarded, or saved.</returns>
    internal static bool MayClose(DocumentEditor editor, string name, Window owner, Func<bool> save)
    {
        // Pending form input is committed first, so a value still being typed into a field counts
        // as an edit.
        editor.CommitFormInput();
        if (!editor.IsEdited)
            return true;
        var answer = MessageDialog.Ask(owner, string.Format(Strings.Close_SaveChanges, name), null,
            new[] { Strings.Close_Save, Strings.Close_DontSave, Strings.Common_Cancel }, 0, 2, MessageBoxImage.Question);
        // Answers are 0 = Save, 1 = Don't Save, 2 = Cancel. Since && binds tighter than ||, the
        // result is true for Don't Save, or for Save when save() succeeds; a cancelled Save As
        // dialog returns false.
        return answer == 1 || answer == 0 && save();
    }

    /// <summary>True while text recognition runs.</summary>
    public bool IsBusy => Editor.Recognition != null;

    /// <returns>True when the window can go: unchanged, discarded, or saved.</returns>
    public bool AskToSave()
    {
        // The edit check comes first, so unchanged windows are not brought to the front.
        Editor.CommitFormInput();
        if (!Editor.IsEdited)
            return true;
        // The window is activated so the save question appears over the document it concerns.
        AppWindows.Activate(this);
        return MayClose(Editor, DisplayName, this, Save);
    }
}
