// Stand-in for the LibVLCSharp.WPF package's VideoView, which the NuGet registry here does not
// serve. It shows the player's picture through LibVLCSharp's video callbacks: each frame is
// decoded into memory and copied into a WriteableBitmap drawn under the content, so the content
// (the player page's overlay) sits over the video.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    private readonly object _frameLock = new();
    // Held in fields so the delegates VLC calls are not collected while it plays.
    private readonly MediaPlayer.LibVLCVideoFormatCb _format;
    private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanup;
    private readonly MediaPlayer.LibVLCVideoLockCb _lock;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _display;
    private MediaPlayer? _mediaPlayer;
    private WriteableBitmap? _bitmap;
    private unsafe void* _buffer;
    private int _width, _height, _pitch;

    public VideoView()
    {
        _format = Format;
        _cleanup = Cleanup;
        _lock = Lock;
        _display = Display;

        // The picture is the background of a border that holds the content.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        Template = new ControlTemplate(typeof(VideoView)) { VisualTree = border };
    }

    /// <summary>The player whose picture is shown; null lets go of it.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value)) return;
            _mediaPlayer = value;
            _bitmap = null;
            Background = null;
            if (value is null) return;
            value.SetVideoFormatCallbacks(_format, _cleanup);
            value.SetVideoCallbacks(_lock, null, _display);
        }
    }

    public void Dispose() => MediaPlayer = null;

    /// <summary>VLC's thread: asks for 32-bit BGR frames of the video's own size.</summary>
    private unsafe uint Format(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        "RV32"u8.CopyTo(new Span<byte>((void*)chroma, 4));
        int w = (int)width, h = (int)height;
        lock (_frameLock)
        {
            FreeBuffer();
            _width = w;
            _height = h;
            // Rows aligned on 32 bytes, as VLC asks of its planes.
            _pitch = (w * 4 + 31) / 32 * 32;
            _buffer = NativeMemory.AlignedAlloc((nuint)(_pitch * h), 32);
            pitches = (uint)_pitch;
            lines = (uint)h;
        }
        Dispatcher.BeginInvoke(() =>
        {
            if (_mediaPlayer is null) return;
            _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
            Background = new ImageBrush(_bitmap) { Stretch = Stretch.Uniform };
        });
        return 1;
    }

    private unsafe IntPtr Lock(IntPtr opaque, IntPtr planes)
    {
        lock (_frameLock) Marshal.WriteIntPtr(planes, (IntPtr)_buffer);
        return IntPtr.Zero;
    }

    private void Display(IntPtr opaque, IntPtr picture) => Dispatcher.BeginInvoke(ShowFrame);

    /// <summary>UI thread: copies the newest frame into the bitmap.</summary>
    private unsafe void ShowFrame()
    {
        lock (_frameLock)
        {
            if (_bitmap is not { } bitmap || _buffer == null ||
                bitmap.PixelWidth != _width || bitmap.PixelHeight != _height) return;
            bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), (IntPtr)_buffer, _pitch * _height, _pitch);
        }
    }

    private void Cleanup(ref IntPtr opaque)
    {
        lock (_frameLock) FreeBuffer();
    }

    private unsafe void FreeBuffer()
    {
        if (_buffer == null) return;
        NativeMemory.AlignedFree(_buffer);
        _buffer = null;
    }
}
