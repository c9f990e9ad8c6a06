// Stand-in for the DP_Contacts library (not served): only the members PridaTix uses.
// The contact picture as WPF image and as a framed brush for the contact card.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DP_Contacts
{
    public class UserTile
    {
        private readonly Photo _photo;

        internal UserTile(Photo photo)
        {
            _photo = photo;
        }

        /// <summary>The picture, or null when the contact has none (or it cannot be read).</summary>
        public ImageSource Image
        {
            get { return Load(_photo, 0); }
        }

        /// <summary>The picture cut to a square of the given size inside a thin frame; null when there is none.</summary>
        public static Brush GetFramedPhoto(Photo photo, int size)
        {
            ImageSource image = Load(photo, size);
            if (image == null) return null;
            Rect box = new Rect(0, 0, size, size);
            DrawingGroup group = new DrawingGroup();
            using (DrawingContext dc = group.Open())
            {
                dc.PushClip(new RectangleGeometry(box));
                double scale = Math.Max(size / image.Width, size / image.Height);
                double w = image.Width * scale, h = image.Height * scale;
                dc.DrawImage(image, new Rect((size - w) / 2, (size - h) / 2, w, h));
                dc.Pop();
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(0x80, 0x40, 0x40, 0x40)), 1), box);
            }
            group.Freeze();
            return new DrawingBrush(group) { Stretch = Stretch.Uniform };
        }

        private static ImageSource Load(Photo photo, int size)
        {
            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                if (size > 0) bitmap.DecodePixelWidth = size;
                if (photo.Data != null)
                {
                    bitmap.StreamSource = new MemoryStream(photo.Data, false);
                }
                else if (photo.Url != null)
                {
                    Uri uri = new Uri(photo.Url, UriKind.RelativeOrAbsolute);
                    if (!uri.IsAbsoluteUri || (!uri.IsFile && !Photo.SupportNonLocalUrls)) return null;
                    bitmap.UriSource = uri;
                }
                else
                {
                    return null;
                }
                bitmap.EndInit();
                if (bitmap.CanFreeze) bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
