/*
 * Serves the embedded iceveil.ico as a tray Icon and as a WPF ImageSource. Both are built from a
 * byte array that is read once and then cached. Each call wraps those bytes in a new read-only
 * stream, so no stream position is ever shared.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows; // Application.GetResourceStream
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TavernLauncher;

/// Assets/iceveil.ico 取一份字节复用：同一份拿给托盘图标和窗口图标。
static class TrayIcon
{
    static byte[]? _bytes;

    public static Icon Create()
    {
        using var ms = new MemoryStream(Load(), writable: false);
        return new Icon(ms, 32, 32); // 取最接近 32x32 的一帧
    }

    /// window.Icon 要一个 ImageSource；取 ICO 里最大的一帧，比写死某个尺寸对得上。
    public static ImageSource Image()
    {
        using var ms = new MemoryStream(Load(), writable: false);
        var decoder = new IconBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapFrame best = null!;
        int bestArea = 0;
        foreach (var frame in decoder.Frames)
        {
            var a = frame.PixelWidth * frame.PixelHeight;
            // Strict greater-than keeps the first of equal-sized frames, so 16x16 (256) followed
            // by 48x48 (2304) picks 48x48.
            if (a > bestArea) { best = frame; bestArea = a; }
        }
        if (best is null) throw new InvalidOperationException("图标是空的。");
        best.Freeze(); // 给窗口用，跨线程传递安全
        return best;
    }

    static byte[] Load()
    {
        if (_bytes != null) return _bytes;
        using var stream = (Application.GetResourceStream(new Uri("pack://application:,,,/Assets/iceveil.ico", UriKind.Absolute))
            ?? throw new InvalidOperationException("找不到冰封岗图标。")).Stream;
        // The bytes are copied out because the resource stream is disposed when this method
        // returns.
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        _bytes = copy.ToArray();
        return _bytes;
    }
}
