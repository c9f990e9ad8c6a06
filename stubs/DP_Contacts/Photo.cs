// Stand-in for the DP_Contacts library (not served): only the members PridaTix uses.
// A contact's picture: Photo (value), PhotoBuilder (editable, stream based), UserTile (WPF image).
using System;
using System.IO;
using System.Linq;

namespace DP_Contacts
{
    /// <summary>A picture as data (with its content type) or as a URL; default(Photo) is "no picture".</summary>
    public struct Photo : IEquatable<Photo>
    {
        /// <summary>When true, a photo given as a non-file URL is loaded too.</summary>
        public static bool SupportNonLocalUrls { get; set; }

        internal Photo(byte[] data, string contentType, string url)
        {
            Data = data;
            ContentType = contentType;
            Url = url;
        }

        internal byte[] Data { get; private set; }
        internal string ContentType { get; private set; }
        internal string Url { get; private set; }

        public bool Equals(Photo other)
        {
            bool sameData = Data == null ? other.Data == null : other.Data != null && Data.SequenceEqual(other.Data);
            return sameData && Url == other.Url && ContentType == other.ContentType;
        }

        public override bool Equals(object obj)
        {
            return obj is Photo && Equals((Photo)obj);
        }

        public override int GetHashCode()
        {
            return Data != null ? Data.Length : (Url ?? "").GetHashCode();
        }

        public static implicit operator Photo(PhotoBuilder builder)
        {
            return builder == null ? default(Photo) : builder.ToPhoto();
        }
    }

    /// <summary>An editable picture. Value gives a new stream over the picture each time (null when none).</summary>
    public class PhotoBuilder
    {
        private byte[] _data;
        private string _contentType;
        private string _url;

        /// <summary>Raised when the picture is replaced or cleared.</summary>
        internal event EventHandler Changed;

        internal PhotoBuilder(Photo photo)
        {
            _data = photo.Data;
            _contentType = photo.ContentType;
            _url = photo.Url;
        }

        public Stream Value
        {
            get { return _data == null ? null : new MemoryStream(_data, false); }
            set
            {
                _url = null;
                if (value == null)
                {
                    _data = null;
                    OnChanged();
                    return;
                }
                using (MemoryStream copy = new MemoryStream())
                {
                    if (value.CanSeek) value.Position = 0;
                    value.CopyTo(copy);
                    _data = copy.ToArray();
                }
                _contentType = ContentTypeOf(_data);
                OnChanged();
            }
        }

        public void Clear()
        {
            _data = null;
            _url = null;
            _contentType = null;
            OnChanged();
        }

        private void OnChanged()
        {
            EventHandler changed = Changed;
            if (changed != null) changed(this, EventArgs.Empty);
        }

        internal Photo ToPhoto()
        {
            return _data == null && _url == null ? default(Photo) : new Photo(_data, _data != null ? _contentType : null, _url);
        }

        private static string ContentTypeOf(byte[] data)
        {
            if (data.Length > 3 && data[0] == 0x89 && data[1] == 'P') return "image/png";
            if (data.Length > 3 && data[0] == 'G' && data[1] == 'I') return "image/gif";
            if (data.Length > 3 && data[0] == 'B' && data[1] == 'M') return "image/bmp";
            return "image/jpeg";
        }
    }
}
