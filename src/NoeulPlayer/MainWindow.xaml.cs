/*
 * Plays a playlist of media files through an Engine and keeps the window's controls in step with
 * it. Opening files appends them to the playlist and starts the first new one. The Engine's
 * Started event applies the audio settings and starts a 250 ms timer that refreshes the seek bar
 * and clock, and Ended moves on to the next track or stops. Dragging the seek bar shows preview
 * frames and seeks when the drag is released, and the snapshot button saves the current frame as a
 * PNG.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NoeulPlayer;

// The program's start: creates the Engine and joins each of its members to a control.
public partial class MainWindow : Window
{
    private readonly Engine _engine;
    private readonly ObservableCollection<Track> _tracks = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Stays -1 until Play first runs; the Failed handler indexes _tracks with it, which relies on
    /// Play setting it before Open.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// While true, ShowTime leaves Seek.Value alone so the timer does not pull the thumb back from
    /// under the mouse.
    /// </summary>
    private bool _dragging;

    public MainWindow()
    {
        InitializeComponent();
        Playlist.ItemsSource = _tracks;

        _engine = new Engine(Dispatcher, image => Preview.Source = image);
        VideoArea.Child = _engine.View;

        _engine.LengthChanged += length => Seek.Maximum = length;
        // VLC takes volume, mute and rate once the stream plays.
        _engine.Started += () => { ApplyAudio(); _timer.Start(); };
        _engine.Ended += async () =>
        {
            // With 3 tracks and _current at 1, this plays index 2; at index 2, 3 < 3 fails and
            // playback stops.
            if (_current + 1 < _tracks.Count) await Play(_current + 1);
            else _engine.Stop();
        };
        _engine.Failed += () => Status.Text = $"Cannot play {_tracks[_current].Name}";
        _timer.Tick += (_, _) => ShowTime();

        // Joined here, not in XAML: these fire while InitializeComponent builds them.
        Mute.Click += (_, _) => ApplyAudio();
        Volume.ValueChanged += (_, _) => ApplyAudio();
        Speed.SelectionChanged += (_, _) => ApplyAudio();

        Closed += (_, _) => { _timer.Stop(); _engine.Dispose(); };
    }

    private async Task Play(int index)
    {
        _current = index;
        Playlist.SelectedIndex = index;
        Status.Text = "";
        // The index and selection are set before awaiting Open, so Started, Ended and Failed
        // already see the new track.
        await _engine.Open(_tracks[index].Path);
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        // This is the count before adding, so with 2 tracks and 3 new files, playback starts at
        // index 2, the first new file.
        var first = _tracks.Count;
        foreach (var path in dialog.FileNames) _tracks.Add(new Track(path));
        await Play(first);
    }

    private async void Playlist_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Playlist.SelectedIndex >= 0) await Play(Playlist.SelectedIndex);
    }

    private void Play_Click(object sender, RoutedEventArgs e) => _engine.Play();
    private void Pause_Click(object sender, RoutedEventArgs e) => _engine.Pause();
    private void Stop_Click(object sender, RoutedEventArgs e) => _engine.Stop();

    /// <summary>
    /// The cast needs Speed's selected item to be a boxed double; with no selection it throws.
    /// </summary>
    private void ApplyAudio() => _engine.SetAudio(Volume.Value, Mute.IsChecked == true, (double)Speed.SelectedItem);

    private void ShowTime()
    {
        var time = _engine.Time;
        if (!_dragging) Seek.Value = time;
        TimeText.Text = $"{Clock(time)} / {Clock(_engine.Length)}";
    }

    /// <summary>
    /// For example, 3725000 ms is shown as 1:02:05.
    /// </summary>
    private static string Clock(long ms) => TimeSpan.FromMilliseconds(ms).ToString(@"h\:mm\:ss");

    // Thumb.DragStarted and Thumb.DragDelta: the slider has already moved to the new value.
    private void Seek_Dragging(object sender, RoutedEventArgs e)
    {
        _dragging = true;
        if (!_engine.HasPreview) return;
        PreviewPopup.IsOpen = true;
        _engine.PreviewAt((long)Seek.Value);
    }

    private void Seek_DragCompleted(object sender, RoutedEventArgs e)
    {
        _dragging = false;
        PreviewPopup.IsOpen = false;
        _engine.PreviewStop();
        // If the stream cannot seek, the next timer tick moves the thumb back to the playing time.
        if (_engine.IsSeekable) _engine.Time = (long)Seek.Value;
    }

    private void Snapshot_Click(object sender, RoutedEventArgs e)
    {
        var frame = _engine.Snapshot()?.Clone();  // the frame shown now, not when the dialog closes
        if (frame is null)
        {
            Status.Text = "No frame to save";
            return;
        }
        var dialog = new SaveFileDialog { Filter = "PNG image|*.png", DefaultExt = ".png" };
        if (dialog.ShowDialog(this) != true) return;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var file = File.Create(dialog.FileName);
        encoder.Save(file);
    }
}
