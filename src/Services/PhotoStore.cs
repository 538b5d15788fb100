using System.IO;
using System.Windows.Media.Imaging;

namespace Thirai.Services;

///Copies the grown-up's chosen photo into Thirai's own folder, so it keeps working if the original
///moves.
public static class PhotoStore
{
    /// <summary>
    /// Compared after lower-casing, so "Photo.JPG" is accepted.
    /// </summary>
    static readonly string[] Allowed = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp"];

    public static string Folder => Path.Combine(SettingsStore.Folder, "photos");

    public static string FileFilter =>
        "Photos|" + string.Join(";", Allowed.Select(e => "*" + e));

    ///Returns the stored file name (not the full path, so settings survive the folder moving)
    public static string Import(string sourcePath)
    {
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // The message names only JPG and PNG, but every extension in Allowed passes.
        if (!Allowed.Contains(extension)) throw new InvalidOperationException("Please choose a JPG or PNG photo.");

        //Prove WPF can open it before copying: a renamed text file shouldn't become "your photo"
        if (Load(sourcePath, decodeWidth: 480) is null) throw new InvalidOperationException("That file couldn't be opened as a photo.");

        Directory.CreateDirectory(Folder);
        // A fresh GUID name means two photos with the same original name never overwrite each
        // other.
        var name = $"{Guid.NewGuid():N}{extension}";
        File.Copy(sourcePath, Path.Combine(Folder, name));
        return name;
    }

    public static BitmapImage? Load(string? nameOrPath, int decodeWidth = 480)
    {
        if (string.IsNullOrEmpty(nameOrPath)) return null;
        // A bare name is looked up in Folder, and a rooted path is used as is, so both stored
        // names and picked files load.
        var path = Path.IsPathRooted(nameOrPath) ? nameOrPath : Path.Combine(Folder, nameOrPath);
        if (!File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.DecodePixelWidth = decodeWidth;           //The frame is small; decode small
            image.CacheOption = BitmapCacheOption.OnLoad;   //Let the file be deleted/replaced afterwards
            // IgnoreImageCache makes a replaced file load fresh instead of from WPF's cache by
            // URI.
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache | BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            // Freezing lets the image be used from threads other than the one that loaded it.
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Error("Could not load photo " + path, ex);
            return null;
        }
    }

    ///Removes photos that are no longer used by any profile
    public static void CleanUp(IEnumerable<string?> inUse)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // Matched ignoring case, as Windows file names are; a null or empty list deletes every
            // file in the folder.
            var keep = inUse.Where(n => !string.IsNullOrEmpty(n)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(Folder))
                if (!keep.Contains(Path.GetFileName(file))) File.Delete(file);
        }
        catch (Exception ex) { Log.Error("Could not tidy the photos folder", ex); }
    }
}
