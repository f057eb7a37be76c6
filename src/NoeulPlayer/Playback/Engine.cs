using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

// The core — the only place that knows LibVLC exists. VLC decodes; frames leave as
// 32-bit BGR buffers and show up as WPF bitmaps. The audio side — volume, mute,
// rate — is configured here, not in the UI.
//
// Two pipelines:
//
//   _mp    plays the media with video and audio; its frames are painted into a
//          WriteableBitmap shown by _view at the source's size.
//   _thumb a second media player — its own media, demux and decoder —
//          :no-audio, :start-paused, width-capped by the format callback.
//          During a scrub it delivers the small frames the preview pane wants.
namespace NoeulPlayer;

public sealed class Engine : IDisposable
{
    public event Action<long>? LengthChanged;
    public event Action? Started;
    public event Action? Ended;
    public event Action? Failed;

    public FrameworkElement View => _view;

    private readonly Image _view = new Image { Stretch = Stretch.Uniform };
    private readonly LibVLC _vlc;
    private readonly MediaPlayer _mp;
    private readonly MediaPlayer _thumb;
    private readonly VlcFrameSink _videoSink;
    private readonly VlcFrameSink _thumbSink;
    private readonly Action<ImageSource?> _onPreview;

    private int _ticket;
    private string? _path;
    private bool _thumbRunning;

    public bool HasPreview => true;

    public Engine(Dispatcher ui, Action<ImageSource?> onPreview)
    {
        _onPreview = onPreview;

        Core.Initialize();
        _vlc = new LibVLC();
        _mp = new MediaPlayer(_vlc);
        _thumb = new MediaPlayer(_vlc);

        _videoSink = new VlcFrameSink(_mp, ui, bmp => _view.Source = bmp);
        _thumbSink = new VlcFrameSink(_thumb, ui, bmp => onPreview(bmp), maxWidth: 320);

        // VLC raises these on its own threads, so they are passed to the UI thread before
        // subscribers see them.
        _mp.LengthChanged += (_, e) => ui.BeginInvoke(() => LengthChanged?.Invoke(e.Length));
        _mp.Playing += (_, _) => ui.BeginInvoke(() => Started?.Invoke());
        _mp.EndReached += (_, _) => ui.BeginInvoke(() => Ended?.Invoke());
        _mp.EncounteredError += (_, _) => ui.BeginInvoke(() => Failed?.Invoke());
        // When the preview stream runs to its end it is reopened, so later scrubs
        // still have a pipeline to seek in.
        _thumb.EndReached += (_, _) => ui.BeginInvoke(OpenThumb);
    }

    // Rebuilds VLC's plugin cache ahead of time, so the first playback does not
    // pay for the plugin scan.
    public static void BuildPluginCache()
    {
        Core.Initialize();
        // Disposed at once; only the cache rebuild is wanted.
        using var _ = new LibVLC("--reset-plugins-cache");
    }

    public long Time { get => _mp.Time; set => _mp.Time = value; }
    public long Length => _mp.Length;
    public bool IsSeekable => _mp.IsSeekable;

    public async Task Open(string path)
    {
        var ticket = ++_ticket;  // a parse for a previous file must not start playing over this one
        _view.Source = null;
        _onPreview(null);

        try
        {
            using var media = new Media(_vlc, path);
            await media.Parse(MediaParseOptions.ParseLocal, timeout: 3000);
            // A newer Open began during the parse; that call now owns the players.
            if (ticket != _ticket) return;

            // With no video track the default track reports zero sizes, and zero leaves VLC's own
            // size in place in Format.
            var track = media.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video).Data.Video;
            // Scales to square pixels. Example: 720 wide with a sample aspect of 64/45 gives 720 ×
            // 64 / 45 = 1024.
            var width = track.SarNum > 0 && track.SarDen > 0 ? track.Width * track.SarNum / track.SarDen : track.Width;
            _videoSink.SetSourceSize(width, track.Height);
            _thumbSink.SetSourceSize(width, track.Height);

            _mp.Play(media);
            _path = path;
            OpenThumb();  // the second pipeline is persistent — opened once per file, not per scrub
        }
        catch (Exception e) when (e is IOException or VLCException)
        {
            Failed?.Invoke();  // unreadable or undecodable
        }
    }

    public void Play() => _mp.Play();
    public void Pause() => _mp.SetPause(true);

    public void Stop()
    {
        _mp.Stop();
        _view.Source = null;  // otherwise the last frame stays on screen
    }

    // Volume is linear: 1.0 is VLC's 100, above that VLC amplifies.
    public void SetAudio(double volume, bool muted, double speed)
    {
        // Example: 1.0 becomes 100 and 1.25 becomes 125.
        _mp.Volume = (int)Math.Round(volume * 100);
        _mp.Mute = muted;
        _mp.SetRate((float)speed);
    }

    // The frame currently shown, or null when there is none.
    public BitmapSource? Snapshot() => _view.Source as BitmapSource;

    // Seeks the preview pipeline; it is unpaused only on the first seek of a scrub
    // and keeps running until PreviewStop.
    public void PreviewAt(long ms)
    {
        // Until the preview media is open and seekable, scrub positions are ignored.
        if (!_thumb.IsSeekable) return;
        _thumb.Time = ms;
        // Later seeks in the same scrub only move the position.
        if (_thumbRunning) return;
        _thumbRunning = true;
        _thumb.SetPause(false);
    }

    // Pausing — not Stop(), which would tear the pipeline down and make the next
    // scrub reopen it.
    public void PreviewStop()
    {
        if (!_thumbRunning) return;
        _thumbRunning = false;
        _thumb.SetPause(true);
    }

    // Opened with each file and again when the preview stream ends; it starts paused.
    private void OpenThumb()
    {
        if (_path is null) return;
        // The reopened media starts paused, so the next PreviewAt must unpause it again.
        _thumbRunning = false;
        using var media = new Media(_vlc, _path, FromType.FromPath, ":no-audio", ":start-paused");
        _thumb.Play(media);
    }

    // Stops both players before releasing them and the shared LibVLC instance.
    public void Dispose()
    {
        _mp.Stop();
        _thumb.Stop();
        _mp.Dispose();
        _thumb.Dispose();
        _vlc.Dispose();
    }
}

// Paints decoded frames into a WriteableBitmap behind a WPF Image, using VLC's
// raw video callbacks.
//
// The source size is set from the parsed media before playback and used as the
// render size. maxWidth is the cap the thumbnail pipeline uses on top, keeping the
// aspect ratio.
//
// Threading: Display runs on VLC's render thread and copies back→front inside the
// lock; `queued` coalesces its backlog to one Present at a time. Present runs on the
// UI thread and writes the front buffer into the bitmap inside the lock, so VLC only
// ever writes into the buffer the UI is not reading.
public sealed class VlcFrameSink
{
    private readonly Dispatcher _ui;
    private readonly Action<WriteableBitmap> _onNewBitmap;
    private readonly uint _maxWidth;
    private readonly object _gate = new();
    private nint _back, _front;
    private int _width, _height, _pitch;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Set on the render thread and cleared on the UI thread.
    /// </summary>
    private volatile bool _queued;
    /// <summary>
    /// Written on the UI thread by SetSourceSize and read on VLC's thread in Format.
    /// </summary>
    private volatile uint _sourceWidth, _sourceHeight;

    // Delegates are kept in fields so they are not collected while VLC calls them.
    private readonly MediaPlayer.LibVLCVideoFormatCb _formatCb;
    private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanupCb;
    private readonly MediaPlayer.LibVLCVideoLockCb _lockCb;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _displayCb;

    public VlcFrameSink(MediaPlayer player, Dispatcher ui, Action<WriteableBitmap> onNewBitmap, uint maxWidth = 0)
    {
        _ui = ui;
        _onNewBitmap = onNewBitmap;
        _maxWidth = maxWidth;
        _formatCb = Format;
        _cleanupCb = Cleanup;
        _lockCb = Lock;
        _displayCb = Display;
        player.SetVideoFormatCallbacks(_formatCb, _cleanupCb);
        player.SetVideoCallbacks(_lockCb, null, _displayCb);
    }

    // Must be set before the media plays, so Format can use it; zero keeps VLC's own size.
    public void SetSourceSize(uint width, uint height)
    {
        _sourceWidth = width;
        _sourceHeight = height;
    }

    private uint Format(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);  // BGRA byte order, matching Bgr32
        if (_sourceWidth > 0 && _sourceHeight > 0) { width = _sourceWidth; height = _sourceHeight; }
        if (_maxWidth > 0 && width > _maxWidth)
        {
            // Example: 1920×1080 capped at 320 gives 1080 × 320 / 1920 = 180 rows; the floor of 2
            // keeps very wide sources from collapsing to zero rows.
            height = Math.Max(2, height * _maxWidth / width); // keep the aspect ratio
            width = _maxWidth;
        }
        // Example: a width of 1918 rounds up to 1920, so the pitch is 1920 × 4 = 7680 bytes; a
        // height of 1080 rounds up to 1088 lines.
        pitches = ((width + 31) & ~31u) * 4;  // width and height rounded up to a multiple of 32
        lines = (height + 31) & ~31u;
        lock (_gate)  // held through recreation: Cleanup runs on VLC's thread too
        {
            // Releases the buffers from the previous format before allocating at the new size.
            Free();
            _width = (int)width; _height = (int)height; _pitch = (int)pitches;
            // Both buffers hold the full padded pitch × lines, because VLC may write into the
            // padding rows as well as the visible ones.
            _back = Marshal.AllocHGlobal((int)(pitches * lines));
            _front = Marshal.AllocHGlobal((int)(pitches * lines));
            _bitmap = null;  // recreated at the new size by the next Present
        }
        // One picture buffer is allocated.
        return 1;
    }

    private void Cleanup(ref nint opaque)
    {
        lock (_gate) Free();
    }

    private nint Lock(nint opaque, nint planes)
    {
        Marshal.WriteIntPtr(planes, _back);  // fixed between Format calls
        return 0;  // no picture identifier needed
    }

    // Render thread. Copies the back buffer into the front buffer under the lock and
    // queues at most one Present on the UI thread at a time.
    private unsafe void Display(nint opaque, nint picture)
    {
        // Frames that arrive while a Present is still pending are dropped, not copied.
        if (_queued) return;
        lock (_gate)
        {
            if (_back == 0) return;
            var n = (long)_pitch * _height;
            Buffer.MemoryCopy((void*)_back, (void*)_front, n, n);
        }
        _queued = true;
        _ui.BeginInvoke(DispatcherPriority.Render, () => Present());
    }

    private void Present()
    {
        // Cleared before taking the lock, so a frame that arrives during the write below can queue
        // the next Present.
        _queued = false;
        lock (_gate)
        {
            // Zero means Cleanup or a reformat freed the buffers after this Present was queued.
            if (_front == 0) return;
            if (_bitmap is null)
            {
                _bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgr32, null);
                _onNewBitmap(_bitmap);
            }
            // Only the visible rows are copied; the padding rows past _height stay in the buffer.
            _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _front, _pitch * _height, _pitch);
        }
    }

    private void Free()
    {
        Marshal.FreeHGlobal(_back);
        Marshal.FreeHGlobal(_front);
        // Zero marks the buffers as freed for Display and Present. FreeHGlobal ignores zero, so a
        // second Free does nothing.
        _back = _front = 0;
    }
}
