using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sellavia.Discovery;

namespace Sellavia.App;

/// <summary>The shell's icons for apps, folders and files, made once and kept.</summary>
internal static class IconCache
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The app's own icon file, else the icon inside its exe; null for packaged apps and store games.</summary>
    public static ImageSource? Get(Entity entity) =>
        (entity.IconPath ?? entity.Exe) is { } file ? Cache.GetOrAdd("app:" + file, _ => File.Exists(file) ? Shell(file, 0) : null) : null;

    /// <summary>One icon a kind: all folders share one, files one an extension; exes, shortcuts and
    /// icon files carry their own, so theirs is kept a path.</summary>
    public static ImageSource? ForPath(string path, bool isFolder, string extension)
    {
        if (isFolder) return Cache.GetOrAdd("folder", _ => Shell("folder", FileAttributeDirectory, byType: true));
        if (extension is "exe" or "lnk" or "ico") return Cache.GetOrAdd(path, p => Shell(p, 0));
        return Cache.GetOrAdd("." + extension, e => Shell(e, FileAttributeNormal, byType: true));
    }

    private const uint FileAttributeDirectory = 0x10, FileAttributeNormal = 0x80;
    private const uint ShgfiIcon = 0x100, ShgfiLargeIcon = 0x0, ShgfiUseFileAttributes = 0x10;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>byType asks the shell for the icon of a kind of item without touching the disk.</summary>
    private static ImageSource? Shell(string path, uint attributes, bool byType = false)
    {
        var info = new ShFileInfo();
        var flags = ShgfiIcon | ShgfiLargeIcon | (byType ? ShgfiUseFileAttributes : 0);
        if (SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), flags) == IntPtr.Zero || info.Icon == IntPtr.Zero) return null;
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze(); // made on a worker thread, shown on the UI thread
            return image;
        }
        finally { DestroyIcon(info.Icon); }
    }
}
