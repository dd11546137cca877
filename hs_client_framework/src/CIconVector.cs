using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace hs_client_framework
{
    /// <summary>
    /// Icons of the plug-ins. An icon archive is a zip of image files (PNG, JPEG, BMP, GIF); an
    /// icon is named by its file name without folder and extension, case-insensitive, and a later
    /// archive replaces an icon of the same name. Archives are kept as bytes (no WPF type in the
    /// fields, so adding works where WPF is missing); an icon is decoded when it is drawn.
    /// </summary>
    public class CIconVector
    {
        private static readonly Dictionary<string, byte[]> myIcons = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static void addArchiv(Stream _archive)
        {
            using (ZipArchive zip = new ZipArchive(_archive, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.Name.Length == 0) continue;
                    MemoryStream data = new MemoryStream();
                    using (Stream input = entry.Open()) input.CopyTo(data);
                    lock (myIcons) myIcons[Path.GetFileNameWithoutExtension(entry.Name)] = data.ToArray();
                }
            }
        }

        /// <summary>Draws the icon stretched over width x height at the top left of the parent.</summary>
        public static CIconVector create(string _icon, int _width, int _height, Canvas _parent)
        {
            CIconVector result = new CIconVector();
            ImageSource source = image(_icon);
            if (source == null) return result;
            Image picture = new Image();
            picture.Source = source;
            picture.Stretch = Stretch.Fill;
            picture.IsHitTestVisible = false;
            CUi.place(picture, 0, 0, _width, _height);
            _parent.Children.Add(picture);
            return result;
        }

        internal static ImageSource image(string _icon)
        {
            byte[] data = null;
            if (!string.IsNullOrEmpty(_icon))
                lock (myIcons) myIcons.TryGetValue(Path.GetFileNameWithoutExtension(_icon), out data);
            if (data == null)
            {
                CLog.logError("icon not found: " + _icon);
                return null;
            }
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(data);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
