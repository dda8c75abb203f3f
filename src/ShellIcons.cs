using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media;

namespace Twinpane.WinUI;

/// <summary>
/// The real Windows icon for a file or folder – the picture Explorer shows next to it,
/// so an .exe, a .msi, a .cs file or a .bat each keep their own. The icons are rendered
/// once as PNG files under the local application data folder (named by a hash of the path)
/// instead of handing around a handle per item.
/// </summary>
public static class ShellIcons
{
    // SHGFI_ICON and SHGFI_LARGEICON.
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiLargeIcon = 0x0;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// Field order, Unicode strings and the 260/80 character sizes must match the native structure,
    /// or the size passed to SHGetFileInfo and the fields read back go wrong.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    /// <summary>The icon for <paramref name="path"/>; null on failure.</summary>
    public static ImageSource? Load(string path, bool folder)
    {
        // The prefix keeps a folder and a file at the same path in separate entries; the
        // case-insensitive cache makes "C:\A.exe" and "c:\a.exe" share one.
        var key = (folder ? "dir:" : "file:") + path;
        // A cached null also counts as a hit, so a path that failed once is not asked for again.
        if (Cache.TryGetValue(key, out var hit)) return hit;

        ImageSource? source = null;
        var info = new SHFILEINFO();
        try
        {
            uint flags = ShgfiIcon | (uint)(folder ? 0x200000 : 0);
            // A zero return or a zero handle means no icon; neither is an error, and both leave
            // source null.
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) != 0
                && info.hIcon != 0)
            {
                source = ToSource(info.hIcon, path);
            }
        }
        catch (Exception ex)
        {
            App.Log("shell icon failed for " + path + ": " + ex.Message);
        }
        finally
        {
            // Icon.FromHandle does not take ownership, so the handle from SHGetFileInfo is
            // released here, after the PNG was written, even when rendering threw.
            if (info.hIcon != 0) DestroyIcon(info.hIcon);
        }

        Cache[key] = source;
        return source;
    }

    // .exe/.lnk/.url icons differ per file, so those are never shared between paths.
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    private static ImageSource? ToSource(nint icon, string path)
    {
        // An .exe/.lnk has one icon per FILE, so a pane's worth of them would rebuild
        // the same image on every repaint – rendered once into the state folder instead,
        // under a name no file on disk can clash with.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Twinpane", "icons");
        Directory.CreateDirectory(folder);

        // The first 24 hex digits (12 bytes) of SHA-256 over the exact UTF-8 path, e.g.
        // "3FA2…9C01.png", so the name is the same across runs but differs by case.
        var name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(path))).Substring(0, 24) + ".png";
        var target = Path.Combine(folder, name);

        // An existing PNG is reused as it is, so the first render for a path stays.
        if (!File.Exists(target))
        {
            using var managed = Icon.FromHandle(icon);
            using var bitmap = managed.ToBitmap();
            bitmap.Save(target, System.Drawing.Imaging.ImageFormat.Png);
        }

        return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(target));
    }
}
