/*
 * Supplies 16×16 Windows shell icons by calling SHGetFileInfo and caches them in a
 * case-insensitive concurrent dictionary. Keys are "::folder", "::drive", "::file", or "f:" plus a
 * file extension. With the file-attributes flag, names like "x.pdf" get the icon for their
 * extension even though no such file exists. Load turns the returned icon handle into a frozen
 * bitmap, destroys the handle, and returns null on any failure. Callers then fall back: drive to
 * folder, an extension to the generic file icon, and folder or generic file to a colored square.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// Windows 기본 셸 아이콘(폴더·드라이브·파일). 파일은 확장자별로 캐시합니다.
/// </summary>
internal static class ShellIconCache
{
    /// <summary>
    /// Flag and attribute values for the Win32 SHGetFileInfo and file-attribute APIs.
    /// </summary>
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>
    /// Ignoring case makes ".PDF" and ".pdf" share one entry. GetOrAdd may run a factory more than
    /// once under contention, but it stores only one value.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sequential Unicode layout with fixed 260- and 80-character buffers matches the native
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        out SHFILEINFO psfi,
        uint cbFileInfo,
        uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public static ImageSource ForFolder()
    {
        return Cache.GetOrAdd("::folder", _ =>
            Load("folder", useFileAttributes: true, isFolder: true) ?? CreateFallbackBrush(Color.FromRgb(232, 184, 74)));
    }

    public static ImageSource ForDrive()
    {
        // The real path is queried without the file-attributes flag, so the shell inspects the
        // actual drive.
        return Cache.GetOrAdd("::drive", _ =>
            Load(@"C:\", useFileAttributes: false, isFolder: false) ?? ForFolder());
    }

    public static ImageSource ForFile(string pathOrName)
    {
        var ext = Path.GetExtension(pathOrName);
        // A name with no extension, such as "README", gets key "f:." and is loaded as "x.".
        if (string.IsNullOrEmpty(ext))
            ext = ".";

        return Cache.GetOrAdd("f:" + ext, _ =>
            Load("x" + ext, useFileAttributes: true, isFolder: false) ?? ForGenericFile());
    }

    private static ImageSource ForGenericFile() =>
        Cache.GetOrAdd("::file", _ =>
            Load("x.bin", useFileAttributes: true, isFolder: false) ?? CreateFallbackBrush(Colors.Gray));

    private static ImageSource? Load(string path, bool useFileAttributes, bool isFolder)
    {
        try
        {
            var flags = SHGFI_ICON | SHGFI_SMALLICON;
            if (useFileAttributes)
                flags |= SHGFI_USEFILEATTRIBUTES;

            var attrs = isFolder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            var shfi = new SHFILEINFO();
            var result = SHGetFileInfo(path, attrs, out shfi, (uint)Marshal.SizeOf<SHFILEINFO>(), flags);
            // A zero return or a missing icon handle both count as failure.
            if (result == IntPtr.Zero || shfi.hIcon == IntPtr.Zero)
                return null;

            try
            {
                var bmp = Imaging.CreateBitmapSourceFromHIcon(
                    shfi.hIcon,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(16, 16));
                // Frozen bitmaps are immutable and can be shared across threads, which the shared
                // cache relies on.
                bmp.Freeze();
                return bmp;
            }
            finally
            {
                // SHGetFileInfo leaves the icon handle for the caller to free. It is freed here
                // whether or not the conversion throws.
                DestroyIcon(shfi.hIcon);
            }
        }
        catch
        {
            // Any exception becomes null, so the caller's fallback applies.
            return null;
        }
    }

    private static ImageSource CreateFallbackBrush(Color color)
    {
        var rtb = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Draws a 12×12 square inset 2 pixels inside the 16×16, 96-dpi bitmap, with no
            // outline.
            dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(2, 2, 12, 12));
        }

        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }
}
