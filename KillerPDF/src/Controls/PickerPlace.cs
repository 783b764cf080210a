/*
 * Sidebar entry in the picker with a label, a path and a pinned flag. The first read of Icon
 * starts loading a place icon on a worker thread. Until that load finishes, Icon returns the
 * supplied icon or a small shell icon for the path, and PropertyChanged tells bindings when the
 * loaded image takes over.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using KillerPDF.Services;

namespace KillerPDF.Controls;

/// <summary>A place shown in the picker's sidebar; its icon loads in the background on first use.</summary>
public sealed class PickerPlace : INotifyPropertyChanged
{
    private ImageSource _icon;
    private bool _iconRequested;

    public PickerPlace(string label, string path, bool pinned = false, ImageSource icon = null)
    {
        Label = label;
        Path = path;
        Pinned = pinned;
        _icon = icon;
        // A supplied icon counts as already requested, so no background load starts.
        _iconRequested = icon != null;
    }

    public string Label { get; }
    public string Path { get; }
    public bool Pinned { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    public ImageSource Icon
    {
        get
        {
            if (!_iconRequested)
            {
                Dispatcher dispatcher = Application.Current?.Dispatcher;
                // With no application dispatcher, nothing is requested, and a later read tries
                // again.
                if (dispatcher != null)
                {
                    _iconRequested = true;
                    LoadIcon(dispatcher);
                }
            }
            return _icon ?? ShellIcons.Small(Path, true);
        }
    }

    public override string ToString() => Label;

    private async void LoadIcon(Dispatcher dispatcher)
    {
        ImageSource image = await Task.Run(() => ShellIcons.Place(Path)).ConfigureAwait(false);
        // The result is dropped once the dispatcher is shutting down.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;
        // The field is set and the change is raised on the dispatcher thread, where bindings
        // listen.
        await dispatcher.InvokeAsync(() =>
        {
            _icon = image;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
        });
    }
}
