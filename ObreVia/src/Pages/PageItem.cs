using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace ObreVia.Pages;

/// <summary>One page in the sidebar: its index, label and thumbnail box, whether it is the page in view, and the
/// thumbnail with the page stamp it was drawn at (null until one is drawn).</summary>
public sealed class PageItem(int index, string label, double width, double height) : INotifyPropertyChanged
{
    private BitmapSource? _thumbnail;
    private bool _isCurrent;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Index { get; } = index;
    public string Label { get; } = label;
    public double Width { get; } = width;
    public double Height { get; } = height;
    public long? DrawnStamp { get; set; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set { _isCurrent = value; Raise(); }
    }

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set { _thumbnail = value; Raise(); }
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
