using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Viewer;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObreVia.Pages;

/// <summary>Left sidebar: three modes (thumbnails / outline / signatures,
/// LANGUAGE.md §8) and drag-and-drop page reordering within the document.</summary>
public partial class PageSidebar : UserControl
{
    /// <summary>The sidebar's three views. LANGUAGE.md §8: thumbnails, contents
    /// (document outline) and signatures.</summary>
    private enum Mode { Pages, Contents, Signatures }

    private const string PagesFormat = "ObreVia.Pages";
    private const double ThumbnailBox = 120;

    private DocumentEditor? _editor;
    private PageRenderer? _renderer;
    private List<PageItem> _items = new();
    private int _itemsGeneration = -1;
    private Point? _dragStart;
    private bool _syncingSelection;

    /// <summary>Open a thumbnail's page (LANGUAGE.md §8: clicking a thumbnail
    /// opens that page).</summary>
    public event Action<int>? PageActivated;

    /// <summary>Moved to `insertBefore` (insertion point in 0..n, pre-move
    /// coordinates). The editor validates; only pages after the point actually move.</summary>
    public event Action<int[], int>? PagesMoved;

    /// <summary>Files dropped onto the thumbnail strip: the host decides between
    /// insertion and opening a new window.</summary>
    public event Action<string[], int>? FilesDropped;

    public PageSidebar()
    {
        InitializeComponent();
        PagesMode.Checked += (_, _) => ShowMode(Mode.Pages);
        ContentsMode.Checked += (_, _) => ShowMode(Mode.Contents);
        SignaturesMode.Checked += (_, _) => ShowMode(Mode.Signatures);
        Thumbnails.SelectionChanged += (_, _) => SelectionChanged();
        Thumbnails.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => RequestThumbnails()));
        Thumbnails.PreviewMouseLeftButtonDown += ThumbnailsMouseDown;
        Thumbnails.PreviewMouseMove += ThumbnailsMouseMove;
        Thumbnails.PreviewMouseLeftButtonUp += ThumbnailsMouseUp;
        Thumbnails.DragOver += ThumbnailsDragOver;
        Thumbnails.DragLeave += (_, _) => DropLine.Visibility = Visibility.Collapsed;
        Thumbnails.Drop += ThumbnailsDrop;
        // Selecting an outline entry with a target page navigates. Rebuild's
        // ItemsSource assignment also fires this — entries without a page are ignored.
        ContentsTree.SelectedItemChanged += (_, e) =>
        {
            if (e.NewValue is OutlineItem { Page: int page })
                PageActivated?.Invoke(page);
        };
    }

    public void Attach(DocumentEditor editor, PageRenderer renderer)
    {
        if (_editor is not null) _editor.PropertyChanged -= EditorChanged;
        _editor = editor;
        _renderer = renderer;
        editor.PropertyChanged += EditorChanged;
        SignaturesPanel.Attach(editor);
        Rebuild();
        UpdateSignatures();
    }

    /// <summary>LANGUAGE.md §8: the signatures mode exists only for a signed
    /// document. Dropping out of the mode goes back to pages.</summary>
    private void UpdateSignatures()
    {
        var signed = _editor?.IsSigned == true;
        SignaturesMode.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        if (!signed && SignaturesMode.IsChecked == true)
            PagesMode.IsChecked = true;
        SignaturesPanel.Rebuild();
    }

    /// <summary>Opens the signatures mode (Fichier → Signatures); a no-op when
    /// the document is not signed.</summary>
    public void ShowSignatures()
    {
        if (_editor?.IsSigned != true) return;
        SignaturesMode.IsChecked = true;
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DocumentEditor.Generation)
                or nameof(DocumentEditor.PageCount)
                or nameof(DocumentEditor.Outline):
                Rebuild();
                break;
            case nameof(DocumentEditor.CurrentPage):
                MarkCurrent();
                break;
            case nameof(DocumentEditor.PageStamp): // annotated page → fresh thumbnail
                RequestThumbnails();
                break;
            case nameof(DocumentEditor.Signatures)
                or nameof(DocumentEditor.IsCheckingSignatures):
                UpdateSignatures();
                break;
        }
    }

    private void ShowMode(Mode mode)
    {
        if (ContentsPanel is null || SignaturesPanel is null) return; // early IsChecked fire
        ContentsPanel.Visibility = mode == Mode.Contents ? Visibility.Visible : Visibility.Collapsed;
        SignaturesPanel.Visibility = mode == Mode.Signatures ? Visibility.Visible : Visibility.Collapsed;
        Thumbnails.Visibility = mode == Mode.Pages ? Visibility.Visible : Visibility.Collapsed;
        if (mode == Mode.Pages) RequestThumbnails();
    }

    /// <summary>Rebuilds the thumbnail list when the editor generation or the
    /// page count changed, then refreshes the outline.</summary>
    private void Rebuild()
    {
        var editor = _editor;
        if (editor is null) return;
        if (_itemsGeneration != editor.Generation || _items.Count != editor.PageCount)
        {
            _itemsGeneration = editor.Generation;
            var sizes = editor.PageSizes;
            _items = sizes.Select((size, index) =>
            {
                var scale = ThumbnailBox / Math.Max(Math.Max(size.Width, size.Height), 1);
                var label = editor.Pdf.PageLabel(index) ?? (index + 1).ToString();
                return new PageItem(index, label,
                    Math.Round(size.Width * scale) + 4, Math.Round(size.Height * scale) + 4);
            }).ToList();
            _syncingSelection = true;
            Thumbnails.ItemsSource = _items;
            foreach (var index in editor.SelectedPages)
                if (index < _items.Count) Thumbnails.SelectedItems.Add(_items[index]);
            _syncingSelection = false;
            MarkCurrent();
            Dispatcher.BeginInvoke(new Action(RequestThumbnails),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        ContentsTree.ItemsSource = editor.Outline;
        NoContents.Visibility = editor.Outline.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MarkCurrent()
    {
        var editor = _editor;
        if (editor is null) return;
        foreach (var item in _items) item.IsCurrent = item.Index == editor.CurrentPage;
        if (editor.CurrentPage < _items.Count && Thumbnails.IsVisible)
            Thumbnails.ScrollIntoView(_items[editor.CurrentPage]);
    }

    /// <summary>Renders stale thumbnails through the shared background worker:
    /// only the realized, visible containers (the viewport window stays small
    /// whatever LANGUAGE.md §8.2's 1,000 pages), every bitmap tagged with the
    /// editor generation and its page modification stamp.</summary>
    private void RequestThumbnails()
    {
        if (_editor is not { } editor || _renderer is null || !Thumbnails.IsVisible) return;
        var document = editor.Pdf;
        var generation = editor.Generation;
        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var jobs = new List<RenderJob>();
        foreach (var item in _items)
        {
            if (Thumbnails.ItemContainerGenerator.ContainerFromItem(item) is not ListBoxItem container
                || !container.IsVisible) continue;
            var stamp = editor.PageStamp(item.Index);
            if (item.DrawnStamp == stamp) continue;
            var index = item.Index;
            var pixels = ThumbnailBox * dpiScale;
            jobs.Add(new RenderJob((document, generation, index, stamp), 3 /* sidebar */,
                () => PageRenderer.Bitmap(document.Thumbnail(index, pixels))!,
                bitmap =>
                {
                    if (bitmap is null || !ReferenceEquals(document, editor.Pdf) ||
                        generation != editor.Generation || index >= _items.Count) return;
                    _items[index].Thumbnail = bitmap;
                    _items[index].DrawnStamp = stamp;
                }));
        }
        _renderer.SetBackground(jobs);
    }

    private void SelectionChanged()
    {
        if (_syncingSelection || _editor is not { } editor) return;
        var pages = new HashSet<int>();
        foreach (var index in Thumbnails.SelectedItems.Cast<PageItem>().Select(item => item.Index))
            pages.Add(index);
        editor.SelectedPages = pages;
    }

    public int[] SelectedPages => Thumbnails.SelectedItems.Cast<PageItem>()
        .Select(item => item.Index).Order().ToArray();

    /// <summary>Moves keyboard focus into the thumbnail strip: the selected
    /// container when one is realized, the list itself otherwise — Tab must
    /// always be able to leave the document viewer.</summary>
    public void FocusThumbnails()
    {
        if (Thumbnails.SelectedItem is PageItem item &&
            Thumbnails.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem container)
            container.Focus();
        else
            Thumbnails.Focus();
    }

    // -- Drag and drop (LANGUAGE.md §8.1) --

    /// <summary>Drag descriptor: the initiating editor and the dragged page
    /// indices, carried in a custom data format.</summary>
    private sealed record DraggedPages(DocumentEditor Editor, int[] Pages);

    private PageItem? ItemAt(Point point)
    {
        if (Thumbnails.InputHitTest(point) is not DependencyObject hit) return null;
        return ItemsControl.ContainerFromElement(Thumbnails, hit) is ListBoxItem container
            ? container.DataContext as PageItem : null;
    }

    private void ThumbnailsMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = ItemAt(e.GetPosition(Thumbnails)) is null
            ? null : e.GetPosition(Thumbnails);
        // LANGUAGE.md §8: press on a selected thumbnail keeps a multi-selection
        // intact instead of collapsing it (plain clicks change it on release).
        if (ItemAt(e.GetPosition(Thumbnails)) is { } hit &&
            Thumbnails.SelectedItems.Contains(hit) && Thumbnails.SelectedItems.Count > 1 &&
            Keyboard.Modifiers == ModifierKeys.None)
            e.Handled = true;
    }

    private void ThumbnailsMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A click that didn't start a drag: plain clicks select the one page and
        // open it. Mouse-up (not selection-changed, which also fires while the
        // window is inactive) opens only on the tab the user is working in.
        if (_dragStart is not null && ItemAt(e.GetPosition(Thumbnails)) is { } hit)
        {
            if (Keyboard.Modifiers == ModifierKeys.None && Thumbnails.SelectedItems.Count > 1)
            {
                Thumbnails.SelectedItems.Clear();
                Thumbnails.SelectedItem = hit;
            }
            PageActivated?.Invoke(hit.Index);
        }
        _dragStart = null;
    }

    private void ThumbnailsMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } origin || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(Thumbnails) - origin;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragStart = null;

        if (ItemAt(origin) is { } item && !Thumbnails.SelectedItems.Contains(item))
        {
            Thumbnails.SelectedItems.Clear();
            Thumbnails.SelectedItem = item;
        }
        var pages = SelectedPages;
        if (pages.Length == 0) return;

        var data = new DataObject();
        data.SetData(PagesFormat, new DraggedPages(_editor!, pages));
        DragDrop.DoDragDrop(Thumbnails, data, DragDropEffects.Move);
        DropLine.Visibility = Visibility.Collapsed;
    }

    /// <summary>Insertion target for a strip coordinate: the insertion point in
    /// 0..n (pre-move coordinates) and the drop line's Y offset. Before the top
    /// half of the first rendered page, after the bottom half of the last
    /// rendered page, between the two halves of rendered pages in between. null
    /// when pages exist but none is rendered.</summary>
    private (int Point, double Y)? DropTarget(Point point)
    {
        if (_items.Count == 0) return (0, 4);
        double? renderedBottom = null;
        for (var i = 0; i < _items.Count; i++)
        {
            if (Thumbnails.ItemContainerGenerator.ContainerFromItem(_items[i]) is not ListBoxItem container
                || !container.IsVisible) continue;
            var bounds = container.TransformToAncestor(Thumbnails).TransformBounds(
                new Rect(container.RenderSize));
            if (point.Y < bounds.Top + bounds.Height / 2)
                return (_items[i].Index, bounds.Top - 1);
            renderedBottom = bounds.Bottom;
            if (_items[i].Index == _items.Count - 1)
                return (_items.Count, bounds.Bottom + 1);
        }
        // Last item is virtualized: trust the last realized page's position.
        if (renderedBottom is not { } bottom) return null;
        int last = LastRealizedIndex();
        return (last + 1, bottom + 1);
    }

    private int LastRealizedIndex()
    {
        for (var i = _items.Count - 1; i >= 0; i--)
            if (Thumbnails.ItemContainerGenerator.ContainerFromItem(_items[i]) is ListBoxItem container
                && container.IsVisible)
                return i;
        return -1;
    }

    private void ThumbnailsDragOver(object sender, DragEventArgs e)
    {
        var internalDrag = e.Data.GetData(PagesFormat) is DraggedPages d && ReferenceEquals(d.Editor, _editor);
        var fileDrag = e.Data.GetDataPresent(DataFormats.FileDrop);
        if (!(internalDrag || fileDrag) ||
            DropTarget(e.GetPosition(Thumbnails)) is not (_, var lineY))
        {
            e.Effects = DragDropEffects.None;
            DropLine.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }
        // Strip drags move pages; file drops from outside copy.
        e.Effects = internalDrag ? DragDropEffects.Move : DragDropEffects.Copy;
        DropLine.Width = Math.Max(Thumbnails.ActualWidth - 24, 10);
        Canvas.SetLeft(DropLine, 12);
        Canvas.SetTop(DropLine, lineY - 1);
        DropLine.Visibility = Visibility.Visible;

        // Edge auto-scroll while dragging.
        var point = e.GetPosition(Thumbnails);
        if (FindScrollViewer(Thumbnails) is { } scroller)
        {
            if (point.Y < 30) scroller.ScrollToVerticalOffset(scroller.VerticalOffset - 12);
            else if (point.Y > Thumbnails.ActualHeight - 30)
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset + 12);
        }
        e.Handled = true;
    }

    private void ThumbnailsDrop(object sender, DragEventArgs e)
    {
        DropLine.Visibility = Visibility.Collapsed;
        if (DropTarget(e.GetPosition(Thumbnails)) is not (var insertAt, _)) return;
        if (e.Data.GetData(PagesFormat) is DraggedPages dragged &&
            ReferenceEquals(dragged.Editor, _editor))
            PagesMoved?.Invoke(dragged.Pages, insertAt);
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            FilesDropped?.Invoke(files, insertAt);
        e.Handled = true;
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer viewer) return viewer;
            if (FindScrollViewer(child) is { } found) return found;
        }
        return null;
    }
}
