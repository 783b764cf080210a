using System.ComponentModel;
using System.Windows.Media;

namespace KillerPDF;

/// <summary>
/// One page row of a thumbnail list. The picture is rendered later than the row is shown, so
/// bound images update when it arrives.
/// </summary>
internal sealed class PageThumbnailVm : INotifyPropertyChanged
{
    private ImageSource? _thumbnail;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        }
    }
}
