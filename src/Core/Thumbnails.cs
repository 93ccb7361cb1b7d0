/*
 * Gets a file's shell thumbnail as a frozen WPF bitmap. GetAsync starts a background STA thread
 * for each request because the COM factory needs one, and turns any failure into a null result.
 * Get asks the shell item for a thumbnail-only image, copies the returned HBITMAP into a
 * BitmapSource, then frees the native handle and releases the COM object.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace PC2TV.Core;

/// <summary>
/// File thumbnails through the Windows shell — the same thumbnails Explorer shows.
/// </summary>
public static class Thumbnails
{
    private const int SiigbfBiggerSizeOk  = 0x00000001; // an image bigger than asked for will do
    private const int SiigbfThumbnailOnly = 0x00000008; // a real thumbnail only — never the file's icon

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, nint bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);

    /// <summary>
    /// The thumbnail of one file, or null when the shell has none for it.
    /// Runs on a thread of its own.
    /// </summary>
    public static Task<BitmapSource?> GetAsync(string path, int size)
    {
        var done = new TaskCompletionSource<BitmapSource?>();
        // Any exception completes the task with null. This includes a failed HRESULT from
        // SHCreateItemFromParsingName, which PreserveSig=false turns into an exception.
        var t = new Thread(() => { try { done.SetResult(Get(path, size)); } catch { done.SetResult(null); } });
        t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start();
        return done.Task;
    }

    /// <summary>Must be called on an STA thread — the factory is a COM object.</summary>
    private static BitmapSource? Get(string path, int size)
    {
        SHCreateItemFromParsingName(path, 0, typeof(IShellItemImageFactory).GUID, out IShellItemImageFactory factory);
        try
        {
            // The request is square, size by size, and any non-zero HRESULT is read as having no
            // image.
            if (factory.GetImage(new Size { Cx = size, Cy = size }, SiigbfBiggerSizeOk | SiigbfThumbnailOnly, out nint bitmap) != 0)
                return null;
            try
            {
                var src = Imaging.CreateBitmapSourceFromHBitmap(bitmap, nint.Zero, Int32Rect.Empty,
                                                                BitmapSizeOptions.FromEmptyOptions());
                // Freezing lets a bitmap made on this worker thread be used from other threads,
                // such as the UI thread.
                src.Freeze();
                return src;
            }
            finally { DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Size { public int Cx, Cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(Size size, int flags, out nint bitmap);
    }
}
